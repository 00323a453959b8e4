/*
 * Chooses the key used to encrypt messages to a contact and, in the background, sets up a
 * post-quantum (PQ) contact key when both sides support it. CheckContactKey returns a group AES
 * key for secret groups, a stored key for bots, or otherwise the stored classic key, which is
 * replaced by a PQ key once one exists for the contact's PQKeyVersion. When no PQ key is
 * available, CheckCreatePQKey asks the server for an encapsulated key and passes the reply to
 * HandleGetEncapedKey. Error codes 716 or 701 instead lead CreateNewPQKey to build fresh secrets
 * and UploadEncapedKey to publish them. Each path that stores a key calls SavePQKey and writes
 * PQKeyVersion, and PQVersion when it changed, both to the database and to the in-memory Contact.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using LorraRex.Api.Account;
using LorraRex.Api.Net;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;

namespace LorraRex.Messages
{
	partial class SendMessageManager
	{
		/// <summary>
		/// Returns the key to encrypt with for this contact, or null. The secret-group and bot
		/// branches return early, so they never get a PQ key. For bots, a missing key only starts a
		/// bot-info fetch, and null is returned for this call.
		/// </summary>
		public static ContactKey CheckContactKey(Contact contact)
		{
			// Define new variable
			ContactKey contactKey = null;

			//Is encrypt the Sercret Messages in SecretGroup 
			if (contact.IsSecretBase())
			{
				string aesKey = DataManager.GetInstance().GetGroupAesKey(CommonUtil.GetTxtNum(contact.AccountName)); // Get AES From DataManager
				// The group AES key is wrapped in a ContactKey with the other fields set as given;
				// no stored contact key is read in this case.
				contactKey = new ContactKey(0, 6, aesKey, 0, 0, 0, 0);
				return contactKey;
			}

			//Is encrypt the Bot Info in General chat room
			if (contact.IsBotAccount())
			{
				contactKey = DataManager.GetInstance().GetContactKey(contact.ID, contact.EncodeHashID, 1);

				if (contactKey == null)
				{
					GetMessageManager.GetInstance().GetBotInfo(contact.AccountName);
				}

				return contactKey;
			}

			// The rotation test below short-circuits. When EncodeHashID is 0 or no key is stored,
			// the first clause is true, so SendCount and CreateDate are never read on a null key.
			// Otherwise the key is replaced after more than 300 sends, or when it is older than
			// 5184000000 ms, which is 60 days (5184000000 / 86400000).
			contactKey = DataManager.GetInstance().GetContactKey(contact.ID, contact.EncodeHashID, 1);

			//Check to CreateNewKey
			if (!(contact.EncodeHashID != 0 && contactKey != null) || contactKey.SendCount > 300 || (contactKey.CreateDate > 0 &&
				TimeUtil.GetCurrentMilliseconds() - contactKey.CreateDate > 5184000000L))
			{
				// contactKey is not reassigned after this call, so the key read above is what gets
				// returned unless a PQ key overrides it below.
				CreateNewKey(contact);
			}

			// Check whether create PQLKey or not
			ContactPQKey contactPQKey = CheckContactPQKey(contact);

			// A PQ key, when one is found, takes precedence over the classic key; it is wrapped
			// with an empty string and the contact ID.
			if (contactPQKey != null)
			{
				contactKey = new ContactKey(contactPQKey, "", contact.ID);
			}

			return contactKey;
		}

		/// <summary>
		/// Returns the stored PQ key only when all of these hold: PQ encryption is on, both the
		/// contact and the local account report a PQ version above 0, and a key exists for the
		/// contact's PQKeyVersion. In every other case it returns null. Where creation is started,
		/// that work finishes asynchronously, so the caller uses the classic key this time.
		/// </summary>
		private static ContactPQKey CheckContactPQKey(Contact contact)
		{
			if (ConstantUtil.TURN_OFF_PQ_ENCRYPT == true)
			{
				return null;
			}

			//Get PQKey
			ContactPQKey contactPQKey = null;
			if (contact.PQVersion > 0 && DataManager.GetInstance().GetPQVersion() > 0)
			{
				if (contact.PQKeyVersion > 0)
				{
					//Get PQKeyVersion from Model
					contactPQKey = DataManager.GetInstance().GetContactPQKey(contact.AccountName, contact.PQKeyVersion);

					// Clearing the stored version to 0 before requesting a new key keeps the
					// database from pointing at a key that is not stored.
					if (contactPQKey == null)
					{
						//Remove PQ key from DB to try to create again
						DBManager.GetInstance().UpdateContactPQKeyVersion(contact.ID, 0);

						//Create PQ Key
						CheckCreatePQKey(contact);
					}
				}
				else
				{
					CheckCreatePQKey(contact);
				}
			}

			return contactPQKey;
		}

		/// <summary>
		/// Requests the encapsulated key for this contact from the server using the account and
		/// token. A reply with no error-code field counts as success because the default is 1. An
		/// HTTP 400 body carrying code 716 or 701 starts building a new key. Other statuses, other
		/// codes, and any failure while reading the error body are only logged.
		/// </summary>
		private static void CheckCreatePQKey(Contact contact)
		{
			// Create PQKey
			AccountManager.GetInstance().GetEncapedKey((object data) => {
				LogUtil.GetInstance().Debug(typeof(SendMessageManager), "success : " +
					JsonNodeExtensions.ToRelaxedJson(data as JsonObject));

				// convert data to Json
				JsonObject responseJson = data as JsonObject;

				// Get isSuccess value
				int isSuccess = CommonUtil.GetIntFromJson(responseJson, CommonKeys.COMMON_ERR_CODE_KEY, 1);
				if (isSuccess == 1)
				{
					HandleGetEncapedKey(responseJson, contact);
				}
			}, (System.Exception error) => {
				try
				{
					int status = NetUtil.GetInstance().GetHttpStatus(error as WebException);
					if (status == 400)
					{
						// Get ErrorCode from resonse
						String responseData = new StreamReader((error as WebException)?.Response?.GetResponseStream()).ReadToEnd();
						JsonObject responseObj = JsonNode.Parse(responseData) as JsonObject;
						int errorCode = CommonUtil.GetIntFromJson(responseObj, CommonKeys.COMMON_ERR_CODE_KEY, 0);
						LogUtil.GetInstance().Debug(typeof(FileManager), "failure Code : " + errorCode + ", reason : " + error.Message);

						// Versions not synced or No public key --> replace Key
						if (errorCode == 716 || errorCode == 701)
						{
							CreateNewPQKey(contact);
						}
					}
					else
					{
						LogUtil.GetInstance().Debug(typeof(FileManager), "failure status : " + status + ", reason : " + error.Message);
					}
				}
				catch (Exception e)
				{
					LogUtil.GetInstance().Debug(typeof(NetUtil), "OnRequestGetUrlsFail : " + error.Message);
				}

			}, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), contact.AccountName);
		}

		/// <summary>
		/// Derives the shared PQ secrets from the server reply, choosing the branch by the
		/// is-creator flag. Both branches store the version pair with the local side first and the
		/// peer second, and record the peer's version as contact.PQVersion. The creator stores
		/// (creator, receiver) and takes the receiver's version; the receiver stores (receiver,
		/// creator) and takes the creator's. The key version is the sum of both, e.g. creator 3 and
		/// receiver 5 give 8 on both devices. Any exception, or an empty secret, leaves the result
		/// null.
		/// </summary>
		public static ContactPQKey HandleGetEncapedKey(JsonObject response, Contact contact)
		{
			ContactPQKey contactPQKey = null;
			try
			{
				if (CommonUtil.GetBoolFromJson(response, CommonKeys.ENCAPED_KEY_IS_CREATOR_KEY, false)) // T = creator
				{
					//KemDecap
					String creatorCipher = CommonUtil.GetStringFromJson(response, CommonKeys.ENCAPED_KEY_CREATOR_CIPHER, "");
					// The creator's own cipher is decapsulated with the local KEM private key.
					// This gives the hex secret from which KeyShuffle derives the two AES inputs
					// that unlock encryptedSecret, mirroring the encryption done in
					// CreateNewPQKey.
					String kemSecret = SecureUtil.KemDecapAsHexString(DataManager.GetInstance().GetKemPrivateKey(), creatorCipher);
					if (kemSecret == string.Empty)
					{
						LogUtil.GetInstance().Debug(typeof(NetUtil), "kemCreatorSecret is empty!!");
						return contactPQKey;
					}

					//AESKey shuffling
					String encryptedSecret = CommonUtil.GetStringFromJson(response, CommonKeys.ENCAPED_KEY_ENCRYPTED_KEY_CREATOR, "");
					String[] aesKeys = SecureUtil.KeyShuffle(kemSecret,
						SecureUtil.ByteToSHA1(Encoding.GetEncoding(CommonKeys.UTF_8).GetBytes("KEY_SHUFFLE_SALT_PLACEHOLDER")).ToLower());
					// The decrypted value is the KEM secret that CreateNewPQKey encapsulated to
					// the receiver, so creator and receiver end up storing the same KEM secret.
					String pqkemKey = SecureUtil.DecryptAESMessage(SecureUtil.ConvertHexStringToByte(aesKeys[0]), SecureUtil.ConvertHexStringToByte(aesKeys[1]), encryptedSecret);

					//ECDH
					String publicKeyEcdh = CommonUtil.GetStringFromJson(response, CommonKeys.ENCAPED_KEY_PUBLIC_KEY_ECDH, "");
					String ecdhSecret = SecureUtil.GenerateECDHSecret(DataManager.GetInstance().GetECDHPrivateKey(), publicKeyEcdh);

					if (pqkemKey == string.Empty || ecdhSecret == string.Empty)
					{
						LogUtil.GetInstance().Debug(typeof(NetUtil), "pqkemKey-2 , ecdhSecret-2 empty : " + (pqkemKey == string.Empty) + ", " + (ecdhSecret == string.Empty));
						return contactPQKey;
					}

					//Save PQLKEY to DB
					long pqVersionCreator = CommonUtil.GetLongFromJson(response, CommonKeys.ENCAPED_KEY_PQ_VERSION_CREATOR, 0);
					long pqVersionReceiver = CommonUtil.GetLongFromJson(response, CommonKeys.ENCAPED_KEY_PQ_VERSION_RECEIVER, 0);
					long pqKeyVersion = pqVersionCreator + pqVersionReceiver;
					DBManager.GetInstance().SavePQKey(contact.AccountName, pqKeyVersion, pqkemKey, ecdhSecret, pqVersionCreator, pqVersionReceiver);

					//Update Ver to ContactInfo
					DBManager.GetInstance().UpdateContactPQKeyVersion(contact.ID, pqKeyVersion);
					contact.PQKeyVersion = pqKeyVersion;

					// Case of receiver version is changed.
					if (contact.PQVersion != pqVersionReceiver)
					{
						contact.PQVersion = pqVersionReceiver;
						DBManager.GetInstance().UpdateContactPQVersion(contact.ID, pqVersionReceiver);
					}

					//Add Data to method
					contactPQKey = new ContactPQKey(contact.AccountName, pqKeyVersion, pqkemKey, ecdhSecret, pqVersionCreator, pqVersionReceiver);
				}
				else
				{
					// Case of receiver

					//KemDecap
					String cipher = CommonUtil.GetStringFromJson(response, CommonKeys.ENCAPED_KEY_CIPHER, "");
					// The receiver decapsulates its cipher directly with KemDecap rather than the
					// hex variant, and no AES step is needed.
					String kemSecret = SecureUtil.KemDecap(DataManager.GetInstance().GetKemPrivateKey(), cipher);

					//ECDH
					String publicKeyEcdh = CommonUtil.GetStringFromJson(response, CommonKeys.ENCAPED_KEY_PUBLIC_KEY_ECDH, "");
					String ecdhSecret = SecureUtil.GenerateECDHSecret(DataManager.GetInstance().GetECDHPrivateKey(), publicKeyEcdh);

					if (kemSecret == string.Empty || ecdhSecret == string.Empty)
					{
						LogUtil.GetInstance().Debug(typeof(NetUtil), "pqkemKey-1 , ecdhSecret-1 empty : " + (kemSecret == string.Empty) + ", " + (ecdhSecret == string.Empty));
						return contactPQKey;
					}

					//Save PQLKEY DB
					long pqVersionCreator = CommonUtil.GetLongFromJson(response, CommonKeys.ENCAPED_KEY_PQ_VERSION_CREATOR, 0);
					long pqVersionReceiver = CommonUtil.GetLongFromJson(response, CommonKeys.ENCAPED_KEY_PQ_VERSION_RECEIVER, 0);
					long pqKeyVersion = pqVersionCreator + pqVersionReceiver;

					DBManager.GetInstance().SavePQKey(contact.AccountName, pqKeyVersion, kemSecret, ecdhSecret, pqVersionReceiver, pqVersionCreator);

					//Update Ver to ContactInfo
					DBManager.GetInstance().UpdateContactPQKeyVersion(contact.ID, pqKeyVersion);
					contact.PQKeyVersion = pqKeyVersion;

					// Case of receiver version is changed.
					if (contact.PQVersion != pqVersionCreator)
					{
						contact.PQVersion = pqVersionCreator;
						DBManager.GetInstance().UpdateContactPQVersion(contact.ID, pqVersionCreator);
					}

					//Add Data to method
					contactPQKey = new ContactPQKey(contact.AccountName, pqKeyVersion, kemSecret, ecdhSecret, pqVersionReceiver, pqVersionCreator);
				}
			}
			catch (Exception e)
			{
				LogUtil.GetInstance().Debug(typeof(NetUtil), "HandleGetEncapedKey-2 : " + e.Message);
			}

			// Once a key exists, messages that previously failed to decode for this contact are
			// retried with it.
			if (contactPQKey != null)
			{
				//Success to get or create PQLKEY
				ContactKey contactKey = new ContactKey(contactPQKey, "", contact.ID);

				//Decode and Put data To Model
				CheckDecodeMessages(contactKey);
			}

			return contactPQKey;
		}

		/// <summary>
		/// Loads this contact's failed-to-decode messages from the database using the new key's
		/// hash ID and key, and hands each one to the redo handler. It then dispatches one
		/// single-room message-arrived event for the room.
		/// </summary>
		private static void CheckDecodeMessages(ContactKey contactKey)
		{
			ChatRoom chatRoom = DataManager.GetInstance().GetOrCreateChatRoom(contactKey.PQKey.ContactName);

			//Get warning Messages to decode again
			List<Message> warningMessages = DBManager.GetInstance().DecodeDecodeFailMessage(contactKey.HashID, contactKey, 10, chatRoom, false);

			//Try to Decode the waringMessage
			for (int i = 0; i < warningMessages.Count; i++)
			{
				Mqtt.Handler.RedoHandler.GetInstance().handleDecodeMessage(warningMessages[i], chatRoom.AccountName, chatRoom);
			}

			// Indicates that the message has been changed.
			Mqtt.Event.MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_SINGLE, chatRoom, null), false);
		}

		/// <summary>
		/// Fetches the peer's PQ version, KEM public key and ECDH public key, then builds the key
		/// on a background task. It encapsulates one secret to the peer's KEM key and another to
		/// this account's own KEM key. The second secret, run through KeyShuffle, encrypts the
		/// first, so this account can later recover it by decapsulating creatorCipher, as
		/// HandleGetEncapedKey's creator branch does. Any empty result ends the task without
		/// uploading or storing anything.
		/// </summary>
		private static void CreateNewPQKey(Contact contact)
		{
			// Generate info to create PQKEY
			AccountManager.GetInstance().GetPublicKeyV4((object data) =>
			{
				JsonObject response = data as JsonObject;
				int isSuccess = CommonUtil.GetIntFromJson(response, CommonKeys.COMMON_ERR_CODE_KEY, 1);

				// As with the other server calls, a missing error-code field counts as success.
				if (isSuccess == 1)
				{
					Task.Factory.StartNew(() =>
					{
						long receiverPQVersion = CommonUtil.GetLongFromJson(response, CommonKeys.PUBLIC_KEY_GENERATE_PQ_VERSION);
						String kemPublicKey = CommonUtil.GetStringFromJson(response, CommonKeys.PUBLIC_KEY_GENERATE_KEM);
						String ecdhPublicKey = CommonUtil.GetStringFromJson(response, CommonKeys.PUBLIC_KEY_GENERATE_ECDH);

						//Make PQLKEY
						//KemEncap
						Tuple<String, String> kemInfoReceiver = SecureUtil.KemEncap(kemPublicKey);
						if (kemInfoReceiver.Item1 == string.Empty || kemInfoReceiver.Item2 == string.Empty)
						{
							return;
						}
						String receiverKemSecret = kemInfoReceiver.Item1;
						String receiverCipher = kemInfoReceiver.Item2;

						// This encapsulation targets the account's own KEM public key from
						// settings, not the peer's.
						Tuple<String, String> kemInfoCreator = SecureUtil.KemEncapAsHexString(DataManager.GetInstance().GetSetting(SettingKeys.KemPublicKey));
						String creatorKemHexSecret = kemInfoCreator.Item1;
						String creatorCipher = kemInfoCreator.Item2;

						if (creatorKemHexSecret == string.Empty || creatorCipher == string.Empty)
						{
							return;
						}

						//AESShuffling
						String[] aesKeys = SecureUtil.KeyShuffle(creatorKemHexSecret,
							SecureUtil.ByteToSHA1(Encoding.GetEncoding(CommonKeys.UTF_8).GetBytes("KEY_SHUFFLE_SALT_PLACEHOLDER")).ToLower());
						String encryptedSecret = SecureUtil.EncryptAESMessage(SecureUtil.ConvertHexStringToByte(aesKeys[0]), SecureUtil.ConvertHexStringToByte(aesKeys[1]), receiverKemSecret);
						if (encryptedSecret == string.Empty)
						{
							return;
						}

						//ECDH
						String ecdhSecret = SecureUtil.GenerateECDHSecret(DataManager.GetInstance().GetECDHPrivateKey(), ecdhPublicKey);
						if (ecdhSecret == string.Empty)
						{
							return;
						}

						//Upload Key to Server
						long myPQVersion = DataManager.GetInstance().GetPQVersion();

						// Nothing is saved locally at this point; UploadEncapedKey stores the key
						// only after the server accepts it.
						UploadEncapedKey(contact, receiverKemSecret, ecdhSecret, receiverCipher,
							receiverPQVersion, creatorCipher, myPQVersion, encryptedSecret);
					});
				}
			},
			(System.Exception error) =>
			{
				LogUtil.GetInstance().Debug(typeof(SendMessageManager), "failure : " + error.Message);
			}, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), contact.AccountName, 1, 1, 1);
		}

		/// <summary>
		/// Sends both ciphers, both versions and the encrypted secret to the server. On a success
		/// reply it stores kemSecret, the secret encapsulated to the peer, with the creator version
		/// first, matching HandleGetEncapedKey's creator branch. Failures are only logged, with the
		/// error code read from the body on HTTP 400, so no key is stored and no retry starts here.
		/// </summary>
		private static void UploadEncapedKey(Contact contact, String kemSecret, String ecdhSecret, String cipher,
			long receiverPQVersion, String creatorCipher, long creatorPQVersion, String encryptedSecret)
		{
			AccountManager.GetInstance().SetEncapedKey((object data) =>
			{
				LogUtil.GetInstance().Debug(typeof(SendMessageManager), "success : " +
					JsonNodeExtensions.ToRelaxedJson(data as JsonObject));

				JsonObject responseJson = data as JsonObject;
				int isSuccess = CommonUtil.GetIntFromJson(responseJson, CommonKeys.COMMON_ERR_CODE_KEY, 1);

				if (isSuccess == 1)
				{
					//Save Key with Update Ver
					long pqKeyVer = creatorPQVersion + receiverPQVersion;
					DBManager.GetInstance().SavePQKey(contact.AccountName, pqKeyVer, kemSecret, ecdhSecret,
						creatorPQVersion, receiverPQVersion);

					//Update Ver to ContactInfo
					DBManager.GetInstance().UpdateContactPQKeyVersion(contact.ID, pqKeyVer);
					contact.PQKeyVersion = pqKeyVer;
					// Case of receiver version is changed.
					if (contact.PQVersion != receiverPQVersion)
					{
						contact.PQVersion = receiverPQVersion;
						DBManager.GetInstance().UpdateContactPQVersion(contact.ID, receiverPQVersion);
					}
					
				}
			},
			(System.Exception error) =>
			{
				try
				{
					int status = NetUtil.GetInstance().GetHttpStatus(error as WebException);
					if (status == 400)
					{
						// Get ErrorCode from resonse
						String responseData = new StreamReader((error as WebException).Response.GetResponseStream()).ReadToEnd();
						JsonObject responseObj = JsonNode.Parse(responseData) as JsonObject;
						int errorCode = CommonUtil.GetIntFromJson(responseObj, CommonKeys.COMMON_ERR_CODE_KEY, 0);
						LogUtil.GetInstance().Debug(typeof(FileManager), "failure Code : " + errorCode + ", reason : " + error.Message);
					}
					else
					{
						LogUtil.GetInstance().Debug(typeof(FileManager), "failure status : " + status + ", reason : " + error.Message);
					}
				}
				catch (Exception e)
				{
					LogUtil.GetInstance().Debug(typeof(NetUtil), "OnRequestGetUrlsFail : " + error.Message);
				}
			}, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), contact.AccountName,
			cipher, receiverPQVersion, creatorCipher, creatorPQVersion, encryptedSecret);
		}
	}
}
