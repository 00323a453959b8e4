namespace WelsaLin;

/// <summary>
/// Asks for the messages of a topic from a sequence id on, as AccountManager.GetMessage does over HTTP.
/// </summary>
internal record TopicMessagesRequest(string username, string topic, ulong sequenceId, uint limit, ulong serverTime);

internal class FfiConverterTypeTopicMessagesRequest: FfiConverterRustBuffer<TopicMessagesRequest> {
    public static FfiConverterTypeTopicMessagesRequest INSTANCE = new FfiConverterTypeTopicMessagesRequest();

    public override TopicMessagesRequest Read(BigEndianStream stream) {
        return new TopicMessagesRequest(
            FfiConverterString.INSTANCE.Read(stream),
            FfiConverterString.INSTANCE.Read(stream),
            FfiConverterUInt64.INSTANCE.Read(stream),
            FfiConverterUInt32.INSTANCE.Read(stream),
            FfiConverterUInt64.INSTANCE.Read(stream)
        );
    }

    public override int AllocationSize(TopicMessagesRequest value) {
        return FfiConverterString.INSTANCE.AllocationSize(value.username)
            + FfiConverterString.INSTANCE.AllocationSize(value.topic)
            + FfiConverterUInt64.INSTANCE.AllocationSize(value.sequenceId)
            + FfiConverterUInt32.INSTANCE.AllocationSize(value.limit)
            + FfiConverterUInt64.INSTANCE.AllocationSize(value.serverTime);
    }

    public override void Write(TopicMessagesRequest value, BigEndianStream stream) {
        FfiConverterString.INSTANCE.Write(value.username, stream);
        FfiConverterString.INSTANCE.Write(value.topic, stream);
        FfiConverterUInt64.INSTANCE.Write(value.sequenceId, stream);
        FfiConverterUInt32.INSTANCE.Write(value.limit, stream);
        FfiConverterUInt64.INSTANCE.Write(value.serverTime, stream);
    }
}
