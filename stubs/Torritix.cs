// Stand-in for the product's SAM reader and user profile writer (namespaces Torritix,
// Torritix.SARemediation.UserInformation) and its locale tables (TorritixExcaliburShare).
// The stand-in SAM layout: below the users path one subkey per account with the values Name, UserID and
// optionally MSAEmail, MSAProviderGuid, LastLogonTime (REG_SZ, ISO 8601); below the aliases path one subkey
// per group with the values Name and Members (REG_MULTI_SZ of SIDs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace Torritix
{
    public class UserInfo
    {
        public string Name { get; set; }

        /// <summary>
        /// The account's SID.
        /// </summary>
        public string UserID { get; set; }

        /// <summary>
        /// The names of the account's groups, joined by ";".
        /// </summary>
        public string Group { get; set; }
        public string MSAEmail { get; set; }
        public string MSAProviderGuid { get; set; }
        public DateTime? LastLogonTime { get; set; }
        public string AvatarPath { get; set; }
    }

    public class UserGroup
    {
        public string Name { get; set; }
        public string[] Members { get; set; }
    }

    public static class SamHiveUtils
    {
        public static List<UserInfo> EnumerateUsers(RegistryKey root, string path)
        {
            return ReadSubKeys(root, path, key =>
            {
                string lastLogon = key.GetValue("LastLogonTime") as string;
                return new UserInfo
                {
                    Name = key.GetValue("Name") as string,
                    UserID = key.GetValue("UserID") as string,
                    MSAEmail = key.GetValue("MSAEmail") as string,
                    MSAProviderGuid = key.GetValue("MSAProviderGuid") as string,
                    LastLogonTime = lastLogon == null ? (DateTime?)null : DateTime.Parse(lastLogon, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                };
            });
        }

        public static List<UserGroup> ExtractGroups(RegistryKey root, string path)
        {
            return ReadSubKeys(root, path, key => new UserGroup
            {
                Name = key.GetValue("Name") as string,
                Members = key.GetValue("Members") as string[] ?? new string[0]
            });
        }

        /// <summary>
        /// Sets each user's Group to the names of the groups that hold the user's SID.
        /// </summary>
        public static void MatchingGroup(List<UserInfo> users, List<UserGroup> groups)
        {
            foreach (UserInfo user in users)
            {
                user.Group = string.Join(";", groups
                    .Where(g => g.Members.Contains(user.UserID, StringComparer.OrdinalIgnoreCase))
                    .Select(g => g.Name));
            }
        }

        /// <summary>
        /// Sets each user's AvatarPath to a picture in the folder named after the user's SID.
        /// </summary>
        public static void MatchingAvatar(List<UserInfo> users, string picturesFolder)
        {
            foreach (UserInfo user in users)
            {
                string folder = Path.Combine(picturesFolder, user.UserID ?? string.Empty);
                user.AvatarPath = Directory.Exists(folder) ? Directory.GetFiles(folder).FirstOrDefault() : null;
            }
        }

        private static List<T> ReadSubKeys<T>(RegistryKey root, string path, Func<RegistryKey, T> read)
        {
            using (RegistryKey parent = root.OpenSubKey(path, false))
            {
                return parent?.GetSubKeyNames().Select(name =>
                {
                    using (RegistryKey key = parent.OpenSubKey(name, false))
                    {
                        return read(key);
                    }
                }).ToList();
            }
        }
    }
}

namespace Torritix.SARemediation.UserInformation
{
    public class UserInformation
    {
        private static UserInformation _instance = new UserInformation();

        public static UserInformation GetInstance(bool forceRefresh)
        {
            if (forceRefresh)
            {
                _instance = new UserInformation();
            }

            return _instance;
        }

        /// <summary>
        /// Writes the users as XML; false for an empty list or on error.
        /// </summary>
        public bool SaveProfileDataToFile(string path, List<Torritix.UserInfo> users)
        {
            return users != null && users.Count > 0 && utilities.ManifestUtil.Serialize(users, path, true);
        }
    }
}

namespace TorritixExcaliburShare
{
    public static class EAPIArtifactConvert
    {
        /// <summary>
        /// LCID to culture name.
        /// </summary>
        public static Dictionary<int, string> SystemLocaleMap { get; } = new Dictionary<int, string>();

        /// <summary>
        /// Culture name to LCID.
        /// </summary>
        public static Dictionary<string, int> UserLocaleMap { get; } = new Dictionary<string, int>();

        static EAPIArtifactConvert()
        {
            foreach (CultureInfo culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
            {
                if (!SystemLocaleMap.ContainsKey(culture.LCID))
                {
                    SystemLocaleMap.Add(culture.LCID, culture.Name);
                }

                UserLocaleMap[culture.Name] = culture.LCID;
            }
        }
    }
}
