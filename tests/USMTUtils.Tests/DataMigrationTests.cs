using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using USMTUtils;
using Xunit;

namespace USMTUtils.Tests
{
    public class DataMigrationTests
    {
        /// <summary>
        /// One instance for every test, so configuration, callbacks and paths set by one test stay
        /// in place for the next.
        /// </summary>
        private static readonly DataMigration Migration = DataMigration.Instance;
        /// <summary>
        /// alice's Documents folder under the fake partition; it is the folder that Prepare hands
        /// in as the file list.
        /// </summary>
        private readonly string _documents = Path.Combine(MainOS.Alice, "Documents");

        /// <summary>
        /// xUnit builds a new instance for each test, so these files are written again before every
        /// test.
        /// </summary>
        public DataMigrationTests()
        {
            Directory.CreateDirectory(Path.Combine(_documents, "Letters"));
            // 12 bytes, which is part of the 16 that EstimatesTheStoreSize expects for the files
            // store.
            File.WriteAllText(Path.Combine(_documents, "todo.txt"), "twelve bytes");
            File.WriteAllText(Path.Combine(_documents, "Letters", "a.txt"), "four");
            Directory.CreateDirectory(MainOS.AppData);
            // Its content "users" is read back in the capture test, to check that the file is
            // copied into the store.
            File.WriteAllText(Path.Combine(MainOS.AppData, "oobeprofile.data"), "users");
        }

        /// <summary>
        /// Unpacks the tool, then shows that extraction checks for the package on every call, not
        /// only for an earlier unpacked copy.
        /// </summary>
        [Fact]
        public void UnpacksTheUsmtToolAndAnswersFalseWithoutItsPackage()
        {
            Assert.True(Migration.ExtractUSMTTool());
            Assert.True(Migration.CheckUSMTTool());
            string tool = Path.Combine(MainOS.Partition, "Do_Not_Delete", "USMT", "usmt_tool");
            Assert.True(File.Exists(Path.Combine(tool, "scanstate.exe")));
            Assert.True(File.Exists(Path.Combine(tool, "Templates", "MigUser.xml")));

            // The package that ExtractUSMTTool unpacks.
            string zip = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "osri", "audit", "usmt_tool.zip");
            File.Move(zip, zip + ".away");
            try
            {
                // The tool is already unpacked from the first call, yet the answer is false, so
                // the missing package alone decides the result.
                Assert.False(Migration.ExtractUSMTTool());
            }
            finally
            {
                // Puts the package back even when the assertion fails, because the other tests
                // unpack it again.
                File.Move(zip + ".away", zip);
            }
        }

        [Fact]
        public void PreConfigLeavesOutWhatIsNotChosen()
        {
            string letter = Path.Combine(_documents, "todo.txt");
            Prepare(config =>
            {
                // Only two data types are chosen, so every other user component should stay
                // inactive in MigUser.xml.
                config.UserMigrationDataType = UserDataType.MyDocuments | UserDataType.Desktop;
                config.InclusionAppList = new List<string> { "Google Chrome" };
                config.MigCustomFiles = new List<string> { Path.Combine(_documents, "Letters"), letter };
                config.IncludeCustomFiles = true;
                config.IncludeOSComponent = false;
            });

            string configFolder = Path.Combine(Migration.USMTWorkPath, "config");
            Assert.Equal(new[] { "My Documents", "Desktop" }, ActiveComponents(Path.Combine(configFolder, "files", "MigUser.xml")));
            Assert.Equal(new[] { "Google Chrome" }, ActiveComponents(Path.Combine(configFolder, "apps", "MigApp.xml")));
            // Components that were not chosen stay in the file as XML comments rather than being
            // removed.
            Assert.Contains("My Music", XElement.Load(Path.Combine(configFolder, "files", "MigUser.xml")).Nodes().OfType<XComment>().Select(c => c.Value).Aggregate((a, b) => a + b));
            Assert.Equal(
                new[] { Path.Combine(_documents, "Letters", "* [*]"), Path.Combine(_documents, "[todo.txt]") },
                XElement.Load(Path.Combine(configFolder, "files", "MigCustomFile.xml")).Descendants("pattern").Select(p => p.Value));
            // With IncludeOSComponent false, every OS component is kept but marked migrate="no".
            Assert.All(XElement.Load(Path.Combine(configFolder, "settings", "MigOSComponent.xml")).Descendants("component"),
                c => Assert.Equal("no", (string)c.Attribute("migrate")));
        }

        [Fact]
        public void EstimatesTheStoreSize()
        {
            Prepare();
            Migration.MigFileList = new List<string> { _documents };
            var reported = new List<Tuple<double, double, long>>();
            // The callback should fire once, with the needed size, the total size and the file
            // count.
            Migration.RegisterUsmtNeededSizeChangedCallback((needed, total, count, available) => reported.Add(Tuple.Create(needed, total, count)));

            // CopyState is run through InlineInvoker so that the path that uses a caller's
            // synchronizing object is covered as well.
            Assert.True(Run(USMTMode.CopyState, new InlineInvoker()));

            ulong apps = Estimate(Migration.AppsMigrationStorePath), settings = Estimate(Migration.SettingsMigrationStorePath);
            Assert.True(apps > 0 && settings > 0);
            double total = 16 + apps + settings;
            // Needed is the total plus the fixed amount shown, and the count 2L is the two
            // documents.
            Assert.Equal(Tuple.Create(256 * 1024 * 1000 + total, total, 2L), reported.Single());
        }

