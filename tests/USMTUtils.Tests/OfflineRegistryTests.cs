/*
 * Checks the offline readers against the registry and profile data that the shared MainOS values
 * point to, with one test per reader. The tests cover profile and library folders, user accounts
 * with their groups and avatars, locale values, the privacy backup and the slideshow folders. Most
 * readers are reached through a shared Instance or GetInstance object, so state set in one step,
 * such as the SIDs passed to SetUserID, carries into the calls that follow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torritix;
using USMTUtils;
using utilities;
using Xunit;

namespace USMTUtils.Tests
{
    public class OfflineRegistryTests
    {
        [Fact]
        public void FindsProfileAndLibraryFolders()
        {
            var libraries = UserLibraryConvertionOffline.Instance;
            // ExtractProfilePath works only on the SIDs given here, so this call must come first.
            libraries.SetUserID(new List<string> { MainOS.AliceSid, MainOS.BobSid });

            List<ProfilePath> profiles = libraries.ExtractProfilePath();

            // Sorting by path makes the check independent of the order the profiles are read in.
            Assert.Equal(new[] { MainOS.Alice, MainOS.Bob }, profiles.OrderBy(p => p.Path).Select(p => p.Path));
            // The SID is compared case-insensitively, so the test does not depend on the letter
            // case the reader returns.
            Assert.Equal(MainOS.Alice, profiles.Single(p => string.Equals(p.Sid, MainOS.AliceSid, StringComparison.OrdinalIgnoreCase)).Path);
            // GetProfilePath must hand back the very list that ExtractProfilePath built, not a new
            // copy.
            Assert.Same(profiles, libraries.GetProfilePath(MainOS.BobSid));
            LibraryPath alice = libraries.UserLibraries.Single(l => string.Equals(l.Sid, MainOS.AliceSid, StringComparison.OrdinalIgnoreCase)).LibPath;
            // The library list has seven slots in a fixed order. Only slots 0, 3 and 5 (Desktop,
            // Pictures, Documents) are resolved for Alice, and every other slot stays null.
            Assert.Equal(new[] { MainOS.Alice + "\\Desktop", null, null, MainOS.Alice + "\\Pictures", null, MainOS.Alice + "\\Documents", null }, alice.ToList());
        }

        [Fact]
        public void CollectsTheOfflineUsersWithGroupsAndAvatars()
        {
            UserInfoCollectionOffline.Instance.Init();

            var users = UserInfoCollectionOffline.Instance.UserInfos.OrderBy(u => u.Name).ToList();
            // A user in more than one group has the group names joined with ';' in Group.
            Assert.Equal(new[] { "alice|Administrators;Users", "bob|Users" }, users.Select(u => $"{u.Name}|{u.Group}"));
            Assert.Equal("alice@example.com", users[0].MSAEmail);
            Assert.Equal(new DateTime(2026, 11, 30, 8, 15, 0, DateTimeKind.Utc), users[0].LastLogonTime);
            Assert.Equal("avatar.png", Path.GetFileName(users[0].AvatarPath));
            // A user with no avatar file gets a null AvatarPath rather than an empty string.
            Assert.Null(users[1].AvatarPath);
            // Init also writes oobeprofile.data under MainOS.AppData, and each user's SID appears
            // there inside a UserID element.
            Assert.Contains("<UserID>" + MainOS.BobSid + "</UserID>", File.ReadAllText(Path.Combine(MainOS.AppData, "oobeprofile.data")));
        }

        [Fact]
        public void ReadsSystemUserAndInputLocales()
        {
            var locales = LanguageLocaleInfoCollectionOffline.Instance;

            Assert.Equal("en-US", locales.ExtractSystemLocale());
            Assert.Equal("de-DE", locales.ExtractUserLocale(MainOS.Alice));
            Assert.Equal("de-DE", locales.ExtractInputLocale(MainOS.Alice));
            Assert.Equal("en-US", locales.ExtractSecondInputLocale(MainOS.Alice));
            Assert.Equal("fr-FR", locales.ExtractInputLocale(MainOS.Bob));
            Assert.Null(locales.ExtractSecondInputLocale(MainOS.Bob));
            // A profile folder with no locale data gives null instead of throwing.
            Assert.Null(locales.ExtractUserLocale(Path.Combine(MainOS.Partition, "Users", "nobody")));
        }

        [Fact]
        public void BacksUpTheSelectedUsersAndTheMachinesPrivacyValues()
        {
            // A fresh file name per run keeps earlier backups from being read back by mistake.
            string file = Path.Combine(MainOS.Partition, "privacy-" + Guid.NewGuid().ToString("N") + ".data");

            // Bob is not selected, so only Alice's per-user values are expected. Machine-wide
            // values are still saved, with an empty user name.
            PrivacySettingsMigration.BackupPrivacySetting(MainOS.Users(bobSelected: false), file);

            Assert.True(PrivacySettingRegistry.GetInstance().loadProfileDataFromFile(file, out List<PrivacySettingRegistryInfo> settings));
            // Sorting is ordinal and '/' in SubKey is turned into '\', so the expected rows do not
            // depend on save order or separator style.
            Assert.Equal(
                new[]
                {
                    @"alice|Control Panel\International\User Profile|HttpAcceptLanguageOptOut|4|1",
                    @"alice|Software\Microsoft\Speech_OneCore\Settings\OnlineSpeechPrivacy|HasAccepted|4|1",
                    @"|Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\location|Value|1|Deny",
                    @"|Software\Microsoft\Windows\CurrentVersion\Policies\DataCollection|AllowTelemetry|4|3",
                },
                settings.Select(p => $"{p.UserName}|{p.SubKey.Replace('/', '\\')}|{p.ValueName}|{p.ValueKind}|{p.ValueData}").OrderBy(s => s, StringComparer.Ordinal));
        }

        [Fact]
        public void FindsTheSelectedUsersSlideshowFolders()
        {
            List<LocalUserWithPassword> users = MainOS.Users(bobSelected: true);
            users.Insert(0, new LocalUserWithPassword { IsSelected = true, UserInfo = new UserInfo { Name = "carol", UserID = "S-1-5-21-1000-1003" } });

            // Carol is selected but adds no entry, so only two folders come back. One stays as the
            // unexpanded %CSIDL_MYPICTURES% token, and the other is a path under Alice's profile
            // joined with '/'.
            List<string> folders = new LockScreenScreenSaver().GetSlideShowFolderPath(users);

            Assert.Equal(new[] { "%CSIDL_MYPICTURES%", MainOS.Alice + "/Holidays" }, folders);
        }
    }
}
