namespace USMTUtils
{
	using Google.ProtocolBuffers;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using utilities;

	/// <summary>
	/// Protobuffer header for privacy settings registry
	/// </summary>
	public class PrivacySettingRegistryHeader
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
	/// Persistence of privacy settings registry by using Google Protocol Buffer
	/// </summary>
	public static class GProtoBufferPersistablePrivacySettingRegistry
	{
		// The lenth of header, we chose to use the fixed length header as it more easy to handle
		public const int PrivacySettingRegistryHeaderLength = 1 * 128;

		// Major version changle if it's not backward compatible
		public const uint PrivacySettingRegistryHeaderMajorVersion = 1;

		// Minor version changle if it's backward compatible
		public const uint PrivacySettingRegistryHeaderMinorVersion = 0;

		/// <summary>
		/// Generate prefix header for the given rawdata
		/// </summary>
		/// <param name="rawData"> raw data to generate the header</param>
		/// <returns>header data</returns>
		private static byte[] GeneratePrivacySettingRegistryPrefixHeader(byte[] rawData)
		{
			// Builds the fixed 128-byte header that goes before the protobuf payload on disk. The
			// layout is little-endian: major version at bytes 0-3, minor version at 4-7, hash
			// length at 8-11, and hash bytes from 12 on. The rest of the header stays zero.
			// Returns null for null input or on any exception.
			LogWrapper.Logger.Info("Enter GeneratePrivacySettingRegistryPrefixHeader");
			if (rawData != null)
			{
				try
				{
					PrivacySettingRegistryHeader privacySettingsHeader = new PrivacySettingRegistryHeader();
					// The MemoryStream wraps this fixed buffer and cannot grow. A hash longer than
					// 116 bytes (128 minus the 12 bytes of fields) makes the write throw, and the
					// method returns null. For example, a 32-byte hash fills bytes 12-43 and
					// leaves 84 zero bytes of padding.
					byte[] headerData = new byte[PrivacySettingRegistryHeaderLength];

					privacySettingsHeader.MajorVersion = PrivacySettingRegistryHeaderMajorVersion;
					privacySettingsHeader.MinorVersion = PrivacySettingRegistryHeaderMinorVersion;
					// The hash covers only the payload, never the header. That is why the reader
					// can hash the bytes after offset 128 by themselves.
					privacySettingsHeader.HashData = HashUtility.ComputeHashWithSalt(rawData, null);
					privacySettingsHeader.HashDataLength = (uint)privacySettingsHeader.HashData.Length;

					using (BinaryWriter bw = new BinaryWriter(new MemoryStream(headerData)))
					{
						bw.Write(privacySettingsHeader.MajorVersion);
						bw.Write(privacySettingsHeader.MinorVersion);
						bw.Write(privacySettingsHeader.HashDataLength);
						bw.Write(privacySettingsHeader.HashData);
					}

					LogWrapper.Logger.Info("Leave GeneratePrivacySettingRegistryPrefixHeader with headered data");
					return headerData;
				}
				catch (Exception ex)
				{
					LogWrapper.Logger.Fatal("GeneratePrivacySettingRegistryPrefixHeader failed with exception :" + ex.ToString());
				}
			}

			LogWrapper.Logger.Info("Leave GeneratePrivacySettingRegistryPrefixHeader with null");
			return null;
		}

