namespace LorraRex.Api.Account.Data
{
    class KeyData : DefaultData
    {
        public string key { get; set; }
        public long key_id { get; set; }
        public int type { get; set; } // 키 타입 0 CURVE25519 1 P256 2 AES256 3 3072RSA 4 2048RSA
        public int key_ver { get; set; }
    }
}
