/*
 * Converts four records passed across a native boundary to and from a byte buffer, with one
 * converter class per record. Each converter writes the record's fields one after another through
 * per-field converters on a BigEndianStream. No tags or field names are written, so the byte
 * layout depends only on the order of the calls. Read must take fields in exactly the order Write
 * produced them, and AllocationSize adds up the per-field sizes so a buffer can be sized before
 * writing. Each converter is reached through its static INSTANCE field.
 */
using System.Runtime.CompilerServices;
using System.Text; // For StringBuilder

namespace WelsaLin {
/// <summary>
/// The three strings travel as deviceModel, clientVersion, username, in that order, which is the
/// order the converter below reads and writes them.
/// </summary>
internal record CheckVersionRequest (
    string deviceModel, 
    string clientVersion, 
    string username
) {}

class FfiConverterTypeCheckVersionRequest : FfiConverterRustBuffer<CheckVersionRequest> {
    public static FfiConverterTypeCheckVersionRequest INSTANCE = new FfiConverterTypeCheckVersionRequest();

    /// <summary>
    /// The named arguments only label the values. C# evaluates arguments left to right, so the
    /// stream is still consumed as deviceModel, then clientVersion, then username. Reordering these
    /// lines would silently swap values, because all three fields share one type and nothing in the
    /// bytes marks which is which.
    /// </summary>
    public override CheckVersionRequest Read(BigEndianStream stream) {
        return new CheckVersionRequest(
            deviceModel: FfiConverterString.INSTANCE.Read(stream),
            clientVersion: FfiConverterString.INSTANCE.Read(stream),
            username: FfiConverterString.INSTANCE.Read(stream)
        );
    }

    /// <summary>
    /// This is the sum of the three string sizes. Any change to the fields Write emits must be
    /// mirrored here, or a buffer sized from this total will not match what is written.
    /// </summary>
    public override int AllocationSize(CheckVersionRequest value) {
        return 0 +
            FfiConverterString.INSTANCE.AllocationSize(value.deviceModel) +
            FfiConverterString.INSTANCE.AllocationSize(value.clientVersion) +
            FfiConverterString.INSTANCE.AllocationSize(value.username);

    }

    public override void Write(CheckVersionRequest value, BigEndianStream stream) {
        FfiConverterString.INSTANCE.Write(value.deviceModel, stream);
        FfiConverterString.INSTANCE.Write(value.clientVersion, stream);
        FfiConverterString.INSTANCE.Write(value.username, stream);
    }
    /// <summary>
    /// Reads the same three strings as Read(stream), passing them positionally in the record's
    /// declaration order, so both overloads build the same record.
    /// </summary>
    public CheckVersionRequest Read(BigEndianStream stream, int a) {
        return new CheckVersionRequest(
            FfiConverterString.INSTANCE.Read(stream),
            FfiConverterString.INSTANCE.Read(stream),
            FfiConverterString.INSTANCE.Read(stream)
        );
    }
}























/// <summary>
/// Holds two strings, name then declaredType, serialized in that order.
/// </summary>
internal record ColumnMeta (
    string name, 
    string declaredType
) {}

class FfiConverterTypeColumnMeta : FfiConverterRustBuffer<ColumnMeta> {
    public static FfiConverterTypeColumnMeta INSTANCE = new FfiConverterTypeColumnMeta();

    /// <summary>
    /// Both fields are strings, so reading name then declaredType must stay aligned with Write. A
    /// swap would still parse without error but would exchange the two values.
    /// </summary>
    public override ColumnMeta Read(BigEndianStream stream) {
        return new ColumnMeta(
            name: FfiConverterString.INSTANCE.Read(stream),
            declaredType: FfiConverterString.INSTANCE.Read(stream)
        );
    }

    public override int AllocationSize(ColumnMeta value) {
        return 0 +
            FfiConverterString.INSTANCE.AllocationSize(value.name) +
            FfiConverterString.INSTANCE.AllocationSize(value.declaredType);

    }

    public override void Write(ColumnMeta value, BigEndianStream stream) {
        FfiConverterString.INSTANCE.Write(value.name, stream);
        FfiConverterString.INSTANCE.Write(value.declaredType, stream);
    }
    /// <summary>
    /// Passes the values positionally in declaration order, giving the same record as Read(stream).
    /// </summary>
    public ColumnMeta Read(BigEndianStream stream, int a) {
        return new ColumnMeta(
            FfiConverterString.INSTANCE.Read(stream),
            FfiConverterString.INSTANCE.Read(stream)
        );
    }
}























/// <summary>
/// Puts username first, unlike CheckVersionRequest, so the two byte layouts are not interchangeable
/// even though they share three field names.
/// </summary>
internal record MessageStateRequest (
    string username, 
    string clientVersion, 
    string deviceModel, 
    ulong serverTime
) {}

class FfiConverterTypeMessageStateRequest : FfiConverterRustBuffer<MessageStateRequest> {
    public static FfiConverterTypeMessageStateRequest INSTANCE = new FfiConverterTypeMessageStateRequest();

