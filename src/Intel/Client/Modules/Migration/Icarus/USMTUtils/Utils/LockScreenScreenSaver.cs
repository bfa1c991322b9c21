/*
 * Collects the folders that selected users' lock-screen slideshows draw images from on the offline
 * Windows installation. For each selected user it mounts the offline SOFTWARE hive, finds the
 * profile directory in ProfileList by the user's ID, and then reads the Slideshow.library-ms XML
 * in that profile. Each url entry is either a known-folder reference or a literal path.
 * Known-folder references are translated through a GUID table into a %FOLDERID_...% or %CSIDL_...%
 * token, and literal paths are kept as written. Results accumulate in one list in user order, and
 * any exception ends the scan, returning whatever was gathered so far.
 */
using System.Xml;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using utilities;

namespace USMTUtils
{
    /// <summary>
    /// The private properties are scratch state rewritten on every loop iteration, so one instance
    /// should not run two calls at once.
    /// </summary>
    public class LockScreenScreenSaver
    {
        #region properties
        private const string SystemConfigPath = "Windows\\System32\\config";
        private const string SoftwareRegistryFile = "SOFTWARE";
        /// <summary>
        /// Relative to a user's profile directory, taken from ProfileImagePath.
        /// </summary>
        private const string LockScreenFilePath = "AppData\\Local\\Microsoft\\Windows\\LockScreenSlideshow\\Slideshow.library-ms";
        /// <summary>
        /// Relative to the root of the mounted SOFTWARE hive. Each user ID is a subkey holding
        /// ProfileImagePath.
        /// </summary>
        private const string ProfilePath = @"Microsoft\Windows NT\CurrentVersion\ProfileList";
        /// <summary>
        /// Profile directory of the user currently being processed. After the call it still holds
        /// the last user's value.
        /// </summary>
        private string UserProfilePath { get; set; }
        private string MainOSDriveLetter { get; set; }
        /// <summary>
        /// Full path of the slideshow library file for the current user.
        /// </summary>
        private string UserLockScreenFile { get; set; }
        private string SoftwareRegFile { get; set; }
        #endregion

