/*
 * Backs up privacy-related registry values from an offline Windows installation into one list,
 * which PrivacySettingRegistry saves to a file. Per-user values come from each selected user's
 * NTUSER.DAT hive, and machine-wide values come from the installation's Software hive. Each hive
 * is mounted in turn under HKEY_USERS\OfflineTempHiveRoot. GetRegValue reads one value from the
 * mounted hive and records it under the key path it has outside the mount point. Every step
 * unloads the shared mount point before loading and again afterwards.
 */
using Torritix;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using utilities;

namespace USMTUtils
{
    public class PrivacySettingsMigration
    {
        /// <summary>
        /// reg key for online speech privacy
        /// </summary>
        private const string RegKey_OnlineSpeechPrivacyPath = "Software\\Microsoft\\Speech_OneCore\\Settings\\OnlineSpeechPrivacy";

        /// <summary>
        /// reg value name for online speech privacy
        /// </summary>
        private const string ValueName_HasAccepted = "HasAccepted";//0: not accepted; 1: accepted

        /// <summary>
        /// reg key for location privacy
        /// </summary>
        private const string RegKey_Location = "Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\ConsentStore\\location";
        
        /// <summary>
        /// reg value name for location privacy
        /// </summary>
        private const string ValueName_Value = "Value";//Allow, Deny

        /// <summary>
        /// reg key for data collection privacy
        /// </summary>
        private const string RegKey_DataCollection = "Microsoft\\Windows\\CurrentVersion\\Policies\\DataCollection";

        /// <summary>
        /// reg value name for data collection privacy
        /// </summary>
        private const string ValueName_AllowTelemetry = "AllowTelemetry";//REG_DWORD

        /// <summary>
        /// reg key for settings sync and cortana privacy
        /// </summary>
        private const string RegKey_MdmCommon_SettingValues = "Microsoft\\MdmCommon\\SettingValues";

        /// <summary>
        /// reg value name for settings sync privacy
        /// </summary>
        private const string ValueName_LocationSyncEnabled = "LocationSyncEnabled";//true, false

        /// <summary>
        /// reg key for access local language privacy
        /// </summary>
        private const string RegKey_AccessLocalLanguage = "Control Panel\\International\\User Profile";

        /// <summary>
        /// reg value name for access local language privacy
        /// </summary>
        private const string ValueName_HttpAcceptLanguageOptOut = "HttpAcceptLanguageOptOut";//REG_DWORD

        /// <summary>
        /// Per-user entries come first, then machine entries. A null from either source is skipped,
        /// and when both yield nothing no file is written. Exceptions are logged and not rethrown.
        /// </summary>
        public static void BackupPrivacySetting(List<LocalUserWithPassword> userInfos, string filePath)
        {
            try
            {
                List<PrivacySettingRegistryInfo> listPrivacySettingsUsers = ExtractRegInfoFromUsers(userInfos);
                List<PrivacySettingRegistryInfo> listPrivacySettingsMachine = ExtractRegInfoFromLocalMachine();
                List<PrivacySettingRegistryInfo> totalPrivacySettings = new List<PrivacySettingRegistryInfo>();

                if (listPrivacySettingsUsers != null)
                {
                    totalPrivacySettings.AddRange(listPrivacySettingsUsers);
                }

                if (listPrivacySettingsMachine != null)
                {
                    totalPrivacySettings.AddRange(listPrivacySettingsMachine);
                }
                
                if(totalPrivacySettings!=null && totalPrivacySettings.Count>0)
                    PrivacySettingRegistry.GetInstance(false).SaveProfileDataToFile(filePath, totalPrivacySettings);
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("BackupPrivacySetting failed: " + ex.ToString());
            }
 
        }        
 
