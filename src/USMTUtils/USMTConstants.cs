/*
 * Gathers the fixed names the USMT utilities share: the tool executable names, per-phase log file
 * names, migration XML file names and their template locations, work-folder segments,
 * slash-separated settings-tree paths, and lookup tables that turn a settings folder or path into
 * a display name or identifier. The string and numeric values are compile-time constants, so an
 * assembly that references them gets the value copied in when it builds and must be rebuilt when a
 * value here changes. Only the static readonly dictionaries run code, and the type initializer
 * builds them once, the first time any of them is touched.
 */
using System.Collections.Generic;

namespace USMTUtils
{
    public class USMTConstants
    {
        #region USMT and Its Component

        // USMT tool files name
        public const string ScanStateExe = "scanstate.exe";

        /// <summary>
        /// Like ScanStateExe, these are bare file names without a folder, so a caller has to
        /// combine them with the tool folder before it can launch them.
        /// </summary>
        public const string LoadStateExe = "loadstate.exe";
        public const string UtilityExe = "usmtutils.exe";

        #endregion USMT and Its Component

        #region Log File Name

        // ScanState Log files name
        public const string AppsScanStateLog = "apps_scanstate.log";

        /// <summary>
        /// Each scan area (apps, files and settings) has its own log and a matching progress log
        /// below, while load state has a single log and a single progress log.
        /// </summary>
        public const string FilesScanStateLog = "files_scanstate.log";
        public const string SettingssScanStateLog = "settings_scanstate.log";

        // ScanState Progress Log files name
        public const string AppsScanStateProgressLog = "apps_scanstateprogress.log";

        public const string FilesScanStateProgressLog = "files_scanstateprogress.log";
        public const string SettingsScanStateProgressLog = "settings_scanstateprogress.log";

        // LoadState files name
        public const string LoadStateLog = "loadstate.log";

        // LoadState Progress Log file name
        public const string LoadStateProgressLog = "loadstateprogress.log";

        #endregion Log File Name

        #region Configuration File Path

        // default configuration files
        public const string TemplateMigUserFile = @"Templates\MigUser.xml";

        /// <summary>
        /// Each Template value is a relative, backslash-separated path into a Templates subfolder,
        /// so it points nowhere until a caller combines it with a base folder.
        /// </summary>
        public const string TemplateMigAppFile = @"Templates\MigApp.xml";
        public const string TemplateMigDocFile = @"Templates\MigDoc.xml";
        public const string TemplateMigPrinterFile = @"Templates\MigPrinter.xml";
        public const string TemplateMigThemeFile = @"Templates\MigTheme.xml";
        public const string TemplateMigCortanaFile = @"Templates\MigCortana.xml";
        public const string TemplateMigWallpaperFile = @"Templates\MigWallpaper.xml";
        public const string TemplateMigPrivacySettingsFile = @"Templates\MigPrivacy.xml";
        public const string TemplateMigOSComponentFile = @"Templates\MigOSComponent.xml";
        public const string TemplateMigCustomFile = @"Templates\MigCustomFile.xml";
        public const string TemplateMigAvatarFile = @"Templates\MigAvatar.xml";
        public const string TemplateMigColorFile = @"Templates\MigColorSettings.xml";
        public const string TemplateMigScreenSaverFile = @"Templates\MigScreenSaverSettings.xml";
        /// <summary>
        /// These two constants drop the Mig prefix from their names, but their file names still
        /// match MigPowerAndSleepFile and MigLockScreenFile.
        /// </summary>
        public const string TemplatePowerAndSleepFile = @"Templates\MigPowerandSleepSettings.xml";
        public const string TemplateLockScreenFile = @"Templates\MigLockScreenSettings.xml";

        /// <summary>
        /// These are plain file names without a folder, and each one equals the file-name part of
        /// one of the Template constants above, e.g. MigUser.xml and Templates\MigUser.xml.
        /// </summary>
        public const string MigUserFile = "MigUser.xml";
        public const string MigAppFile = "MigApp.xml";
        public const string MigDocFile = "MigDoc.xml";
        public const string MigPrinterFile = "MigPrinter.xml";
        public const string MigThemeFile = "MigTheme.xml";
        public const string MigWallpaperFile = "MigWallpaper.xml";
        public const string MigCortanaFile = "MigCortana.xml";
        public const string MigPrivacyFile = "MigPrivacy.xml";
        public const string MigCustomFile = "MigCustomFile.xml";
        /// <summary>
        /// This is a relative path with a USMT folder segment, so a store root has to be combined
        /// in front of it before it points anywhere.
        /// </summary>
        public const string MigationFilePathInStore = @"USMT\USMT.MIG";

