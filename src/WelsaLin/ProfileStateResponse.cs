/*
 * Bundles a user's profile, contact details, key information and settings into one positional
 * record whose values are set through its constructor.
 */
namespace WelsaLin
{
    /// <summary>
    /// With no access modifier this record is internal; equality compares all twenty fields in
    /// order, and the generated init-only properties keep the lowercase parameter names.
    /// </summary>
    record ProfileStateResponse(
        ulong userId,
        string userName,
        string nickname,
        string bio,
        string photo,
        string website,
        uint textBubbleColor,
        bool isOfficial,
        bool isDelete,
        string email,
        string phone,
        string country,
        string defaultKey,
        ulong defaultKeyCreateDate,
        string jwt,
        string customId,
        bool canChangeCustomId,
        ProfileUserSetting userSetting,
        bool doppleeSwitch,
        ulong pqVersion
        );
}
