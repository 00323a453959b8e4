namespace WelsaLin;

internal record TopicMessagesResponse(uint status, TopicMessage[] messages);

internal class FfiConverterTypeTopicMessagesResponse: FfiConverterRustBuffer<TopicMessagesResponse> {
    public static FfiConverterTypeTopicMessagesResponse INSTANCE = new FfiConverterTypeTopicMessagesResponse();

    public override TopicMessagesResponse Read(BigEndianStream stream) {
        return new TopicMessagesResponse(
            FfiConverterUInt32.INSTANCE.Read(stream),
            FfiConverterSequenceTypeTopicMessage.INSTANCE.Read(stream)
        );
    }

    public override int AllocationSize(TopicMessagesResponse value) {
        return FfiConverterUInt32.INSTANCE.AllocationSize(value.status)
            + FfiConverterSequenceTypeTopicMessage.INSTANCE.AllocationSize(value.messages);
    }

    public override void Write(TopicMessagesResponse value, BigEndianStream stream) {
        FfiConverterUInt32.INSTANCE.Write(value.status, stream);
        FfiConverterSequenceTypeTopicMessage.INSTANCE.Write(value.messages, stream);
    }
}
