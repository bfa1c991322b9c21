/*
 * Gives shared access to reading and writing lists of privacy registry settings through
 * GProtoBufferPersistablePrivacySettingRegistry, with logging around each call.
 */
using TorritixExcaliburShare;
using System;
using System.Collections.Generic;

namespace USMTUtils
{
    public class PrivacySettingRegistry
    {
        private PrivacySettingRegistry()
        { }

        /// <summary>
        /// The instance holds no data, so forceRefresh only swaps in a new object under the lock.
        /// The unlocked path reads _instance once into tmp, so the reference that passed the null
        /// test is the one returned.
        /// </summary>
        public static PrivacySettingRegistry GetInstance(bool forceRefresh = false)
        {
            PrivacySettingRegistry tmp = _instance;

            if (tmp == null || forceRefresh)
            {
                lock (_classLocker)
                {
                    if (forceRefresh)
                    {
                        _instance = null;
                    }

                    if (_instance == null)
                    {
                        _instance = new PrivacySettingRegistry();
                    }

                    tmp = _instance;
                }
            }
            return tmp;
        }
  
        /// <summary>
        /// Passes on the success flag from ExtractFromFile unchanged, and privacySettings is
        /// whatever that call produced. A failure that leaves the list null is also reported
        /// through FatalIf.
        /// </summary>
        public bool loadProfileDataFromFile(string osProfilePath, out List<PrivacySettingRegistryInfo> privacySettings)
        {
            LogWrapper.Logger.Info("PrivacySettingRegistryInfo loadProfileDataFromFile enter");
            bool loadSucceed = false;

            //extract sar framework based user account data from specific file system.
            loadSucceed = GProtoBufferPersistablePrivacySettingRegistry.ExtractFromFile(osProfilePath, out privacySettings);

            if (loadSucceed)
            {
                LogWrapper.Logger.Info("privacy settings ExtractFromFile successfully");
            }
            else
            {
                LogWrapper.Logger.Error("Failed to loadData!");

                LogWrapper.Logger.FatalIf(privacySettings == null, "loadData privacy settings is null!");
            }

            LogWrapper.Logger.Info("loadProfileDataFromFile is called. isSuccessful:" + loadSucceed);
            return loadSucceed;
        }

        /// <summary>
        /// Returns true only when FlushToFile reports success. Null or empty input gets a warning
        /// and returns false without writing. An exception from FlushToFile is logged with its
        /// message and also returns false.
        /// </summary>
        public bool SaveProfileDataToFile(string osProfilePath, List<PrivacySettingRegistryInfo> privacySettings)
        {
            LogWrapper.Logger.Info("UserInformation loadProfileDataFromFile enter");
            bool flushSucceed = false;

            //authenticate the userinfo data is or not valid.
            if ((privacySettings == null) || (0 >= privacySettings.Count))
            {
                LogWrapper.Logger.Warn("privacySettings profiles is empty! UserInfo:" + (privacySettings == null ? "null" : "Count" +privacySettings.Count));
            }
            else
            {
                try
                {
                    //Save USMT data to Protobuff file.
                    flushSucceed = GProtoBufferPersistablePrivacySettingRegistry.FlushToFile(osProfilePath, privacySettings);

                    if (!flushSucceed)
                    {
                        LogWrapper.Logger.Error("GProtoBufferPersistableSystemProfile.FlushToFile failed!");
                    }
                    else
                    {
                        LogWrapper.Logger.Info("GProtoBufferPersistableSystemProfile.FlushToFile successfully!");
                    }
                }
                catch (Exception e)
                {
                    LogWrapper.Logger.Error("GProtoBufferPersistableSystemProfile.FlushToFile error: " + e.Message);
                }
            }
            return flushSucceed;
        }
		
        /// <summary>
        /// Static state for GetInstance; _classLocker guards both creation and replacement of
        /// _instance.
        /// </summary>
        private static PrivacySettingRegistry _instance = null;
        private static object _classLocker = new object();
    }
}
