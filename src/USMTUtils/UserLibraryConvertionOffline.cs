/*
 * Reads, from an offline Windows installation on the main OS partition, each requested user's
 * profile folder and the shell-folder locations stored in that user's registry hive. SetUserID or
 * GetProfilePath supplies the IDs. ExtractProfilePath loads the offline SOFTWARE hive, matches
 * ProfileList subkeys against those IDs and caches the result in UserProfilePaths. Each read of
 * UserLibraries runs that step again, then loads each user's NTUSER.DAT in turn and reads its User
 * Shell Folders key. Both kinds of hive are read through the same OfflineTempHiveRoot key under
 * HKEY_USERS, so the methods unload before every load and again in finally blocks, and only one
 * hive is loaded at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using utilities;

namespace USMTUtils
{
    public class UserLibraryConvertionOffline
    {
        /// <summary>
        /// This lock guards only the creation of the single instance; the extraction methods take
        /// no lock.
        /// </summary>
        private static readonly object _mutex = new object();
        public const string SystemConfigPath = @"Windows\System32\config";
        public const string SoftwareRegistryFile = @"Software";
        public const string UserRegistryFile = @"NTUSER.DAT";

        /// <summary>
        /// The HKEY_USERS subkey where the code looks for whichever offline hive is currently
        /// loaded.
        /// </summary>
        private const string OfflineTempHiveRoot = "OfflineTempHiveRoot";
        private const string RegProfileListPath = @"Microsoft\Windows NT\CurrentVersion\ProfileList";
        private const string RegUserShellFoldersPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders";
        private const string SubQuickLaunchPath = @"Microsoft\Internet Explorer\Quick Launch";

        private static UserLibraryConvertionOffline _instance;

        private string MainOSDriveLetter { get; set; }
        private string SoftwareRegFile { get; set; }

        private List<string> UserIDs { get; set; }
        public List<UserLibrary> UserLibraries { get { return ExtractLibraryPath(); } }

        public List<ProfilePath> UserProfilePaths { get; set; }

        /// <summary>
        /// use the singlton pattern
        /// </summary>
        public static UserLibraryConvertionOffline Instance
        {
            get
            {
                // The first null test skips the lock once the instance exists. The second test,
                // inside the lock, stops a thread that was waiting on the lock from building a
                // second instance after another thread has already built one.
                if (_instance == null)
                {
                    lock (_mutex)
                    {
                        if (_instance == null)
                        {
                            _instance = new UserLibraryConvertionOffline();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// The drive letter and the SOFTWARE hive path are captured once here, so the instance
        /// keeps the partition reported at first use; a drive of D:\ gives
        /// D:\Windows\System32\config\Software.
        /// </summary>
        private UserLibraryConvertionOffline()
        {
            MainOSDriveLetter = OSUtilities.GetMainOSPartitionLetter();

            SoftwareRegFile = Path.Combine(MainOSDriveLetter, SystemConfigPath, SoftwareRegistryFile);
        }

        public void SetUserID(List<string> userIDs)
        {
            // Stores the caller's list object itself, so later changes to that list affect the
            // next extraction. It must be set before ExtractProfilePath runs, because a null list
            // there makes the matching loop throw, and the method then returns null from its catch
            // block.
            this.UserIDs = userIDs;
        }

        public List<ProfilePath> GetProfilePath(string userID)
        {
            // The cache wins: once UserProfilePaths holds an entry, the argument is ignored and
            // the earlier list is returned, even for another ID. An empty or whitespace userID
            // with an empty cache returns the cache as it is, null or empty, without touching the
            // registry.
            if (UserProfilePaths == null || UserProfilePaths.Count < 1)
            {
                if (!string.IsNullOrWhiteSpace(userID))
                {
                    List<string> tempUserIDs = new List<string>() { userID };
                    // Replaces any list set earlier through SetUserID with a list holding just
                    // this ID.
                    SetUserID(tempUserIDs);

                    // Its return value is dropped; on failure UserProfilePaths stays as it was, so
                    // the caller gets null or an empty list.
                    ExtractProfilePath();
                }
            }

            return UserProfilePaths;
        }

        public List<ProfilePath> ExtractProfilePath()
        {
            // Unloads anything still loaded from an earlier call so the load below can use the
            // shared mount point.
            RegistryHelper.UnLoadOfflineHive();
            if (!RegistryHelper.LoadOfflineHive(SoftwareRegFile))
            {
                LogWrapper.Logger.Error("RegistryHelper GetOfflineHiveKey, Try to load hive failed: " + SoftwareRegFile);
                return null;
            }

            try
            {
                // The key is opened read-only, and the using block closes this handle before the
                // finally block unloads the hive.
                using (RegistryKey profileListKeys = Registry.Users.OpenSubKey(Path.Combine(OfflineTempHiveRoot, RegProfileListPath), false))
                {
                    if (profileListKeys == null)
                    {
                        LogWrapper.Logger.Error("Unable to locate the following registry key: " + RegProfileListPath);
                        return null;
                    }

                    string[] subkeys = profileListKeys.GetSubKeyNames();
                    if (subkeys == null)
                    {
                        LogWrapper.Logger.Error("There is no subkey under the following registry key: " + RegProfileListPath);
                        return null;
                    }

                    List<ProfilePath> profilePaths = new List<ProfilePath>();

                    foreach (string subkey in subkeys)
                    {
                        // A subkey is kept when it equals a requested ID after both are trimmed,
                        // ignoring case; the Sid stored below is the subkey name as read, without
                        // trimming.
                        if (this.UserIDs.Exists(item => string.Equals(item.Trim(), subkey.Trim(), StringComparison.InvariantCultureIgnoreCase)))
                        {
                            using (RegistryKey userKey = profileListKeys.OpenSubKey(subkey))
                            {
                                // Without a drive letter there would be no character to take at
                                // index 0 below, so such entries are skipped.
                                if (userKey == null || string.IsNullOrEmpty(MainOSDriveLetter))
                                {
                                    continue;
                                }

                                string regPath = userKey.GetValue("ProfileImagePath")?.ToString();
                                // Values shorter than three characters, shorter than something
                                // like C:\, are skipped.
                                if (regPath == null || regPath.Length < 3)
                                {
                                    continue;
                                }

                                string pathWithoutDrive = regPath.Substring(1);
                                // Only the first character is swapped for the main OS drive
                                // letter, so the stored value is expected to start with a drive
                                // letter; C:\Users\demo with the drive D:\ becomes D:\Users\demo.
                                string profilePath = string.Concat(MainOSDriveLetter[0].ToString(), pathWithoutDrive);

                                var path = new ProfilePath();
                                path.Path = profilePath;
                                path.Sid = subkey;
                                profilePaths.Add(path);
                            }
                        }
                    }

                    // The cache is replaced only on this success path. When no subkey matches, an
                    // empty list is cached, and GetProfilePath then tries again on its next call.
                    UserProfilePaths = profilePaths;

                    return profilePaths;
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("ExtractProfilePath failed: " + e.ToString());
                // Any exception, including one caused by a null UserIDs, ends here with null, and
                // the cache keeps its earlier value.
                return null;
            }
            finally
            {
                // This runs on every exit from the try, including the early returns, so the
                // SOFTWARE hive is not left loaded.
                RegistryHelper.UnLoadOfflineHive();
            }
        }

        private List<UserLibrary> ExtractLibraryPath()
        {
            // Runs the SOFTWARE hive lookup again on every call and refreshes UserProfilePaths as
            // a side effect; nothing from this method is cached, so each read of UserLibraries
            // repeats all of the registry work.
            List<ProfilePath> profilePaths = ExtractProfilePath();
            if (profilePaths == null || profilePaths.Count < 1)
            {
                return null;
            }

            RegistryHelper.UnLoadOfflineHive();
            try
            {
                var result = new List<UserLibrary>();

                foreach (var path in profilePaths)
                {
                    string offlineHive = Path.Combine(path.Path, UserRegistryFile);
                    // NTUSER.DAT is taken from the rewritten profile folder, and a user whose hive
                    // fails to load is left out of the result with only a log entry.
                    if (!RegistryHelper.LoadOfflineHive(offlineHive))
                    {
                        LogWrapper.Logger.Error("RegistryHelper GetOfflineHiveKey, Try to load hive failed: " + offlineHive);
                        continue;
                    }

                    using (RegistryKey hiveKey = Registry.Users.OpenSubKey(Path.Combine(OfflineTempHiveRoot, RegUserShellFoldersPath), false))
                    {
                        if (hiveKey == null)
                        {
                            LogWrapper.Logger.Error("Unable to locate the following registry key: " + RegUserShellFoldersPath);
                            // The unload happens here because continue skips the unload at the end
                            // of the loop body.
                            RegistryHelper.UnLoadOfflineHive();
                            continue;
                        }

                        LibraryPath libPath = new LibraryPath();

                        // DoNotExpandEnvironmentNames returns the stored text, such as
                        // %USERPROFILE%\AppData\Roaming, instead of expanding it against the
                        // current process's environment, so UpdateLibraryPath can put in the
                        // offline profile folder. AppData itself is not kept; only the Quick
                        // Launch folder built from it is.
                        object valueObject = hiveKey.GetValue("AppData", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        if (valueObject != null)
                        {
                            string pathWithhoutEnvironment = UpdateLibraryPath(valueObject.ToString(), path.Path);
                            // For example, %USERPROFILE%\AppData\Roaming with the profile
                            // D:\Users\demo gives D:\Users\demo\AppData\Roaming\Microsoft\Internet
                            // Explorer\Quick Launch.
                            libPath.QuickLuanch = Path.Combine(pathWithhoutEnvironment, SubQuickLaunchPath);
                        }

                        // When a value is absent, its LibraryPath property stays null.
                        valueObject = hiveKey.GetValue("Desktop", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        if (valueObject != null)
                        {
                            libPath.Desktop = UpdateLibraryPath(valueObject.ToString(), path.Path);
                        }

                        valueObject = hiveKey.GetValue("Favorites", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        if (valueObject != null)
                        {
                            libPath.Favorites = UpdateLibraryPath(valueObject.ToString(), path.Path);
                        }

                        valueObject = hiveKey.GetValue("My Music", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        if (valueObject != null)
                        {
                            libPath.Music = UpdateLibraryPath(valueObject.ToString(), path.Path);
                        }

                        valueObject = hiveKey.GetValue("My Pictures", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        if (valueObject != null)
                        {
                            libPath.Pictures = UpdateLibraryPath(valueObject.ToString(), path.Path);
                        }

                        valueObject = hiveKey.GetValue("My Video", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        if (valueObject != null)
                        {
                            libPath.Video = UpdateLibraryPath(valueObject.ToString(), path.Path);
                        }

                        valueObject = hiveKey.GetValue("Personal", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        if (valueObject != null)
                        {
                            libPath.Documents = UpdateLibraryPath(valueObject.ToString(), path.Path);
                        }

                        // The value stored under this GUID-named entry is what the code records as
                        // Downloads.
                        valueObject = hiveKey.GetValue("{374DE290-123F-4565-9164-39C4925E467B}", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        if (valueObject != null)
                        {
                            libPath.Downloads = UpdateLibraryPath(valueObject.ToString(), path.Path);
                        }

                        //<LibPath.StartMenu>
                        valueObject = hiveKey.GetValue("Start Menu", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        if (valueObject != null)
                        {
                            libPath.StartMenu = UpdateLibraryPath(valueObject.ToString(), path.Path);
                        }
                        //</LibPath.StartMenu>

                        var userlib = new UserLibrary();
                        userlib.Sid = path.Sid;
                        userlib.LibPath = libPath;
                        // A user is added whenever the key opened, even if every value was
                        // missing.
                        result.Add(userlib);
                    }

                    RegistryHelper.UnLoadOfflineHive();
                }

                // The result can be empty rather than null when every user's hive or key failed.
                return result;
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("ExtractLibraryPath failed: " + e.ToString());
                return null;
            }
            finally
            {
                RegistryHelper.UnLoadOfflineHive();
            }
        }

        private string UpdateLibraryPath(string originalPath, string profilePath)
        {
            // Only paths that begin with one of these two variables are rewritten; an absolute
            // path such as E:\Docs, or one starting with any other variable, comes back unchanged.
            if (!originalPath.StartsWith("%USERPROFILE%", StringComparison.InvariantCultureIgnoreCase) &&
                !originalPath.StartsWith("%SystemDrive%", StringComparison.InvariantCultureIgnoreCase))
            {
                return originalPath;
            }

            // Once the start check passes, both replacements run on every occurrence. Percent
            // signs are not regex metacharacters, so the patterns match literally, and the
            // evaluator lambdas insert their text literally, so a $ in a path is not read as a
            // substitution.
            originalPath = Regex.Replace(originalPath, "%USERPROFILE%", m => profilePath, RegexOptions.IgnoreCase);
            // %SystemDrive% becomes the drive letter with its backslashes removed: D:\ becomes D:,
            // so %SystemDrive%\Users gives D:\Users.
            originalPath = Regex.Replace(originalPath, "%SystemDrive%", m => MainOSDriveLetter.Replace("\\", ""), RegexOptions.IgnoreCase);
            return originalPath;
        }
    }
}
