/*
 * Round-trips the Wi-Fi and privacy settings through their saved data files and checks the failure
 * cases. A changed file is refused, and an empty list writes nothing. Each test object gets its
 * own temporary folder, which the constructor creates and Dispose deletes. xUnit builds a new
 * object for every test, so no file carries over from one test to another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using NTCore;
using ServiceOS.NetworkSvc;
using USMTUtils;
using Xunit;

namespace USMTUtils.Tests
{
    public class PersistenceTests : IDisposable
    {
        /// <summary>
        /// The GUID suffix keeps folders from separate runs apart inside the shared temp directory.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "usmtutils-" + Guid.NewGuid().ToString("N"));

        public PersistenceTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // The delete is recursive, so any files a test wrote go with the folder.
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void WifiSettingsComeBackAsSavedWithThePasswordHidden()
        {
            string file = Path.Combine(_folder, "wifi.data");
            // The three networks cover a password with auto-connect, an open hidden network with
            // no password, and a WEP key. Together they exercise every field that Describe
            // compares.
            var saved = new List<WifiNetworkMapper>
            {
                new WifiNetworkMapper { SSID = "Home", Password = "home-secret-1", Security = WifiSecurity.WPA2PSK, AutoConnect = true },
                new WifiNetworkMapper { SSID = "Cafe", Security = WifiSecurity.None, IsHidden = true },
                new WifiNetworkMapper { SSID = "Old", Password = "wep-key-22", Security = WifiSecurity.WEP },
            };

            Assert.True(WifiSettings.GetInstance().SaveProfileDataToFile(file, saved));
            // The saved bytes, read as UTF-8, must not show the plain password, yet loading must
            // still give it back.
            Assert.DoesNotContain("home-secret-1", Encoding.UTF8.GetString(File.ReadAllBytes(file)));

            Assert.True(WifiSettings.GetInstance().loadProfileDataFromFile(file, out List<WifiNetworkMapper> loaded));
            // Describe includes Password and compares the lists in order. The load must therefore
            // keep both the list order and the password.
            Assert.Equal(saved.Select(Describe), loaded.Select(Describe));
        }

        [Fact]
        public void PrivacySettingsComeBackAsSaved()
        {
            string file = Path.Combine(_folder, "privacy.data");
            var saved = new List<PrivacySettingRegistryInfo>
            {
                new PrivacySettingRegistryInfo("alice", "Control Panel\\International\\User Profile", "HttpAcceptLanguageOptOut", 4, 1),
                new PrivacySettingRegistryInfo(string.Empty, "Software\\Microsoft\\MdmCommon\\SettingValues", "LocationSyncEnabled", 1, "true"),
            };

            Assert.True(PrivacySettingRegistry.GetInstance().SaveProfileDataToFile(file, saved));

            Assert.True(PrivacySettingRegistry.GetInstance().loadProfileDataFromFile(file, out List<PrivacySettingRegistryInfo> loaded));
            Assert.Equal(
                new[] { "alice|Control Panel\\International\\User Profile|HttpAcceptLanguageOptOut|4|1", "|Software\\Microsoft\\MdmCommon\\SettingValues|LocationSyncEnabled|1|true" },
                loaded.Select(p => $"{p.UserName}|{p.SubKey}|{p.ValueName}|{p.ValueKind}|{p.ValueData}"));
        }

        [Fact]
        public void AFileChangedAfterSavingIsRefused()
        {
            string wifiFile = Path.Combine(_folder, "wifi.data");
            string privacyFile = Path.Combine(_folder, "privacy.data");
            // The return values are not checked here, since the valid save path is covered by the
            // tests above.
            WifiSettings.GetInstance().SaveProfileDataToFile(wifiFile, new List<WifiNetworkMapper> { new WifiNetworkMapper { SSID = "Home", Security = WifiSecurity.WPA2PSK } });
            PrivacySettingRegistry.GetInstance().SaveProfileDataToFile(privacyFile, new List<PrivacySettingRegistryInfo> { new PrivacySettingRegistryInfo("bob", "Key", "Value", 1, "Allow") });
            foreach (string file in new[] { wifiFile, privacyFile })
            {
                byte[] bytes = File.ReadAllBytes(file);
                // Flipping the low bit of the last byte is a one-bit change. Both loaders must
                // notice it and reject the file.
                bytes[bytes.Length - 1] ^= 0x01;
                File.WriteAllBytes(file, bytes);
            }

            Assert.False(WifiSettings.GetInstance().loadProfileDataFromFile(wifiFile, out List<WifiNetworkMapper> wifi));
            // When a load fails, the out list is null, not an empty list.
            Assert.Null(wifi);
            Assert.False(PrivacySettingRegistry.GetInstance().loadProfileDataFromFile(privacyFile, out List<PrivacySettingRegistryInfo> privacy));
            Assert.Null(privacy);
        }

        [Fact]
        public void AnEmptyListWritesNothing()
        {
            string file = Path.Combine(_folder, "empty.data");

            // Both savers write to the same path. Returning false and leaving the file absent
            // shows that neither creates a file for an empty list.
            Assert.False(WifiSettings.GetInstance().SaveProfileDataToFile(file, new List<WifiNetworkMapper>()));
            Assert.False(PrivacySettingRegistry.GetInstance().SaveProfileDataToFile(file, new List<PrivacySettingRegistryInfo>()));
            Assert.False(File.Exists(file));
        }

        private static string Describe(WifiNetworkMapper w)
        {
            // Joins every compared field, including the password, so one string shows any field
            // that differs.
            return $"{w.SSID}|{w.Password}|{w.Security}|{w.AutoConnect}|{w.IsHidden}";
        }
    }
}
