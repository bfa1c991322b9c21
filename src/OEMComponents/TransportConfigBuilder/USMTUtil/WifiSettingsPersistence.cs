/*
 * Saves a list of Wi-Fi network settings to a file and reads it back; each file is a fixed
 * 128-byte header followed by a protocol buffer payload. FlushToFile turns each WifiNetworkMapper
 * into a protobuf message through AsByteArray, which encrypts non-empty passwords with MBoxCipher
 * and maps security types. It then puts a header in front holding two version numbers and a salted
 * hash of the payload. ExtractFromFile reverses the path: VerifyWifiSettingsHeader strips and
 * checks the header, and ExtractFromByteArray parses the payload, decrypts passwords and maps
 * security back. A file loads only if both versions match exactly and the hash fits the payload.
 */
namespace USMTUtils
{
	using CryptoUtilities;
	using Google.ProtocolBuffers;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;
	using utilities;
	using NTCore;
	using ServiceOS.NetworkSvc;

	/// <summary>
	/// Protobuffer header for wifi settings
	/// </summary>
	public class WifiSettingsHeader
	{
		// The major version
		public uint MajorVersion = 0;

		// The minor version
		public uint MinorVersion = 0;

		// The length of Hash data
		public uint HashDataLength = 0;

		// The Hash data
		public byte[] HashData = null;
	}

	/// <summary>
	/// Persistence of wifi settings by using Google Protocol Buffer
	/// </summary>
	public static class GProtoBufferPersistableWifiSettings
	{
		// The lenth of header, we chose to use the fixed length header as it more easy to handle
		public const int WifiSettingsHeaderLength = 1 * 128;

		// Major version changle if it's not backward compatible
		public const uint WifiSettingsHeaderMajorVersion = 1;

		// Minor version changle if it's backward compatible
		public const uint WifiSettingsHeaderMinorVersion = 0;

		/// <summary>
		/// Generate prefix header for the given rawdata
		/// </summary>
		/// <param name="rawData"> raw data to generate the header</param>
		/// <returns>header data</returns>
		private static byte[] GenerateWifiSettingsPrefixHeader(byte[] rawData)
		{
			LogWrapper.Logger.Info("Enter GenerateWifiSettingsPrefixHeader");
			// Null input, which AsByteArray returns for an empty list or a serialization error,
			// produces no header.
			if (rawData != null)
			{
				try
				{
					WifiSettingsHeader wifiSettingsHeader = new WifiSettingsHeader();
					// The buffer is exactly 128 bytes and zero-filled, so bytes the fields do not
					// cover stay zero. A MemoryStream over an existing array cannot grow, so a
					// hash longer than 116 bytes (128 minus three 4-byte fields) makes the write
					// throw and the method return null.
					byte[] headerData = new byte[WifiSettingsHeaderLength];

					wifiSettingsHeader.MajorVersion = WifiSettingsHeaderMajorVersion;
					wifiSettingsHeader.MinorVersion = WifiSettingsHeaderMinorVersion;
					// The hash covers only the payload, not the header, and is what
					// VerifyHashWithSalt checks on load.
					wifiSettingsHeader.HashData = HashUtility.ComputeHashWithSalt(rawData, null);
					wifiSettingsHeader.HashDataLength = (uint)wifiSettingsHeader.HashData.Length;

					// BinaryWriter writes each uint as 4 little-endian bytes: major at offset 0,
					// minor at 4, hash length at 8 and hash bytes from 12.
					// VerifyWifiSettingsHeader must read them back in this same order.
					using (BinaryWriter bw = new BinaryWriter(new MemoryStream(headerData)))
					{
						bw.Write(wifiSettingsHeader.MajorVersion);
						bw.Write(wifiSettingsHeader.MinorVersion);
						bw.Write(wifiSettingsHeader.HashDataLength);
						bw.Write(wifiSettingsHeader.HashData);
					}

					LogWrapper.Logger.Info("Leave GenerateWifiSettingsPrefixHeader with headered data");
					return headerData;
				}
				catch (Exception ex)
				{
					LogWrapper.Logger.Fatal("GenerateWifiSettingsPrefixHeader failed with exception :" + ex.ToString());
				}
			}

			LogWrapper.Logger.Info("Leave GenerateWifiSettingsPrefixHeader with null");
			return null;
		}

