/*
 * Models the JSON payload for a group call member window: a participant list and a pinned uid,
 * each participant carrying identity, avatar, microphone and pinned data.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorraRex.Bean
{
	public class GroupCallMemberWindowPayload
	{
		/// <summary>
		/// Pass these options when deserializing so JSON keys match properties regardless of letter
		/// case.
		/// </summary>
		public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
		{
			PropertyNameCaseInsensitive = true
		};

		/// <summary>
		/// Starts as an empty list, so a payload without a participants key still gives a usable
		/// list.
		/// </summary>
		[JsonPropertyName("participants")]
		public List<GroupCallMemberWindowParticipant> Participants { get; set; } = new List<GroupCallMemberWindowParticipant>();

		[JsonPropertyName("pinnedUid")]
		public string PinnedUid { get; set; } = "";
	}

	public class GroupCallMemberWindowParticipant
	{
		[JsonPropertyName("uid")]
		public string Uid { get; set; } = "";

		[JsonPropertyName("name")]
		public string Name { get; set; } = "";

		[JsonPropertyName("photoUrl")]
		public string PhotoUrl { get; set; } = "";

		[JsonPropertyName("avatarText")]
		public string AvatarText { get; set; } = "";

		[JsonPropertyName("avatarColor")]
		public string AvatarColor { get; set; } = "#44465A";
		[JsonPropertyName("hasMic")]
		public bool HasMic { get; set; }

		[JsonPropertyName("isPinned")]
		public bool IsPinned { get; set; }
	}
}
