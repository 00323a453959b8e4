/*
 * Converts a ProfileStateResponse to and from the byte stream used across the foreign-function
 * boundary. Read rebuilds the record by pulling its twenty fields one after another from a
 * BigEndianStream. AllocationSize adds up each field's size so that a buffer can be sized before
 * Write fills it. All three methods walk the fields in one fixed order, and that order is the wire
 * layout. The nested userSetting field is handled by FfiConverterTypeProfileUserSetting, so its
 * layout is part of this one.
 */
using System;
using System.Runtime.CompilerServices;
using CallbackStatus=System.Int32;
using Handle=System.UInt64;
namespace WelsaLin {
class FfiConverterTypeProfileStateResponse: FfiConverterRustBuffer<ProfileStateResponse> {
    /// <summary>
    /// This class declares no fields besides this one, so a single shared instance serves every
    /// conversion.
    /// </summary>
    public static FfiConverterTypeProfileStateResponse INSTANCE = new FfiConverterTypeProfileStateResponse();

    /// <summary>
    /// C# evaluates arguments left to right, so the stream is consumed in exactly the order listed
    /// here, and each position must line up with the matching ProfileStateResponse constructor
    /// parameter. Swapping two adjacent string reads, such as nickname and bio, still compiles but
    /// silently exchanges their values.
    /// </summary>
    public override ProfileStateResponse Read(BigEndianStream stream) {
        return new ProfileStateResponse(
            FfiConverterUInt64.INSTANCE.Read(stream),
            FfiConverterString.INSTANCE.Read(stream),
            FfiConverterString.INSTANCE.Read(stream),
            FfiConverterString.INSTANCE.Read(stream),
            FfiConverterString.INSTANCE.Read(stream),
            FfiConverterString.INSTANCE.Read(stream),
            FfiConverterUInt32.INSTANCE.Read(stream),
            FfiConverterBoolean.INSTANCE.Read(stream),
            FfiConverterBoolean.INSTANCE.Read(stream),
            FfiConverterString.INSTANCE.Read(stream),
            FfiConverterString.INSTANCE.Read(stream),
            FfiConverterString.INSTANCE.Read(stream),
            FfiConverterString.INSTANCE.Read(stream),
            FfiConverterUInt64.INSTANCE.Read(stream),
            FfiConverterString.INSTANCE.Read(stream),
            FfiConverterString.INSTANCE.Read(stream),
            FfiConverterBoolean.INSTANCE.Read(stream),
            FfiConverterTypeProfileUserSetting.INSTANCE.Read(stream),
            FfiConverterBoolean.INSTANCE.Read(stream),
            FfiConverterUInt64.INSTANCE.Read(stream)
        );
    }

    /// <summary>
    /// The sum has to cover the same fields that Write emits, with the same converters. If a field
    /// is left out here, the buffer sized from this total is smaller than what Write produces.
    /// </summary>
    public override int AllocationSize(ProfileStateResponse value) {
        return 
            FfiConverterUInt64.INSTANCE.AllocationSize(value.userId) +
            FfiConverterString.INSTANCE.AllocationSize(value.userName) +
            FfiConverterString.INSTANCE.AllocationSize(value.nickname) +
            FfiConverterString.INSTANCE.AllocationSize(value.bio) +
            FfiConverterString.INSTANCE.AllocationSize(value.photo) +
            FfiConverterString.INSTANCE.AllocationSize(value.website) +
            FfiConverterUInt32.INSTANCE.AllocationSize(value.textBubbleColor) +
            FfiConverterBoolean.INSTANCE.AllocationSize(value.isOfficial) +
            FfiConverterBoolean.INSTANCE.AllocationSize(value.isDelete) +
            FfiConverterString.INSTANCE.AllocationSize(value.email) +
            FfiConverterString.INSTANCE.AllocationSize(value.phone) +
            FfiConverterString.INSTANCE.AllocationSize(value.country) +
            FfiConverterString.INSTANCE.AllocationSize(value.defaultKey) +
            FfiConverterUInt64.INSTANCE.AllocationSize(value.defaultKeyCreateDate) +
            FfiConverterString.INSTANCE.AllocationSize(value.jwt) +
            FfiConverterString.INSTANCE.AllocationSize(value.customId) +
            FfiConverterBoolean.INSTANCE.AllocationSize(value.canChangeCustomId) +
            FfiConverterTypeProfileUserSetting.INSTANCE.AllocationSize(value.userSetting) +
            FfiConverterBoolean.INSTANCE.AllocationSize(value.doppleeSwitch) +
            FfiConverterUInt64.INSTANCE.AllocationSize(value.pqVersion);
    }

    /// <summary>
    /// Write mirrors Read field for field: userId first, then five strings, textBubbleColor, two
    /// booleans and so on down to pqVersion. Adding or moving a field here without the same change
    /// in Read and AllocationSize shifts every field that follows it.
    /// </summary>
    public override void Write(ProfileStateResponse value, BigEndianStream stream) {
            FfiConverterUInt64.INSTANCE.Write(value.userId, stream);
            FfiConverterString.INSTANCE.Write(value.userName, stream);
            FfiConverterString.INSTANCE.Write(value.nickname, stream);
            FfiConverterString.INSTANCE.Write(value.bio, stream);
            FfiConverterString.INSTANCE.Write(value.photo, stream);
            FfiConverterString.INSTANCE.Write(value.website, stream);
            FfiConverterUInt32.INSTANCE.Write(value.textBubbleColor, stream);
            FfiConverterBoolean.INSTANCE.Write(value.isOfficial, stream);
            FfiConverterBoolean.INSTANCE.Write(value.isDelete, stream);
            FfiConverterString.INSTANCE.Write(value.email, stream);
            FfiConverterString.INSTANCE.Write(value.phone, stream);
            FfiConverterString.INSTANCE.Write(value.country, stream);
            FfiConverterString.INSTANCE.Write(value.defaultKey, stream);
            FfiConverterUInt64.INSTANCE.Write(value.defaultKeyCreateDate, stream);
            FfiConverterString.INSTANCE.Write(value.jwt, stream);
            FfiConverterString.INSTANCE.Write(value.customId, stream);
            FfiConverterBoolean.INSTANCE.Write(value.canChangeCustomId, stream);
            // The nested settings record is written in place, between canChangeCustomId and
            // doppleeSwitch. Any change to its field list therefore changes where doppleeSwitch
            // and pqVersion sit in the stream.
            FfiConverterTypeProfileUserSetting.INSTANCE.Write(value.userSetting, stream);
            FfiConverterBoolean.INSTANCE.Write(value.doppleeSwitch, stream);
            FfiConverterUInt64.INSTANCE.Write(value.pqVersion, stream);
    }
}
}