        public const string PreMigrationXmlFile = "usmtPreMigration.xml";

        public const string MigOSComponentFile = "MigOSComponent.xml";
        public const string MigAvatarFile = "MigAvatar.xml";
        public const string MigColorFile = "MigColorSettings.xml";
        public const string MigScreenSaverFile = "MigScreenSaverSettings.xml";
        public const string MigPowerAndSleepFile = "MigPowerandSleepSettings.xml";
        public const string MigLockScreenFile = "MigLockScreenSettings.xml";

        // USMT workfolder configuration
        public const string SubWorkFolder = @"Do_Not_Delete\USMT";

        public const string SubConfigFolder = "config";
        public const string SubMigStorFolder = "migstore";
        public const string SubAppsMigStorFolder = "apps";
        public const string SubSettingsMigStorFolder = "settings";
        public const string SubFilesMigStorFolder = "files";
        public const string SubUSMTToolFolder = "usmt_tool";

        #endregion Configuration File Path

        #region Required Info

        /// <summary>
        /// It is declared ulong, so it compares with unsigned size values without a cast; the value
        /// equals 250 × 1024 × 1024.
        /// </summary>
        public const ulong MinimumSrcNeededSize = 262144000;

        #endregion Required Info

        #region NodePath for generate configuration

        // Node path for generation configuration step by step
        public const string SystemIncludeFileNodePath = "/migration/component/role/rules/include/objectSet";

        #endregion NodePath for generate configuration

        /// <summary>
        /// Every PATH_SETTINGS value below PATH_SETTINGS itself is made by adding segments to its
        /// parent's text, so each child string starts with its parent's exact text.
        /// </summary>
        public const string PATH_MAIN_OS = "/mainos";

        public const string PATH_SETTINGS = "/settings";

        public const string PATH_SETTINGS_APPS = "/settings/apps";

        /// <summary>
        /// The Windows branch has a space after its slash, and every path beneath it repeats that
        /// space. Several of these strings are dictionary keys below, compared with the default
        /// case-sensitive ordinal comparer, so a path built elsewhere finds an entry only if it
        /// matches this text exactly, space included.
        /// </summary>
        public const string PATH_SETTINGS_WINDOWS = "/settings/ windows";
        public const string PATH_SETTINGS_WINDOWS_OS = "/settings/ windows/os";
        public const string PATH_SETTINGS_WINDOWS_PRIVACY = "/settings/ windows/privacy";

        public const string PATH_SETTINGS_WINDOWS_DEVICES = "/settings/ windows/devices";
        public const string PATH_SETTINGS_WINDOWS_NETWORK = "/settings/ windows/network";
        public const string PATH_SETTINGS_WINDOWS_PERSONALIZATION = "/settings/ windows/personalization";
        public const string PATH_SETTINGS_WINDOWS_TIMELANGUAGE = "/settings/ windows/timelanguage";
        public const string PATH_SETTINGS_WINDOWS_CORTANA = "/settings/ windows/cortana";
        public const string PATH_SETTINGS_WINDOWS_OTHERS = "/settings/ windows/others";

        /// <summary>
        /// Each of these nine leaf paths is used directly as a key in the Settings_Devices,
        /// Settings_Network, Settings_Personalization or Settings_Others table.
        /// </summary>
        public const string PATH_SETTINGS_DEVICES_PRINTER = "/settings/ windows/devices/printer";
        public const string PATH_SETTINGS_NETWORK_WIFI = "/settings/ windows/network/wifi";
        public const string PATH_SETTINGS_PERSONALIZATION_AVATAR = "/settings/ windows/personalization/avatar";
        public const string PATH_SETTINGS_PERSONALIZATION_BACKGROUND = "/settings/ windows/personalization/background";
        public const string PATH_SETTINGS_PERSONALIZATION_THEMES = "/settings/ windows/personalization/themes";
        public const string PATH_SETTINGS_OTHERS_EASEACCESS = "/settings/ windows/others/easeaccess";
        public const string PATH_SETTINGS_OTHERS_SYSTEM = "/settings/ windows/others/system";
        public const string PATH_SETTINGS_OTHERS_FOLDEROPTIONS = "/settings/ windows/others/folder_options";
        public const string PATH_SETTINGS_OTHERS_CERTIFICATION = "/settings/ windows/others/certification";

