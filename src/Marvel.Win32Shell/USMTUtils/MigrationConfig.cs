using System.Collections.Generic;
using System.Linq;
using USMTUtils;

namespace ServiceOS.Migration
{
    /// <summary>
    /// What the caller chose to migrate.
    /// </summary>
    public class MigrationConfig
    {
        /// <summary>
        /// The applications that MigApp.xml knows.
        /// </summary>
        public static List<string> AppList { get; } = USMTConstants.Settings_App.Values.ToList();

        public string WorkPath { get; set; }
        public UserDataType UserMigrationDataType { get; set; }

        /// <summary>
        /// The applications of AppList to migrate; the others are left out.
        /// </summary>
        public List<string> InclusionAppList { get; set; }
        public List<string> MigCustomFiles { get; set; }

        public bool IncludeApplication { get; set; }
        public bool IncludeWindowsThemes { get; set; }
        public bool IncludeWallPaper { get; set; }
        public bool IncludeCortanaSettings { get; set; }
        public bool IncludeGeneralPrivacySettings { get; set; }
        public bool IncludeCustomFiles { get; set; }
        public bool IncludeAvatar { get; set; }
        public bool IncludeColor { get; set; }
        public bool IncludeScreenSaver { get; set; }
        public bool IncludePowerAndSleep { get; set; }
        public bool IncludeLockScreen { get; set; }
        public bool IncludeOSComponent { get; set; }
        public bool IncludeWifi { get; set; }
        public bool IncludePrinterDriver { get; set; }
    }
}
