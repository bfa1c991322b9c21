/*
 * Reads locale settings from an offline Windows installation by mounting its registry hive files
 * and returning locale names. Each public method follows the same sequence: it unloads any hive
 * that may be mounted, loads SYSTEM or a profile's NTUSER.DAT through RegistryHelper, opens a
 * subkey under the fixed "OfflineTempHiveRoot" key in HKEY_USERS, reads one value, and unloads
 * again in a finally block. System and input locales are resolved to a name through
 * EAPIArtifactConvert.SystemLocaleMap, keyed by LCID. The user locale is returned as stored, but
 * only when UserLocaleMap contains it. Every failure path logs and returns null instead of
 * throwing, and because all methods mount at the same key name, calls must not overlap.
 */
using TorritixExcaliburShare;
using LogWrapper;
using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;
using utilities;

namespace USMTUtils
{
    /// <summary>
    /// Reached through the lazily created shared Instance. The class keeps no instance state; all
    /// data a call needs lives in the hive that call mounts.
    /// </summary>
    public class LanguageLocaleInfoCollectionOffline
    {
        // here are some constants for accessing essential system files and registries paths
        private const string SystemConfigPath = "Windows\\System32\\config";
        /// <summary>
        /// Joined with the offline partition and SystemConfigPath to locate the machine-wide hive
        /// file on the target disk.
        /// </summary>
        private const string SystemRegistryFile = "SYSTEM";
        /// <summary>
        /// Joined with a profile directory to locate that user's hive file.
        /// </summary>
        private const string UserRegistryFile = "NTUSER.DAT";
        /// <summary>
        /// Relative to the root of the mounted SYSTEM hive. ControlSet001 is read directly rather
        /// than resolved from another key.
        /// </summary>
        private const string RegSystemLocalePath = "ControlSet001\\Control\\Nls\\Language";
        /// <summary>
        /// Relative to the root of a mounted NTUSER.DAT hive.
        /// </summary>
        private const string RegUserLocalePath = "Control Panel\\International";
        /// <summary>
        /// Also relative to a mounted NTUSER.DAT root, and holds the Languages multi-string used by
        /// both input-locale methods.
        /// </summary>
        private const string RegInputLocalePath = "Control Panel\\International\\User Profile";

        /// <summary>
        /// Taken only while the shared instance is first being created.
        /// </summary>
        private static readonly object _mutex = new object();
        private static LanguageLocaleInfoCollectionOffline _instance;

