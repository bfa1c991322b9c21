/*
 * Loads and saves a list of Wi-Fi network entries to a profile file. The work itself is handed to
 * GProtoBufferPersistableWifiSettings, and this class adds logging and a boolean result. Callers
 * reach the methods through GetInstance. The class keeps no state of its own, so any instance
 * behaves the same.
 */
using System.Collections.Generic;
using ServiceOS.NetworkSvc;

namespace USMTUtils
{
    public class WifiSettings
    {
        private static WifiSettings _instance = null;

        //optimize the singleton pattern
        static object _classLocker = new object();

        #region Constructor

        private WifiSettings()
        {
        }

        /// <summary>
        /// This method is thread safe
        /// </summary>
        /// <returns></returns>
        public static WifiSettings GetInstance(bool forceRefresh = false)
        {
            // The outer test skips the lock when an instance exists and no refresh is asked for.
            // Inside the lock, a refresh discards the current instance, and callers still holding
            // the old reference keep using it.
            if (_instance == null || forceRefresh)
            {
                lock (_classLocker)
                {
                    if (forceRefresh)
                    {
                        _instance = null;
                    }

                    if (_instance == null)
                    {
                        _instance = new WifiSettings();
                    }
                }
            }

            return _instance;
        }

        #endregion Constructor

        #region Public Method

        public bool loadProfileDataFromFile(string osProfilePath, out List<WifiNetworkMapper> wifiSettings)
        {
            LogWrapper.Logger.Info("WifiSettingsInfo loadProfileDataFromFile enter");

            bool bRet = false;
            // Exceptions from ExtractFromFile are not caught here and reach the caller; the out
            // list is whatever that call assigned.
            bRet = GProtoBufferPersistableWifiSettings.ExtractFromFile(osProfilePath, out wifiSettings);
            if (bRet)
            {
                LogWrapper.Logger.Info("wifi settings ExtractFromFile successfully");
            }
            else
            {
                LogWrapper.Logger.Error("Failed to loadData!");
                LogWrapper.Logger.FatalIf(wifiSettings == null, "loadData wifi settings is null!");
            }

            LogWrapper.Logger.Info("loadProfileDataFromFile is called. isSuccessful:" + bRet);
            return bRet;
        }

        public bool SaveProfileDataToFile(string osProfilePath, List<WifiNetworkMapper> wifiSettings)
        {
            LogWrapper.Logger.Info("Wifi Settings loadProfileDataFromFile enter");

            bool bRet = false;
            // A null or empty list writes nothing and returns false, so false on its own does not
            // mean that a write failed.
            if (wifiSettings == null || 0 >= wifiSettings.Count)
            {
                LogWrapper.Logger.Warn("wifiSettings profiles is empty! UserInfo:" + (wifiSettings == null ? "null" : "Count" + wifiSettings.Count));
            }
            else
            {
                try
                {
                    // Any exception from the flush is logged with its message only and becomes a
                    // false result.
                    bRet = GProtoBufferPersistableWifiSettings.FlushToFile(osProfilePath, wifiSettings);
                    if (!bRet)
                    {
                        LogWrapper.Logger.Error("GProtoBufferPersistableSystemProfile.FlushToFile failed!");
                    }
                    else
                    {
                        LogWrapper.Logger.Info("GProtoBufferPersistableSystemProfile.FlushToFile successfully!");
                    }
                }
                catch (System.Exception ex)
                {
                    LogWrapper.Logger.Error("GProtoBufferPersistableSystemProfile.FlushToFile error: " + ex.Message);
                }
            }

            return bRet;
        }
        #endregion Public Method
    }
}
