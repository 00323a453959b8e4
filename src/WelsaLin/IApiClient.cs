/*
 * Contract for an API client: version, message, topic and profile requests return tasks, while
 * synchronous JWT and refresh-token setters and ClearAuth change the credentials that GetAuthState
 * reports.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;



namespace WelsaLin { 
internal interface IApiClient {
    
    Task<VersionMetadata> CheckVersion(CheckVersionRequest request);
    
    void ClearAuth();
    
    ApiClientAuthState GetAuthState();
    
    Task<MessageStateResponse> GetMessageState(MessageStateRequest request);
    
    Task<TopicMessagesResponse> GetTopicMessages(TopicMessagesRequest request);
    
    Task<ProfileStateResponse> RefreshProfileState(ProfileStateRequest request);
    
    void SetJwt(string jwt);
    
    void SetRefreshToken(string refreshToken);
}
}