        /// <summary>
        /// Retrieves the list of filepaths where slide show used in LockScreen Slide Show and ScreenSaver are saved.
        /// </summary>
        /// <returns>List<string> Selected LockScreen Slide Show and ScreenSaver Paths</returns>
        public List<string> GetSlideShowFolderPath(List<LocalUserWithPassword> userInfo)
        {
            // Maps brace-wrapped known-folder GUID strings to placeholder tokens. The keys are
            // case-insensitive because the table mixes upper- and lower-case hex digits and the
            // XML may use either. The table is rebuilt on every call.
            Dictionary<string, string> FolderIDGUID = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    {"{374DE290-123F-4565-9164-39C4925E467B}", "%FOLDERID_Downloads%"},
                    {"{A52BBA46-E9E1-435f-B3D9-28DAA648C0F6}", "%FOLDERID_SkyDrive%"},
                    {"{24D89E24-2F19-4534-9DDE-6A6671FBB8FE}", "%FOLDERID_SkyDriveDocuments%"},
                    {"{339719B5-8C47-4894-94C2-D8F77ADD44A6}", "%FOLDERID_SkyDrivePictures%"},
                    {"{767E6811-49CB-4273-87C2-20F355E1085B}", "%FOLDERID_SkyDriveCameraRoll%"},
                    {"{724EF170-A42D-4FEF-9F26-B60E846FBA4F}", "%CSIDL_ADMINTOOLS%"},
                    {"{B2C5E279-7ADD-439F-B28C-C41FE1BBF672}", "%FOLDERID_AppDataDesktop%"},
                    {"{7CFBEFBC-DE1F-45AA-B843-A542AC536CC9}", "%FOLDERID_AppDataFavorites%"}, 
                    {"{559D40A3-A036-40FA-AF61-84CB430A4D34}", "%FOLDERID_AppDataProgramData%"}, 
                    {"{A3918781-E5F2-4890-B3D9-A7E54332328C}", "%FOLDERID_ApplicationShortcuts%"},
                    {"{AB5FB87B-7CE2-4F83-915D-550846C9537B}", "%FOLDERID_CameraRoll%"}, 
                    {"{9E52AB10-F80D-49DF-ACB8-4330F5687855}", "%CSIDL_CDBURN_AREA%"}, 
                    {"{D0384E7D-BAC3-4797-8F14-CBA229B392B5}", "%CSIDL_COMMON_ADMINTOOLS%"}, 
                    {"{C1BAE2D0-10DF-4334-BEDD-7AA20B227A9D}", "%CSIDL_COMMON_OEM_LINKS%"}, 
                    {"{0139D44E-6AFE-49F2-8690-3DAFCAE6FFB8}", "%CSIDL_COMMON_PROGRAMS%"}, 
                    {"{A4115719-D62E-491D-AA7C-E74B8BE3B067}", "%CSIDL_COMMON_STARTMENU%"}, 
                    {"{82A5EA35-D9CD-47C5-9629-E15D2F714E6E}", "%CSIDL_COMMON_STARTUP%"}, 
                    {"{B94237E7-57AC-4347-9151-B08C6C32D1F7}", "%CSIDL_COMMON_TEMPLATES%"}, 
                    {"{56784854-C6CB-462b-8169-88E350ACB882}", "%FOLDERID_Contacts%"}, 
                    {"{2B0F765D-C0E9-4171-908E-08A611B84FF6}", "%CSIDL_COOKIES%"},
                    {"{B4BFCC3A-DB2C-424C-B029-7FE99A87C641}", "%CSIDL_DESKTOP%"}, 
                    {"{5CE4A5E9-E4EB-479D-B89F-130C02886155}", "%FOLDERID_DeviceMetadataStore%"}, 
                    {"{FDD39AD0-238F-46AF-ADB4-6C85480369C7}", "%CSIDL_MYDOCUMENTS%"}, 
                    {"{7B0DB17D-9CD2-4A93-9733-46CC89022E7C}", "%FOLDERID_DocumentsLibrary%"}, 
                    {"{1777F761-68AD-4D8A-87BD-30B759FA33DD}", "%CSIDL_FAVORITES%"},
                    {"{FD228CB7-AE11-4AE3-864C-16F3910AB8FE}", "%CSIDL_FONTS%"}, 
                    {"{054FAE61-4DD8-4787-80B6-090220C4B700}", "%FOLDERID_GameTasks%"}, 
                    {"{D9DC8A3B-B784-432E-A781-5A1130A75963}", "%CSIDL_HISTORY%"}, 
                    {"{BCB5256F-79F6-4CEE-B725-DC34E402FD46}", "%FOLDERID_ImplicitAppShortcuts%"}, 
                    {"{352481E8-33BE-4251-BA85-6007CAEDCF9D}", "%CSIDL_INTERNET_CACHE%"}, 
                    {"{1B3EA5DC-B587-4786-B4EF-BD1DC332AEAE}", "%FOLDERID_Libraries%"}, 
                    {"{bfb9d5e0-c6a9-404c-b2b2-ae6db6af4968}", "%FOLDERID_Links%"}, 
                    {"{F1B32785-6FBA-4FCF-9D55-7B8E7F157091}", "%CSIDL_LOCAL_APPDATA%"}, 
                    {"{A520A1A4-1780-4FF6-BD18-167343C5AF16}", "%FOLDERID_LocalAppDataLow%"},
                    {"{2A00375E-224C-49DE-B8D1-440DF7EF3DDC}", "%CSIDL_RESOURCES_LOCALIZED%"}, 
                    {"{4BD8D571-6D19-48D3-BE97-422220080E43}", "%CSIDL_MYMUSIC%"}, 
                    {"{2112AB0A-C86A-4FFE-A368-0DE96E47012E}", "%FOLDERID_MusicLibrary%"},
                    {"{C5ABBF53-E17F-4121-8900-86626FC2C973}", "%CSIDL_NETHOOD%"}, 
                    {"{31C0DD25-9439-4F12-BF41-7FF4EDA38722}", "%FOLDERID_Objects3D%"}, 
                    {"{2C36C0AA-5812-4b87-BFD0-4CD0DFB19B39}", "%FOLDERID_OriginalImages%"}, 
                    {"{69D2CF90-FC33-4FB7-9A0C-EBB0F0FCB43C}", "%FOLDERID_PhotoAlbums%"}, 
                    {"{A990AE9F-A03B-4E80-94BC-9912D7504104}", "%FOLDERID_PicturesLibrary%"},
                    {"{33E28130-4E1E-4676-835A-98395C3BC3BB}", "%CSIDL_MYPICTURES%"}, 
                    {"{DE92C1C7-837F-4F69-A3BB-86E631204A23}", "%FOLDERID_Playlists%"},
                    {"{9274BD8D-CFD1-41C3-B35E-B13F55A758F4}", "%CSIDL_PRINTHOOD%"}, 
                    {"{5E6C858F-0E22-4760-9AFE-EA3317B67173}", "%CSIDL_PROFILE%"}, 
                    {"{62AB5D82-FDC1-4DC3-A9DD-070D1D495D97}", "%CSIDL_COMMON_APPDATA%"}, 
                    {"{905e63b6-c1bf-494e-b29c-65b732d3d21a}", "%CSIDL_PROGRAM_FILES%"}, 
                    {"{6D809377-6AF0-444b-8957-A3773F02200E}", "%FOLDERID_ProgramFilesX64%"}, 
                    {"{7C5A40EF-A0FB-4BFC-874A-C0F2E0B9FA8E}", "%CSIDL_PROGRAM_FILESX86%"}, 
                    {"{F7F1ED05-9F6D-47A2-AAAE-29D317C6F066}", "%CSIDL_PROGRAM_FILES_COMMON%"}, 
                    {"{6365D5A7-0F0D-45E5-87F6-0DA56B6A4F7D}", "%FOLDERID_ProgramFilesCommonX64%"}, 
                    {"{DE974D24-D9C6-4D3E-BF91-F4455120B917}", "%CSIDL_PROGRAM_FILES_COMMONX86%"}, 
                    {"{A77F5D77-2E2B-44C3-A6A2-ABA601054A51}", "%CSIDL_PROGRAMS%"}, 
                    {"{DFDF76A2-C82A-4D63-906A-5644AC457385}", "%FOLDERID_Public%"}, 
                    {"{C4AA340D-F20F-4863-AFEF-F87EF2E6BA25}", "%CSIDL_COMMON_DESKTOPDIRECTORY%"}, 
                    {"{ED4824AF-DCE4-45A8-81E2-FC7965083634}", "%CSIDL_COMMON_DOCUMENTS%"}, 
                    {"{3D644C9B-1FB8-4f30-9B45-F670235F79C0}", "%FOLDERID_PublicDownloads%"}, 
                    {"{DEBF2536-E1A8-4c59-B6A2-414586476AEA}", "%FOLDERID_PublicGameTasks%"}, 
                    {"{48DAF80B-E6CF-4F4E-B800-0E69D84EE384}", "%FOLDERID_PublicLibraries%"}, 
                    {"{3214FAB5-9757-4298-BB61-92A9DEAA44FF}", "%CSIDL_COMMON_MUSIC%"}, 
                    {"{B6EBFB86-6907-413C-9AF7-4FC2ABF07CC5}", "%CSIDL_COMMON_PICTURES%"},
                    {"{E555AB60-153B-4D17-9F04-A5FE99FC15EC}", "%FOLDERID_PublicRingtones%"}, 
                    {"{0482af6c-08f1-4c34-8c90-e17ec98b1e17}", "%FOLDERID_PublicUserTiles%"}, 
                    {"{2400183A-6185-49FB-A2D8-4A392A602BA3}", "%CSIDL_COMMON_VIDEO%"}, 
                    {"{52a4f021-7b75-48a9-9f6b-4b87a210bc8f}", "%FOLDERID_QuickLaunch%"},
                    {"{AE50C081-EBD2-438A-8655-8A092E34987A}", "%CSIDL_RECENT%"}, 
                    {"{1A6FDBA2-F42D-4358-A798-B74D745926C5}", "%FOLDERID_RecordedTVLibrary%"}, 
                    {"{8AD10C31-2ADB-4296-A8F7-E4701232C972}", "%CSIDL_RESOURCES%"}, 
                    {"{C870044B-F49E-4126-A9C3-B52A1FF411E8}", "%FOLDERID_Ringtones%"}, 
                    {"{3EB685DB-65F9-4CF6-A03A-E3EF65729F3D}", "%CSIDL_APPDATA%"}, 
                    {"{AAA8D5A5-F1D6-4259-BAA8-78E7EF60835E}", "%FOLDERID_RoamedTileImages%"},
                    {"{00BCFC5A-ED94-4e48-96A1-3F6217F21990}", "%FOLDERID_RoamingTiles%"},
                    {"{B250C668-F57D-4EE1-A63C-290EE7D1AA1F}", "%FOLDERID_SampleMusic%"}, 
                    {"{C4900540-2379-4C75-844B-64E6FAF8716B}", "%FOLDERID_SamplePictures%"}, 
                    {"{15CA69B3-30EE-49C1-ACE1-6B5EC372AFB5}", "%FOLDERID_SamplePlaylists%"}, 
                    {"{859EAD94-2E85-48AD-A71A-0969CB56A6CD}", "%FOLDERID_SampleVideos%"}, 
                    {"{4C5C32FF-BB9D-43b0-B5B4-2D72E54EAAA4}", "%FOLDERID_SavedGames%"},
                    {"{3B193882-D3AD-4eab-965A-69829D1FB59F}", "%FOLDERID_SavedPictures%"}, 
                    {"{E25B5812-BE88-4bd9-94B0-29233477B6C3}", "%FOLDERID_SavedPicturesLibrary%"}, 
                    {"{7d1d3a04-debb-4115-95cf-2f29da2920da}", "%FOLDERID_SavedSearches%"}, 
                    {"{b7bede81-df94-4682-a7d8-57a52620b86f}", "%FOLDERID_Screenshots%"}, 
                    {"{0D4C3DB6-03A3-462F-A0E6-08924C41B5D4}", "%FOLDERID_SearchHistory%"}, 
                    {"{7E636BFE-DFA9-4D5E-B456-D7B39851D8A9}", "%FOLDERID_SearchTemplates%"},
                    {"{8983036C-27C0-404B-8F08-102D10DCFD74}", "%CSIDL_SENDTO%"}, 
                    {"{7B396E54-9EC5-4300-BE0A-2482EBAE1A26}", "%FOLDERID_SidebarDefaultParts%"}, 
                    {"{A75D362E-50FC-4fb7-AC2C-A8BEAA314493}", "%FOLDERID_SidebarParts%"}, 
                    {"{625B53C3-AB48-4EC1-BA1F-A1EF4146FC19}", "%CSIDL_STARTMENU%"}, 
                    {"{B97D20BB-F46A-4C97-BA10-5E3608430854}", "%CSIDL_STARTUP%"}, 
                    {"{1AC14E77-02E7-4E5D-B744-2EB1AE5198B7}", "%CSIDL_SYSTEM%"},
                    {"{D65231B0-B2F1-4857-A4CE-A8E7C6EA7D27}", "%CSIDL_SYSTEMX86%"}, 
                    {"{A63293E8-664E-48DB-A079-DF759E0509F7}", "%CSIDL_TEMPLATES%"}, 
                    {"{9E3995AB-1F9C-4F13-B827-48B24B6C7174}", "%FOLDERID_UserPinned%"},
                    {"{0762D272-C50A-4BB0-A382-697DCD729B80}", "%FOLDERID_UserProfiles%"}, 
                    {"{5CD7AEE2-2219-4A67-B85D-6C9CE15660CB}", "%FOLDERID_UserProgramFiles%"}, 
                    {"{BCBD3057-CA5C-4622-B42D-BC56DB0AE516}", "%FOLDERID_UserProgramFilesCommon%"}, 
                    {"{18989B1D-99B5-455B-841C-AB7C74E4DDFC}", "%CSIDL_MYVIDEO%"}, 
                    {"{491E922F-5643-4AF4-A7EB-4E7A138D8174}", "%FOLDERID_VideosLibrary%"},
                    {"{F38BF404-1D43-42F2-9305-67DE0B28FC23}", "%CSIDL_WINDOWS%"}
                       
                };
            // Stays empty when no user is selected or no slideshow file exists, and is returned as
            // is in those cases.
            List<string> SlideShowFolderList = new List<string>();
            // If this is null, Path.Combine throws on the first selected user, and the catch
            // returns an empty list.
            MainOSDriveLetter = OSUtilities.GetMainOSPartitionLetter();
            try
            {
                // A null userInfo throws here, and the catch returns the empty list.
                foreach (LocalUserWithPassword user in userInfo)
                {
                    // Unselected users are skipped entirely and cause no hive load.
                    if (user.IsSelected == true)
                    { 
                
                // load the software hive to gather user profile path 
                    SoftwareRegFile = Path.Combine(MainOSDriveLetter, SystemConfigPath, SoftwareRegistryFile);
                        // need to force unload the hive if the hive has been loaded
                    RegistryHelper.UnLoadOfflineHive();
                    // The SOFTWARE hive is unloaded and remounted for every selected user, since
                    // both steps sit inside the loop.
                    RegistryHelper.LoadOfflineHive(SoftwareRegFile);
                    // Opens ProfileList\<UserID> under the mounted hive read-only. A missing key
                    // gives null, and that user is skipped.
                    RegistryKey regkey = Registry.Users.OpenSubKey(Path.Combine("OfflineTempHiveRoot",ProfilePath,user.UserInfo.UserID), false);
                    // Null propagation makes a missing key or a missing value both end up as null.
                    UserProfilePath = regkey?.GetValue("ProfileImagePath")?.ToString();
                    // The key is closed right after reading, before any file work for this user
                    // begins.
                    regkey?.Close();
                    if (UserProfilePath == null)
                    {
                        continue;
                    }
                    // For "C:\Users\Administrator" this gives
                    // "C:\Users\Administrator\AppData\Local\Microsoft\Windows\LockScreenSlideshow\Slideshow.library-ms".
                    UserLockScreenFile = Path.Combine(UserProfilePath, LockScreenFilePath);
                    // Users without this file contribute nothing and the loop moves on.
                    if (File.Exists(UserLockScreenFile))
                    {
                        string FolderPath = string.Empty;
                        XmlDocument xDoc = new XmlDocument();
                        // With no resolver, external DTDs or entities the file references are not
                        // fetched during Load. Malformed XML throws, and the catch ends the whole
                        // scan.
                        xDoc.XmlResolver = null;
                        xDoc.Load(UserLockScreenFile);
                        // Matches every url element anywhere in the document, in document order.
                        XmlNodeList foldernodes = xDoc.GetElementsByTagName("url");
                        foreach (XmlNode foldernode in foldernodes)
                        {
                            string path = foldernode.InnerText;
                            // The match is case-sensitive, so only the lowercase spelling routes
                            // an entry to the GUID lookup.
                            if (path.Contains("knownfolder"))
                            {
                                // Keeps everything after the first 12 characters. A 50-character
                                // text gives length 38 and Substring(12, 38), which is its last 38
                                // characters. Text shorter than 12 characters makes Substring
                                // throw, and the catch ends the scan.
                                int length = path.Length - 12;
                                FolderPath = path.Substring(12, length);
                                // The lookup ignores case. A GUID missing from the table is only
                                // logged and adds nothing to the list.
                                if (FolderIDGUID.ContainsKey(FolderPath))
                                {
                                    SlideShowFolderList.Add(FolderIDGUID[FolderPath]);
                                }
                                else
                                {
                                    LogWrapper.Logger.Debug("KnownFolder GUID not Found:" + FolderPath);
                                }
                            }
                            else
                            {
                                // Literal paths are added verbatim, with no existence check and no
                                // de-duplication across users.
                                SlideShowFolderList.Add(path);
                            }
                        }
                    }
                    }
                }
                // Logged only when the loop finishes without an exception.
                LogWrapper.Logger.Debug("Succesfull retrieve LockScreen ScreenSaver Folder path");
            }
            catch (Exception ex)
            {
                // Only the message is logged. The list keeps whatever was collected before the
                // failure.
                LogWrapper.Logger.Error("Error while retrieving LockScreen ScreenSaver Folder Path:" + ex.Message);
            }
            return SlideShowFolderList;
        }
    }
}