        /// <summary>
        /// Of this group, only the four personalization paths appear as keys in a table in this
        /// class; the locale paths are in none of them.
        /// </summary>
        public const string PATH_SETTINGS_WINDOWS_LOCALE = "/settings/ windows/timelanguage/locale";
        public const string PATH_SETTINGS_WINDOWS_SYSTEMLOCALE = "/settings/ windows/timelanguage/systemlocale";
        public const string PATH_SETTINGS_WINDOWS_USERLOCALE = "/settings/ windows/timelanguage/userlocale";
        public const string PATH_SETTINGS_WINDOWS_SECONDINPUTLOCALE = "/settings/ windows/timelanguage/secondInputlocale";
        public const string PATH_SETTINGS_PERSONALIZATION_COLOR = "/settings/ windows/personalization/color";
        public const string PATH_SETTINGS_PERSONALIZATION_SCREENSAVER = "/settings/ windows/personalization/screensaver";
        public const string PATH_SETTINGS_PERSONALIZATION_POWERANDSLEEP = "/settings/ windows/personalization/powerandsleep";
        public const string PATH_SETTINGS_PERSONALIZATION_LOCKSCREEN = "/settings/ windows/personalization/lockscreen";

        public const string ADMINISTRATORS_GROUP = "Administrators";

        public const string USERS_GROUP = "Users";

        /// <summary>
        /// These are bare file names with no folder, so a caller has to combine them with a profile
        /// location.
        /// </summary>
        public const string WINDOWS_PRIVACY_SETTINGS_PROFILE_FILENAME = "privacysettingprofile.data";
        public const string WIFI_SETTINGS_PROFILE_FILENAME = "wifisettingsprofile.data";

        // These hash tables are dictionaries to map the second-level folder to the package name

        public static readonly Dictionary<string, string> Settings_App = new Dictionary<string, string>
        {
            {"office", "Microsoft Office"},
            {"chrome", "Google Chrome"},
            {"firefox", "Mozilla Firefox"},
            {"opera", "Opera"},
            {"safari", "Safari"},
            {"quicktime", "QuickTime Player"},
            {"adobereader", "Adobe Acrobat Reader"}
        };

        /// <summary>
        /// Like Settings_Privacy, this table maps a short folder name to an upper-case identifier,
        /// whereas Settings_App maps it to a product name. Lookups use the default case-sensitive
        /// comparer, so "Mouse" does not find "mouse".
        /// </summary>
        public static readonly Dictionary<string, string> Settings_OS = new Dictionary<string, string>
        {
            {"mouse", "ATO_OS_SETTINGS_MOUSE"},
            {"magnifier", "ATO_OS_SETTINGS_MAGNIFIER"},
            {"color_filters", "ATO_OS_SETTINGS_COLOR_FILTERS"},
            {"high_contracts", "ATO_OS_SETTINGS_HIGH_CONTRACTS"},
            {"narrator", "ATO_OS_SETTINGS_NARRATOR"},
            {"keyboard", "ATO_OS_SETTINGS_KEYBOARD"},
            {"display", "ATO_OS_SETTINGS_DISPLAY"}
        };

