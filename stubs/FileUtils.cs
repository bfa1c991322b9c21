// Stand-in for the product's file helpers (namespace utilities): file work that never throws, ZIP
// extraction through the framework, and the XML manifest writer.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Serialization;

namespace utilities
{
    public static class FileUtils
    {
        public static bool DeleteFileQuietly(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Warn($"DeleteFileQuietly {path}: {ex.Message}");
            }

            return !File.Exists(path);
        }

        /// <summary>
        /// Deletes the folder; true when it is gone afterwards, absent included.
        /// </summary>
        public static bool DeleteDirQuietly(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Warn($"DeleteDirQuietly {path}: {ex.Message}");
            }

            return !Directory.Exists(path);
        }

        public static bool CopyFileQuietly(string source, string destination)
        {
            try
            {
                File.Copy(source, destination, true);
                return true;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Warn($"CopyFileQuietly {source} to {destination}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The files of a folder, or the file itself.
        /// </summary>
        public static List<string> GetPathChildren(string path, bool recursive)
        {
            try
            {
                if (File.Exists(path))
                {
                    return new List<string> { path };
                }

                if (Directory.Exists(path))
                {
                    return Directory.GetFiles(path, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).ToList();
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Warn($"GetPathChildren {path}: {ex.Message}");
            }

            return new List<string>();
        }

        public static long getFileSize(List<string> paths)
        {
            return AllFiles(paths).Sum(file => new FileInfo(file).Length);
        }

        public static long getFileCount(List<string> paths)
        {
            return AllFiles(paths).Count();
        }

        private static IEnumerable<string> AllFiles(List<string> paths)
        {
            return (paths ?? new List<string>()).SelectMany(path => GetPathChildren(path, true));
        }
    }

    public class ZipCompress
    {
        public void ExtractZipFile(string zipFile, string folder, bool overwrite)
        {
            using (ZipArchive archive = ZipFile.OpenRead(zipFile))
            {
                foreach (ZipArchiveEntry entry in archive.Entries.Where(e => e.Name.Length > 0))
                {
                    string target = Path.Combine(folder, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, overwrite);
                }
            }
        }
    }

    public static class ManifestUtil
    {
        /// <summary>
        /// Writes the object as XML; false on error.
        /// </summary>
        public static bool Serialize(object data, string path, bool overwrite)
        {
            try
            {
                using (var stream = new FileStream(path, overwrite ? FileMode.Create : FileMode.CreateNew))
                {
                    new XmlSerializer(data.GetType()).Serialize(stream, data);
                }

                return true;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error($"ManifestUtil.Serialize {path}: {ex}");
                return false;
            }
        }
    }
}
