/*
 * Reads the local user accounts of an offline Windows installation from its SAM registry hive and
 * saves them to a profile data file. A caller takes the shared Instance and calls Init. Init finds
 * the installation's drive and mounts the SAM hive under HKEY_USERS\OfflineTempHiveRoot, then
 * enumerates users and builtin group aliases and unmounts the hive. It attaches groups and avatar
 * pictures before writing the list. Nothing is written when collection yields no users or no
 * groups.
 */
using Torritix;
using TorritixExcaliburShare;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using utilities;

namespace USMTUtils
{
    public class UserInfoCollectionOffline
    {
        private static readonly object _mutex = new object();
        private static UserInfoCollectionOffline _instance;

        private string MainOSDriveLetter { get; set; }
        private string SamRegFile { get; set; }
        public List<UserInfo> UserInfos { get; private set; }//build on CPU Scan 

        public static UserInfoCollectionOffline Instance
        {
            get
            {
                // The outer test skips the lock once the instance exists. The inner test stops a
                // second thread that also passed the outer test from building another instance.
                if (_instance == null)
                {
                    lock (_mutex)
                    {
                        if (_instance == null)
                        {
                            _instance = new UserInfoCollectionOffline();
                        }
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// UserInfoCollection and save as protobuf file
        /// this will be invoked in ScanState to UserInfoCollect
        /// </summary>
        public void Init()
        {
            try
            {
                MainOSDriveLetter = OSUtilities.GetMainOSPartitionLetter();
                SamRegFile = Path.Combine(MainOSDriveLetter, Path.Combine("Windows\\System32\\config", "SAM"));
                // Null here means the SAM hive could not be mounted, or it held no users or no
                // group aliases; UserInfos then stays null and no file is written.
                UserInfos = UserInfoCollection();
                if (UserInfos != null && UserInfos.Count > 0)
                {
                    // The configured folder loses its first three characters and is re-rooted on
                    // the offline drive, so a value shaped like X:\A\B becomes A\B under
                    // MainOSDriveLetter; the output file path below is re-rooted the same way.
                    if (!Directory.Exists(Path.Combine(MainOSDriveLetter, OSProfilePathInfo.UsmtAppDataFolder.Substring(3))))
                    {
                        Directory.CreateDirectory(Path.Combine(MainOSDriveLetter, OSProfilePathInfo.UsmtAppDataFolder.Substring(3)));
                    }
                    Torritix.SARemediation.UserInformation.UserInformation.GetInstance(false).SaveProfileDataToFile(Path.Combine(MainOSDriveLetter, MainOSContents.OOBEProfileDataFilePath.Substring(3)), UserInfos);
                }
                
            }
            catch (Exception ex)
            {
                // Any failure, including a failed save, is logged here rather than passed to the
                // caller.
                LogWrapper.Logger.Error("UserInfoCollectionOffline failed: " + ex.ToString());
            }
        }

        private List<UserInfo> UserInfoCollection()
        {
            // Only one offline hive can sit at the fixed OfflineTempHiveRoot mount point, so
            // anything already mounted is released before the SAM file is loaded.
            RegistryHelper.UnLoadOfflineHive();

            if (!RegistryHelper.LoadOfflineHive(SamRegFile))
            {
                LogWrapper.Logger.Error("RegistryHelper GetOfflineHiveKey, Try to load hive failed: " + SamRegFile);
                return null;
            }
            List<UserInfo> userInfos = SamHiveUtils.EnumerateUsers(Microsoft.Win32.Registry.Users,
                                      Path.Combine("OfflineTempHiveRoot", "SAM\\Domains\\Account\\Users"));

            if (userInfos == null || userInfos.Count < 1)
            {
                RegistryHelper.UnLoadOfflineHive();
                return null;
            }

            List<UserGroup> listUserGroup = SamHiveUtils.ExtractGroups(Microsoft.Win32.Registry.Users, Path.Combine("OfflineTempHiveRoot", "SAM\\Domains\\Builtin\\Aliases"));
            if (listUserGroup == null || listUserGroup.Count < 1)
            {
                RegistryHelper.UnLoadOfflineHive();
                return null;
            }

            // The matching steps below take only the collected lists and a pictures folder path,
            // so the hive is released before them.
            RegistryHelper.UnLoadOfflineHive();

            //matching
            SamHiveUtils.MatchingGroup(userInfos, listUserGroup);
            SamHiveUtils.MatchingAvatar(userInfos, Path.Combine(MainOSDriveLetter, OSProfilePathInfo.UsmtAppDataFolder.Substring(3), "pictures"));

            return userInfos;
        }

    }
}