        public static LanguageLocaleInfoCollectionOffline Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists. The inner check stops
                // two threads that both saw null from each creating an instance.
                if (_instance == null)
                {
                    lock (_mutex)
                    {
                        if (_instance == null)
                        {
                            _instance = new LanguageLocaleInfoCollectionOffline();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Get System locale setting for target OS
        /// </summary>
        /// <returns>string, examples like "en-US"</returns>
        public string ExtractSystemLocale()
        {
            // Partition of the offline OS. If it is null or blank there is nothing to read, so
            // null is returned before any hive is touched.
            string offlinePartition = OSUtilities.GetMainOSPartitionLetter();

            if (string.IsNullOrWhiteSpace(offlinePartition))
            {
                return null;
            }

            // For a partition of "D:\" this gives "D:\Windows\System32\config\SYSTEM".
            var localMachineProductKeyPath = Path.Combine(offlinePartition, SystemConfigPath, SystemRegistryFile);
            
            // need to force unload the hive if the hive has been loaded
            RegistryHelper.UnLoadOfflineHive();

            // load the offline hive to gather locale info
            if (!RegistryHelper.LoadOfflineHive(localMachineProductKeyPath))
            {
                // This return happens before the try, so the finally unload does not run on this
                // path.
                Logger.Error("RegistryHelper GetOfflineHiveKey, Try to load hive failed: " + localMachineProductKeyPath);
                return null;
            }

            try
            {
                // The hive is mounted under HKEY_USERS\OfflineTempHiveRoot, so the mount name plus
                // the relative path reaches the key. The key is opened read-only.
                using (var key = Registry.Users.OpenSubKey(Path.Combine("OfflineTempHiveRoot", RegSystemLocalePath), false))
                {
                    if (key == null)
                    {
                        Logger.Error(@"Unable to locate the following registry key: ControlSet001\Control\Nls\Language");
                        return null;
                    }

                    // The Default value holds the language code as a hex string. A missing or
                    // blank value yields null.
                    string langcode = key.GetValue("Default")?.ToString();
                    if (string.IsNullOrWhiteSpace(langcode))
                    {
                        return null;
                    }

                    // The string is parsed as base 16, so "0409" becomes 0x409 = 1033. A non-hex
                    // string throws FormatException, which the catch logs and turns into null.
                    Int32 LCID = Convert.ToInt32(langcode, 16);
                    // Only LCIDs present in the map produce a result, and the name returned is the
                    // map's value.
                    if (EAPIArtifactConvert.SystemLocaleMap.ContainsKey(LCID))
                    {
                        string Locale = EAPIArtifactConvert.SystemLocaleMap[LCID];
                        Logger.Info("System Locale : " + Locale);
                        return Locale;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("ExtractSystemLocale failed: " + e.ToString());
                return null;
            }
            finally
            {
                // Runs on every exit from the try, including the early returns inside the using
                // block, so a successfully loaded hive is always released.
                RegistryHelper.UnLoadOfflineHive();
            }
        }

        /// <summary>
        /// Get user locale setting for target OS
        /// </summary>
        /// <param name="profilePath">likes "C:\Users\Administrator" </param>
        /// <returns>string, examples like "en-US"</returns>
        public string ExtractUserLocale(string profilePath)
        {
            // A blank profile path returns null before any hive is unloaded or loaded.
            if (string.IsNullOrWhiteSpace(profilePath))
            {
                return null;
            }

            // For "C:\Users\Administrator" this gives "C:\Users\Administrator\NTUSER.DAT".
            string UserProfilePath = Path.Combine(profilePath, UserRegistryFile);

            // need to force unload the hive if the hive has been loaded
            RegistryHelper.UnLoadOfflineHive();
            if (!RegistryHelper.LoadOfflineHive(UserProfilePath))
            {
                Logger.Error("RegistryHelper GetOfflineHiveKey, Try to load hive failed: " + UserProfilePath);
                return null;
            }

            try
            {
                using (var key = Registry.Users.OpenSubKey(Path.Combine("OfflineTempHiveRoot", RegUserLocalePath), false))
                {
                    if (key == null)
                    {
                        Logger.Error("Unable to locate the following registry key: Control Panel\\International");
                        return null;
                    }
                    // Unlike the system locale, this name is returned unchanged. UserLocaleMap
                    // serves only as a membership check.
                    string Locale = key.GetValue("LocaleName")?.ToString();
                    Logger.Info("User Locale : " + Locale);
                    // Names the map does not know are logged above but reported as null.
                    if (!EAPIArtifactConvert.UserLocaleMap.ContainsKey(Locale))
                    {
                        return null;
                    }
                    return Locale;
                }
            }
            catch (Exception e)
            {
                Logger.Error("ExtractSystemLocale failed: " + e.ToString());
                return null;
            }
            finally
            {
                RegistryHelper.UnLoadOfflineHive();
            }
        }

        /// <summary>
        /// Get Input locale setting for target OS
        /// </summary>
        /// <param name="profilePath">likes "C:\Users\Administrator" </param>
        /// <returns>string, examples like "en-US"</returns>
        public string ExtractInputLocale(string profilePath)
        {
            if (string.IsNullOrWhiteSpace(profilePath))
            {
                return null;
            }

            string UserProfilePath = Path.Combine(profilePath, UserRegistryFile);
            // need to force unload the hive if the hive has been loaded
            RegistryHelper.UnLoadOfflineHive();
            if (!RegistryHelper.LoadOfflineHive(UserProfilePath))
            {
                Logger.Error("RegistryHelper GetOfflineHiveKey, Try to load hive failed: " + UserProfilePath);
                return null;
            }

            try
            {
                using (var key = Registry.Users.OpenSubKey(Path.Combine("OfflineTempHiveRoot", RegInputLocalePath), false))
                {
                    if (key == null)
                    {
                        Logger.Error(@"Unable to locate the following registry key: Control Panel\International\User Profile");
                        return null;
                    }

                    // GetValueKind throws IOException when Languages does not exist, and the catch
                    // turns that into null. A value of any kind other than multi-string falls
                    // through to null.
                    if (key.GetValueKind("Languages") == RegistryValueKind.MultiString)
                    {
                        object languages = key.GetValue("Languages");
                        if (languages != null)
                        {
                            // The first entry is treated as the input locale. For
                            // {"en-US","de-DE"} this picks "en-US". An empty array throws
                            // IndexOutOfRangeException, which the catch handles.
                            string input_locale = ((string[])languages)[0];
                            // Converts the culture name to its LCID. An unknown name throws
                            // CultureNotFoundException, which is caught. Going through
                            // SystemLocaleMap means the returned string is the map's value, not
                            // the raw registry entry.
                            Int32 LCID = System.Globalization.CultureInfo.GetCultureInfo(input_locale).LCID;
                            if (EAPIArtifactConvert.SystemLocaleMap.ContainsKey(LCID))
                            {
                                input_locale = EAPIArtifactConvert.SystemLocaleMap[LCID];
                                Logger.Info("Input Locale : " + input_locale);
                                return input_locale;
                            }

                        }
                    }

                    // Reached when the value kind differs, the value is null, or the LCID is not
                    // in the map.
                    return null;
                }
            }
            catch (Exception e)
            {
                Logger.Error("ExtractSystemLocale failed: " + e.ToString());
                return null;
            }
            finally
            {
                RegistryHelper.UnLoadOfflineHive();
            }
        }

        /// <summary>
        /// Get second Input locale setting for target OS
        /// </summary>
        /// <param name="profilePath">likes "C:\Users\Administrator" </param>
        /// <returns>string, examples like "en-US"</returns>
        public string ExtractSecondInputLocale(string profilePath)
        {
            // Same mount, read and unmount sequence as ExtractInputLocale, but selects the second
            // Languages entry.
            if (string.IsNullOrWhiteSpace(profilePath))
            {
                return null;
            }

            string UserProfilePath = Path.Combine(profilePath, UserRegistryFile);
            // need to force unload the hive if the hive has been loaded
            RegistryHelper.UnLoadOfflineHive();
            if (!RegistryHelper.LoadOfflineHive(UserProfilePath))
            {
                Logger.Error("RegistryHelper GetOfflineHiveKey, Try to load hive failed: " + UserProfilePath);
                return null;
            }

            try
            {
                using (var key = Registry.Users.OpenSubKey(Path.Combine("OfflineTempHiveRoot", RegInputLocalePath), false))
                {
                    if (key == null)
                    {
                        Logger.Error(@"Unable to locate the following registry key: Control Panel\International\User Profile");
                        return null;
                    }

                    if (key.GetValueKind("Languages") == RegistryValueKind.MultiString)
                    {
                        object languages = key.GetValue("Languages");
                        // Every entry is logged at Debug level before one is selected, to help
                        // diagnose which locales were present.
                        Logger.Debug("Input locales in registry:");
                        foreach (string input_locale_val in (string[])languages)
                        {
                            Logger.Debug("Input locale: " + input_locale_val);
                        }
                        // At least two entries are required, so a single-language profile yields
                        // null. For {"en-US","de-DE"} this selects "de-DE".
                        if (languages != null && ((string[])languages).Length > 1)
                        {
                            string input_locale = ((string[])languages)[1];
                            Int32 LCID = System.Globalization.CultureInfo.GetCultureInfo(input_locale).LCID;
                            // As with the first input locale, only LCIDs in SystemLocaleMap are
                            // returned, using the map's value.
                            if (EAPIArtifactConvert.SystemLocaleMap.ContainsKey(LCID))
                            {
                                input_locale = EAPIArtifactConvert.SystemLocaleMap[LCID];
                                Logger.Info("Second input Locale : " + input_locale);
                                return input_locale;
                            }
                        }
                    }

                    return null;
                }
            }
            catch (Exception e)
            {
                Logger.Error("ExtractSystemLocale failed: " + e.ToString());
                return null;
            }
            finally
            {
                RegistryHelper.UnLoadOfflineHive();
            }
        }
    
    }
}
