/*
 * Boolean flags selecting which user folders and shell locations to migrate; each defaults to
 * false.
 */
namespace USMTUtils
{
    public class MigrationUserSettings
    {
        public bool QuickLaunch { set; get; }
        public bool StartMenu { set; get; }
        public bool Desktop { set; get; }
        public bool Favorites { set; get; }
        public bool MyDocuments { set; get; }
        public bool MyMusic { set; get; }
        public bool MyVideo { set; get; }
        public bool MyPictures { set; get; }
    }
}