		/// <summary>
		/// Verify prefix header for the given rawdata
		/// </summary>
		/// <param name="rawData">rawData to verify</param>
		/// <returns>data exclude header</returns>
		private static byte[] VerifyPrivacySettingRegistryHeader(byte[] rawData)
		{
			// Splits a file image into header and payload. Returns the payload only if both
			// versions match exactly and the stored hash verifies against it; otherwise returns
			// null. Any exception is logged and also gives null.
			LogWrapper.Logger.Info("Enter VerifyPrivacySettingRegistryHeader");
			if (rawData != null)
			{
				try
				{
					// An image shorter than 128 bytes gives a negative size here and throws, so a
					// truncated file ends up as null. An image of exactly 128 bytes gives an empty
					// payload.
					byte[] returnRawData = new byte[rawData.Length - PrivacySettingRegistryHeaderLength];

					PrivacySettingRegistryHeader privacySettingsHeader = new PrivacySettingRegistryHeader();

					using (BinaryReader br = new BinaryReader(new MemoryStream(rawData)))
					{
						privacySettingsHeader.MajorVersion = br.ReadUInt32();
						privacySettingsHeader.MinorVersion = br.ReadUInt32();
						privacySettingsHeader.HashDataLength = br.ReadUInt32();
						// If the stored length is larger than the data that is left, ReadBytes
						// returns fewer bytes instead of throwing, and the hash check decides. The
						// zero padding after the hash is never read.
						privacySettingsHeader.HashData = br.ReadBytes((int)privacySettingsHeader.HashDataLength);
					}

					LogWrapper.Logger.Info("PrivacySettingRegistryHeader MajorVersion : " + privacySettingsHeader.MajorVersion.ToString());
					LogWrapper.Logger.Info("PrivacySettingRegistryHeader MinorVersion : " + privacySettingsHeader.MinorVersion.ToString());
					LogWrapper.Logger.Info("PrivacySettingRegistryHeader HashDataLength : " + privacySettingsHeader.HashDataLength.ToString());

					Array.Copy(rawData, PrivacySettingRegistryHeaderLength, returnRawData, 0, rawData.Length - PrivacySettingRegistryHeaderLength);

					// The minor version must match as well, so any header version other than 1.0
					// is rejected.
					if (privacySettingsHeader.MajorVersion == GProtoBufferPersistablePrivacySettingRegistry.PrivacySettingRegistryHeaderMajorVersion
					    && privacySettingsHeader.MinorVersion == GProtoBufferPersistablePrivacySettingRegistry.PrivacySettingRegistryHeaderMinorVersion
					    && HashUtility.VerifyHashWithSalt(privacySettingsHeader.HashData, returnRawData))
					{
						LogWrapper.Logger.Info("Leave VerifyPrivacySettingRegistryHeader with verified data");
						return returnRawData;
					}
				}
				catch (Exception ex)
				{
					LogWrapper.Logger.Fatal("VerifyPrivacySettingRegistryHeader failed with exception :" + ex.ToString());
				}
			}

			LogWrapper.Logger.Info("Leave VerifyPrivacySettingRegistryHeader with null");
			return null;
		}

		/// <summary>
		/// Extract privacy settings from the given privacySetting file
		/// </summary>
		/// <param name="fileFullPath">privacySetting file which contains Persistable data</param>
		/// <param name="privacySettings">privacy settings registry</param>
		/// <returns>true if successfully extracted otherwise false</returns>
		public static bool ExtractFromFile(String fileFullPath, out List<PrivacySettingRegistryInfo> privacySettings)
		{
			LogWrapper.Logger.Info("PrivacySettingRegistry ExtractFromFile enter");

			// On every failure path the out list stays null.
			privacySettings = null;

			bool isSuccessful = true;

			if (!File.Exists(fileFullPath))
			{
				isSuccessful = false;
				LogWrapper.Logger.Error("Privacy Setting Registry file doesn't exist! Path:" + fileFullPath);
			}

			if (isSuccessful)
			{
				try
				{
					byte[] originalBytes = File.ReadAllBytes(fileFullPath);

					// From here on the array holds only the verified payload without its header,
					// or null.
					originalBytes = VerifyPrivacySettingRegistryHeader(originalBytes);

					if (originalBytes != null)
					{
						isSuccessful = ExtractFromByteArray(originalBytes, out privacySettings);

						if (isSuccessful && privacySettings != null)
						{
							LogWrapper.Logger.Info("Extracted Privacy Setting Registry successfully: UsersNum:" + privacySettings.Count);
						}
					}
					else
					{
						LogWrapper.Logger.Fatal("Failed to verified the hash value of Privacy Setting Registry data.");
						isSuccessful = false;
					}
				}
				catch (Exception ex)
				{
					LogWrapper.Logger.Error("Failed to ReadAllBytes from Privacy Setting Registry file! File:" + fileFullPath + ", Exception:" + ex);
					isSuccessful = false;
				}
			}

			LogWrapper.Logger.Debug("ExtractFromFile isSuccessful:" + isSuccessful.ToString());
			return isSuccessful;
		}

