/*
 * Carries wireless network profiles across a migration. The generate side gathers known networks
 * from the mailbox, merges in the currently connected access point and saves the list to a
 * protocol buffer file. The restore side reads that file, deletes it, and imports each network
 * through netsh from a temporary profile XML. The file path is the only link between the two
 * sides. Private helpers convert mailbox records and security types into WifiNetworkMapper values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mailbox;
using NTCore;
using utilities;
using ServiceOS.NetworkSvc;
using System.Diagnostics;

namespace USMTUtils
{
    public class WifiSettingsMigration
    {
        public static void GenerateWifiProtoBufferFile(string wifiProtoFile)
        {
            if (string.IsNullOrWhiteSpace(wifiProtoFile))
            {
                LogWrapper.Logger.Error("The name of protobuffer file to save WiFi settings cannot be null or pure white spaces!");
                return;
            }

            LogWrapper.Logger.Debug("WiFi Settings protobuffer for USMT will be saved to " + wifiProtoFile + " temporarily.");

            List<WifiNetworkMapper> wifiSettings = null;
            try
            {
                // A mailbox failure is only logged and leaves wifiSettings null, so the method
                // goes on and can still save just the current access point.
                wifiSettings = ConvertFromWifiNetwork(Mailbox.MainMailBox.GetInstance().GetWifiNetworks());
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("Failed to get WiFi settings from mailbox due to error: " + e);
            }

            if (DataMigration.Instance.CurrentAP != null)
            {
                if (wifiSettings == null)
                    wifiSettings = new List<WifiNetworkMapper>();
                // Stored entries with the connected SSID are removed before the current access
                // point is appended, so it appears once, with its live values.
                wifiSettings?.RemoveAll(wifi => string.Equals(DataMigration.Instance.CurrentAP.SSID, wifi?.SSID));
                wifiSettings?.Add(DataMigration.Instance.CurrentAP);
                LogWrapper.Logger.Info($"Total {wifiSettings?.Count ?? 0} WiFi settings get from mailbox without current AP.");
            }
            else
            {
                LogWrapper.Logger.Warn("There is no currently connected WiFi, resultly possible to be no wireless network for OOBE!");
            }

            WifiSettings.GetInstance(false).SaveProfileDataToFile(wifiProtoFile, wifiSettings);
        }

        public static void PerformRestoreWifiSettings(string wifiProtoFile)
        {
            // Restore wifi settings
            try
            {
                List<WifiNetworkMapper> wifiSettings;
                // Loading and deletion both happen before any import, so the file is gone even if
                // importing fails; exceptions from loading are caught and logged below.
                WifiSettings.GetInstance(false).loadProfileDataFromFile(wifiProtoFile, out wifiSettings);

                // Remove the generated wifi protobuffer after restoring wifi settings
                FileUtils.DeleteFileQuietly(wifiProtoFile);

                if (wifiSettings == null || wifiSettings.Count < 1)
                {
                    LogWrapper.Logger.Info("No wifi settings need to restore");
                    return;
                }

                RestoreWifiProfiles(wifiSettings);
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("PerformRestoreWifiSettings failed : " + e.ToString());
            }
        }

        static void RestoreWifiProfiles(List<WifiNetworkMapper> wifiSettings)
        {
            // One scratch file beside the application is reused for every network; it is cleared
            // before each write and removed in finally, on success or failure.
            string wifiprofile = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "wifiprofile");
            try
            {
                WifiProfileRepo wifiProfileRepo = new WifiProfileRepo();
                foreach (WifiNetworkMapper wifiSetting in wifiSettings)
                {
                    if (File.Exists(wifiprofile))
                        FileUtils.DeleteFileQuietly(wifiprofile);

                    NTCore.WifiAccessPoint wap = new NTCore.WifiAccessPoint(wifiSetting, true);
                    string xmlString = wifiProfileRepo.genWifiProfile(wap);
                    File.WriteAllText(wifiprofile, xmlString);

                    // The exit code is only logged, so a failed import does not stop the loop, but
                    // an exception ends it for all remaining networks.
                    int result = ProcessHelper.LaunchApp("netsh", "wlan add profile filename=\"" + wifiprofile + "\"", 0, null, ".", ProcessWindowStyle.Hidden, true, false, false, null);
                    LogWrapper.Logger.Debug($"import {wifiSetting.SSID} result is {result}");
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("RestoreWifiProfiles failed : " + e.ToString());
            }
            finally
            {
                if (File.Exists(wifiprofile))
                    FileUtils.DeleteFileQuietly(wifiprofile);
            }
        }

        static List<WifiNetworkMapper> ConvertFromWifiNetwork(List<Mailbox.WifiNetwork> wifiList)
        {
            // Null entries and blank SSIDs are dropped; if none remain, or wifiList is null, the
            // method returns null rather than an empty list.
            var candidateWifi = wifiList?.Where(w => w != null && !string.IsNullOrWhiteSpace(w.SSID)).ToList();
            if (candidateWifi == null || candidateWifi.Count <= 0)
                return null;

            List<WifiNetworkMapper> wifiSettings = new List<WifiNetworkMapper>();
            foreach (var candidate in candidateWifi)
            {
                wifiSettings.Add(new WifiNetworkMapper
                {
                    SSID = candidate.SSID,
                    Password = candidate.Password,
                    Security = ConvertFromMailboxSecurity(candidate.Security),
                    User = candidate.User,
                    AutoConnect = candidate.AutoConnect,
                    IsHidden = candidate.IsHidden
                });
            }

            return wifiSettings;
        }

        static NTCore.WifiSecurity ConvertFromMailboxSecurity(Mailbox.WifiSecurity security)
        {
            // Unrecognized mailbox values fall through the default branch to WPA2PSK, the same
            // result as WPA2PSK itself.
            NTCore.WifiSecurity candidate = NTCore.WifiSecurity.WPA2PSK;
            switch (security)
            {
                case Mailbox.WifiSecurity.None:
                    candidate = NTCore.WifiSecurity.None;
                    break;
                case Mailbox.WifiSecurity.WEP:
                    candidate = NTCore.WifiSecurity.WEP;
                    break;
                case Mailbox.WifiSecurity.WPAPSK:
                    candidate = NTCore.WifiSecurity.WPAPSK;
                    break;
                case Mailbox.WifiSecurity.WPA2PSK:
                default:
                    candidate = NTCore.WifiSecurity.WPA2PSK;
                    break;
            }

            return candidate;
        }
    }
}
