namespace LorraRex.DB.Data;

class ContactPQKey
{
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
        string text = "" + ContactName + "" + PQKeyVersion.ToString() + "" + KemSecret + "" + EcdhSecret + "" + SelfVersion.ToString() + "" + ContactVersion.ToString() + "";
        return text;
    }

}