        /// <summary>
        /// Returns null when there are no users, no profile paths can be found, or an exception
        /// occurs; otherwise it returns a list that may be empty.
        /// </summary>
        private static List<PrivacySettingRegistryInfo> ExtractRegInfoFromUsers(List<LocalUserWithPassword> userInfos)
        {
            if (userInfos == null || userInfos.Count<1)
            {
                return null;
            }

            // Cached profile paths from UserLibraryConvertionOffline are used when present.
            // Otherwise it is given the IDs of all passed users, selected or not, and asked to
            // extract the paths; a user with no UserInfo contributes a null ID.
            var profilePaths=UserLibraryConvertionOffline.Instance.UserProfilePaths;
            if (profilePaths == null || profilePaths.Count < 1)
            {
                List<string> userIDs = new List<string>();
                userInfos.ForEach((user) =>
                {
                    userIDs.Add(user.UserInfo?.UserID);
                });
                UserLibraryConvertionOffline.Instance.SetUserID(userIDs);
                profilePaths = UserLibraryConvertionOffline.Instance.ExtractProfilePath();
            }

            if(profilePaths==null || profilePaths.Count<1)
            {
                return null;
            }

            RegistryHelper.UnLoadOfflineHive();

            try
            {
                List<PrivacySettingRegistryInfo> PrivacySettingsRegInfo = new List<PrivacySettingRegistryInfo>();

                foreach (var userInfo in userInfos)
                {
                    // Only selected users are read. A profile matches when its Sid equals
                    // UserInfo.UserID, ignoring case, and each matching profile has its NTUSER.DAT
                    // mounted and read.
                    if (userInfo.IsSelected)
                    {
                        foreach (var path in profilePaths)
                        {
                            if (string.Equals(path.Sid, userInfo.UserInfo?.UserID, StringComparison.InvariantCultureIgnoreCase))
                            {
                                string NtuserPath = Path.Combine(path.Path, "NTUSER.DAT");

                                // A hive that fails to load is logged and skipped, and the
                                // remaining profiles and users are still processed.
                                if (!RegistryHelper.LoadOfflineHive(NtuserPath))
                                {
                                    LogWrapper.Logger.Error("RegistryHelper GetOfflineHiveKey, Try to load hive failed: " + NtuserPath);
                                    continue;
                                }

                                //online speech privacy - Speaking Language.
                                RegInfo rOnlineSpeechPrivacy = GetRegValue(Registry.Users, Path.Combine("OfflineTempHiveRoot", RegKey_OnlineSpeechPrivacyPath), ValueName_HasAccepted, RegKey_OnlineSpeechPrivacyPath);


                                // The value is read below the mount point but stored under its
                                // plain user-hive key,
                                // Software\Microsoft\Speech_OneCore\Settings\OnlineSpeechPrivacy
                                // with value name HasAccepted, together with the user's name.
                                if (rOnlineSpeechPrivacy != null)
                                {
                                    PrivacySettingRegistryInfo p = new PrivacySettingRegistryInfo(userInfo.UserInfo?.Name, rOnlineSpeechPrivacy.SubKey, rOnlineSpeechPrivacy.Name, (int)rOnlineSpeechPrivacy.Kind, rOnlineSpeechPrivacy.Value);
                                    PrivacySettingsRegInfo.Add(p);
                                }
                                else
                                {
                                    LogWrapper.Logger.Info(userInfo.UserInfo.Name + " has no follow registry: " + RegKey_OnlineSpeechPrivacyPath);
                                }

                                //access local lanaguage
                                rOnlineSpeechPrivacy = GetRegValue(Registry.Users, Path.Combine("OfflineTempHiveRoot", RegKey_AccessLocalLanguage), ValueName_HttpAcceptLanguageOptOut, RegKey_AccessLocalLanguage);
                                // The same variable now holds the HttpAcceptLanguageOptOut value
                                // from Control Panel\International\User Profile; if the value is
                                // missing, that is only logged.
                                if (rOnlineSpeechPrivacy != null)
                                {
                                    PrivacySettingRegistryInfo p = new PrivacySettingRegistryInfo(userInfo.UserInfo?.Name, rOnlineSpeechPrivacy.SubKey, rOnlineSpeechPrivacy.Name, (int)rOnlineSpeechPrivacy.Kind, rOnlineSpeechPrivacy.Value);
                                    PrivacySettingsRegInfo.Add(p);
                                }
                                else
                                {
                                    LogWrapper.Logger.Info(userInfo.UserInfo.Name + " has no follow registry: " + RegKey_AccessLocalLanguage);
                                }

                                // Unloaded inside the loop so that the next matching profile can
                                // be mounted at the same place.
                                RegistryHelper.UnLoadOfflineHive();
                            }
                        }
                    }
                }

                return PrivacySettingsRegInfo;                

            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("ExtractRegInfoFromUsers failed: " + ex.ToString());
                return null;
            }
            finally
            {
                // Runs on every exit, including the exception path, so the mount point is released
                // whatever happened.
                RegistryHelper.UnLoadOfflineHive();
            }
        }