		/// <summary>
		/// Verify prefix header for the given rawdata
		/// </summary>
		/// <param name="rawData">rawData to verify</param>
		/// <returns>data exclude header</returns>
		private static byte[] VerifyWifiSettingsHeader(byte[] rawData)
		{
			LogWrapper.Logger.Info("Enter VerifyWifiSettingsHeader");
			if (rawData != null)
			{
				try
				{
					// The payload size is the file size minus the fixed header. A file shorter
					// than 128 bytes makes this size negative, which throws and ends in the catch
					// with a null result.
					byte[] returnRawData = new byte[rawData.Length - WifiSettingsHeaderLength];

					WifiSettingsHeader wifiSettingsHeader = new WifiSettingsHeader();

					using (BinaryReader br = new BinaryReader(new MemoryStream(rawData)))
					{
						wifiSettingsHeader.MajorVersion = br.ReadUInt32();
						wifiSettingsHeader.MinorVersion = br.ReadUInt32();
						wifiSettingsHeader.HashDataLength = br.ReadUInt32();
						// Only the header fields are read here. The payload always begins at
						// offset 128 whatever the hash length, so the zero padding between them is
						// skipped.
						wifiSettingsHeader.HashData = br.ReadBytes((int)wifiSettingsHeader.HashDataLength);
					}

					LogWrapper.Logger.Info("WifiSettingsHeader MajorVersion : " + wifiSettingsHeader.MajorVersion.ToString());
					LogWrapper.Logger.Info("WifiSettingsHeader MinorVersion : " + wifiSettingsHeader.MinorVersion.ToString());
					LogWrapper.Logger.Info("WifiSettingsHeader HashDataLength : " + wifiSettingsHeader.HashDataLength.ToString());

					// Example: a 428-byte file gives a 300-byte payload copied from offset 128
					// into position 0.
					Array.Copy(rawData, WifiSettingsHeaderLength, returnRawData, 0, rawData.Length - WifiSettingsHeaderLength);

					// Both versions must equal the current constants exactly, so a file with any
					// other minor version is rejected as well, and the stored hash must verify
					// against the copied payload.
					if (wifiSettingsHeader.MajorVersion == GProtoBufferPersistableWifiSettings.WifiSettingsHeaderMajorVersion
					    && wifiSettingsHeader.MinorVersion == GProtoBufferPersistableWifiSettings.WifiSettingsHeaderMinorVersion
					    && HashUtility.VerifyHashWithSalt(wifiSettingsHeader.HashData, returnRawData))
					{
						LogWrapper.Logger.Info("Leave VerifyWifiSettingsHeader with verified data");
						return returnRawData;
					}
				}
				catch (Exception ex)
				{
					LogWrapper.Logger.Fatal("VerifyWifiSettingsHeader failed with exception :" + ex.ToString());
				}
			}

			LogWrapper.Logger.Info("Leave VerifyWifiSettingsHeader with null");
			return null;
		}

