// Stand-in for the recovery environment's path helpers (namespaces utilities and SOSCore). The main OS
// partition is the folder named by the setting MAINOS_PARTITION; the main OS paths are "C:\..." paths that
// the callers cut after three characters and join to that folder.
using System;
using System.IO;

namespace utilities
{
    public static class OSUtilities
    {
        /// <summary>
        /// The main OS partition's folder, ending in the separator as "C:\" would; null when unset.
        /// </summary>
        public static string GetMainOSPartitionLetter()
        {
            string partition = Environment.GetEnvironmentVariable("MAINOS_PARTITION");
            if (string.IsNullOrWhiteSpace(partition))
            {
                return null;
            }

            return Path.GetFullPath(partition).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }
    }

    public static class Utils
    {
        public static string ApplicationCurrentFolder
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }
    }

    public static class OSProfilePathInfo
    {
        public const string UsmtAppDataFolder = @"C:\ProgramData\USMTUtils";
    }

    public static class MainOSContents
    {
        public const string OOBEProfileDataFilePath = OSProfilePathInfo.UsmtAppDataFolder + @"\oobeprofile.data";
        public const string PrinterDriverPath = OSProfilePathInfo.UsmtAppDataFolder + @"\printerdriver.data";
    }

    public static class SOSContents
    {
        public static string PrinterDriverPathForUsmt
        {
            get { return Path.Combine(Utils.ApplicationCurrentFolder, "printerdriver.data"); }
        }
    }
}

namespace SOSCore
{
    public static class SOSUtils
    {
        public static string GetWorkFolder()
        {
            return utilities.Utils.ApplicationCurrentFolder;
        }
    }
}
