namespace WelsaLin;

/// <summary>
/// The native store under the name the newer DBManager pieces use; it is the same store as LetstalkDb.
/// </summary>
internal class TalleraDb : LetstalkDb {
    public TalleraDb(string filepath, string key, uint cipherVersion) : base(filepath, key, cipherVersion) {
    }
}
