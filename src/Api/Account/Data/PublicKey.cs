/*
 * Pairs a key string with its last update time. The only constructor needs both values, so no
 * parameterless constructor exists.
 */
namespace LorraRex.Api.Account.Data
{
    class PublicKey
    {
        public string key { get; set; }
        public long lastupdate_time { get; set; }

        public PublicKey(string fKey, long fLastupdate_time)
        {
            key = fKey;
            lastupdate_time = fLastupdate_time;
        }
    }
}