		/// <summary>
		/// Extract wifi settings from the given wifiSettings file
		/// </summary>
		/// <param name="fileFullPath">wifiSettings file which contains Persistable data</param>
		/// <param name="wifiSettings">wifi settings</param>
		/// <returns>true if successfully extracted otherwise false</returns>
		public static bool ExtractFromFile(String fileFullPath, out List<WifiNetworkMapper> wifiSettings)
		{
			LogWrapper.Logger.Info("WifiSettings ExtractFromFile enter");

			// Set first so that a missing file or an unreadable header hands back null.
			wifiSettings = null;

			bool isSuccessful = true;

			if (!File.Exists(fileFullPath))
			{
				isSuccessful = false;
				LogWrapper.Logger.Error("Wifi Settings file doesn't exist! Path:" + fileFullPath);
			}

			if (isSuccessful)
			{
				try
				{
					// Read errors and any exception from the steps below end in the catch and give
					// false.
					byte[] originalBytes = File.ReadAllBytes(fileFullPath);

					originalBytes = VerifyWifiSettingsHeader(originalBytes);

					if (originalBytes != null)
					{
						// This can return false while still filling wifiSettings, when only some
						// stored passwords failed to decrypt.
						isSuccessful = ExtractFromByteArray(originalBytes, out wifiSettings);

						if (isSuccessful && wifiSettings != null)
						{
							LogWrapper.Logger.Info("Extracted Wifi Settings successfully: UsersNum:" + wifiSettings.Count);
						}
					}
					else
					{
						LogWrapper.Logger.Fatal("Failed to verified the hash value of Wifi Settings data.");
						isSuccessful = false;
					}
				}
				catch (Exception ex)
				{
					LogWrapper.Logger.Error("Failed to ReadAllBytes from Wifi Settings file! File:" + fileFullPath + ", Exception:" + ex);
					isSuccessful = false;
				}
			}

			LogWrapper.Logger.Debug("ExtractFromFile isSuccessful:" + isSuccessful.ToString());
			return isSuccessful;
		}

		/// <summary>
		/// Transform a file bytes into a list of persistent Wifi Settings
		/// </summary>
		/// <param name="originalBytes">byte array of the persistent wifi setting list</param>
		/// <param name="wifiSettings">.out list that contains the wifi setting values</param>
		/// <returns>true if extracted successfully</returns>
		private static bool ExtractFromByteArray(byte[] originalBytes, out List<WifiNetworkMapper> wifiSettings)
		{
			LogWrapper.Logger.Info("ExtractFromByteArray enter");

			wifiSettings = null;
			bool isSuccessful = true;

			WifiSettingsProtobuf.WifiSettingList.Builder wifiSettingsBuilder = WifiSettingsProtobuf.WifiSettingList.CreateBuilder();

			WifiSettingsProtobuf.WifiSettingList wifiSettingList;
			try
			{
				// MergeFrom parses the whole payload; malformed bytes throw and make the method
				// return false with a null list.
				wifiSettingList = wifiSettingsBuilder.MergeFrom(originalBytes).Build();
			}
			catch (Exception ex)
			{
				LogWrapper.Logger.Error("ExtractFromByteArray wifiSettingsBuilder.MergeFrom failed! Exception:" + ex);
				return false;
			}

			IList<WifiSettingsProtobuf.WifiSetting> wifiSettingPersistableCollection = wifiSettingList.WifiSettingsList;

			// A null collection is logged, but the method still returns true with a null out
			// value.
			if (wifiSettingPersistableCollection == null)
			{
				wifiSettings = null;
				LogWrapper.Logger.Error("ExtractFromByteArray wifi settings can't be found from wifiSettings file!");
			}
			else
			{
				List<WifiNetworkMapper> tempWifiSettings = new List<WifiNetworkMapper>();

				foreach (WifiSettingsProtobuf.WifiSetting wifiSettingPersistable in wifiSettingPersistableCollection)
				{
					string plainTextPassword = null;

					// A stored password that cannot be decrypted drops that whole entry and marks
					// the result as failed. The loop goes on, so the remaining networks are still
					// returned. An absent or empty password field leaves the password null.
					if (wifiSettingPersistable.Password?.Length > 0 && !DecryptString(wifiSettingPersistable.Password.ToByteArray(), out plainTextPassword))
					{
						isSuccessful = false;
						continue;
					}

					WifiNetworkMapper wifiSetting = new WifiNetworkMapper(); 
					{
						wifiSetting.SSID = wifiSettingPersistable.SSID;
						wifiSetting.Password = plainTextPassword;
						plainTextPassword = null;
						wifiSetting.AutoConnect = wifiSettingPersistable.AutoConnect;
						wifiSetting.Security = ConvertSecurityProto2Win(wifiSettingPersistable.Security);
						wifiSetting.IsHidden = wifiSettingPersistable.IsHidden;
					}

					tempWifiSettings.Add(wifiSetting);
				}

				wifiSettings = tempWifiSettings;
			}

			LogWrapper.Logger.Debug("ExtractFromByteArray isSuccessful:" + isSuccessful.ToString());
			return isSuccessful;
		}

