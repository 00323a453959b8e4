namespace WelsaLin;

/// <summary>
/// One message of a topic, as the message API lists them (topic, sid, sequence id, server and progress
/// timestamps, the message JSON).
/// </summary>
internal record TopicMessage(string topic, ulong sid, ulong sequenceId, ulong serverTime, ulong progressTimestamp, string message);

internal class FfiConverterTypeTopicMessage: FfiConverterRustBuffer<TopicMessage> {
    public static FfiConverterTypeTopicMessage INSTANCE = new FfiConverterTypeTopicMessage();

    public override TopicMessage Read(BigEndianStream stream) {
        return new TopicMessage(
            FfiConverterString.INSTANCE.Read(stream),
            FfiConverterUInt64.INSTANCE.Read(stream),
            FfiConverterUInt64.INSTANCE.Read(stream),
            FfiConverterUInt64.INSTANCE.Read(stream),
            FfiConverterUInt64.INSTANCE.Read(stream),
            FfiConverterString.INSTANCE.Read(stream)
        );
    }

    public override int AllocationSize(TopicMessage value) {
        return FfiConverterString.INSTANCE.AllocationSize(value.topic)
            + FfiConverterUInt64.INSTANCE.AllocationSize(value.sid)
            + FfiConverterUInt64.INSTANCE.AllocationSize(value.sequenceId)
            + FfiConverterUInt64.INSTANCE.AllocationSize(value.serverTime)
            + FfiConverterUInt64.INSTANCE.AllocationSize(value.progressTimestamp)
            + FfiConverterString.INSTANCE.AllocationSize(value.message);
    }

    public override void Write(TopicMessage value, BigEndianStream stream) {
        FfiConverterString.INSTANCE.Write(value.topic, stream);
        FfiConverterUInt64.INSTANCE.Write(value.sid, stream);
        FfiConverterUInt64.INSTANCE.Write(value.sequenceId, stream);
        FfiConverterUInt64.INSTANCE.Write(value.serverTime, stream);
        FfiConverterUInt64.INSTANCE.Write(value.progressTimestamp, stream);
        FfiConverterString.INSTANCE.Write(value.message, stream);
    }
}
