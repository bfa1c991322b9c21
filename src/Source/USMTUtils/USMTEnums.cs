/*
 * Declares the enumerations shared by the migration utilities: backup media, tool modes, run
 * results and progress states, per-user folder selections, migration XML kinds and data
 * categories. UserDataType and MigDataType are bit flags meant to be combined with OR. USMTItem
 * and MigXmlType take implicit sequential values starting at zero.
 */
using System;

namespace USMTUtils
{
    /// <summary>
    /// Backup Media Type
    /// </summary>
    public enum USMTBackupMediaType
    {
        Inplace = 0,
        USB = 1,
        SD = 2,
        Unknown = 3
    }

    /// <summary>
    /// USMT Mode
    /// </summary>
    public enum USMTMode
    {
        CopyState = 0,
        ScanState = 1,
        PreLoadState = 2,
        LoadState = 3
    }

    /// <summary>
    /// USMT Result
    /// </summary>
    public enum USMTResult
    {
        NONE = 0,
        SUCCESS = 1,
        FAIL = 2,
        INPROGRESS = 3
    }

    /// <summary>
    /// USMT State
    /// </summary>
    public enum USMTState
    {
        NONE = 0,
        STARTING = 1,
        PROCESSING = 2,
        SELECTING = 3,
        EXAMINING = 4,
        GATHERING = 5,
        APPLYING = 6,
        COMMIT = 7,
        CHECKING = 8
    }

    /// <summary>
    /// User Data Type
    /// </summary>
    [Flags]
    public enum UserDataType
    {
        /// <summary>
        /// Each folder owns its own bit, so Desktop | MyDocuments is 0x04 | 0x10 = 0x14; None
        /// (zero) means nothing is selected.
        /// </summary>
        None = 0x00,
        MyVideo = 0x01,
        MyMusic = 0x02,
        Desktop = 0x04,
        StartMenu = 0x08,
        MyDocuments = 0x10,
        MyPictures = 0x20,
        Favorites = 0x40,
        QuickLaunch = 0x80
    }

    public enum USMTItem
    {
        /// <summary>
        /// Values follow declaration order, so NONE is 0 and MYPICTURES is 8; inserting a member
        /// shifts every later value.
        /// </summary>
        NONE,
        QUICKLAUNCH,
        STARTMENU,
        FAVORITES,
        DESKTOP,
        MYDOCUMENTS,
        MYMUSIC,
        MYVIDEO,
        MYPICTURES
    }
    /// <summary>
    /// Migration XML file type.
    /// </summary>
    public enum MigXmlType
    {
        MigUser,
        MigApp,
        MigDoc,
        MigPrinter,
        MigTheme,
        MigWallpaper,
        MigCortana,
        MigPrivacySettings,
        MigOSComponent,
        MigAvatar,
        MigColor,
        MigScreenSaver,
        MigPowerAndSleep,
        MigLockScreen
    }

    [Flags]
    public enum MigDataType
    {
        None = 0x00,
        AppSettings = 0x01,
        Files = 0x02,
        OSSettings = 0x04,
    }
}