		/// <summary>
		/// Transform a file bytes into a list of persistent privacy Settings
		/// </summary>
		/// <param name="originalBytes">byte array of the persistent privacy setting list</param>
		/// <param name="privacySettings">.out list that contains the privacy setting values</param>
		/// <returns>true if extracted successfully</returns>
		private static bool ExtractFromByteArray(byte[] originalBytes, out List<PrivacySettingRegistryInfo> privacySettings)
		{
			LogWrapper.Logger.Info("ExtractFromByteArray enter");

			privacySettings = null;
			bool isSuccessful = true;

			// A parse failure of the payload returns false and leaves the list null.
			PrivacySettingRegistryProtobuf.PrivacySettingList.Builder privacySettingsBuilder = PrivacySettingRegistryProtobuf.PrivacySettingList.CreateBuilder();

			PrivacySettingRegistryProtobuf.PrivacySettingList privacySettingList;
			try
			{
				privacySettingList = privacySettingsBuilder.MergeFrom(originalBytes).Build();
			}
			catch (Exception ex)
			{
				LogWrapper.Logger.Error("ExtractFromByteArray privacySettingsBuilder.MergeFrom failed! Exception:" + ex);
				return false;
			}

			IList<PrivacySettingRegistryProtobuf.PrivacySetting> privacySettingPersistableCollection = privacySettingList.PrivacySettingsList;

			if (privacySettingPersistableCollection == null)
			{
				privacySettings = null;
				LogWrapper.Logger.Error("ExtractFromByteArray privacy settings can't be found from privacySettings file!");
			}
			else
			{
				List<PrivacySettingRegistryInfo> tempPrivacySettings = new List<PrivacySettingRegistryInfo>();

				foreach (PrivacySettingRegistryProtobuf.PrivacySetting privacySettingPersistable in privacySettingPersistableCollection)
				{
					// ValueData comes back as the string that AsByteArray wrote, not as the
					// original object type.
					PrivacySettingRegistryInfo privacySetting = new PrivacySettingRegistryInfo(
						privacySettingPersistable.UserName,
						privacySettingPersistable.SubKey,
						privacySettingPersistable.ValueName,
						privacySettingPersistable.ValueKind,
						privacySettingPersistable.ValueData
					);

					tempPrivacySettings.Add(privacySetting);
				}

				privacySettings = tempPrivacySettings;
			}

			LogWrapper.Logger.Debug("ExtractFromByteArray isSuccessful:" + isSuccessful.ToString());
			return isSuccessful;
		}