		/// <summary>
		/// Flush a list of Wifi settings to a given file
		/// </summary>
		/// <param name="fileFullPath">the Wifi setting file full path</param>
		/// <param name="wifiSettings">a list of wifi settings</param>
		/// <returns>true if flushed successfully</returns>
		public static bool FlushToFile(string fileFullPath, List<WifiNetworkMapper> wifiSettings)
		{
			LogWrapper.Logger.Info("FlushToFile enter");

			// Null or empty lists and empty paths are refused before any file is opened, so an
			// existing file keeps its content.
			if (wifiSettings == null || wifiSettings.Count <= 0 || string.IsNullOrEmpty(fileFullPath))
			{
				LogWrapper.Logger.Warn("FlushToFile failed for privacy settings Profiles is null or fileFullPath is empty!");
				return false;
			}

			bool isSuccessful = true;

			//check if the target directory there
			FileInfo fileInfo = new FileInfo(fileFullPath);

			// Only the existence of the parent directory is checked; it is not created here.
			if (!fileInfo.Directory.Exists)
			{
				LogWrapper.Logger.Error("Directory for flush file doesn't exist! File:" + fileFullPath);
				return false;
			}

			if (isSuccessful)
			{
				// AsByteArray returns null for an empty list or a serialization error. The header
				// is built from these same bytes, so its hash matches the payload written after
				// it.
				byte[] rawData = AsByteArray(fileFullPath, wifiSettings);

				byte[] headeredData = GenerateWifiSettingsPrefixHeader(rawData);

				if (rawData == null)
				{
					LogWrapper.Logger.Error("Failed to flush system' profile to file since AsByteArray failed.");
					isSuccessful = false;
				}

				if (isSuccessful)
				{
					// Reset so that the result becomes true only once both writes have completed.
					isSuccessful = false;
					try
					{
						// FileMode.Create replaces an existing file or makes a new one. Writing
						// the header and then the payload gives a file of 128 plus the payload
						// length in bytes, the layout VerifyWifiSettingsHeader expects.
						using (BinaryWriter bw = new BinaryWriter(new FileStream(fileFullPath, FileMode.Create)))
						{
							try
							{
								bw.Write(headeredData);
								bw.Write(rawData);
								isSuccessful = true;
							}
							catch (Exception ex)
							{
								LogWrapper.Logger.Error("Failed to write bytes to privacy setting file! File:" + fileFullPath + ", Exception:" + ex);
							}
						}
					}
					catch (Exception ex)
					{
						LogWrapper.Logger.Error("Failed to open User privacy setting to write! File:" + fileFullPath + ", Exception:" + ex);
					}
				}
			}

			if (isSuccessful && wifiSettings != null)
			{
				LogWrapper.Logger.Info("Flushed privacy setting successfully, userNum:" + wifiSettings.Count);
				if (wifiSettings.Count != 0)
				{
					wifiSettings.ForEach(user => LogWrapper.Logger.Info(user.ToString()));
				}
			}

			LogWrapper.Logger.Debug("FlushToFile isSuccessful:" + isSuccessful.ToString());
			return isSuccessful;
		}