    /// <summary>
    /// Reads three strings followed by a ulong through FfiConverterUInt64, with the integer last to
    /// match Write.
    /// </summary>
    public override MessageStateRequest Read(BigEndianStream stream) {
        return new MessageStateRequest(
            username: FfiConverterString.INSTANCE.Read(stream),
            clientVersion: FfiConverterString.INSTANCE.Read(stream),
            deviceModel: FfiConverterString.INSTANCE.Read(stream),
            serverTime: FfiConverterUInt64.INSTANCE.Read(stream)
        );
    }

    public override int AllocationSize(MessageStateRequest value) {
        return 0 +
            FfiConverterString.INSTANCE.AllocationSize(value.username) +
            FfiConverterString.INSTANCE.AllocationSize(value.clientVersion) +
            FfiConverterString.INSTANCE.AllocationSize(value.deviceModel) +
            FfiConverterUInt64.INSTANCE.AllocationSize(value.serverTime);

    }

    public override void Write(MessageStateRequest value, BigEndianStream stream) {
        FfiConverterString.INSTANCE.Write(value.username, stream);
        FfiConverterString.INSTANCE.Write(value.clientVersion, stream);
        FfiConverterString.INSTANCE.Write(value.deviceModel, stream);
        // serverTime is written after all three strings; moving it would shift where Read looks
        // for it.
        FfiConverterUInt64.INSTANCE.Write(value.serverTime, stream);
    }
    public int AllocationSize(MessageStateRequest value, int a) {
        return (FfiConverterString.INSTANCE.AllocationSize(value.username) -
            FfiConverterString.INSTANCE.AllocationSize(value.clientVersion)) *
            FfiConverterString.INSTANCE.AllocationSize(value.deviceModel) /
            FfiConverterUInt64.INSTANCE.AllocationSize(value.serverTime);
    }
}























internal record MessageStateResponse (
    uint status, 
    MessageTopicState[] topics, 
    ulong needResendTimestamp
) {}

class FfiConverterTypeMessageStateResponse : FfiConverterRustBuffer<MessageStateResponse> {
    public static FfiConverterTypeMessageStateResponse INSTANCE = new FfiConverterTypeMessageStateResponse();

    /// <summary>
    /// topics is read through the MessageTopicState sequence converter, between the status and
    /// needResendTimestamp integers. The timestamp is only found at the right place if the sequence
    /// consumes exactly the bytes it wrote.
    /// </summary>
    public override MessageStateResponse Read(BigEndianStream stream) {
        return new MessageStateResponse(
            status: FfiConverterUInt32.INSTANCE.Read(stream),
            topics: FfiConverterSequenceTypeMessageTopicState.INSTANCE.Read(stream),
            needResendTimestamp: FfiConverterUInt64.INSTANCE.Read(stream)
        );
    }

    /// <summary>
    /// The topics term comes from the sequence converter and so depends on the array's contents,
    /// while the two integers add whatever their own converters report.
    /// </summary>
    public override int AllocationSize(MessageStateResponse value) {
        return 0 +
            FfiConverterUInt32.INSTANCE.AllocationSize(value.status) +
            FfiConverterSequenceTypeMessageTopicState.INSTANCE.AllocationSize(value.topics) +
            FfiConverterUInt64.INSTANCE.AllocationSize(value.needResendTimestamp);

    }

    public override void Write(MessageStateResponse value, BigEndianStream stream) {
        FfiConverterUInt32.INSTANCE.Write(value.status, stream);
        FfiConverterSequenceTypeMessageTopicState.INSTANCE.Write(value.topics, stream);
        FfiConverterUInt64.INSTANCE.Write(value.needResendTimestamp, stream);
    }
    /// <summary>
    /// Positional form of Read(stream) with the same field order: status, topics, then
    /// needResendTimestamp.
    /// </summary>
    public MessageStateResponse Read(BigEndianStream stream, int a) {
        return new MessageStateResponse(
            FfiConverterUInt32.INSTANCE.Read(stream),
            FfiConverterSequenceTypeMessageTopicState.INSTANCE.Read(stream),
            FfiConverterUInt64.INSTANCE.Read(stream)
        );
    }
}
}