		/// <summary>
		/// Flush a list of privacy settings to a given file
		/// </summary>
		/// <param name="fileFullPath">the privacy setting file full path</param>
		/// <param name="privacySettings">a list of privacy settings</param>
		/// <returns>true if flushed successfully</returns>
		public static bool FlushToFile(string fileFullPath, List<PrivacySettingRegistryInfo> privacySettings)
		{
			LogWrapper.Logger.Info("FlushToFile enter");

			// A null or empty list, or an empty path, returns false before anything on disk is
			// touched.
			if (privacySettings == null || privacySettings.Count <= 0 || string.IsNullOrEmpty(fileFullPath))
			{
				LogWrapper.Logger.Warn("FlushToFile failed for privacy settings Profiles is null or fileFullPath is empty!");
				return false;
			}

			bool isSuccessful = true;

			//check if the target directory there
			FileInfo fileInfo = new FileInfo(fileFullPath);

			if (!fileInfo.Directory.Exists)
			{
				LogWrapper.Logger.Error("Directory for flush file doesn't exist! File:" + fileFullPath);
				return false;
			}

			if (isSuccessful)
			{
				byte[] rawData = AsByteArray(fileFullPath, privacySettings);

				// This runs before the null check below. For null rawData it returns null, and the
				// check then stops the write.
				byte[] headeredData = GeneratePrivacySettingRegistryPrefixHeader(rawData);

				if (rawData == null)
				{
					LogWrapper.Logger.Error("Failed to flush system' profile to file since AsByteArray failed.");
					isSuccessful = false;
				}

				if (isSuccessful)
				{
					isSuccessful = false;
					try
					{
						// FileMode.Create truncates an existing file first. A failed write can
						// therefore leave a short or empty file, which the reader then rejects
						// during header verification.
						using (BinaryWriter bw = new BinaryWriter(new FileStream(fileFullPath, FileMode.Create)))
						{
							try
							{
								// The header goes first, then the payload, because the reader
								// expects the payload to start at offset 128.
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

			if (isSuccessful && privacySettings != null)
			{
				LogWrapper.Logger.Info("Flushed privacy setting successfully, userNum:" + privacySettings.Count);
				if (privacySettings.Count != 0)
				{
					privacySettings.ForEach(user => LogWrapper.Logger.Info(user.ToString()));
				}
			}

			LogWrapper.Logger.Debug("FlushToFile isSuccessful:" + isSuccessful.ToString());
			return isSuccessful;
		}

		/// <summary>
		/// Transform a list of privacy settings into byte array, so that it can be persistent in a file.
		/// </summary>
		/// <param name="fileFullPath">the privacy setting file full path</param>
		/// <param name="privacySettings">the persisting list of privacy settings</param>
		/// <returns>the byte array of the List of privacy settings</returns>
		private static byte[] AsByteArray(string fileFullPath, List<PrivacySettingRegistryInfo> privacySettings)
		{
			// Returns null for a null or empty list or when serialization fails. In those cases
			// FlushToFile writes nothing.
			LogWrapper.Logger.FatalIf(privacySettings == null, "AsByteArray privacySetting Profiles is null!");

			PrivacySettingRegistryProtobuf.PrivacySettingList.Builder privacySettingsBuilder = PrivacySettingRegistryProtobuf.PrivacySettingList.CreateBuilder();

			IList<PrivacySettingRegistryProtobuf.PrivacySetting> tempPrivacySettings;
			if (privacySettings == null)
			{
				LogWrapper.Logger.Error("privacy Setting list can't be null to flush!");
				tempPrivacySettings = null;
			}
			else
			{
				tempPrivacySettings = new List<PrivacySettingRegistryProtobuf.PrivacySetting>();
				foreach (PrivacySettingRegistryInfo user in privacySettings)
				{
					PrivacySettingRegistryProtobuf.PrivacySetting.Builder privacySettingPB = PrivacySettingRegistryProtobuf.PrivacySetting.CreateBuilder();

					privacySettingPB.SetUserName(user.UserName);
					privacySettingPB.SetSubKey(user.SubKey);
					privacySettingPB.SetValueName(user.ValueName);
					privacySettingPB.SetValueKind(user.ValueKind);
					
					// let's stringlize the data to make life easy for backward compatability
					privacySettingPB.SetValueData(user.ValueData?.ToString());

					tempPrivacySettings.Add(privacySettingPB.Build());
				}

				privacySettingsBuilder.AddRangePrivacySettings(tempPrivacySettings);
			}

			byte[] bytes = null;
			if (tempPrivacySettings != null && tempPrivacySettings.Count > 0)
			{
				try
				{
					bytes = privacySettingsBuilder.Build().ToByteArray();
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
	}
}
