/*
 * This part of the partial class holds two static helpers. SendPayloadMessage forwards a payload
 * to SendMsg. VerifyKey takes the answer to a public-key request and encrypts a new AES chat key
 * twice with RSA, once with the contact's key and once with this account's own key. It uploads the
 * two copies one after the other, and only after both succeed does it save the key locally and
 * switch the contact to the new key ID. Each outcome shown, whether success, a rejected answer, an
 * upload error or an exception, clears the contact's entry in updateKeyMap.
 */
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt;
using LorraRex.Util;
using System;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace LorraRex.Messages
{
    internal partial class SendMessageManager
    {
        /// <summary>
        /// A thin wrapper that passes 0 as SendMsg's first argument and keeps the others as given.
        /// </summary>
        private static void SendPayloadMessage(string account, string payload, MqttMessage.MessageType type)
        {
            SendMsg(0, payload, account, type);
        }

        // The contact's public key has come (CreateNewKey): the new chat key goes to the server, encrypted for the
        // contact and for this account, and is kept as the key this account sends with.
        private static void VerifyKey(long keyID, string newAesKey, string keyHash, Contact contact, object data)
        {
            try
            {
                JsonObject jsonObject = data as JsonObject;
                // Any answer code other than 1 ends the attempt here, and the flag is still
                // cleared.
                if (CommonUtil.GetIntFromJson(jsonObject, "code", 0) != 1)
                {
                    updateKeyMap[contact.AccountName] = false;
                    return;
                }
                // If "response" or its "key" is missing, this line throws and the catch below
                // clears the flag.
                string contactPublicKey = CommonUtil.GetJsonObjectFromJson(jsonObject, "response")["key"].ToString();
                string contactEncodedKey;
                // The using block disposes the RSA provider once the AES key is encrypted.
                using (RSACryptoServiceProvider publicKey = SecureUtil.DecodeRSAPublicKey(contactPublicKey))
                {
                    contactEncodedKey = SecureUtil.EncodeAESKey(newAesKey, publicKey);
                }
                string myEncodedKey;
                // The second copy uses this account's own public key from the settings, so the
                // same AES key also exists in a form this account can decrypt.
                using (RSACryptoServiceProvider publicKey = SecureUtil.DecodeRSAPublicKey(DataManager.GetInstance().GetSetting(SettingKeys.PublicKey)))
                {
                    myEncodedKey = SecureUtil.EncodeAESKey(newAesKey, publicKey);
                }

                // The contact's copy is uploaded first. This account's copy is sent only from
                // inside its success callback, so a failed first upload never sends the second.
                AccountManager.GetInstance().SetChatKey(result =>
                {
                    AccountManager.GetInstance().SetChatKey(response =>
                    {
                        // Saving comes only after both uploads succeed, so the local key and the
                        // new encode hash ID are never set for a key the server lacks.
                        DBManager.GetInstance().SaveContactKey(contact.ID, 1, keyID, newAesKey);
                        DBManager.GetInstance().UpdateContactEncodeHashID(contact.ID, keyID);
                        // Updating the in-memory contact makes later sends use keyID without
                        // reloading the contact.
                        contact.EncodeHashID = keyID;
                        updateKeyMap[contact.AccountName] = false;
                    }, error =>
                    {
                        updateKeyMap[contact.AccountName] = false;
                    }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token),
                    DataManager.GetInstance().GetAccount(), myEncodedKey, keyID, 1, keyHash, contact.AccountName);
                }, error =>
                {
                    updateKeyMap[contact.AccountName] = false;
                }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token),
                contact.AccountName, contactEncodedKey, keyID, 1, keyHash, contact.AccountName);
            }
            catch (Exception e)
            {
                // Exceptions thrown before the uploads start land here.
                updateKeyMap[contact.AccountName] = false;
                LogUtil.GetInstance().Debug(typeof(SendMessageManager), "VerifyKey error: " + e.Message);
            }
        }
    }
}