        [Fact]
        public void CapturesEachStoreWithProgressHistoryAndSideFiles()
        {
            string wifi = Path.Combine(MainOS.Partition, "current-wifi.xml");
            // NTManager reads this WifiNetworkMapper file as the adapter's current connection.
            File.WriteAllText(wifi, "<WifiNetworkMapper><SSID>Office</SSID><Password>office-pass</Password><Security>WPA2PSK</Security></WifiNetworkMapper>");
            Environment.SetEnvironmentVariable("CURRENT_WIFI_FILE", wifi);
            var progress = new List<int>();
            try
            {
                Migration.RegisterGatheringProgressChangedCallback(data => progress.Add(data.TotalProgressValue));
                Capture();
            }
            finally
            {
                // Cleared even when the capture fails, so later tests see no connected network.
                Environment.SetEnvironmentVariable("CURRENT_WIFI_FILE", null);
            }

            string files = File.ReadAllText(Path.Combine(Migration.FilesMigrationStorePath, "USMT", "USMT.MIG"));
            Assert.Contains("component=My Documents", files);
            Assert.Contains("user=" + MainOS.AliceSid, files);
            // Bob is not selected in Prepare, so his SID must be absent from the files store.
            Assert.DoesNotContain(MainOS.BobSid, files);
            Assert.Contains("component=Google Chrome", File.ReadAllText(Path.Combine(Migration.AppsMigrationStorePath, "USMT", "USMT.MIG")));
            Assert.Contains("component=Windows Themes", File.ReadAllText(Path.Combine(Migration.SettingsMigrationStorePath, "USMT", "USMT.MIG")));
            // The progress must reach 100 and never go down along the way.
            Assert.Equal(100, progress.Last());
            Assert.True(progress.SequenceEqual(progress.OrderBy(p => p)));

            XElement history = XElement.Load(Path.Combine(Migration.MigrationStorePath, "USMTBackupHistory.XML"));
            // Sorted with ordinal comparison, so the order in which the history lists its items
            // does not matter.
            Assert.Equal(
                new[] { Path.Combine(_documents, "Letters", "a.txt"), Path.Combine(_documents, "todo.txt"), "AppSettings", "OSSettings" },
                history.Element("TransferredItems").Elements().Select(e => e.Value).OrderBy(v => v, StringComparer.Ordinal));
            Assert.Equal("0", (string)history.Element("TransferFailedItemsCount"));
            // The current access point is read during the capture, from the file written above.
            Assert.Equal("Office", Migration.CurrentAP.SSID);
            Assert.Equal("users", File.ReadAllText(Path.Combine(Migration.MigrationStorePath, "oobeprofile.data")));
            // The privacy profile must load from the store and hold an entry for alice.
            Assert.True(PrivacySettingRegistry.GetInstance().loadProfileDataFromFile(Path.Combine(Migration.MigrationStorePath, "privacysettingprofile.data"), out var privacy));
            Assert.Contains(privacy, p => p.UserName == "alice");
        }

        [Fact]
        public async Task AppliesAStoreWalkingTheStatesToSuccess()
        {
            Capture();
            var notified = new List<NotificationEventData>();
            Migration.RegisterApplyingProgressChangedCallback(notified.Add);

            // Applies the files store, whose USMT.MIG lists My Documents and Desktop.
            Assert.True(await Migration.DoApplyingAsync(Migration.FilesMigrationStorePath));

            Assert.Equal(
                new[] { USMTState.STARTING, USMTState.PROCESSING, USMTState.SELECTING, USMTState.EXAMINING, USMTState.APPLYING },
                notified.Select(n => n.State).Where(s => s != USMTState.NONE).ToArray());
            NotificationEventData item = notified.Single(n => n.Item == "Desktop");
            // Desktop is printed as "(2 of 2): 100% done", so it has index 2 of 2, and both its
            // own progress and the state progress are 100.
            Assert.Equal(Tuple.Create(2, 2, 100, 100), Tuple.Create(item.ItemIndex, item.ItemsCount, item.ItemProgressValue, item.StateProgressValue));
            // My Documents is item 1 of 2, so its state progress is 1 / 2 * 100 = 50.
            Assert.Equal(50, notified.Single(n => n.Item == "My Documents").StateProgressValue);
            Assert.Equal(USMTResult.SUCCESS, notified.Last().Result);
            Assert.Equal(100, notified.Last().TotalProgressValue);

            notified.Clear();
            // A store folder that does not exist fails with a single FAIL notification, and no
            // other states are reported.
            Assert.False(await Migration.DoApplyingAsync(Path.Combine(MainOS.Partition, "no-store")));
            Assert.Equal(USMTResult.FAIL, notified.Single().Result);
            Assert.Contains("migration folder doesn't exist", notified.Single().Line);
        }

