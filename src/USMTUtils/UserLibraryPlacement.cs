/*
 * Plain data holders that pair a user SID with either a profile folder or the shell-folder paths
 * found for that user. UserLibraryConvertionOffline fills them, and LibraryPath.ToList is their
 * only logic.
 */
using System.Collections.Generic;

namespace USMTUtils
{
    public class ProfilePath
    {
        //SID
        public string Sid { get; set; }

        //%UserProfile%
        public string Path { get; set; }
    }

    public class LibraryPath
    {
        public string Desktop { get; set; }
        public string Favorites { get; set; }
        public string Music { get; set; }
        public string Pictures { get; set; }
        public string Video { get; set; }
        public string StartMenu { get; set; }
        public string Documents { get; set; }
        public string Downloads { get; set; }
        public string QuickLuanch { get; set; }

        public List<string> ToList()
        {
            // Returns seven entries in a fixed order. StartMenu and QuickLuanch are not included,
            // and unset properties appear as null items instead of being dropped.
            var result = new List<string>();
            result.Add(Desktop);
            result.Add(Favorites);
            result.Add(Music);
            result.Add(Pictures);
            result.Add(Video);
            result.Add(Documents);
            result.Add(Downloads);

            return result;
        }
    }

    public class UserLibrary
    {
        //Sid
        public string Sid { get; set; }

        //Library Settings
        public LibraryPath LibPath { get; set; }
    }
}
