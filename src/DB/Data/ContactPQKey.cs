/*
 * Holds one contact's post-quantum key record as a plain mutable object. The constants name the
 * table columns taken from DBSchema, and the six properties carry one row's values, filled by a
 * single constructor call.
 */
namespace LorraRex.DB.Data;

public class ContactPQKey
{
    // columns of the ContactPQKey table, in the order the readers pass them
    public const string KEY_CATEGORY = DBSchema.PQ_KEY_CONTACT_NAME;
    public const string KEY_HASH = DBSchema.PQ_KEY_VERSION;
    public const string KEY_PRIVATE = DBSchema.PQ_KEY_KEM_SECRET;
    public const string KEY_PUBLIC = DBSchema.PQ_KEY_ECDH_SECRET;
    public const string KEY_TIME = DBSchema.PQ_KEY_SELF_VERSION;
    public const string KEY_INFO = DBSchema.PQ_KEY_CONTACT_VERSION;

    public string ContactName { get; set; }
    public long PQKeyVersion { get; set; }
    public string KemSecret { get; set; }
    public string EcdhSecret { get; set; }
    public long SelfVersion { get; set; }
    public long ContactVersion { get; set; }

    public ContactPQKey(string contactName, long pQKeyVersion, string kemSecret, string ecdhSecret, long selfVersion, long contactVersion)
    {
        this.ContactName = contactName;
        this.PQKeyVersion = pQKeyVersion;
        this.KemSecret = kemSecret;
        this.EcdhSecret = ecdhSecret;
        this.SelfVersion = selfVersion;
        this.ContactVersion = contactVersion;
    }

    public override string ToString()
    {
        // Concatenates the six values in declaration order with nothing between them, so name "a",
        // key version 1, secrets "k" and "e", and versions 2 and 3 give "a1ke23".
        return "" + ContactName + "" + PQKeyVersion.ToString() + "" + KemSecret + "" + EcdhSecret + "" + SelfVersion.ToString() + "" + ContactVersion.ToString() + "";
    }

}
