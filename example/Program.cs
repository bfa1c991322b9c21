/*
 * Unpacks the USMT tool, then works through the shared DataMigration.Instance: it gathers the
 * offline users, selects all of them, sets the migration config and calls PreConfig. It then
 * registers the estimate and progress callbacks before starting any run. Capture runs in two
 * passes, CopyState and then ScanState, and Run turns each asynchronous DoUSMT call into a
 * blocking one. The three captured stores are then applied one after another. Any failed step ends
 * the program with exit code 1.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using USMTUtils;
using utilities;

namespace Example
{
    /// <summary>
    /// What a caller does with USMTUtils on the partition that MAINOS_PARTITION names: unpack the USMT tool,
    /// collect and select the offline users, configure, estimate and capture, then apply the captured stores.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            DataMigration migration = DataMigration.Instance;
            if (!migration.ExtractUSMTTool())
            {
                Console.WriteLine("The USMT tool could not be unpacked.");
                return 1;
            }

            UserInfoCollectionOffline.Instance.Init();
            // A null UserInfos becomes an empty list, so the join below prints nothing rather than
            // throwing; every user found starts out selected.
            migration.MigUserInfo = (UserInfoCollectionOffline.Instance.UserInfos ?? Enumerable.Empty<Torritix.UserInfo>())
                .Select(user => new LocalUserWithPassword { UserInfo = user, IsSelected = true })
                .ToList();
            Console.WriteLine("Users: " + string.Join(", ", migration.MigUserInfo.Select(user => user.UserInfo.Name)));

            var config = migration.CurrentMigrationConfig;
            config.UserMigrationDataType = UserDataType.MyDocuments | UserDataType.Desktop | UserDataType.MyPictures;
            config.IncludeApplication = true;
            config.InclusionAppList = ServiceOS.Migration.MigrationConfig.AppList;
            config.IncludeWindowsThemes = config.IncludeWallPaper = config.IncludeOSComponent = true;
            config.IncludeGeneralPrivacySettings = config.IncludeAvatar = true;
            // PreConfig is called only after every config field is set, so it sees the final
            // choices.
            migration.PreConfig();

            migration.RegisterUsmtNeededSizeChangedCallback((needed, total, count, available) =>
                Console.WriteLine($"Estimate: store {total} bytes, {count} files, {needed} bytes needed, available: {available}"));
            // Starting at -1 lets the first report print even when it is 0; later repeats of the
            // same percentage are dropped, so the values 0, 0, 5 print as 0 and 5.
            int shown = -1;
            migration.RegisterGatheringProgressChangedCallback(data =>
            {
                if (data.TotalProgressValue != shown)
                {
                    shown = data.TotalProgressValue;
                    Console.WriteLine($"Capturing: {shown}%");
                }
            });
            var types = MigDataType.AppSettings | MigDataType.Files | MigDataType.OSSettings;
            // The || short-circuits, so ScanState runs only after CopyState has succeeded.
            if (!Run(migration, USMTMode.CopyState, types) || !Run(migration, USMTMode.ScanState, types))
            {
                Console.WriteLine("The capture failed.");
                return 1;
            }

            migration.RegisterApplyingProgressChangedCallback(data => Console.WriteLine($"Applying: {data.Line} ({data.TotalProgressValue}%)"));
            foreach (string store in new[] { migration.AppsMigrationStorePath, migration.FilesMigrationStorePath, migration.SettingsMigrationStorePath })
            {
                // Result blocks until the apply task ends; the stores go in the order apps, files,
                // settings, and the first failure stops the rest.
                if (!migration.DoApplyingAsync(store).Result)
                {
                    Console.WriteLine("Applying failed: " + store);
                    return 1;
                }
            }

            Console.WriteLine("Done.");
            return 0;
        }

        private static bool Run(DataMigration migration, USMTMode mode, MigDataType types)
        {
            bool result = false;
            using (var done = new ManualResetEventSlim())
            {
                // A false return counts as failure at once and skips the wait; otherwise the
                // callback stores the outcome before Set, so result is read only after Wait has
                // seen it.
                if (!migration.DoUSMT(mode, types, ok => { result = ok; done.Set(); }, new CallingThread()))
                {
                    return false;
                }

                done.Wait();
            }

            return result;
        }

        /// <summary>
        /// Runs the library's notifications on the thread that raises them.
        /// </summary>
        private class CallingThread : ISynchronizeInvoke
        {
            public bool InvokeRequired => false;

            /// <summary>
            /// Runs the delegate synchronously on the thread that raised the notification; the
            /// asynchronous pair below is not supported.
            /// </summary>
            public object Invoke(Delegate method, object[] args) => method.DynamicInvoke(args);

            public IAsyncResult BeginInvoke(Delegate method, object[] args) => throw new NotSupportedException();

            public object EndInvoke(IAsyncResult result) => throw new NotSupportedException();
        }
    }
}