		/// <summary>
		/// Transform a list of wifi settings into byte array, so that it can be persistent in a file.
		/// </summary>
		/// <param name="fileFullPath">the wifi setting file full path</param>
		/// <param name="wifiSettings">the persisting list of wifi settings</param>
		/// <returns>the byte array of the List of wifi settings</returns>
		private static byte[] AsByteArray(string fileFullPath, List<WifiNetworkMapper> wifiSettings)
		{
			// FatalIf only logs. The null case is handled again below, so the method returns null
			// instead of throwing.
			LogWrapper.Logger.FatalIf(wifiSettings == null, "AsByteArray wifi Settings Profiles is null!");

			WifiSettingsProtobuf.WifiSettingList.Builder wifiSettingsBuilder = WifiSettingsProtobuf.WifiSettingList.CreateBuilder();

			IList<WifiSettingsProtobuf.WifiSetting> tempWifiSettings;
			if (wifiSettings == null)
			{
				LogWrapper.Logger.Error("wifi Setting list can't be null to flush!");
				tempWifiSettings = null;
			}
			else
			{
				tempWifiSettings = new List<WifiSettingsProtobuf.WifiSetting>();
				foreach (WifiNetworkMapper wifiMapper in wifiSettings)
				{
					WifiSettingsProtobuf.WifiSetting.Builder wifiSettingPB = WifiSettingsProtobuf.WifiSetting.CreateBuilder();

					wifiSettingPB.SetSSID(wifiMapper.SSID);
					// Null or empty passwords leave the field unset, so they load back as null; an
					// empty string is therefore null after a save and load.
					if (!string.IsNullOrEmpty(wifiMapper.Password))
					{
						// The field holds MBoxCipher output bytes, never plain text, and
						// DecryptString undoes this on load.
						ByteString encryptedPassword = ByteString.CopyFrom(EncryptString(wifiMapper.Password));
						wifiSettingPB.SetPassword(encryptedPassword);
					}
					wifiSettingPB.SetAutoConnect(wifiMapper.AutoConnect);
					wifiSettingPB.SetSecurity(ConvertWifiSecurityWin2Proto(wifiMapper.Security));
					wifiSettingPB.SetIsHidden(wifiMapper.IsHidden);

					tempWifiSettings.Add(wifiSettingPB.Build());
				}

				wifiSettingsBuilder.AddRangeWifiSettings(tempWifiSettings);
			}

			byte[] bytes = null;
			// An empty list yields no payload, which FlushToFile treats as a failure.
			if (tempWifiSettings != null && tempWifiSettings.Count > 0)
			{
				try
				{
					bytes = wifiSettingsBuilder.Build().ToByteArray();
				}
				catch (Exception ex)
				{
					LogWrapper.Logger.Fatal("ToByteArray failed! Exception:" + ex);

					bytes = null;
				}

				LogWrapper.Logger.Info("AsByteArray bytes:" + (bytes == null ? "null" : bytes.Length.ToString()));
			}

			return bytes;
		}

		/// <summary>
		/// Convert security setting between protboufer and win32 api format.
		/// </summary>
		/// <param name="secPB">security settings(protobuf)</param>
		/// <returns>security settings(win32)</returns>
		private static WifiSecurity ConvertSecurityProto2Win(WifiSettingsProtobuf.WifiSecurity secPB)
		{
			WifiSecurity win;
			// Each of the four protobuf values maps to its same-named Windows value. Any other
			// value is logged and treated as WPA2PSK, so an unknown type does not stop loading.
			switch (secPB)
			{

				case WifiSettingsProtobuf.WifiSecurity.None:
					win = WifiSecurity.WIFI_SECURITY_NONE;
					break;
				case WifiSettingsProtobuf.WifiSecurity.WEP:
					win = WifiSecurity.WIFI_SECURITY_WEP;
					break;
				case WifiSettingsProtobuf.WifiSecurity.WPA2PSK:
					win = WifiSecurity.WIFI_SECURITY_WPA2PSK;
					break;
				case WifiSettingsProtobuf.WifiSecurity.WPAPSK:
					win = WifiSecurity.WIFI_SECURITY_WPAPSK;
					break;
				default:
					LogWrapper.Logger.Fatal("ConvertSecurityProto2Win failed. secPB:" + secPB);
					win = WifiSecurity.WIFI_SECURITY_WPA2PSK;
					break;
			}

			return win;
		}

