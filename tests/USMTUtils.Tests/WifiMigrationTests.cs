/*
 * Runs the Wi-Fi backup and restore paths against a mailbox XML file of saved networks and a netsh
 * stub found on PATH. The constructor writes the mailbox file and points MAILBOX_FILE and
 * WLAN_PROFILE_DIR at the temporary folder. It also sets DataMigration.Instance.CurrentAP to the
 * connected network. GenerateWifiProtoBufferFile writes the backup, and PerformRestoreWifiSettings
 * writes one profile XML per network from that backup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using ServiceOS.NetworkSvc;
using USMTUtils;
using Xunit;

namespace USMTUtils.Tests
{
    public class WifiMigrationTests : IDisposable
    {
        /// <summary>
        /// A separate GUID-named folder per test object keeps the mailbox, backup and profiles of
        /// different tests apart.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "usmtutils-wifi-" + Guid.NewGuid().ToString("N"));
        private readonly string _profiles;
        private readonly string _backup;

        public WifiMigrationTests()
        {
            _profiles = Path.Combine(_folder, "profiles");
            _backup = Path.Combine(_folder, "wifisettingsprofile.data");
            Directory.CreateDirectory(_folder);
            string mailbox = Path.Combine(_folder, "mailbox.xml");
            File.WriteAllText(mailbox,
                "<ArrayOfWifiNetwork>" +
                "<WifiNetwork><SSID>Home</SSID><Password>home-pass</Password><Security>WPA2PSK</Security><AutoConnect>true</AutoConnect></WifiNetwork>" +
                "<WifiNetwork><SSID>Office</SSID><Password>old-pass</Password><Security>WPAPSK</Security></WifiNetwork>" +
                "</ArrayOfWifiNetwork>");
            // Environment variables are process-wide, which is one reason parallel test runs are
            // turned off.
            Environment.SetEnvironmentVariable("MAILBOX_FILE", mailbox);
            Environment.SetEnvironmentVariable("WLAN_PROFILE_DIR", _profiles);
            // The stubs/netsh folder is found from this source file's folder, two levels up, so it
            // does not depend on the working directory.
            string netsh = Path.GetFullPath(Path.Combine(SourceFolder(), "..", "..", "stubs", "netsh"));
            // Test objects are created again for every test. This check stops the stub folder from
            // being added to PATH more than once.
            if (!Environment.GetEnvironmentVariable("PATH").StartsWith(netsh))
            {
                Environment.SetEnvironmentVariable("PATH", netsh + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            }

            // This network has the same SSID as the mailbox's Office entry but a different
            // password, security, hidden flag and auto-connect. The backup checks use this to show
            // which copy wins.
            DataMigration.Instance.CurrentAP = new WifiNetworkMapper { SSID = "Office", Password = "new-pass", Security = NTCore.WifiSecurity.WPA2PSK, AutoConnect = true, IsHidden = true };
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("MAILBOX_FILE", null);
            // Clearing CurrentAP stops the connected network from leaking into other tests that
            // use the shared DataMigration instance.
            DataMigration.Instance.CurrentAP = null;
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void BacksUpTheMailboxNetworksWithTheConnectedOneInstead()
        {
            WifiSettingsMigration.GenerateWifiProtoBufferFile(_backup);

            Assert.True(WifiSettings.GetInstance().loadProfileDataFromFile(_backup, out List<WifiNetworkMapper> saved));
            // Office comes back with the connected network's password and hidden flag instead of
            // the mailbox copy. Security reads back as the WIFI_SECURITY_ name, not the mailbox's
            // plain text.
            Assert.Equal(
                new[] { "Home|home-pass|WIFI_SECURITY_WPA2PSK|True|False", "Office|new-pass|WIFI_SECURITY_WPA2PSK|True|True" },
                saved.Select(w => $"{w.SSID}|{w.Password}|{w.Security}|{w.AutoConnect}|{w.IsHidden}"));
        }

        [Fact]
        public void RestoresOneProfilePerNetworkAndRemovesTheBackup()
        {
            // Switching the connected network to no security exercises the open-network branch of
            // the restore.
            DataMigration.Instance.CurrentAP.Security = NTCore.WifiSecurity.None;
            WifiSettingsMigration.GenerateWifiProtoBufferFile(_backup);

            WifiSettingsMigration.PerformRestoreWifiSettings(_backup);

            // A successful restore deletes the backup file it read from.
            Assert.False(File.Exists(_backup));
            // Each profile file is named after its SSID.
            Assert.Equal(new[] { "Home.xml", "Office.xml" }, Directory.GetFiles(_profiles).Select(Path.GetFileName).OrderBy(f => f));
            XElement home = XElement.Load(Path.Combine(_profiles, "Home.xml"));
            // Elements are matched by local name, so the WLAN profile's XML namespace does not
            // affect the lookup. For WPA2PSK, the restore writes AES encryption and the password
            // as keyMaterial.
            Assert.Equal(new[] { "Home", "WPA2PSK", "AES", "home-pass", "false" },
                new[] { "SSID", "authentication", "encryption", "keyMaterial", "nonBroadcast" }.Select(n => home.Descendants().First(e => e.Name.LocalName == n).Value.Trim()));
            XElement office = XElement.Load(Path.Combine(_profiles, "Office.xml"));
            Assert.Equal("open", office.Descendants().First(e => e.Name.LocalName == "authentication").Value);
            // An open network's profile has no keyMaterial element at all.
            Assert.DoesNotContain(office.Descendants(), e => e.Name.LocalName == "keyMaterial");
            Assert.Equal("true", office.Descendants().First(e => e.Name.LocalName == "nonBroadcast").Value);
        }

        [Fact]
        public void ABlankFileNameWritesNothing()
        {
            WifiSettingsMigration.GenerateWifiProtoBufferFile("  ");

            // A file name of only spaces is rejected, so the folder holds nothing but the mailbox
            // file.
            Assert.Empty(Directory.GetFileSystemEntries(_folder).Where(f => !f.EndsWith("mailbox.xml")));
        }

        private static string SourceFolder([CallerFilePath] string file = "")
        {
            // CallerFilePath fills in the compile-time path of this source file, and this returns
            // its folder.
            return Path.GetDirectoryName(file);
        }
    }
}
