/*
 * Converts a topic state record, made of a topic string and two unsigned 64-bit values, to and
 * from a byte stream. Read and Write handle the fields in one fixed order, and AllocationSize adds
 * up the encoded size of each field.
 */
namespace WelsaLin;

internal record MessageTopicState(string topic, ulong lastSequenceId, ulong lastModifyTimestamp);

internal class FfiConverterTypeMessageTopicState: FfiConverterRustBuffer<MessageTopicState> {
    public static FfiConverterTypeMessageTopicState INSTANCE = new FfiConverterTypeMessageTopicState();

    /// <summary>
    /// Fields carry no tags and are read by position, so this order must match Write exactly;
    /// swapping the two ulong reads would quietly exchange their values.
    /// </summary>
    public override MessageTopicState Read(BigEndianStream stream) {
        return new MessageTopicState(
            FfiConverterString.INSTANCE.Read(stream),
            FfiConverterUInt64.INSTANCE.Read(stream),
            FfiConverterUInt64.INSTANCE.Read(stream)
        );
    }

    /// <summary>
    /// Each field's size comes from the converter that writes it, so the total stays in step with
    /// Write.
    /// </summary>
    public override int AllocationSize(MessageTopicState value) {
        return FfiConverterString.INSTANCE.AllocationSize(value.topic)
            + FfiConverterUInt64.INSTANCE.AllocationSize(value.lastSequenceId)
            + FfiConverterUInt64.INSTANCE.AllocationSize(value.lastModifyTimestamp);
    }

    public override void Write(MessageTopicState value, BigEndianStream stream) {
        FfiConverterString.INSTANCE.Write(value.topic, stream);
        FfiConverterUInt64.INSTANCE.Write(value.lastSequenceId, stream);
        FfiConverterUInt64.INSTANCE.Write(value.lastModifyTimestamp, stream);
    }
}