		/// <summary>
		/// Mirror of ConvertSecurityProto2Win used when saving. A Windows security type outside the
		/// four known ones is stored as WPA2PSK and so loads back as WPA2PSK.
		/// </summary>
		private static WifiSettingsProtobuf.WifiSecurity ConvertWifiSecurityWin2Proto(WifiSecurity secWin)
		{

			WifiSettingsProtobuf.WifiSecurity pb;
			switch (secWin)
			{
				case WifiSecurity.WIFI_SECURITY_NONE:
					pb = WifiSettingsProtobuf.WifiSecurity.None;
					break;

				case WifiSecurity.WIFI_SECURITY_WEP:
					pb = WifiSettingsProtobuf.WifiSecurity.WEP;
					break;

				case WifiSecurity.WIFI_SECURITY_WPA2PSK:
					pb = WifiSettingsProtobuf.WifiSecurity.WPA2PSK;
					break;
				
				case WifiSecurity.WIFI_SECURITY_WPAPSK:
					pb = WifiSettingsProtobuf.WifiSecurity.WPAPSK;
					break;

				default:
					LogWrapper.Logger.Fatal("ConvertWifiSecurityWin2Proto failed. secWin:" + secWin);
					pb = WifiSettingsProtobuf.WifiSecurity.WPA2PSK;
					break;
			}

			return pb;
		}

		/// <summary>
		/// Encryption the given plain text
		/// </summary>
		/// <param name="plainText">plain text to encryption</param>
		/// <returns>encrypted bytes</returns>
		private static byte[] EncryptString(string plainText)
		{
			byte[] encryptedBytes = null;

			// Null or empty text gives null bytes without calling the cipher; AsByteArray already
			// skips such passwords.
			if (!string.IsNullOrEmpty(plainText))
			{
				encryptedBytes = MBoxCipher.GetInstance().Encrypt(plainText);

				// A null result from the cipher is only logged and is returned to the caller as
				// null.
				LogWrapper.Logger.FatalIf(encryptedBytes == null, "GProtoBufferPersistableWifiSettings.EncryptString Encrypt() failed!");
			}

			return encryptedBytes;
		}

		/// <summary>
		/// Decryption the given encrypted bytes
		/// </summary>
		/// <param name="encryptedBytes">encrypted bytes to decryption</param>
		/// <param name="decryptedString">out decrypted string</param>
		/// <returns>true if successfully</returns>
		private static bool DecryptString(byte[] encryptedBytes, out string decryptedString)
		{
			bool isSuccessful = false;
			decryptedString = null;

			// No bytes to decrypt counts as success with a null string, which matches an entry
			// saved without a password.
			if (encryptedBytes != null && encryptedBytes.Length > 0)
			{
				try
				{
					byte[] plainBytes = MBoxCipher.GetInstance().Decrypt(encryptedBytes);

					// FatalIf only logs the failure; the null check below still decides the
					// result.
					LogWrapper.Logger.FatalIf(plainBytes == null, "GProtoBufferPersistableWifiSettings.DecryptString DecryptData() failed!");

					if (plainBytes != null)
					{
						// The decrypted bytes are decoded as UTF-8 to rebuild the password text.
						decryptedString = Encoding.UTF8.GetString(plainBytes);
						isSuccessful = true;
					}
				}
				catch (Exception ex)
				{
					// Cipher exceptions are logged and give false, which makes
					// ExtractFromByteArray skip that entry.
					LogWrapper.Logger.Fatal("GProtoBufferPersistableWifiSettings.DecryptString failed with Exception: " + ex.ToString());
				}
			}
			else
			{
				isSuccessful = true;
			}

			return isSuccessful;
		}
	}
}