        [Fact]
        public async Task RollbackRemovesTheStore()
        {
            Capture();

            await Migration.RollbackAsync();

            Assert.False(Directory.Exists(Migration.MigrationStorePath));
            // CleanUp then also removes the work folder where the tool and its configuration are
            // unpacked.
            Assert.True(Migration.CleanUp());
            Assert.False(Directory.Exists(Migration.USMTWorkPath));
        }

        [Fact]
        public void LoadsTheStoreWithLogsInAFolderWithASpaceAndIsFreeAgainAfterAFailure()
        {
            Prepare();
            // A log folder whose name contains a space, to check that the /l: path reaches
            // loadstate as one argument.
            Migration.MigrationLogDirPath = Path.Combine(MainOS.Partition, "usmt logs");
            Directory.CreateDirectory(Migration.MigrationLogDirPath);
            string store = Path.Combine(MainOS.Partition, "Do_Not_Delete", "USMT", "migstore", "USMT");
            Directory.CreateDirectory(store);
            File.WriteAllText(Path.Combine(store, "USMT.MIG"), "damaged");

            // The first load fails; the second load below shows that the migration accepts a new
            // request after a failure.
            Assert.False(Run(USMTMode.LoadState));

            File.WriteAllText(Path.Combine(store, "USMT.MIG"), "component=Desktop");
            Assert.True(Run(USMTMode.LoadState));
            Assert.True(File.Exists(Path.Combine(Migration.MigrationLogDirPath, "loadstate.log")));
        }

        // Unpacks the tool and configures a capture of Alice (Bob not selected): her documents, Chrome and
        // the Windows settings, then lets the test change the configuration before PreConfig.
        private void Prepare(Action<ServiceOS.Migration.MigrationConfig> change = null)
        {
            Assert.True(Migration.ExtractUSMTTool());
            // alice is selected and bob is not.
            Migration.MigUserInfo = MainOS.Users(bobSelected: false);
            Migration.MigFileList = new List<string> { _documents };
            var config = Migration.CurrentMigrationConfig;
            config.UserMigrationDataType = UserDataType.MyDocuments | UserDataType.Desktop;
            config.IncludeApplication = true;
            config.InclusionAppList = new List<string> { "Google Chrome" };
            config.IncludeCustomFiles = false;
            config.MigCustomFiles = null;
            config.IncludeWindowsThemes = config.IncludeOSComponent = config.IncludeAvatar = config.IncludeGeneralPrivacySettings = true;
            // The test's changes are applied after the defaults and before PreConfig, so PreConfig
            // writes the XML from the changed configuration.
            change?.Invoke(config);
            Migration.PreConfig();
        }

        // Estimates, then captures, as the program does.
        private void Capture()
        {
            Prepare();
            // CopyState writes the estimates; ScanState then writes each store's USMT.MIG.
            Assert.True(Run(USMTMode.CopyState));
            Assert.True(Run(USMTMode.ScanState));
        }

        // Runs the mode as a caller does, with or without a synchronizing object; a migration that has just
        // reported turns free a moment later, so a refused call is tried again.
        private static bool Run(USMTMode mode, ISynchronizeInvoke invoker = null)
        {
            bool? result = null;
            using (var done = new ManualResetEventSlim())
            {
                // SpinUntil calls DoUSMT again for up to 5 seconds while it returns false; the
                // completion callback stores the result and releases the wait.
                Assert.True(SpinWait.SpinUntil(() => Migration.DoUSMT(mode, MigDataType.AppSettings | MigDataType.Files | MigDataType.OSSettings, ok => { result = ok; done.Set(); }, invoker), TimeSpan.FromSeconds(5)));
                Assert.True(done.Wait(TimeSpan.FromMinutes(1)));
            }

            // Safe to read only because done.Wait above succeeded, which means the callback has
            // set the result.
            return result.Value;
        }

        private static IEnumerable<string> ActiveComponents(string file)
        {
            // Only direct component elements count, so components that were turned into comments
            // are left out.
            return XElement.Load(file).Elements("component").Select(c => (string)c.Element("displayName"));
        }

        private static ulong Estimate(string store)
        {
            return (ulong)XElement.Load(Path.Combine(store, "usmtPreMigration.xml")).Element("storeSize").Element("size");
        }

        /// <summary>
        /// A caller's synchronizing object that runs each call on the calling thread.
        /// </summary>
        private class InlineInvoker : ISynchronizeInvoke
        {
            public bool InvokeRequired => false;

            /// <summary>
            /// Runs the delegate on the calling thread, so callbacks arrive synchronously within
            /// the migration's own call.
            /// </summary>
            public object Invoke(Delegate method, object[] args) => method.DynamicInvoke(args);

            /// <summary>
            /// The asynchronous pair throws, so any use of it by the library would fail the test.
            /// </summary>
            public IAsyncResult BeginInvoke(Delegate method, object[] args) => throw new NotSupportedException();

            public object EndInvoke(IAsyncResult result) => throw new NotSupportedException();
        }
    }
}
