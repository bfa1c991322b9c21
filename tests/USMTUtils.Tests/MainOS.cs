/*
 * Builds one fake offline Windows partition in a new temp folder and points MAINOS_PARTITION at it
 * before the library reads that setting. It writes the SOFTWARE, SYSTEM and SAM hives and each
 * user's NTUSER.DAT as regedit text files in UTF-16, with multi-string and expandable values
 * encoded as hex(7) and hex(2) byte lists. Two users are defined: alice is an administrator with
 * two input languages and a lock-screen slideshow, and bob is only in Users. Users hands the same
 * two accounts to the tests in the form that a caller would pass them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Torritix;
using utilities;

namespace USMTUtils.Tests
{
    /// <summary>
    /// One offline Windows partition for the whole test run (the library's singletons read MAINOS_PARTITION
    /// once): hives in regedit's text format, two users' profiles, the OOBE profile file.
    /// </summary>
    public static class MainOS
    {
        /// <summary>
        /// These SIDs tie together the ProfileList keys, the SAM UserID values, the alias members
        /// and the avatar folder.
        /// </summary>
        public const string AliceSid = "S-1-5-21-1000-1001";
        public const string BobSid = "S-1-5-21-1000-1002";
        /// <summary>
        /// Used as the knownfolder: URL in alice's slideshow library.
        /// </summary>
        public const string PicturesFolderId = "{33E28130-4E1E-4676-835A-98395C3BC3BB}";

        /// <summary>
        /// A new folder for each run, so runs never share files; the path ends with a directory
        /// separator.
        /// </summary>
        public static readonly string Partition = Path.Combine(Path.GetTempPath(), "usmtutils-mainos-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        public static readonly string Alice = Path.Combine(Partition, "Users", "alice");
        public static readonly string Bob = Path.Combine(Partition, "Users", "bob");
        public static readonly string AppData = Path.Combine(Partition, "ProgramData", "USMTUtils");

        static MainOS()
        {
            // Set first, because the library's singletons read the setting only once.
            Environment.SetEnvironmentVariable("MAINOS_PARTITION", Partition);
            string config = Path.Combine(Partition, "Windows", "System32", "config");
            Directory.CreateDirectory(config);

            // ProfileList maps each SID to its profile folder; the location consent and telemetry
            // values feed the privacy settings.
            WriteHive(Path.Combine(config, "SOFTWARE"),
                $@"[Microsoft\Windows NT\CurrentVersion\ProfileList\{AliceSid}]",
                $"\"ProfileImagePath\"=\"{Alice}\"",
                $@"[Microsoft\Windows NT\CurrentVersion\ProfileList\{BobSid}]",
                $"\"ProfileImagePath\"=\"{Bob}\"",
                @"[Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\location]",
                "\"Value\"=\"Deny\"",
                @"[Microsoft\Windows\CurrentVersion\Policies\DataCollection]",
                "\"AllowTelemetry\"=dword:00000003");
            WriteHive(Path.Combine(config, "SYSTEM"),
                @"[ControlSet001\Control\Nls\Language]",
                "\"Default\"=\"0409\"");
            // Administrators lists only alice and Users lists both accounts, which matches the
            // Group strings that Users returns.
            WriteHive(Path.Combine(config, "SAM"),
                @"[SAM\Domains\Account\Users\000003E9]",
                "\"Name\"=\"alice\"",
                $"\"UserID\"=\"{AliceSid}\"",
                "\"MSAEmail\"=\"alice@example.com\"",
                "\"MSAProviderGuid\"=\"{D7F9888F-E3FC-49B0-9EA6-A85B5F392A4F}\"",
                "\"LastLogonTime\"=\"2026-11-30T08:15:00Z\"",
                @"[SAM\Domains\Account\Users\000003EA]",
                "\"Name\"=\"bob\"",
                $"\"UserID\"=\"{BobSid}\"",
                @"[SAM\Domains\Builtin\Aliases\00000220]",
                "\"Name\"=\"Administrators\"",
                "\"Members\"=" + MultiString(AliceSid),
                @"[SAM\Domains\Builtin\Aliases\00000221]",
                "\"Name\"=\"Users\"",
                "\"Members\"=" + MultiString(AliceSid, BobSid));

            // alice has accepted online speech (1) and has two input languages; bob has declined
            // (0) and has one.
            WriteProfile(Alice, "de-DE", 1, "de-DE", "en-US");
            WriteProfile(Bob, "fr-FR", 0, "fr-FR");
            string slideshow = Path.Combine(Alice, "AppData", "Local", "Microsoft", "Windows", "LockScreenSlideshow");
            Directory.CreateDirectory(slideshow);
            // The library names one known folder and one plain folder under alice's profile.
            File.WriteAllText(Path.Combine(slideshow, "Slideshow.library-ms"),
                "<libraryDescription xmlns=\"http://schemas.microsoft.com/windows/2009/library\"><searchConnectorDescriptionList>" +
                $"<searchConnectorDescription><simpleLocation><url>knownfolder:{PicturesFolderId}</url></simpleLocation></searchConnectorDescription>" +
                $"<searchConnectorDescription><simpleLocation><url>{Alice}/Holidays</url></simpleLocation></searchConnectorDescription>" +
                "</searchConnectorDescriptionList></libraryDescription>");

            // alice's avatar is stored under her SID; bob has none.
            Directory.CreateDirectory(Path.Combine(AppData, "pictures", AliceSid));
            File.WriteAllText(Path.Combine(AppData, "pictures", AliceSid, "avatar.png"), "png");
        }

        /// <summary>
        /// Alice and Bob as a caller hands them in, Alice selected unless told otherwise.
        /// </summary>
        public static List<LocalUserWithPassword> Users(bool bobSelected)
        {
            // alice is always selected; bob's selection is set by the caller.
            return new List<LocalUserWithPassword>
            {
                new LocalUserWithPassword { IsSelected = true, UserInfo = new UserInfo { Name = "alice", UserID = AliceSid, Group = "Administrators;Users" } },
                new LocalUserWithPassword { IsSelected = bobSelected, UserInfo = new UserInfo { Name = "bob", UserID = BobSid, Group = "Users" } },
            };
        }

        // A profile folder with its NTUSER.DAT: shell folders, locale, input languages, privacy choices.
        private static void WriteProfile(string profile, string locale, int speechAccepted, params string[] languages)
        {
            Directory.CreateDirectory(profile);
            // The shell folders are expandable strings relative to %USERPROFILE%, so the library
            // must expand them against the profile path.
            WriteHive(Path.Combine(profile, "NTUSER.DAT"),
                @"[Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders]",
                "\"Desktop\"=" + ExpandString(@"%USERPROFILE%\Desktop"),
                "\"Personal\"=" + ExpandString(@"%USERPROFILE%\Documents"),
                "\"My Pictures\"=" + ExpandString(@"%USERPROFILE%\Pictures"),
                "\"AppData\"=" + ExpandString(@"%USERPROFILE%\AppData\Roaming"),
                @"[Control Panel\International]",
                $"\"LocaleName\"=\"{locale}\"",
                @"[Control Panel\International\User Profile]",
                "\"Languages\"=" + MultiString(languages),
                "\"HttpAcceptLanguageOptOut\"=dword:00000001",
                @"[Software\Microsoft\Speech_OneCore\Settings\OnlineSpeechPrivacy]",
                $"\"HasAccepted\"=dword:{speechAccepted:x8}");
        }

        private static void WriteHive(string file, params string[] lines)
        {
            // Encoding.Unicode writes UTF-16 with a byte order mark, after the header line and a
            // blank line, with CRLF between lines.
            File.WriteAllText(file, "Windows Registry Editor Version 5.00\r\n\r\n" + string.Join("\r\n", lines) + "\r\n", Encoding.Unicode);
        }

        private static string MultiString(params string[] values)
        {
            // Each value ends with a NUL and the list ends with one more NUL; for example "a"
            // gives hex(7):61,00,00,00,00,00.
            return "hex(7):" + Hex(string.Concat(values.Select(v => v + "\0")) + "\0");
        }

        private static string ExpandString(string value)
        {
            // A single string ending with one NUL.
            return "hex(2):" + Hex(value + "\0");
        }

        private static string Hex(string text)
        {
            // Each UTF-16 little-endian byte is written as two lowercase hex digits, and the bytes
            // are separated by commas.
            return string.Join(",", Encoding.Unicode.GetBytes(text).Select(b => b.ToString("x2")));
        }
    }
}