        /// <summary>
        /// If one of these initializers gets a key it already holds, Dictionary.Add throws while
        /// the type initializer runs. The first touch of any static field in this class then fails
        /// with a TypeInitializationException, while the const values keep working because they are
        /// compiled into their callers.
        /// </summary>
        public static readonly Dictionary<string, string> Settings_Privacy = new Dictionary<string, string>
        {
            {"general", "ATO_PRIVACY_SETTINGS_GENERAL"},
            {"speech", "ATO_PRIVACY_SETTINGS_SPEECH"},
            {"personalization", "ATO_PRIVACY_SETTINGS_TYPING_PERSONALIZATION"},
            {"diagnostic_and_feedback", "ATO_PRIVACY_SETTINGS_DIAGNOSTIC_AND_FEEDBACK"},
            {"activity_history", "ATO_PRIVACY_SETTINGS_ACTIVITY_HISTORY"},
            {"location", "ATO_PRIVACY_SETTINGS_LOCATION"},
            {"camera", "ATO_PRIVACY_SETTINGS_CAMERA"},
            {"microphone", "ATO_PRIVACY_SETTINGS_MICROPHONE"},
            {"voice_activation", "ATO_PRIVACY_SETTINGS_VOICE_ACTIVATION"},
            {"notifications", "ATO_PRIVACY_SETTINGS_NOTIFICATIONS"},
            {"account_info", "ATO_PRIVACY_SETTINGS_ACCOUNT_INFO"},
            {"contacts", "ATO_PRIVACY_SETTINGS_CONTACTS"},
            {"calendar", "ATO_PRIVACY_SETTINGS_CALENDAR"},
            {"phone_calls", "ATO_PRIVACY_SETTINGS_PHONE_CALLS"},
            {"call_history", "ATO_PRIVACY_SETTINGS_CALL_HISTORY"},
            {"email", "ATO_PRIVACY_SETTINGS_EMAIL"},
            {"tasks", "ATO_PRIVACY_SETTINGS_TASKS"},
            {"messaging", "ATO_PRIVACY_SETTINGS_MESSAGING"},
            {"phone_radios", "ATO_PRIVACY_SETTINGS_PHONE_RADIOS"},
            {"other_devices", "ATO_PRIVACY_SETTINGS_OTHER_DEVICES"},
            {"background_apps", "ATO_PRIVACY_SETTINGS_BACKGROUND_APPS"},
            {"apps_diagnostics", "ATO_PRIVACY_SETTINGS_APPS_DIAGNOSTICS"},
            {"automatic_file_downloads", "ATO_PRIVACY_SETTINGS_AUTOMATIC_FILE_DOWNLOADS"},
            {"file_system", "ATO_PRIVACY_SETTINGS_FILE_SYSTEM"}
        };

        /// <summary>
        /// From here on the keys are full tree paths built from the PATH_SETTINGS constants, not
        /// short folder names, so a lookup needs the whole path: the Wi-Fi entry, for example, is
        /// found with "/settings/ windows/network/wifi", not with "wifi".
        /// </summary>
        public static readonly Dictionary<string, string> Settings_Devices = new Dictionary<string, string>
        {
            {PATH_SETTINGS_DEVICES_PRINTER, "ATO_WINDOWS_SETTINGS_PRINTER"}
        };

        public static readonly Dictionary<string, string> Settings_Network = new Dictionary<string, string>
        {
            {PATH_SETTINGS_NETWORK_WIFI, "ATO_WINDOWS_SETTINGS_WIFI"}
        };

        /// <summary>
        /// readonly fixes only the field's reference, so entries can still be added or removed
        /// through it at run time, and every user of the class sees that change.
        /// </summary>
        public static readonly Dictionary<string, string> Settings_Personalization = new Dictionary<string, string>
        {
            {PATH_SETTINGS_PERSONALIZATION_AVATAR, "ATO_WINDOWS_SETTINGS_AVATAR"},
            {PATH_SETTINGS_PERSONALIZATION_BACKGROUND, "ATO_WINDOWS_SETTINGS_BACKGROUND"},
            {PATH_SETTINGS_PERSONALIZATION_THEMES, "ATO_WINDOWS_SETTINGS_THEMES"},
            {PATH_SETTINGS_PERSONALIZATION_COLOR, "ATO_WINDOWS_SETTINGS_COLOR"},
            {PATH_SETTINGS_PERSONALIZATION_SCREENSAVER, "ATO_WINDOWS_SETTINGS_SCREENSAVER"},
            {PATH_SETTINGS_PERSONALIZATION_POWERANDSLEEP, "ATO_WINDOWS_SETTINGS_POWER_SLEEP"},
            {PATH_SETTINGS_PERSONALIZATION_LOCKSCREEN, "ATO_WINDOWS_SETTINGS_LOCKSCREEN"}
        };

        public static readonly Dictionary<string, string> Settings_Others = new Dictionary<string, string>
        {
            {PATH_SETTINGS_OTHERS_SYSTEM, "ATO_WINDOWS_SETTINGS_SYSTEM"},
            {PATH_SETTINGS_OTHERS_EASEACCESS, "ATO_WINDOWS_SETTINGS_EASEACCESS"},
            {PATH_SETTINGS_OTHERS_FOLDEROPTIONS, "ATO_OS_SETTINGS_FOLDER_OPTIONS"},
            {PATH_SETTINGS_OTHERS_CERTIFICATION, "ATO_OS_SETTINGS_CERTIFICATION"}
        };
    }
}
