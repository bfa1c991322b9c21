// Stand-in for RegLoadKey / RegUnLoadKey on an offline Windows partition's hive files. A hive file here is
// text in regedit's export format ("Windows Registry Editor Version 5.00", [key] paths relative to the
// hive's root, "name"="text", @= for the default value, dword:, hex(b): qword, hex(2): expand string,
// hex(7): multi string, hex: binary). Loading writes it into the registry under
// HKEY_USERS\OfflineTempHiveRoot, where the callers read it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace utilities
{
    public static class RegistryHelper
    {
        private const string OfflineTempHiveRoot = "OfflineTempHiveRoot";

        /// <summary>
        /// Loads the hive file under HKEY_USERS\OfflineTempHiveRoot; false when the file is missing or
        /// unreadable, or a hive is still loaded there.
        /// </summary>
        public static bool LoadOfflineHive(string file)
        {
            try
            {
                // Windows' file names know no case: SOFTWARE and Software name one hive.
                string directory = Path.GetDirectoryName(Path.GetFullPath(file));
                string hiveFile = Directory.Exists(directory)
                    ? Directory.GetFiles(directory).FirstOrDefault(f => string.Equals(Path.GetFileName(f), Path.GetFileName(file), StringComparison.OrdinalIgnoreCase))
                    : null;
                if (hiveFile == null || Registry.Users.OpenSubKey(OfflineTempHiveRoot) != null)
                {
                    return false;
                }

                string[] lines = File.ReadAllText(hiveFile).Replace("\r", "").Replace("\\\n", "").Split('\n');
                if (lines[0].Trim() != "Windows Registry Editor Version 5.00")
                {
                    return false;
                }

                RegistryKey key = Registry.Users.CreateSubKey(OfflineTempHiveRoot);
                foreach (string rawLine in lines.Skip(1))
                {
                    string line = rawLine.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        key.Close();
                        key = Registry.Users.CreateSubKey(OfflineTempHiveRoot + "\\" + line.Substring(1, line.Length - 2));
                    }
                    else if (line.Length > 0 && !line.StartsWith(";"))
                    {
                        SetValue(key, line);
                    }
                }

                key.Close();
                return true;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("RegistryHelper.LoadOfflineHive failed: " + ex);
                UnLoadOfflineHive();
                return false;
            }
        }

        public static bool UnLoadOfflineHive()
        {
            Registry.Users.DeleteSubKeyTree(OfflineTempHiveRoot, false);
            return Registry.Users.OpenSubKey(OfflineTempHiveRoot) == null;
        }

        /// <summary>
        /// Unloads the named hives of HKEY_LOCAL_MACHINE.
        /// </summary>
        public static bool UnLoadOfflineHive(string[] names)
        {
            foreach (string name in names)
            {
                Registry.LocalMachine.DeleteSubKeyTree(name, false);
            }

            return names.All(name => Registry.LocalMachine.OpenSubKey(name) == null);
        }

        public static string[] GetRegistryBaseKeyNames(RegistryHive hive, RegistryView view)
        {
            return RegistryKey.OpenBaseKey(hive, view).GetSubKeyNames();
        }

        // One value line: @ or "name", then =, then the data.
        private static void SetValue(RegistryKey key, string line)
        {
            int position = 0;
            string name = line[0] == '@' ? string.Empty : ReadQuoted(line, ref position);
            string data = line.Substring(line.IndexOf('=', position) + 1).Trim();

            if (data.StartsWith("\""))
            {
                position = 0;
                key.SetValue(name, ReadQuoted(data, ref position), RegistryValueKind.String);
            }
            else if (data.StartsWith("dword:"))
            {
                key.SetValue(name, unchecked((int)uint.Parse(data.Substring(6), NumberStyles.HexNumber)), RegistryValueKind.DWord);
            }
            else if (data.StartsWith("hex(b):"))
            {
                key.SetValue(name, BitConverter.ToInt64(ParseHex(data), 0), RegistryValueKind.QWord);
            }
            else if (data.StartsWith("hex(2):"))
            {
                key.SetValue(name, Encoding.Unicode.GetString(ParseHex(data)).TrimEnd('\0'), RegistryValueKind.ExpandString);
            }
            else if (data.StartsWith("hex(7):"))
            {
                string[] strings = Encoding.Unicode.GetString(ParseHex(data)).Split('\0');
                key.SetValue(name, strings.Take(Array.FindLastIndex(strings, s => s.Length > 0) + 1).ToArray(), RegistryValueKind.MultiString);
            }
            else if (data.StartsWith("hex:"))
            {
                key.SetValue(name, ParseHex(data), RegistryValueKind.Binary);
            }
        }

        // The quoted text that starts at or after position, with \\ and \" unescaped; position ends past it.
        private static string ReadQuoted(string text, ref int position)
        {
            var result = new StringBuilder();
            position = text.IndexOf('"', position) + 1;
            while (text[position] != '"')
            {
                if (text[position] == '\\')
                {
                    position++;
                }

                result.Append(text[position++]);
            }

            position++;
            return result.ToString();
        }

        private static byte[] ParseHex(string data)
        {
            string bytes = data.Substring(data.IndexOf(':') + 1);
            return bytes.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(b => byte.Parse(b.Trim(), NumberStyles.HexNumber))
                .ToArray();
        }
    }
}
