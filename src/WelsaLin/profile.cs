/*
 * Converts a profile request of three strings to and from a byte stream. Read and Write process
 * the fields in the same fixed order, and AllocationSize totals the size of each field.
 */
namespace WelsaLin;

internal record ProfileStateRequest(string username, string deviceModel, string clientVersion);

internal class FfiConverterTypeProfileStateRequest: FfiConverterRustBuffer<ProfileStateRequest> {
    public static FfiConverterTypeProfileStateRequest INSTANCE = new FfiConverterTypeProfileStateRequest();

    /// <summary>
    /// Because all three fields are strings, reading them in a different order than Write would not
    /// fail; the values would just land in the wrong fields.
    /// </summary>
    public override ProfileStateRequest Read(BigEndianStream stream) {
        return new ProfileStateRequest(
            FfiConverterString.INSTANCE.Read(stream),
            FfiConverterString.INSTANCE.Read(stream),
            FfiConverterString.INSTANCE.Read(stream)
        );
    }

    /// <summary>
    /// The total is the sum of each string's encoded size, from the same converter that Write uses.
    /// </summary>
    public override int AllocationSize(ProfileStateRequest value) {
        return FfiConverterString.INSTANCE.AllocationSize(value.username)
            + FfiConverterString.INSTANCE.AllocationSize(value.deviceModel)
            + FfiConverterString.INSTANCE.AllocationSize(value.clientVersion);
    }

    public override void Write(ProfileStateRequest value, BigEndianStream stream) {
        FfiConverterString.INSTANCE.Write(value.username, stream);
        FfiConverterString.INSTANCE.Write(value.deviceModel, stream);
        FfiConverterString.INSTANCE.Write(value.clientVersion, stream);
    }
}
