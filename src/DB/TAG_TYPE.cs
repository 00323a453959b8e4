using LorraRex.Util;

namespace LorraRex.DB
{
    /// <summary>
    /// The kind of a tag member (tag_contact.type, TagContactData.ContactType).
    /// </summary>
    public enum TAG_TYPE
    {
        TAG_TYPE_USER = ConstantUtil.TAGCONTACTDATA_CONTACT_TYPE_CONTACT,
        TAG_TYPE_GROUP = ConstantUtil.TAGCONTACTDATA_CONTACT_TYPE_GROUP,
        TAG_TYPE_BOT = 4
    }
}
