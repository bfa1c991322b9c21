/*
 * Builds the locations of the USMT work and tool folders. Each comes as a default under the main
 * OS partition and as a fallback under the root of the folder the running system reports as its
 * System folder. Every getter recomputes its path on each read, so it follows whatever the helpers
 * it calls return at that moment.
 */
using System;
using System.IO;
using utilities;
using SOSCore;

namespace USMTUtils
{
    internal class USMTProperties
    {
        /// <summary>
        /// This has no default and stays null until some caller assigns it.
        /// </summary>
        internal static string USMTToolsPath { get; set; }

        internal static string DefaultUSMTWorkPath
        {
            get { return Path.Combine(OSUtilities.GetMainOSPartitionLetter(), USMTConstants.SubWorkFolder); }
        }

        internal static string FallBackUSMTWorkPath
        {
            // For example, a System folder of C:\Windows\System32 has the root C:\, so this
            // returns C:\Do_Not_Delete\USMT.
            get { return Path.Combine(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)), USMTConstants.SubWorkFolder); }
        }

        internal static string DefaultUSMTToolPath
        {
            get { return Path.Combine(OSUtilities.GetMainOSPartitionLetter(), USMTConstants.SubWorkFolder, USMTConstants.SubUSMTToolFolder); }
        }

        internal static string FallBackUSMTToolPath
        {
            get { return Path.Combine(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)), USMTConstants.SubWorkFolder, USMTConstants.SubUSMTToolFolder); }
        }

        internal static string WindowsPath
        {
            get { return Path.Combine(OSUtilities.GetMainOSPartitionLetter(), "Windows"); }
        }

        internal static string LogPath
        {
            get { return Path.Combine(SOSUtils.GetWorkFolder(), "logs"); }
        }
    }
}