        /// <summary>
        /// Mounts the installation's Software hive file from Windows\System32\config and reads
        /// three values: the location consent Value, AllowTelemetry and LocationSyncEnabled.
        /// Machine entries get an empty user name, which sets them apart from per-user entries.
        /// Values that are absent are left out, and the result is null if the hive cannot be loaded
        /// or an exception occurs.
        /// </summary>
        private static List<PrivacySettingRegistryInfo> ExtractRegInfoFromLocalMachine()
        {
            RegistryHelper.UnLoadOfflineHive();
            try
            {
                List<PrivacySettingRegistryInfo> PrivacySettingsRegInfo = new List<PrivacySettingRegistryInfo>();

                //location privacy
                string hivePath = Path.Combine(OSUtilities.GetMainOSPartitionLetter(), Path.Combine("Windows\\System32\\config", "Software"));
                if (!RegistryHelper.LoadOfflineHive(hivePath))
                {
                    LogWrapper.Logger.Error("RegistryHelper GetOfflineHiveKey, Try to load hive failed: " + hivePath);
                    return null;
                }

                // The hive file's root is mounted directly, so keys are read without a Software
                // prefix but recorded with one. For the location value, the stored SubKey is
                // Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\location.
                RegInfo rLocation = GetRegValue(Registry.Users, Path.Combine("OfflineTempHiveRoot" , RegKey_Location), ValueName_Value, Path.Combine("Software", RegKey_Location));
                if (rLocation != null)
                {
                    PrivacySettingRegistryInfo p = new PrivacySettingRegistryInfo(string.Empty, rLocation.SubKey, rLocation.Name, (int)rLocation.Kind, rLocation.Value);
                    PrivacySettingsRegInfo.Add(p);
                }

                //data collection privacy
                rLocation = GetRegValue(Registry.Users, Path.Combine("OfflineTempHiveRoot", RegKey_DataCollection), ValueName_AllowTelemetry, Path.Combine("Software", RegKey_DataCollection));
                if (rLocation != null)
                {
                    PrivacySettingRegistryInfo p = new PrivacySettingRegistryInfo(string.Empty, rLocation.SubKey, rLocation.Name, (int)rLocation.Kind, rLocation.Value);
                    PrivacySettingsRegInfo.Add(p);
                }

                
                // settings sync privacy
                rLocation = GetRegValue(Registry.Users, Path.Combine("OfflineTempHiveRoot", RegKey_MdmCommon_SettingValues), ValueName_LocationSyncEnabled, Path.Combine("Software", RegKey_MdmCommon_SettingValues));
                if (rLocation != null)
                {
                    PrivacySettingRegistryInfo p = new PrivacySettingRegistryInfo(string.Empty, rLocation.SubKey, rLocation.Name, (int)rLocation.Kind, rLocation.Value);
                    PrivacySettingsRegInfo.Add(p);
                }

                RegistryHelper.UnLoadOfflineHive();

                return PrivacySettingsRegInfo;

            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("ExtractLibraryPath failed: " + ex.ToString());
                return null;
            }
            finally
            {
                RegistryHelper.UnLoadOfflineHive();
            }
        }

        /// <summary>
        /// Opens subKey under HKey read-only and returns null when the key or value is missing or
        /// reading throws. realSubKeyName is recorded in place of subKey, so the entry names the
        /// key without the temporary mount prefix. The value kind is kept alongside the data.
        /// </summary>
        private static RegInfo GetRegValue(RegistryKey HKey,string subKey, string valName , string realSubKeyName)
        {
            try
            {
                using (RegistryKey key = HKey.OpenSubKey(subKey, false))
                {
                    if (key != null)
                    {
                        object o = key.GetValue(valName);
                        if (o != null)
                        {
                            return new RegInfo()
                            {
                                SubKey = realSubKeyName,
                                Name = valName,
                                Kind = key.GetValueKind(valName),
                                Value = o
                            };

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("GetRegValue failed: " + ex.ToString());
            }
            return null;
        }

    }
    /// <summary>
    /// Holds one value read by GetRegValue until the callers copy it into a
    /// PrivacySettingRegistryInfo, with Kind cast to int.
    /// </summary>
    public class RegInfo
    {
        public string SubKey { get; set; }

        public string Name { get; set; }

        public RegistryValueKind Kind { get; set; }

        public object Value { get; set; }
    }
}
