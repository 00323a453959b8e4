/*
 * Makes sure the signed-in account has an RSA key pair in its settings before work goes on. A
 * private key already in settings ends the work at once; otherwise the server's shuffled copy is
 * fetched and restored, and only when the server has none does CreateOwnKey generate a pair and
 * upload it. Every branch, failures included, ends by calling the same done callback. The
 * PublicKey and PrivateKey settings are written only after a key parses or the server accepts the
 * upload, so a failed run leaves them empty and the next call starts over.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using LorraRex.Api.Account;
using LorraRex.Api.Account.Data;
using LorraRex.DB;
using LorraRex.Util;

namespace LorraRex.Data
{
    internal partial class DataManager
    {
        // このアカウントのRSA鍵(チャットの鍵はこれで暗号化して渡される)。設定になければサーバーの控え(シャッフル済み)を戻し、
        // サーバーにもなければ新しく作り、秘密鍵(シャッフルして)と公開鍵をサーバーに渡してから設定に持つ。終われば done
        public void SetUpOwnKey(Action done)
        {
            if (GetPrivateKey() != string.Empty)
            {
                done();
                return;
            }
            string account = GetAccount();
            string token = GetSetting(SettingKeys.Token);
            AccountManager.GetInstance().GetPrivateKey(data =>
            {
                string saved = (data as KeyData)?.key;
                if (string.IsNullOrEmpty(saved))
                {
                    CreateOwnKey(account, token, done);
                    return;
                }
                // ShuffleRSAPrivateKey は2048文字の鍵には元に戻す操作になる。前に足した乱数の後ろからが PKCS#1 の鍵
                string key = SecureUtil.ShuffleRSAPrivateKey(saved);
                // Each occurrence of "MII" is tried in turn as the start of the key; the first
                // substring that decodes is stored and the loop stops, and if none decodes nothing
                // is stored.
                for (int start = key.IndexOf("MII"); start >= 0; start = key.IndexOf("MII", start + 1))
                {
                    try
                    {
                        // A decode failure throws, the empty catch swallows it, and the search
                        // moves on to the next occurrence.
                        using (RSA rsa = SecureUtil.DecodeRSAPrivateKey(key.Substring(start)))
                        {
                            SetSetting(SettingKeys.PublicKey, Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()));
                            SetSetting(SettingKeys.PrivateKey, key.Substring(start));
                            break;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                done();
            }, e =>
            {
                LogUtil.GetInstance().Debug(typeof(DataManager), "GetPrivateKey fail: " + e?.Message);
                done();
            }, account, token);
        }

        private void CreateOwnKey(string account, string token, Action done)
        {
            string privateKey, publicKey;
            using (RSA rsa = SecureUtil.CreateRSAKeyPair())
            {
                // The private key is kept as Base64 PKCS#1 and the public key as Base64
                // SubjectPublicKeyInfo, the same forms the restore path in SetUpOwnKey stores.
                privateKey = Convert.ToBase64String(rsa.ExportRSAPrivateKey());
                publicKey = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
            }
            AccountManager.GetInstance().SavePrivateKey(saved =>
            {
                if ((saved as DefaultData)?.status != (int)AccountStatus.SUCCESS)
                {
                    done();
                    return;
                }
                // The public key is uploaded only after the server has confirmed the shuffled
                // private key was saved.
                AccountManager.GetInstance().SetPublicKey(answer =>
                {
                    // A reply whose "code" is missing counts as 0, so the keys are stored only
                    // when the reply says 1.
                    if (CommonUtil.GetIntFromJson(answer as JsonObject, "code", 0) == 1)
                    {
                        SetSetting(SettingKeys.PublicKey, publicKey);
                        SetSetting(SettingKeys.PrivateKey, privateKey);
                    }
                    done();
                }, e => done(), account, GetAccountId(), token, publicKey);
            }, e => done(), account, token, SecureUtil.ShuffleRSAPrivateKey(privateKey));
        }
    }
}
