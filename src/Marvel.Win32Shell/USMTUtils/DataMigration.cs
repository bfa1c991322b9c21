/*
 * Runs the migration tool's scanstate.exe and loadstate.exe as external processes to capture a
 * Windows installation's user files, applications and OS settings into a migration store, measure
 * how much space they need, and apply them again. PreConfig empties the store and config folders
 * and writes per-category XML files. DoUSMT turns those folders into one command line per category
 * and queues them in a dictionary. RunUSMTCmd starts the first queued command, OnDoUSMTInProgress
 * polls the process and converts the growing USMT.MIG size into progress, and OnDoUSMTCompleted
 * records the outcome and starts the next command until none remain. Cancel, DoCancel and
 * RollbackAsync share a cancellation token source, the current process handle and two locks to
 * stop a run and delete its store.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Permissions;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CryptoUtilities;
using Microsoft.Win32;
using NTCore;
using ServiceOS.Migration;
using ServiceOS.NetworkSvc;
using utilities;
using EnumBusType = utilities.Drive_Utilities.BusType;
using LogWrapper;

namespace USMTUtils
{
    /// <summary>
    /// A single shared instance, reached through Instance, holds the paths, sizes, progress slices,
    /// callbacks and process handle for the current run. A second run started before the first
    /// finishes overwrites that shared state.
    /// </summary>
    public class DataMigration
    {
        /// <summary>
        /// Guards the lazy creation of both the singleton and CurrentMigrationConfig.
        /// </summary>
        private static readonly object _mutex = new object();
        private static DataMigration _instance;
        /// <summary>
        /// Uses double-checked locking. The outer null test skips the lock once the instance
        /// exists, and the inner test stops two threads that both saw null from each creating an
        /// instance.
        /// </summary>
        public static DataMigration Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_mutex)
                    {
                        if (_instance == null)
                        {
                            _instance = new DataMigration();
                        }
                    }
                }

                return _instance; 
            }
        }

        /// <summary>
        /// Marked volatile because thread-pool code reads and writes it. PrepareLoadArgs and
        /// DoApplyingAsync set it, and OnDoUSMTCompleted, UpdateNeededSize and DoApplyingAsync
        /// clear it. IsApplyingAvailable refuses to start while it is true.
        /// </summary>
        private volatile bool _isTaskInProgress;
        private bool IsTaskInProgress { get { return this._isTaskInProgress; } set { this._isTaskInProgress = value; } }
        /// <summary>
        /// Root for the migstore and config folders built by PreConfig. It must be set, as
        /// ExtractUSMTTool does, before PreConfig runs. The drive of this path is also the one
        /// whose free space UpdateNeededSize checks.
        /// </summary>
        public string USMTWorkPath { get; set; }
        /// <summary>
        /// Store root whose apps, files and settings subfolders each receive one scanstate output.
        /// A LoadState run in DoUSMT and DoApplyingAsync overwrite it before they use it.
        /// </summary>
        public string MigrationStorePath { get; set; }
        public string AppsMigrationStorePath { get; set; }
        public string SettingsMigrationStorePath { get; set; }
        public string FilesMigrationStorePath { get; set; }
        /// <summary>
        /// Config root. Each category subfolder holds the XML files that PrepareScanArgs passes to
        /// scanstate, so each must contain only files from the current PreConfig.
        /// </summary>
        private string MigrationConfigPath { get; set; }
        private string AppsMigrationConfigPath { get; set; }
        private string SettingsMigrationConfigPath { get; set; }
        private string FilesMigrationConfigPath { get; set; }
        public string MigrationLogDirPath { get; set; }
        /// <summary>
        /// Read only when a ScanState run starts, to copy the external drive's media type, model
        /// and the store path into the new BackupHistory.
        /// </summary>
        public bool IsExternalDeviceUsed { get; set; }
        public bool EFSOption { get; set; }
        public bool IsUSMT { get; set; }
        public bool IncludeWallPaper { get; set; }
        public bool IncludePrivacySettings { get; set; }
        public bool TransferPrinterDrivertoTempPathComplete { get; set; }
        /// <summary>
        /// Volatile because Cancel can set it from any thread while the polling task and the
        /// completion handler read it.
        /// </summary>
        private volatile bool Cancelled = false;
        /// <summary>
        /// Static and reset by every DoUSMT call. It becomes true when the old store cannot be
        /// deleted and is folded into DoUSMT's return value.
        /// </summary>
        private static bool Failed = false;

        /// <summary>
        /// Expected apps store size in bytes. UpdateNeededSize takes it from the apps pre-migration
        /// XML. It weights the apps progress slice, is the denominator for apps scan progress, and
        /// is added to TotalTransferredSize when the apps scan succeeds.
        /// </summary>
        public ulong TotalMigAppsSize
        {
            get;
            set;
        }

        /// <summary>
        /// Byte total of MigFileList, computed by CalculateFileSizeAndCount after a CopyState run.
        /// It is the base of the store size in UpdateNeededSize and the denominator for file scan
        /// progress.
        /// </summary>
        public ulong TotalMigFilesSize
        {
            get;
            set;
        }

        public Int64 TotalMigFilesCount
        {
            get;
            set;
        }

        public ulong TotalMigSettingsSize
        {
            get;
            set;
        }

        /// <summary>
        /// UpdateNeededSize raises this to the largest temporary-space figure found in the apps and
        /// settings pre-migration XML files. It never lowers it.
        /// </summary>
        public ulong MaxTemporarySpace
        {
            get;
            set;
        }

        /// <summary>
        /// Source paths selected for file migration. The size and count come from it, and in a
        /// ScanState run the children of each path become individual SelectedTransferItems in the
        /// backup history.
        /// </summary>
        public List<string> MigFileList
        {
            get;
            set;
        }

        public bool IncludeColor { get; set; }
        public bool IncludeScreenSaver { get; set; }
        public bool IncludePowerAndSleep { get; set; }
        public bool IncludeLockScreen { get; set; }

        /// <summary>
        /// Defaults to true, which makes every scan command include /offlineWinDir pointing at
        /// USMTProperties.WindowsPath.
        /// </summary>
        public bool IsOffline { get; set; } = true;

        /// <summary>
        /// Replaced by ParseUserDataType in PreConfig and handed to MigrationXmlHandler, so it must
        /// be set before the handler is built.
        /// </summary>
        private MigrationUserSettings MigUserSettings { get; set; } = new MigrationUserSettings();
        private List<PrinterInfo> MigPrinterSettings { get; set; } = new List<PrinterInfo>();

        /// <summary>
        /// Users known to the migration. When it is non-empty, scan commands exclude all users and
        /// add back only the selected ones. Avatar and privacy backups run only when it has
        /// entries.
        /// </summary>
        public List<LocalUserWithPassword> MigUserInfo { get; set; } = new List<LocalUserWithPassword>();
        public bool IncludeAvatar { get; set; } = true;

        //Backup History
        public readonly String BACKUPHISTORYFILENAME = "USMTBackupHistory.XML";
        /// <summary>
        /// Created fresh for each ScanState run by DoUSMT. It stays null until the first scan,
        /// which is why the shared completion path calls it through null-conditional operators.
        /// </summary>
        public UsmtBackupHistory BackupHistory { get; private set; }
        public EnumBusType SelectedExternalDriveMediaType { get; set; }
        public String SelectedExternalDriveModel { get; set; }
        public String ExternalDriveUniqueID { get; set; } = String.Empty;
        /// <summary>
        /// Filled after a successful ScanState from the Wi-Fi network the machine is connected to,
        /// password included.
        /// </summary>
        public WifiNetworkMapper CurrentAP { get; set; }
        //Backup History

        private MigrationConfig _currentMigrationConfig;
        /// <summary>
        /// Created lazily under the same lock as the singleton. Its WorkPath starts as the main OS
        /// partition letter.
        /// </summary>
        public MigrationConfig CurrentMigrationConfig 
        { 
            get 
            {
                if (_currentMigrationConfig == null)
                {
                    lock (_mutex)
                    {
                        if (_currentMigrationConfig == null)
                        {
                            _currentMigrationConfig = new MigrationConfig();
                            _currentMigrationConfig.WorkPath = OSUtilities.GetMainOSPartitionLetter();
                        }
                    }
                }
                    return _currentMigrationConfig; 
            } 
        }

        /// <summary>
        /// Start and end points of each category's slice of one 0–100 progress bar.
        /// CalculateProgressRange sets them, and OnDoUSMTInProgress maps a category's own 0–100
        /// progress into its slice.
        /// </summary>
        public int AppSettingsStartProgressValue { get; private set; }
        public int AppSettingsEndProgressValue { get; private set; }
        public int FilesStartProgressValue { get; private set; }
        public int FilesEndProgressValue { get; private set; }
        public int OSSettingsStartProgressValue { get; private set; }
        public int OSSettingsEndProgressValue { get; private set; }
        /// <summary>
        /// Serializes Cancel, so that two callers cannot both create a token source.
        /// </summary>
        private readonly object _usmtInProgressCtsLocker = new object();
        /// <summary>
        /// Null at the start of each DoUSMT call. Cancel creates and cancels it, the polling loop
        /// reads it on every pass, and DoCancel disposes it and sets it back to null. Null
        /// therefore means either no cancel was requested or it has already been handled.
        /// </summary>
        private volatile CancellationTokenSource _usmtInProgressCts;
        /// <summary>
        /// Must run after USMTWorkPath and CurrentMigrationConfig are set and before a scan. It
        /// rebuilds the store and config folder trees empty, then writes one XML per enabled
        /// feature into the apps, files or settings config folder. Which folder gets a file decides
        /// which scanstate run uses it, because PrepareScanArgs passes every *.xml in a folder.
        /// </summary>
        public void PreConfig()
        {
            // Creates the log folder once. Later runs reuse it, and the scan and load log files
            // inside it are named per category.
            MigrationLogDirPath = Path.Combine(Logger.GetLogBasePath(), "usmt_tool");
            if (!Directory.Exists(MigrationLogDirPath))
            {
                Directory.CreateDirectory(MigrationLogDirPath);
            }

            MigrationStorePath = Path.Combine(USMTWorkPath, "migstore");
            // Empties the three store subfolders, so size-based progress starts from an empty
            // USMT.MIG.
            CreateSubMigStorePath();

            MigrationConfigPath = Path.Combine(USMTWorkPath, "config");
            AppsMigrationConfigPath = Path.Combine(MigrationConfigPath, "apps");
            // Deletes the folder and creates it again. Any XML left from an earlier run would
            // otherwise be picked up by the *.xml scan in PrepareScanArgs.
            FileUtils.DeleteDirQuietly(AppsMigrationConfigPath);
            if (!Directory.Exists(AppsMigrationConfigPath))
            {
                Directory.CreateDirectory(AppsMigrationConfigPath);
            }

            SettingsMigrationConfigPath = Path.Combine(MigrationConfigPath, "settings");
            FileUtils.DeleteDirQuietly(SettingsMigrationConfigPath);
            if (!Directory.Exists(SettingsMigrationConfigPath))
            {
                Directory.CreateDirectory(SettingsMigrationConfigPath);
            }

            FilesMigrationConfigPath = Path.Combine(MigrationConfigPath, "files");
            FileUtils.DeleteDirQuietly(FilesMigrationConfigPath);
            if (!Directory.Exists(FilesMigrationConfigPath))
            {
                Directory.CreateDirectory(FilesMigrationConfigPath);
            }

            // Must come before the handler is built, because the handler receives MigUserSettings.
            ParseUserDataType(CurrentMigrationConfig.UserMigrationDataType);
            // The exclusion list starts as every known app and drops each entry that contains any
            // inclusion string. For example, AppList ["Foo Reader", "Bar"] with InclusionAppList
            // ["Foo"] leaves ["Bar"] to exclude.
            var exclusionAppList = new List<string>(MigrationConfig.AppList);
            CurrentMigrationConfig.InclusionAppList?.ForEach(x => exclusionAppList.RemoveAll(ele => ele.Contains(x)));
            var handler = new MigrationXmlHandler(MigUserSettings, exclusionAppList);
            // MigUser.xml is written only when some user data type is chosen. Otherwise the files
            // folder gets only MigOSComponent.xml and, if configured, MigCustomFile.xml.
            if (CurrentMigrationConfig.UserMigrationDataType != UserDataType.None)
            {
                string userFileXMLPath = Path.Combine(FilesMigrationConfigPath, "MigUser.xml");
                handler.BuildConfigXml(MigXmlType.MigUser, userFileXMLPath, true);
            }

            string appsFileXMLPath = Path.Combine(AppsMigrationConfigPath, "MigApp.xml");
            handler.BuildConfigXml(MigXmlType.MigApp, appsFileXMLPath, CurrentMigrationConfig.IncludeApplication);

            string themesFileXMLPath = Path.Combine(SettingsMigrationConfigPath, "MigTheme.xml");
            handler.BuildConfigXml(MigXmlType.MigTheme, themesFileXMLPath, CurrentMigrationConfig.IncludeWindowsThemes);

            // The instance flags copied here are read later. IncludeAvatar and
            // IncludePrivacySettings decide the extra backups OnDoUSMTCompleted runs after a
            // successful scan.
            IncludeWallPaper = CurrentMigrationConfig.IncludeWallPaper;

            string wallpaperFileXMLPath = Path.Combine(SettingsMigrationConfigPath, "MigWallpaper.xml");
            handler.BuildConfigXml(MigXmlType.MigWallpaper, wallpaperFileXMLPath, IncludeWallPaper);

            string cortanaFileXMLPath = Path.Combine(SettingsMigrationConfigPath, "MigCortana.xml");
            handler.BuildConfigXml(MigXmlType.MigCortana, cortanaFileXMLPath, CurrentMigrationConfig.IncludeCortanaSettings);

            IncludePrivacySettings = CurrentMigrationConfig.IncludeGeneralPrivacySettings;

            string privacyFileXMLPath = Path.Combine(SettingsMigrationConfigPath, "MigPrivacy.xml");
            handler.BuildConfigXml(MigXmlType.MigPrivacySettings, privacyFileXMLPath, CurrentMigrationConfig.IncludeGeneralPrivacySettings);

            // The custom file XML is built only when a list exists and the feature is on. DoUSMT's
            // file-category check uses the same two conditions.
            if (CurrentMigrationConfig.MigCustomFiles != null && CurrentMigrationConfig.IncludeCustomFiles)
            {
                string migCustomFileXMLPath = Path.Combine(FilesMigrationConfigPath, "MigCustomFile.xml");
                handler.BuildMigCustomFileXml(migCustomFileXMLPath, CurrentMigrationConfig.MigCustomFiles);
            }

            IncludeAvatar = CurrentMigrationConfig.IncludeAvatar;

            string avatarFileXMLPath = Path.Combine(SettingsMigrationConfigPath, "MigAvatar.xml");
            handler.BuildConfigXml(MigXmlType.MigAvatar, avatarFileXMLPath, IncludeAvatar);

            IncludeColor = CurrentMigrationConfig.IncludeColor;

            string ColorSettingsFileXMLPath = Path.Combine(SettingsMigrationConfigPath, "MigColorSettings.xml");
            handler.BuildConfigXml(MigXmlType.MigColor, ColorSettingsFileXMLPath, IncludeColor);

            IncludeScreenSaver = CurrentMigrationConfig.IncludeScreenSaver;

            string ScreenSaverSettingsXMLPath = Path.Combine(SettingsMigrationConfigPath, "MigScreenSaverSettings.xml");
            handler.BuildConfigXml(MigXmlType.MigScreenSaver, ScreenSaverSettingsXMLPath, IncludeScreenSaver);

            IncludePowerAndSleep = CurrentMigrationConfig.IncludePowerAndSleep;

            string PowerandSleepSettingsXMLPath = Path.Combine(SettingsMigrationConfigPath, "MigPowerandSleepSettings.xml");
            handler.BuildConfigXml(MigXmlType.MigPowerAndSleep, PowerandSleepSettingsXMLPath, IncludePowerAndSleep);

            var lockScreen = new LockScreenScreenSaver();
            // Slideshow folders are looked up for the users in MigUserInfo. If any are found, the
            // lock screen XML is built from a template that lists them, and IncludeLockScreen is
            // not consulted on that branch.
            var slideShowFolder = lockScreen.GetSlideShowFolderPath(MigUserInfo);
            IncludeLockScreen = CurrentMigrationConfig.IncludeLockScreen;

            string LockScreenSettingsXMLPath = Path.Combine(SettingsMigrationConfigPath, "MigLockScreenSettings.xml");
            if (slideShowFolder != null && slideShowFolder.Count > 0)
            {
                handler.BuildMigCustomFileXml(LockScreenSettingsXMLPath, slideShowFolder, @"Templates\MigLockScreenSettings.xml");
            }
            else
            {
                handler.BuildConfigXml(MigXmlType.MigLockScreen, LockScreenSettingsXMLPath, IncludeLockScreen);
            }

            // MigOSComponent.xml goes into each of the three config folders, each built with its
            // own flag. The apps folder gets the negation of IncludeApplication. PrepareScanArgs
            // passes this file with /config rather than /i.
            string OSComponentsFileXMLPath = Path.Combine(AppsMigrationConfigPath, "MigOSComponent.xml");
            handler.BuildMigOSComponentXml(OSComponentsFileXMLPath, !CurrentMigrationConfig.IncludeApplication);

            OSComponentsFileXMLPath = Path.Combine(FilesMigrationConfigPath, "MigOSComponent.xml");
            // True only when no user data type is chosen and no custom files apply. For example,
            // UserMigrationDataType None with MigCustomFiles null gives true.
            handler.BuildMigOSComponentXml(OSComponentsFileXMLPath, CurrentMigrationConfig.UserMigrationDataType == UserDataType.None && (CurrentMigrationConfig.MigCustomFiles == null || !CurrentMigrationConfig.IncludeCustomFiles));

            OSComponentsFileXMLPath = Path.Combine(SettingsMigrationConfigPath, "MigOSComponent.xml");
            handler.BuildMigOSComponentXml(OSComponentsFileXMLPath, CurrentMigrationConfig.IncludeOSComponent);
        }

        /// <summary>
        /// Derives the apps, files and settings store paths from MigrationStorePath, which must
        /// already be set, and recreates each one empty. PreConfig and the scan branch of DoUSMT
        /// both call it.
        /// </summary>
        private void CreateSubMigStorePath()
        {
            AppsMigrationStorePath = Path.Combine(MigrationStorePath, "apps");
            FileUtils.DeleteDirQuietly(AppsMigrationStorePath);
            if (!Directory.Exists(AppsMigrationStorePath))
            {
                Directory.CreateDirectory(AppsMigrationStorePath);
            }

            FilesMigrationStorePath = Path.Combine(MigrationStorePath, "files");
            FileUtils.DeleteDirQuietly(FilesMigrationStorePath);
            if (!Directory.Exists(FilesMigrationStorePath))
            {
                Directory.CreateDirectory(FilesMigrationStorePath);
            }

            SettingsMigrationStorePath = Path.Combine(MigrationStorePath, "settings");
            FileUtils.DeleteDirQuietly(SettingsMigrationStorePath);
            if (!Directory.Exists(SettingsMigrationStorePath))
            {
                Directory.CreateDirectory(SettingsMigrationStorePath);
            }
        }

        /// <summary>
        /// Deletes the whole work folder, config and store included. It returns the result
        /// DeleteDirQuietly reports. ExtractUSMTTool calls it before unpacking.
        /// </summary>
        public bool CleanUp()
        {
            return FileUtils.DeleteDirQuietly(USMTWorkPath);
        }

        /// <summary>
        /// Returns at once if cancellation is already requested. object.Equals(true, bool?) is true
        /// only when a source exists and is cancelled, so a null source counts as not cancelled.
        /// The test is repeated under the lock, so concurrent callers cancel once.
        /// </summary>
        public void Cancel()
        {
            if (object.Equals(true, this._usmtInProgressCts?.IsCancellationRequested))
            {
                return;
            }

            lock (this._usmtInProgressCtsLocker)
            {
                if (object.Equals(true, this._usmtInProgressCts?.IsCancellationRequested))
                {
                    return;
                }

                // No run has created a source yet, so one is made here. The polling loop reads the
                // field on each pass and will see it.
                if(this._usmtInProgressCts == null)
                {
                    this._usmtInProgressCts = new CancellationTokenSource();
                }

                this._usmtInProgressCts.Cancel();
                // Set after the token is signalled. The completion handler then records
                // user-cancelled failures and skips both the next command and the callbacks.
                this.Cancelled = true;
            }
        }

        /// <summary>
        /// Progress of the current category on a 0–100 scale, before it is mapped into that
        /// category's slice.
        /// </summary>
        private int _currentTotalProgress;
        private int _stateTotalProgress = 100;
        /// <summary>
        /// Runs after each scanstate or loadstate process ends, and directly when no commands are
        /// queued. For ScanState it first records the finished category's result in BackupHistory.
        /// If the run was not cancelled, a nonzero exit code saves the history and reports false.
        /// Otherwise remaining commands are chained, or the mode's final work runs and true is
        /// reported. After cancellation no completion callback is invoked.
        /// </summary>
        private async Task OnDoUSMTCompleted(DoUSMTCompleteArguments completedParameter)
        {
            // Only scans are recorded. CopyState and LoadState runs fall straight through to the
            // shared handling below.
            if (completedParameter?.Mode == USMTMode.ScanState)
            {
                switch (completedParameter.CurrentMigDataType)
                {
                    case MigDataType.AppSettings:
                        if (this.Cancelled)
                        {
                            this.BackupHistory.TransferFailedItems.Add(new UsmtTransferFailedItem() { ItemName = MigDataType.AppSettings.ToString(), ErrorMessage = "User Cancelled backup."});
                        }
                        else if(completedParameter.ExitCode != 0)
                        {
                            this.BackupHistory.TransferFailedItems.Add(new UsmtTransferFailedItem() { ItemName = MigDataType.AppSettings.ToString(), ErrorMessage = $"ErrorCode:{completedParameter.ExitCode}" });
                        }
                        else
                        {
                            this.BackupHistory.TransferredItems.Add(MigDataType.AppSettings.ToString());
                            // The expected apps size, not the size actually written, is added to
                            // the transferred total.
                            this.BackupHistory.TotalTransferredSize += this.TotalMigAppsSize;
                        }
                        break;
                    case MigDataType.Files:
                        // The selected items hold the AppSettings and OSSettings markers plus
                        // individual file paths. The markers are skipped here, because the other
                        // branches record them.
                        if(this.BackupHistory?.SelectedTransferItems?.Count() > 0)
                        {
                            foreach (var transferItem in this.BackupHistory.SelectedTransferItems)
                            {
                                if (string.Equals(transferItem,MigDataType.AppSettings.ToString(), StringComparison.InvariantCultureIgnoreCase) ||
                                    string.Equals(transferItem, MigDataType.OSSettings.ToString(), StringComparison.InvariantCultureIgnoreCase))
                                {
                                    continue;
                                }

                                if (this.Cancelled)
                                {
                                    this.BackupHistory.TransferFailedItems.Add(new UsmtTransferFailedItem() { ItemName = transferItem, ErrorMessage = "User Cancelled backup." });
                                    continue;
                                }

                                if (completedParameter.ExitCode != 0)
                                {
                                    this.BackupHistory.TransferFailedItems.Add(new UsmtTransferFailedItem() { ItemName = transferItem, ErrorMessage = $"ErrorCode:{completedParameter.ExitCode}" });
                                    continue;
                                }

                                this.BackupHistory.TransferredItems.Add(transferItem);
                            }

                            // Leaves the switch early, so the files size is added only when the
                            // whole file scan succeeded.
                            if (this.Cancelled || completedParameter.ExitCode != 0)
                            {
                                break;
                            }

                            this.BackupHistory.TotalTransferredSize += this.TotalMigFilesSize;
                        }
                        break;
                    case MigDataType.OSSettings:
                        if (this.Cancelled)
                        {
                            this.BackupHistory.TransferFailedItems.Add(new UsmtTransferFailedItem() { ItemName = MigDataType.OSSettings.ToString(), ErrorMessage = "User Cancelled backup." });
                        }
                        else if (completedParameter.ExitCode != 0)
                        {
                            this.BackupHistory.TransferFailedItems.Add(new UsmtTransferFailedItem() { ItemName = MigDataType.OSSettings.ToString(), ErrorMessage = $"ErrorCode:{completedParameter.ExitCode}" });
                        }
                        else
                        {
                            this.BackupHistory.TransferredItems.Add(MigDataType.OSSettings.ToString());
                            this.BackupHistory.TotalTransferredSize += this.TotalMigSettingsSize;
                        }
                        break;
                    default:
                        break;
                }
                
            }

            // completedParameter is null only if a caller passes null, and then nothing further
            // happens apart from resetting the flag and closing the process.
            if (!this.Cancelled && completedParameter != null)
            {
                if (completedParameter.ExitCode != 0)
                {
                    // The null-conditional calls are needed because BackupHistory exists only once
                    // a ScanState run has started.
                    this.BackupHistory?.UpdateTotalCount();
                    this.BackupHistory?.SaveToXml(Path.Combine(this.MigrationStorePath, BACKUPHISTORYFILENAME));

                    if (completedParameter.AfterCompleteWork != null)
                    {
                        InvokeCallback(completedParameter.SynchronizeInvokeObject, completedParameter.AfterCompleteWork, false);
                    }
                }
                else if (completedParameter.cmdArgs?.Count > 0)
                {
                    await this.RunUSMTCmd(completedParameter.UsmtExe, completedParameter.cmdArgs, completedParameter.Mode, completedParameter.AfterCompleteWork, completedParameter.SynchronizeInvokeObject);
                    // Returns before the flag reset at the end, so IsTaskInProgress stays as it is
                    // while the chain continues.
                    return;
                }
                else
                {
                    switch (completedParameter.Mode)
                    {
                        // After the pre-migration estimate, computes the file totals and then
                        // publishes the space needed. UpdateNeededSize also clears
                        // IsTaskInProgress.
                        case USMTMode.CopyState:
                            await this.CalculateFileSizeAndCount();
                            this.UpdateNeededSize();
                            break;
                        case USMTMode.LoadState:
                            break;
                        default:
                            // The default case also covers ScanState. The inner test limits the
                            // Wi-Fi capture and extra backups to scans.
                            if (completedParameter.Mode == USMTMode.ScanState)
                            {
                                // Remembers the current Wi-Fi network, password and security
                                // included, but only when it has a non-blank SSID.
                                NTCore.WifiAccessPoint currentAP = NTManager.Instance.GetCurrentConnectingWifi();
                                if (currentAP != null && !string.IsNullOrWhiteSpace(currentAP.SSID))
                                {
                                    var currentWifi = new WifiNetworkMapper();
                                    currentWifi.SSID = currentAP.SSID;
                                    currentWifi.Password = currentAP.Password;
                                    currentWifi.AutoConnect = true;
                                    currentWifi.Security = currentAP.Security;
                                    currentWifi.IsHidden = currentAP.IsHidden;
                                    this.CurrentAP = currentWifi;
                                }

                                if (this.IncludeAvatar)
                                {
                                    // Avatar and privacy data are copied into the store root after
                                    // all scanstate runs have finished.
                                    this.BackupProfileForAvatar();
                                }

                                if (this.IncludePrivacySettings)
                                {
                                    this.BackupPrivacySettings();
                                }
                                // The history is saved before AfterCompleteWork runs, so the
                                // callback sees the file on disk.
                                this.BackupHistory?.UpdateTotalCount();
                                this.BackupHistory?.SaveToXml(Path.Combine(this.MigrationStorePath, BACKUPHISTORYFILENAME));
                            }
                            break;
                    }
                    if (completedParameter.AfterCompleteWork != null)
                    {
                        // This success path is the only place that reports true. The failure path
                        // above reports false.
                        InvokeCallback(completedParameter.SynchronizeInvokeObject, completedParameter.AfterCompleteWork, true);
                    }
                }
            }

            IsTaskInProgress = false;
            // Releases the process handle but keeps the field set. Later HasExited checks on it
            // are handled by TerminateExternalUsmtProcess.
            _externalUsmtProcess?.Close();
        }

        /// <summary>
        /// Splits the 0–100 bar among the requested categories in proportion to their expected
        /// sizes. Every boundary is clamped, so each slice is at least startValue (10) wide. Single
        /// categories get the full 0–100. The combined cases rely on MigDataType values combining
        /// as bit flags, the same way DoUSMT tests them with &amp;. Any other value leaves the
        /// properties unchanged.
        /// </summary>
        private void CalculateProgressRange(MigDataType migType)
        {
            int minValue = 0;
            int maxValue = 100;
            int startValue = 10;

            switch (migType)
            {
                case MigDataType.AppSettings: //Apps
                    AppSettingsStartProgressValue = minValue;
                    AppSettingsEndProgressValue = maxValue;
                    break;
                case MigDataType.Files: //Files
                    FilesStartProgressValue = minValue;
                    FilesEndProgressValue = maxValue;
                    break;
                case MigDataType.OSSettings: //OSSettings
                    OSSettingsStartProgressValue = minValue;
                    OSSettingsEndProgressValue = maxValue;
                    break;
                case MigDataType.AppSettings | MigDataType.Files: //Apps + Files
                    AppSettingsStartProgressValue = minValue;
                    // Example with apps 1 GB and files 9 GB: 1×100/10 gives 10, so apps gets 0–10
                    // and files 10–100. With apps 0.5 GB and files 9.5 GB the raw 5 is raised to
                    // 10. With 99 GB and 1 GB the raw 99 is cut to 90.
                    AppSettingsEndProgressValue = (int)(TotalMigAppsSize * (ulong)maxValue / (TotalMigAppsSize + TotalMigFilesSize));
                    if (AppSettingsEndProgressValue < startValue)
                    {
                        AppSettingsEndProgressValue = startValue;
                    }
                    else if (AppSettingsEndProgressValue > maxValue - startValue)
                    {
                        AppSettingsEndProgressValue = maxValue - startValue;
                    }

                    FilesStartProgressValue = AppSettingsEndProgressValue;
                    FilesEndProgressValue = maxValue;
                    break;
                case MigDataType.AppSettings | MigDataType.OSSettings: //Apps + OSSettings
                    AppSettingsStartProgressValue = minValue;
                    AppSettingsEndProgressValue = (int)(TotalMigAppsSize * (ulong)maxValue / (TotalMigAppsSize + TotalMigSettingsSize));
                    if (AppSettingsEndProgressValue < startValue)
                    {
                        AppSettingsEndProgressValue = startValue;
                    }
                    else if (AppSettingsEndProgressValue > maxValue - startValue)
                    {
                        AppSettingsEndProgressValue = maxValue - startValue;
                    }

                    OSSettingsStartProgressValue = AppSettingsEndProgressValue;
                    OSSettingsEndProgressValue = maxValue;
                    break;
                case MigDataType.Files | MigDataType.OSSettings: //Files + OSSettings
                    FilesStartProgressValue = minValue;
                    FilesEndProgressValue = (int)(TotalMigFilesSize * (ulong)maxValue / (TotalMigSettingsSize + TotalMigFilesSize));
                    if (FilesEndProgressValue < startValue)
                    {
                        FilesEndProgressValue = startValue;
                    }
                    else if (FilesEndProgressValue > maxValue - startValue)
                    {
                        FilesEndProgressValue = maxValue - startValue;
                    }

                    OSSettingsStartProgressValue = FilesEndProgressValue;
                    OSSettingsEndProgressValue = maxValue;
                    break;
                case MigDataType.AppSettings | MigDataType.Files | MigDataType.OSSettings: //Apps + Files + OSSettings
                    AppSettingsStartProgressValue = minValue;
                    // Example with apps 2, files 5 and settings 3 (total 10): apps ends at 20,
                    // files at (2+5)×100/10 = 70, and settings runs 70–100. The apps end is capped
                    // at 80, so files and settings keep at least 10 each.
                    AppSettingsEndProgressValue = (int)(TotalMigAppsSize * (ulong)maxValue / (TotalMigAppsSize + TotalMigFilesSize + TotalMigSettingsSize));
                    if (AppSettingsEndProgressValue < startValue)
                    {
                        AppSettingsEndProgressValue = startValue;
                    }
                    else if (AppSettingsEndProgressValue > (maxValue - startValue * 2))
                    {
                        AppSettingsEndProgressValue = (maxValue - startValue * 2);
                    }

                    FilesStartProgressValue = AppSettingsEndProgressValue;
                    FilesEndProgressValue = (int)((TotalMigAppsSize + TotalMigFilesSize) * (ulong)maxValue / (TotalMigAppsSize + TotalMigFilesSize + TotalMigSettingsSize));
                    // The files boundary is held between 20 and 90, so the files and settings
                    // slices each stay at least 10 wide.
                    if (FilesEndProgressValue < (startValue * 2))
                    {
                        FilesEndProgressValue = (startValue * 2);
                    }
                    else if (FilesEndProgressValue > maxValue - startValue)
                    {
                        FilesEndProgressValue = maxValue - startValue;
                    }

                    OSSettingsStartProgressValue = FilesEndProgressValue;
                    OSSettingsEndProgressValue = maxValue;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Runs on a thread pool thread for the process RunUSMTCmd has just started. It selects the
        /// category's USMT.MIG file, expected size and progress slice, then loops until the process
        /// exits or cancellation is seen. It then sets ExitCode and always hands off to
        /// OnDoUSMTCompleted.
        /// </summary>
        private async Task OnDoUSMTInProgress(DoUSMTCompleteArguments completeArguments)
        {
            await Task.Run(async () =>
            {
                string migStoreFilePath = string.Empty;
                ulong totalMigSize = 0;
                int startProgressValue = 0;
                int endProgressValue = 0;

                switch (completeArguments.CurrentMigDataType)
                {
                    case MigDataType.AppSettings:
                        migStoreFilePath = Path.Combine(this.AppsMigrationStorePath, @"USMT\USMT.MIG");
                        totalMigSize = this.TotalMigAppsSize;
                        startProgressValue = this.AppSettingsStartProgressValue;
                        endProgressValue = this.AppSettingsEndProgressValue;
                        break;
                    case MigDataType.Files:
                        migStoreFilePath = Path.Combine(this.FilesMigrationStorePath, @"USMT\USMT.MIG");
                        totalMigSize = this.TotalMigFilesSize;
                        startProgressValue = this.FilesStartProgressValue;
                        endProgressValue = this.FilesEndProgressValue;
                        break;
                    case MigDataType.OSSettings:
                        migStoreFilePath = Path.Combine(this.SettingsMigrationStorePath, @"USMT\USMT.MIG");
                        totalMigSize = this.TotalMigSettingsSize;
                        startProgressValue = this.OSSettingsStartProgressValue;
                        endProgressValue = this.OSSettingsEndProgressValue;
                        break;
                    default:
                        break;
                }
                NotificationEventData args = new NotificationEventData();
                this._currentTotalProgress = 0;
                // A null process counts as exited through ?? true, so when StartProcess failed the
                // loop is skipped.
                while (!(this._externalUsmtProcess?.HasExited ?? true))
                {
                    // Reads the shared field into a local once per pass, because DoCancel can set
                    // the field to null between checks.
                    CancellationTokenSource usmtInProgressCts = this._usmtInProgressCts;
                    if (usmtInProgressCts != null)
                    {
                        // WaitOne returns true as soon as cancellation is signalled, or false
                        // after 200 ms, so a cancel ends the loop within one wait.
                        if (usmtInProgressCts.IsCancellationRequested || usmtInProgressCts.Token.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(200)))
                        {
                            this.DoCancel("USMT CANCELLATION");
                            // -2 marks a cancelled run. DoCancel has already disposed the token
                            // source and set it to null.
                            completeArguments.ExitCode = -2;
                            break;
                        }
                    }

                    // Only scans report live progress. CopyState and LoadState just wait for the
                    // process to exit.
                    if (completeArguments?.Mode == USMTMode.ScanState && File.Exists(migStoreFilePath))
                    {
                        long currentMigSize = new FileInfo(migStoreFilePath).Length;
                        // Because the file length is never negative, an expected size of 0 always
                        // takes this branch, so the division below never has a zero divisor.
                        if (currentMigSize >= (long)totalMigSize)
                        {
                            this._currentTotalProgress = 100;
                        }
                        else
                        {
                            // Example: expected 1000 bytes and 250 written gives 25. In the slice
                            // 10–70 the overall value is 10 + 25×60/100 = 25.
                            this._currentTotalProgress = (int)((currentMigSize * 100) / ((long)totalMigSize));
                        }
                        args.TotalProgressValue = startProgressValue + this._currentTotalProgress * (endProgressValue - startProgressValue) / 100;
                        if (_gatheringProgressChangedCallback != null)
                        {
                            InvokeCallback(completeArguments?.SynchronizeInvokeObject, _gatheringProgressChangedCallback, args);
                        }
                    }
                }

                // Normal end: reports the slice end, then reads the real exit code, or -1 if there
                // was no process.
                if (this.Cancelled == false)
                {
                    this._currentTotalProgress = 100;
                    args.TotalProgressValue = startProgressValue + this._currentTotalProgress * (endProgressValue - startProgressValue) / 100;
                    if (completeArguments?.Mode == USMTMode.ScanState && _gatheringProgressChangedCallback != null)
                    {
                        InvokeCallback(completeArguments?.SynchronizeInvokeObject, _gatheringProgressChangedCallback, args);
                    }
                    completeArguments.ExitCode = this._externalUsmtProcess?.ExitCode ?? -1;
                    if (args.TotalProgressValue == 100)
                    {
                        // Pauses one second before completion work when the overall value has
                        // reached 100.
                        Thread.Sleep(1000);
                    }
                }
                else if (this._usmtInProgressCts != null && this._usmtInProgressCts.IsCancellationRequested)
                {
                    this.DoCancel("USMT CANCELLATION");
                    completeArguments.ExitCode = -2;
                }

                await this.OnDoUSMTCompleted(completeArguments);
            });
        }

        /// <summary>
        /// Calls the callback through the caller's synchronizing object, or directly when the caller gave none.
        /// </summary>
        private static void InvokeCallback(ISynchronizeInvoke synchronizeInvokeObject, Delegate callback, object arg)
        {
            if (synchronizeInvokeObject == null)
            {
                callback.DynamicInvoke(arg);
            }
            else
            {
                // ISynchronizeInvoke.Invoke blocks until the callback has run on the object's
                // thread, so completion work waits for the UI handler.
                synchronizeInvokeObject.Invoke(callback, new object[] { arg });
            }
        }

        /// <summary>
        /// Signals cancellation and then runs DoCancel itself, so the process is killed and the
        /// store deleted without waiting for the polling loop. The loop then ends when the process
        /// exits.
        /// </summary>
        public async Task RollbackAsync()
        {
            await Task.Run(() =>
            {
                this.Cancel();
                this.DoCancel("USMT ROLLBACK");
            });
        }

        /// <summary>
        /// Shared by DoCancel and TerminateExternalUsmtProcess. C# locks can be entered again by
        /// the thread that holds them, so the nested lock taken from DoCancel does not deadlock.
        /// </summary>
        private readonly object _doCancellationLocker = new object();
        /// <summary>
        /// Does nothing unless a token source exists. The source is disposed and set to null first,
        /// so a second caller, from the loop or a rollback, returns at the null check. All
        /// callbacks are then cleared, so no progress arrives after cancellation. The store is
        /// deleted only when the process is confirmed gone, and a failed kill leaves the store in
        /// place. Errors are logged, not rethrown.
        /// </summary>
        private void DoCancel(string logContextLabel = "USMT CANCELLATION")
        {
            if (this._usmtInProgressCts == null)
            {
                return;
            }

            string logPrefix = $"[{logContextLabel}]: ";
            try
            {
                lock (_doCancellationLocker)
                {
                    if (this._usmtInProgressCts == null)
                    {
                        return;
                    }

                    this._usmtInProgressCts?.Dispose();
                    this._usmtInProgressCts = null;
                    this.CleanUpCallbacks(logContextLabel);
                    if (!this.TerminateExternalUsmtProcess(logContextLabel))
                    {
                        return;
                    }

                    this.CleanupMigrationStore(logContextLabel);
                    Logger.Info(logPrefix + "USMT has been canceled by user.");
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"{logPrefix}Failed to cancel the usmt process and maybe it has been exited. The detail exception is {ex}");
            }
        }

        /// <summary>
        /// Returns true when there is no process, it has already exited, or it exits within 5000 ms
        /// after Kill. Returns false on a timeout or an unexpected error. The null and exit checks
        /// run again under the lock, because another thread may have finished the process in
        /// between.
        /// </summary>
        private bool TerminateExternalUsmtProcess(string logContextLabel = null)
        {
            string logPrefix = !string.IsNullOrWhiteSpace(logContextLabel) ? $"[{logContextLabel}]: " : string.Empty;

            bool isExternalUsmtProcessKilled = false;
            try
            {
                if (this._externalUsmtProcess == null || this._externalUsmtProcess.HasExited)
                {
                    Logger.Warn(logPrefix + "No running USMT process or it has exited!");
                    return true;
                }

                lock (_doCancellationLocker)
                {
                    if (this._externalUsmtProcess == null || this._externalUsmtProcess.HasExited)
                    {
                        Logger.Warn(logPrefix + "No running USMT process or it has exited!");
                        return true;
                    }

                    int msecToWaitForKillingProcess = 5000;
                    Logger.Info(logPrefix + $"Sending KILL command to USMT process '{this._externalUsmtProcess?.StartInfo?.FileName ?? string.Empty}'...");
                    this._externalUsmtProcess.Kill();
                    this._externalUsmtProcess.WaitForExit(msecToWaitForKillingProcess);
                    isExternalUsmtProcessKilled = this._externalUsmtProcess.HasExited;
                    if (!isExternalUsmtProcessKilled)
                    {
                        Logger.Error($"{logPrefix}Failed to kill UMST process {this._externalUsmtProcess?.StartInfo?.FileName ?? string.Empty} within {msecToWaitForKillingProcess} milliseconds!");
                    }
                    else
                    {
                        Logger.Info(logPrefix + $"Killed UMST process {this._externalUsmtProcess?.StartInfo?.FileName ?? string.Empty} successfully.");
                        this._externalUsmtProcess?.Close();
                        // Set to null only after a confirmed exit. A process that failed to die
                        // stays referenced.
                        this._externalUsmtProcess = null;
                    }
                }

            }
            catch (InvalidOperationException iopEx)
            {
                Logger.Warn(logPrefix + $"Need not to terminate UMST process due to: {iopEx.Message}!");
                isExternalUsmtProcessKilled = true;
            }
            catch (Exception ex)
            {
                Logger.Error($"{logPrefix}Failed to terminate UMST process due to error: {ex}!");
                isExternalUsmtProcessKilled = false;
            }

            return isExternalUsmtProcessKilled;
        }

        /// <summary>
        /// Tries a plain recursive delete first. If that fails, it runs usmtutils.exe /rd on the
        /// full store path, waits up to 10 s, and decides success by whether the folder still
        /// exists. A helper still running after the wait is killed. The helper handle is always
        /// closed and set to null, and errors are only logged.
        /// </summary>
        private void CleanupMigrationStore(string logContextLabel = null)
        {
            string logPrefix = !string.IsNullOrWhiteSpace(logContextLabel) ? $"[{logContextLabel}]: " : string.Empty;

            try
            {
                string fullMigrationStorePath = Path.GetFullPath(this.MigrationStorePath);
                Logger.Info(logPrefix + $"Start to clean up USMT store directory '{fullMigrationStorePath}'.");
                if (FileUtils.DeleteDirQuietly(fullMigrationStorePath))
                {
                    Logger.Info(logPrefix + $"Cleaned up USMT store directory '{fullMigrationStorePath}' successfully.");
                    return;
                }

                var utilExe = Path.Combine(USMTProperties.USMTToolsPath, "usmtutils.exe");
                // The path is quoted, so a store path with spaces reaches the helper as one
                // argument.
                var arg = $"/rd \"{Path.GetFullPath(this.MigrationStorePath)}\"";
                Logger.Info(logPrefix + $"Try to clean up USMT store directory '{fullMigrationStorePath ?? string.Empty}' using USMT utitility '{utilExe ?? string.Empty} {arg}' because normal deletion failed.");
                this._externalUsmtUtilProcess = utilities.ProcessHelper.StartProcess(utilExe, arg);
                var msecToWaitForKillingProcess = 10000;

                this._externalUsmtUtilProcess.WaitForExit(msecToWaitForKillingProcess);
                if (!Directory.Exists(this.MigrationStorePath))
                {
                    Logger.Info(logPrefix + $"Cleaned up UMST store {fullMigrationStorePath ?? string.Empty} using USMT utility successfully!");
                }
                else
                {
                    Logger.Error($"{logPrefix}Failed to clean up UMST store {fullMigrationStorePath ?? string.Empty} within {msecToWaitForKillingProcess} milliseconds!");
                    if (!this._externalUsmtUtilProcess.HasExited)
                    {
                        Logger.Warn($"{logPrefix}Try to kill up UMST utility process because it has not exited within {msecToWaitForKillingProcess} milliseconds!");
                        this._externalUsmtUtilProcess.Kill();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(logPrefix + "Failed to clean up USMT migration store due to error: " + ex);
            }
            finally
            {
                this._externalUsmtUtilProcess?.Close();
                this._externalUsmtUtilProcess = null;
            }
        }

        /// <summary>
        /// Entry point for a run. It resets cancel state, builds the command lines for the mode and
        /// starts the first one. RunUSMTCmd is not awaited, so the return value reflects only setup
        /// and any cancel made during it. The real outcome arrives through afterCompletedWork.
        /// LoadState uses one command under MigDataType.None, and scans queue apps, files and
        /// settings in that order.
        /// </summary>
        public bool DoUSMT(USMTMode mode, MigDataType migType, Action<bool> afterCompletedWork = null, ISynchronizeInvoke synchronizeInvokeObject = null)
        {
            // Discards any earlier token source. Without this, a source cancelled in a previous
            // run would stop the new one at its first poll.
            this._usmtInProgressCts = null;
            Cancelled = false;
            Failed = false;
            string UsmtExe = string.Empty;
            Dictionary<MigDataType, string> UsmtArgs = new Dictionary<MigDataType, string>();
            if (mode == USMTMode.LoadState)
            {
                Logger.Info("Applying data to the destination...");
                string strLoadStateArg = string.Empty;
                UsmtExe = Path.Combine(USMTProperties.USMTToolsPath, "loadstate.exe");
                // Loading always reads the fixed store under the main OS partition, whatever
                // MigrationStorePath was before.
                MigrationStorePath = Path.Combine(OSUtilities.GetMainOSPartitionLetter(), @"Do_Not_Delete\USMT", "migstore");

                var progressLog = Path.Combine(MigrationLogDirPath, "loadstateprogress.log");
                // On success PrepareLoadArgs also sets IsTaskInProgress, which OnDoUSMTCompleted
                // clears later.
                if (!PrepareLoadArgs(progressLog, out strLoadStateArg))
                {
                    return false;
                }
                UsmtArgs.Add(MigDataType.None, strLoadStateArg);
            }
            else if (mode == USMTMode.ScanState || mode == USMTMode.CopyState)
            {
                Logger.Info("Capturing user data...");
                UsmtExe = Path.Combine(USMTProperties.USMTToolsPath, "scanstate.exe");

                // Clears the whole store, so earlier USMT.MIG files cannot distort progress or the
                // history.
                Failed = !FileUtils.DeleteDirQuietly(MigrationStorePath);
                if (Failed)
                {
                    if (afterCompletedWork != null)
                    {
                        afterCompletedWork(false);
                    }
                    return false;
                }
                CreateSubMigStorePath();
                // Cancel may have run on another thread during the delete, so the run stops before
                // any process starts.
                if (Cancelled)
                {
                    return false;
                }


                if (mode == USMTMode.ScanState)
                {
                    // A new history per scan, so items from an earlier run do not carry over.
                    BackupHistory = new UsmtBackupHistory();
                    if (IsExternalDeviceUsed)
                    {
                        switch (SelectedExternalDriveMediaType)
                        {
                            case EnumBusType.BusTypeUsb:
                                BackupHistory.DestinationMediaType = USMTBackupMediaType.USB;
                                break;
                            case EnumBusType.BusTypeSd:
                                BackupHistory.DestinationMediaType = USMTBackupMediaType.SD;
                                break;
                            default:
                                BackupHistory.DestinationMediaType = USMTBackupMediaType.Unknown;
                                break;
                        }
                        BackupHistory.ExternalDestinationMediaInfo = SelectedExternalDriveModel;
                        BackupHistory.ExternalDestinationFolder = MigrationStorePath;
                    }
                }

                // Apps are scanned only when the caller asks for them and the config includes
                // applications. Either condition alone is not enough.
                if ((MigDataType.AppSettings & migType) == MigDataType.AppSettings && CurrentMigrationConfig.IncludeApplication)
                {
                    string strUsmtArg = string.Empty;
                    // Any argument failure reports false and stops before any process starts, even
                    // if an earlier category was already prepared.
                    if (!PrepareScanArgs(mode, MigDataType.AppSettings, out strUsmtArg) || string.IsNullOrWhiteSpace(strUsmtArg))
                    {
                        if (afterCompletedWork != null)
                        {
                            afterCompletedWork(false);
                        }
                        return false;
                    }
                    Logger.Info("usmt app settings arg:" + strUsmtArg);
                    UsmtArgs.Add(MigDataType.AppSettings, strUsmtArg);
                    if (mode == USMTMode.ScanState)
                    {
                        this.BackupHistory.SelectedTransferItems.Add(MigDataType.AppSettings.ToString());
                    }
                }

                if ((MigDataType.Files & migType) == MigDataType.Files)
                {
                    // Files are scanned only when some user data type or custom file list applies,
                    // matching the XML files that PreConfig wrote.
                    if (
                        CurrentMigrationConfig.UserMigrationDataType != UserDataType.None
                        || (CurrentMigrationConfig.MigCustomFiles != null && CurrentMigrationConfig.IncludeCustomFiles)
                       )
                    {
                        string strUsmtArg = string.Empty;
                        if (!PrepareScanArgs(mode, MigDataType.Files, out strUsmtArg) || string.IsNullOrWhiteSpace(strUsmtArg))
                        {
                            if (afterCompletedWork != null)
                            {
                                afterCompletedWork(false);
                            }
                            return false;
                        }
                        Logger.Info("usmt files arg:" + strUsmtArg);
                        UsmtArgs.Add(MigDataType.Files, strUsmtArg);
                        if (mode == USMTMode.ScanState)
                        {
                            // Each child of each source path becomes one selected item, and the
                            // completion handler later marks each as transferred or failed.
                            if (MigFileList != null && MigFileList.Count() > 0)
                            {
                                foreach (var pathTransferred in MigFileList)
                                {
                                    this.BackupHistory.SelectedTransferItems.AddRange(FileUtils.GetPathChildren(pathTransferred, true));
                                }
                            }
                        }
                    }
                }

                if ((MigDataType.OSSettings & migType) == MigDataType.OSSettings)
                {
                    if (CurrentMigrationConfig.IncludeGeneralPrivacySettings
                        || CurrentMigrationConfig.IncludeOSComponent
                        || CurrentMigrationConfig.IncludeAvatar
                        || CurrentMigrationConfig.IncludeWallPaper
                        || CurrentMigrationConfig.IncludeWindowsThemes
                        || CurrentMigrationConfig.IncludeCortanaSettings
                        || CurrentMigrationConfig.IncludeWifi
                        || CurrentMigrationConfig.IncludeColor
                        || CurrentMigrationConfig.IncludeScreenSaver
                        || CurrentMigrationConfig.IncludePowerAndSleep
                        || CurrentMigrationConfig.IncludeLockScreen)
                    {
                        string strUsmtArg = string.Empty;
                        if (!PrepareScanArgs(mode, MigDataType.OSSettings, out strUsmtArg) || string.IsNullOrWhiteSpace(strUsmtArg))
                        {
                            if (afterCompletedWork != null)
                            {
                                afterCompletedWork(false);
                            }
                            return false;
                        }
                        Logger.Info("usmt os settings arg:" + strUsmtArg);
                        UsmtArgs.Add(MigDataType.OSSettings, strUsmtArg);
                        if (mode == USMTMode.ScanState)
                        {
                            this.BackupHistory.SelectedTransferItems.Add(MigDataType.OSSettings.ToString());
                        }
                    }
                }

                // The printer driver is copied only for a scan that requests OS settings with the
                // printer driver option on, whether or not a settings command was queued.
                if ((MigDataType.OSSettings & migType) == MigDataType.OSSettings
                    && mode == USMTMode.ScanState
                    && CurrentMigrationConfig.IncludePrinterDriver)
                {
                    TransferPrinterDrivertoTempPath();
                }

                if (mode == USMTMode.ScanState)
                {
                    // Slices use the sizes left by the most recent CopyState and UpdateNeededSize,
                    // so an estimate should come first.
                    CalculateProgressRange(migType);
                }
            }

            if (mode == USMTMode.ScanState)
            {
                this.BackupHistory.TransferInitTime = DateTime.Now;
            }

            // Not awaited. The method returns once the first process has started, and later work
            // continues on thread pool threads.
            RunUSMTCmd(UsmtExe, UsmtArgs, mode, afterCompletedWork, synchronizeInvokeObject);
            return !Cancelled && !Failed;
        }

        /// <summary>
        /// Drops the first three characters of MainOSContents.PrinterDriverPath and joins the rest
        /// onto the main OS partition letter, then copies that file to the scan location. The
        /// completion flag is false when no partition is found or the source file is missing.
        /// </summary>
        private void TransferPrinterDrivertoTempPath()
        {
            string mainOSPartitionLetter = OSUtilities.GetMainOSPartitionLetter();
            if (string.IsNullOrWhiteSpace(mainOSPartitionLetter))
            {
                TransferPrinterDrivertoTempPathComplete = false;
                return;
            }

            string PrinterDriverPath = Path.Combine(mainOSPartitionLetter , MainOSContents.PrinterDriverPath.Substring(3));
            string PrinterDriverPathTemp = SOSContents.PrinterDriverPathForUsmt;
            
            if(!File.Exists(PrinterDriverPath))
            {
                TransferPrinterDrivertoTempPathComplete = false;
                return;
            }
            
            FileUtils.CopyFileQuietly(PrinterDriverPath, PrinterDriverPathTemp);
            TransferPrinterDrivertoTempPathComplete = true;
        }

        /// <summary>
        /// Takes the first queued command, removes it from the dictionary, starts the process and
        /// awaits its monitoring. Completion calls back in here with the same dictionary, so the
        /// chain runs one command per category and this task finishes only after the last one. An
        /// empty dictionary goes straight to completion with exit code 0, the success path.
        /// </summary>
        private async Task RunUSMTCmd(string usmtexe, Dictionary<MigDataType, string> cmdArgs, USMTMode mode, Action<bool> afterCompletedWork = null, ISynchronizeInvoke synchronizeInvokeObject = null)
        {
            try
            {
                if (cmdArgs?.Count > 0)
                {
                    var currentCommandArgument = cmdArgs.ElementAt(0).Value;
                    MigDataType currentMigDataType = cmdArgs.ElementAt(0).Key;
                    // The regex replaces any quoted /key value with ***, for example /key:"abc"
                    // becomes /key:"***", so the store key never reaches the log.
                    Logger.Info(string.Format("MigDataType: {0}, USMT CMDLine: {1} {2}", currentMigDataType, usmtexe, Regex.Replace(currentCommandArgument ?? string.Empty, "/key:\"[^\"]*\"", "/key:\"***\"")));
                    // Removing the entry before starting the process lets completion tell from the
                    // remaining count whether another command follows.
                    cmdArgs.Remove(cmdArgs.ElementAt(0).Key);

                    // Releases the previous category's process handle before the field is
                    // overwritten.
                    _externalUsmtProcess?.Close();
                    _externalUsmtProcess = utilities.ProcessHelper.StartProcess(usmtexe, currentCommandArgument, USMTProperties.USMTToolsPath, true, USMTProcess_HasExited, synchronizeInvokeObject);
                    if (_externalUsmtProcess == null)
                    {
                        // A failed start reports false once and then clears the callback. The
                        // monitor treats the null process as exited with code -1, and completion
                        // does not report again.
                        afterCompletedWork?.Invoke(false);
                        afterCompletedWork = null;
                    }

                    await OnDoUSMTInProgress(
                        new DoUSMTCompleteArguments()
                        {
                            Mode = mode,
                            AfterCompleteWork = afterCompletedWork,
                            cmdArgs = cmdArgs,
                            UsmtExe = usmtexe,
                            SynchronizeInvokeObject = synchronizeInvokeObject,
                            CurrentMigDataType = currentMigDataType
                        });
                }
                else
                {
                    await OnDoUSMTCompleted(
                        new DoUSMTCompleteArguments()
                        {
                            Mode = mode,
                            AfterCompleteWork = afterCompletedWork,
                            ExitCode = 0,
                            cmdArgs = cmdArgs,
                            UsmtExe = usmtexe,
                            SynchronizeInvokeObject = synchronizeInvokeObject,
                            CurrentMigDataType = MigDataType.None
                        });
                }

            }
            catch (Exception ex)
            {
                Debug.Print(ex.ToString());
                Logger.Error("Start USMT command failed: " + ex.ToString());
                afterCompletedWork?.Invoke(false);
            }
        }

        /// <summary>
        /// Passed to StartProcess as the exit handler. After a cancelled run it unloads any offline
        /// registry hives left under HKLM.
        /// </summary>
        private void USMTProcess_HasExited(object sender, EventArgs e)
        {
            if (Cancelled)
            {
                UnLoadOfflineHiveInCompleted();
            }
        }

        /// <summary>
        /// Builds one scanstate command line for a category. The parts are the store path,
        /// verbosity 13, /o, log and progress files, then every XML in the category's config
        /// folder. Offline Windows folder, user filters and the CopyState /p option follow. It
        /// returns false when the config folder is missing, holds no XML or an exception occurs,
        /// and usmtarg may then be half built.
        /// </summary>
        private bool PrepareScanArgs(USMTMode mode, MigDataType migType, out string usmtarg)
        {
            usmtarg = string.Empty;
            try
            {
                string migrationlogfilename = string.Empty;
                string progresslog = string.Empty;
                string MigrationStoreToolsPath = string.Empty;
                string MigrationConfigToolsPath = string.Empty;

                switch (migType)
                {
                    case MigDataType.AppSettings:
                        migrationlogfilename = Path.Combine(MigrationLogDirPath, "apps_scanstate.log");
                        progresslog = Path.Combine(MigrationLogDirPath, "apps_scanstateprogress.log");
                        MigrationStoreToolsPath = AppsMigrationStorePath;
                        MigrationConfigToolsPath = AppsMigrationConfigPath;
                        break;
                    case MigDataType.Files:
                        migrationlogfilename = Path.Combine(MigrationLogDirPath, "files_scanstate.log");
                        progresslog = Path.Combine(MigrationLogDirPath, "files_scanstateprogress.log");
                        MigrationStoreToolsPath = FilesMigrationStorePath;
                        MigrationConfigToolsPath = FilesMigrationConfigPath;
                        break;
                    case MigDataType.OSSettings:
                        migrationlogfilename = Path.Combine(MigrationLogDirPath, "settings_scanstate.log");
                        progresslog = Path.Combine(MigrationLogDirPath, "settings_scanstateprogress.log");
                        MigrationStoreToolsPath = SettingsMigrationStorePath;
                        MigrationConfigToolsPath = SettingsMigrationConfigPath;
                        break;
                    default:
                        break;
                }

                // An unrecognized category leaves the paths empty. Directory.Exists("") is false,
                // so the method returns false just below.
                usmtarg = "\"" + MigrationStoreToolsPath + "\"" + "  /v:13 /o /l:\"" + migrationlogfilename + "\" /progress:\"" + progresslog + "\" ";

                if (!Directory.Exists(MigrationConfigToolsPath))
                {
                    return false;
                }

                string[] xmlFiles = Directory.GetFiles(MigrationConfigToolsPath, "*.xml");
                if (xmlFiles == null || xmlFiles.Count() < 1)
                {
                    return false;
                }

                foreach (string file in xmlFiles)
                {
                    // MigOSComponent.xml is matched without regard to case and passed with
                    // /config. Every other XML is passed with /i.
                    if (string.Compare(Path.GetFileName(file), "MigOSComponent.xml", ignoreCase: true) == 0)
                    {
                        usmtarg += " /config:\"" + file + "\"";
                    }
                    else
                    {
                        usmtarg += " /i:\"" + file + "\"";
                    }
                }

                if (this.IsOffline)
                {
                    Logger.Debug($"Windows Dir: {USMTProperties.WindowsPath}");
                    usmtarg += " /offlineWinDir:\"" + USMTProperties.WindowsPath + "\"";
                }

                if (MigUserInfo != null && MigUserInfo.Count > 0)
                {
                    Logger.Debug($"Mig user count:{MigUserInfo.Count}");
                    // Excludes every user first, then adds each selected user back with /ui. Users
                    // listed but not selected are left out.
                    usmtarg += " /ue:*\\*";
                    foreach (var user in MigUserInfo)
                    {
                        Logger.Debug($"Mig user name:\"{user.UserInfo.Name}\", ID:{user.UserInfo.UserID}");
                        if (user.IsSelected)
                        {
                            // Support cross domain. More detail please refer to description of "id" section in USMT.
                            if (string.IsNullOrEmpty(user.UserInfo.UserID))
                            {
                                // With no ID, the user is named by quoted account name on the
                                // local computer. The %Computername% text is written into the
                                // argument as is.
                                usmtarg += " /ui:%Computername%\\\"" + user.UserInfo.Name + "\"";
                            }
                            else
                            {
                                usmtarg += " /ui:" + user.UserInfo.UserID;
                            }
                        }
                    }
                }

                if (mode == USMTMode.CopyState)
                {
                    // The estimate file goes into the category's own store folder.
                    // UpdateNeededSize reads it from the apps and settings folders.
                    usmtarg += " /p:\"" + Path.Combine(MigrationStoreToolsPath, "usmtPreMigration.xml") + "\"";
                }
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("PrepareScanArgs failed: Mode:{0}, migType:{1}, Detail:{2}", mode, migType, ex.ToString()));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes only the store, keeping the tools and config folders, and returns the delete
        /// result.
        /// </summary>
        public bool CleanUpMigrationContents()
        {
            return FileUtils.DeleteDirQuietly(MigrationStorePath);
        }

        /// <summary>
        /// Applies a store apart from the DoUSMT chain. It runs loadstate to completion on a thread
        /// pool thread, streams its output lines to DoApplyingDataReceivedHandler, and returns true
        /// only for exit code 0. Exceptions are logged and return false.
        /// </summary>
        async public Task<bool> DoApplyingAsync(string MigStorePath, bool createNewAccount = false)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // Overwrites the shared store path before validation, so IsApplyingAvailable
                    // checks the folder that was passed in.
                    MigrationStorePath = MigStorePath;
                    if (!IsApplyingAvailable)
                    {
                        return false;
                    }

                    IsTaskInProgress = true;

                    String args = "\"" + MigrationStorePath + "\"" + " /v:13";
                    if (createNewAccount)
                    {
                        // Adds /lac and /lae only when new accounts are allowed.
                        args = args + " /lac /lae";
                    }

                    var loadstateexe = Path.Combine(USMTProperties.USMTToolsPath, "loadstate.exe");
                    Logger.Debug($"DataMigration.DoApplyingAsync: LaunchApp \"{ loadstateexe }\" { args }");

                    // Append EFS Decrypt Option and Key
                    if (_hasKey)
                    {
                        // The key is added after the Debug log line, so the logged command does
                        // not contain it.
                        args = args + " /decrypt /key:\"" + MigrationStoreKey + "\"";
                    }

                    return utilities.ProcessHelper.LaunchApp(loadstateexe, args, 0, null, ".", ProcessWindowStyle.Hidden, true, false, true, this.DoApplyingDataReceivedHandler) == 0;
                }
                catch (Exception ex)
                {
                    Logger.Error($"DataMigration.DoApplyingAsync exception: {ex}");
                }
                finally
                {
                    IsTaskInProgress = false;
                }
                Logger.Error("DataMigration.DoApplyingAsync Fail.");
                return false;
            });

        }

        /// <summary>
        /// Builds the loadstate command for the DoUSMT path. It fails when IsApplyingAvailable
        /// rejects the store and otherwise marks the instance busy, with OnDoUSMTCompleted clearing
        /// that later. The decrypt option is added only when a non-blank key was set.
        /// </summary>
        private bool PrepareLoadArgs(string ProgressLog, out string usmtarg)
        {
            string migrationlogfilename = Path.Combine(MigrationLogDirPath, "loadstate.log");

            usmtarg = "\"" + MigrationStorePath + "\"" + "  /v:13" + " /l:\"" + migrationlogfilename + "\" /progress:\"" + ProgressLog + "\" ";
            if (!IsApplyingAvailable)
            {
                return false;
            }

            IsTaskInProgress = true;
            // Append EFS Decrypt Option and Key
            if (_hasKey)
            {
                usmtarg = usmtarg + " /decrypt /key:\"" + MigrationStoreKey + "\"";
            }

            return true;
        }

        private readonly string OFFLINE_KEYNAME = "$OFFLINE";
        /// <summary>
        /// Lists the 64-bit HKLM root key names and unloads every one whose name starts with
        /// $OFFLINE, matched without regard to case. It returns quietly when none match, and
        /// exceptions are only logged.
        /// </summary>
        private void UnLoadOfflineHiveInCompleted()
        {
            try
            {
                var keyNameList = RegistryHelper.GetRegistryBaseKeyNames(RegistryHive.LocalMachine, RegistryView.Registry64);
                if (keyNameList == null || keyNameList.Length == 0)
                {
                    return;
                }

                var matchingKeyNames = keyNameList.Where(key => key.StartsWith(OFFLINE_KEYNAME, StringComparison.InvariantCultureIgnoreCase))?.ToArray();
                if (matchingKeyNames == null || matchingKeyNames.Length == 0)
                {
                    return;
                }

                Logger.ErrorIf(RegistryHelper.UnLoadOfflineHive(matchingKeyNames), "Failed to unload offline registry hive.");
            }
            catch (Exception ex)
            {
                Logger.Error($"RegistryHelper.UnLoadOfflineHive:Failed to unload offline registry hive with exception:{ex}");
            }
        }

        /// <summary>
        /// Unpacks the tool zip from the application folder. It tries the default work and tool
        /// paths first and falls back to the alternate paths if anything throws. Each attempt
        /// deletes its work folder, extracts, records USMTToolsPath and marks the work folder's
        /// parent hidden and system. It returns false when the zip is missing or both attempts
        /// fail.
        /// </summary>
        public bool ExtractUSMTTool()
        {
            var usmtBinaryZipFile = Path.Combine(Utils.ApplicationCurrentFolder, @"osri\audit\usmt_tool.zip");
            if (!File.Exists(usmtBinaryZipFile))
            {
                return false;
            }

            var usmtToolTargetPath = string.Empty;

            try
            {
                this.USMTWorkPath = USMTProperties.DefaultUSMTWorkPath;
                // Sets USMTWorkPath first, because CleanUp deletes whatever that property points
                // to.
                this.CleanUp();

                usmtToolTargetPath = USMTProperties.DefaultUSMTToolPath;
                if (!Directory.Exists(usmtToolTargetPath))
                {
                    Directory.CreateDirectory(usmtToolTargetPath);
                }

                new utilities.ZipCompress().ExtractZipFile(usmtBinaryZipFile, usmtToolTargetPath, true);
                USMTProperties.USMTToolsPath = usmtToolTargetPath;
                Directory.GetParent(USMTProperties.DefaultUSMTWorkPath).Attributes |= FileAttributes.Hidden | FileAttributes.System; // Hiding the USMT work dir

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to extract from {usmtBinaryZipFile}  to {usmtToolTargetPath}: \r\n{ex.Message}\r\n{ex.StackTrace}");
            }

            try
            {
                this.USMTWorkPath = USMTProperties.FallBackUSMTWorkPath;
                this.CleanUp();

                usmtToolTargetPath = USMTProperties.FallBackUSMTToolPath;
                if (!Directory.Exists(usmtToolTargetPath))
                {
                    Directory.CreateDirectory(usmtToolTargetPath);
                }

                new utilities.ZipCompress().ExtractZipFile(usmtBinaryZipFile, usmtToolTargetPath, true);
                USMTProperties.USMTToolsPath = usmtToolTargetPath;
                Directory.GetParent(USMTProperties.FallBackUSMTWorkPath).Attributes |= FileAttributes.Hidden | FileAttributes.System; // Hiding the USMT work dir

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to extract from {usmtBinaryZipFile}  to {usmtToolTargetPath}: \r\n{ex.Message}\r\n{ex.StackTrace}");
                return false;
            }
        }

        /// <summary>
        /// True when the folder recorded by ExtractUSMTTool exists. The executables inside are not
        /// checked.
        /// </summary>
        public bool CheckUSMTTool()
        {
            return Directory.Exists(USMTProperties.USMTToolsPath);
        }

        /// <summary>
        /// Copies depth first, creating each subfolder before its contents. FileInfo.CopyTo without
        /// overwrite throws if a target file already exists.
        /// </summary>
        public static void CopyFilesRecursively(DirectoryInfo source, DirectoryInfo target)
        {
            foreach (DirectoryInfo dir in source.GetDirectories())
            {
                CopyFilesRecursively(dir, target.CreateSubdirectory(dir.Name));
            }
            foreach (FileInfo file in source.GetFiles())
            {
                file.CopyTo(Path.Combine(target.FullName, file.Name));
            }
        }

        /// <summary>
        /// Checks in order that no task is running, the store folder exists and it contains
        /// USMT\USMT.MIG. The first failure is logged and sent as a FAIL notification to the
        /// applying callback, and false is returned.
        /// </summary>
        private bool IsApplyingAvailable
        {
            get
            {
                if (IsTaskInProgress)
                {
                    Logger.Warn("DataMigration.IsApplyingAvailable Warning: The DataMigration is busy.");
                    this._applyingProgressChangedCallback?.Invoke(new NotificationEventData() { Line = "DataMigration.IsApplyingAvailable Warning: The DataMigration is busy.", Result = USMTResult.FAIL });
                    return false;
                }

                if (!Directory.Exists(MigrationStorePath))
                {
                    Logger.Error("DataMigration.IsApplyingAvailable Error: The migration folder doesn't exist.");
                    this._applyingProgressChangedCallback?.Invoke(new NotificationEventData() { Line = "DataMigration.IsApplyingAvailable Error: The migration folder doesn't exist.", Result = USMTResult.FAIL });
                    return false;
                }

                if (!File.Exists(Path.Combine(MigrationStorePath, @"USMT\USMT.MIG")))
                {
                    Logger.Error("DataMigration.IsApplyingAvailable Error: The migration file doesn't exist.");
                    this._applyingProgressChangedCallback?.Invoke(new NotificationEventData() { Line = "DataMigration.IsApplyingAvailable Error: The migration file doesn't exist.", Result = USMTResult.FAIL });
                    return false;
                }

                return true;
            }
        }

        public delegate void NotificationEventHandler(NotificationEventData data);
        /// <summary>
        /// UpdateNeededSize calls this with needed bytes, estimated store bytes, file count and
        /// whether the work drive has enough free space.
        /// </summary>
        public delegate void UsmtNeededSizeChangedEventHandler(double neededSize, double totalSotreSize, long fileCount, bool available);
        /// <summary>
        /// Multicast delegates. The Register and UnRegister methods combine and remove handlers,
        /// and ignore null.
        /// </summary>
        private NotificationEventHandler _gatheringProgressChangedCallback;
        private NotificationEventHandler _applyingProgressChangedCallback;
        private UsmtNeededSizeChangedEventHandler _usmtNeededSizeChangedCallback;

        public void RegisterGatheringProgressChangedCallback(NotificationEventHandler handler)
        {
            if (handler != null)
            {
                this._gatheringProgressChangedCallback += handler;
            }
        }

        public void UnRegisterGatheringProgressChangedCallback(NotificationEventHandler handler)
        {
            if (handler != null)
            {
                this._gatheringProgressChangedCallback -= handler;
            }
        }

        public void RegisterApplyingProgressChangedCallback(NotificationEventHandler handler)
        {
            if (handler != null)
            {
                this._applyingProgressChangedCallback += handler;
            }
        }

        public void UnRegisterApplyingProgressChangedCallback(NotificationEventHandler handler)
        {
            if (handler != null)
            {
                this._applyingProgressChangedCallback -= handler;
            }
        }

        public void RegisterUsmtNeededSizeChangedCallback(UsmtNeededSizeChangedEventHandler handler)
        {
            if (handler != null)
            {
                this._usmtNeededSizeChangedCallback += handler;
            }
        }

        public void UnRegisterUsmtNeededSizeChangedCallback(UsmtNeededSizeChangedEventHandler handler)
        {
            if (handler != null)
            {
                this._usmtNeededSizeChangedCallback -= handler;
            }
        }

        /// <summary>
        /// Drops every subscriber of all three callbacks. DoCancel uses it so nothing is reported
        /// after cancellation, and handlers must register again for a later run.
        /// </summary>
        public void CleanUpCallbacks(string logContextLabel = null)
        {
            Logger.Info((!string.IsNullOrWhiteSpace(logContextLabel) ? $"[{logContextLabel}]: " : string.Empty) + "Clean up all the call back handlers.");
            this._gatheringProgressChangedCallback = null;
            this._applyingProgressChangedCallback = null;
            this._usmtNeededSizeChangedCallback = null;
        }

        /// <summary>
        /// Turns each loadstate output line into an applying notification. NUL characters are
        /// removed and the line trimmed, and blank lines are ignored. The first phrase from the
        /// list found in the line sets a state and a fixed overall value. Otherwise per-item lines
        /// are parsed. Every non-blank line is forwarded, including unmatched ones that carry only
        /// Line.
        /// </summary>
        private void DoApplyingDataReceivedHandler(object sender, DataReceivedEventArgs e)
        {
            var line = e?.Data?.Replace("\0", "").Trim(); // remove the Null Chars and then trim the whitespace
            if (!string.IsNullOrWhiteSpace(line))
            {
                var args = new NotificationEventData();
                args.Line = line;
                // Phrases are tried in array order, so a line with both "Applying data" and
                // "Success" maps to APPLYING.
                switch (new string[]
                {
                    "Starting the migration",
                    "Processing the settings",
                    "Selecting migration units",
                    "Examining the system",
                    "Applying data",
                    "Success",
                    "Failed"
                }.FirstOrDefault(s => line.Contains(s)))
                {
                    case "Starting the migration":
                        args.State = USMTState.STARTING;
                        args.Result = USMTResult.INPROGRESS;
                        args.TotalProgressValue = 0;
                        break;
                    case "Processing the settings":
                        args.State = USMTState.PROCESSING;
                        args.TotalProgressValue = 5;
                        break;
                    case "Selecting migration units":
                        args.State = USMTState.SELECTING;
                        args.TotalProgressValue = 10;
                        break;
                    case "Examining the system":
                        args.State = USMTState.EXAMINING;
                        args.TotalProgressValue = 15;
                        break;
                    case "Applying data":
                        args.State = USMTState.APPLYING;
                        args.TotalProgressValue = 50;
                        break;
                    case "Success":
                        args.Result = USMTResult.SUCCESS;
                        args.TotalProgressValue = 100;
                        break;
                    case "Failed":
                        args.Result = USMTResult.FAIL;
                        break;
                    default:
                        // Matches lines like "Foo (3 of 4): 50% done", giving item Foo, index 3 of
                        // 4 and 50 percent.
                        Regex pattern = new Regex(@"^(.*)\s\(([\d]*)\sof\s([\d]*)\):[\s]*([\d]*)% done");
                        Match match = pattern.Match(line);
                        if (match.Success)
                        {
                            args.Item = match.Groups[1].Value;
                            int itemIndex = args.ItemIndex = int.Parse(match.Groups[2].Value);
                            int itemsCount = args.ItemsCount = int.Parse(match.Groups[3].Value);
                            int itemState = args.ItemProgressValue = int.Parse(match.Groups[4].Value);
                            // Counts finished items as 100 each, plus the current item's percent,
                            // over the item count. For 3 of 4 at 50%: (100×2 + 50)/4 = 62.
                            args.StateProgressValue = (100 * (itemIndex - 1) + itemState) / itemsCount;
                        }
                        break;
                }
                this._applyingProgressChangedCallback?.Invoke(args);
            }
        }

        /// <summary>
        /// Computes the byte total and file count of MigFileList on a thread pool thread. On error
        /// it logs and keeps the previous values.
        /// </summary>
        private async Task CalculateFileSizeAndCount()
        {
            await Task.Run(() =>
            {
                try
                {
                    this.TotalMigFilesSize = (ulong)FileUtils.getFileSize(this.MigFileList);
                    this.TotalMigFilesCount = FileUtils.getFileCount(this.MigFileList);
                }
                catch (Exception ex)
                {
                    Logger.Error($"CalculateFileSizeAndCount failed: {ex.ToString()}");
                }
            });
        }

        /// <summary>
        /// Estimates the store size as the files total, plus the apps size when applications are
        /// included, plus the settings size when any settings option is on. Apps and settings sizes
        /// and temporary space come from the pre-migration XML files. Needed size is
        /// MinimumSrcNeededSize plus that store size, and it is compared with free space on the
        /// work drive. The size callback always fires, even after an exception.
        /// </summary>
        private void UpdateNeededSize()
        {
            ulong huristicOffset = USMTConstants.MinimumSrcNeededSize;
            ulong neededSize = huristicOffset;
            ulong TotalStoreSize = TotalMigFilesSize;
            ulong temporarySpace = MaxTemporarySpace;
            bool isAvailable = true;

            try
            {
                string appPreMigrationXmlPath = Path.Combine(this.AppsMigrationStorePath, @"usmtPreMigration.xml");
                if (File.Exists(appPreMigrationXmlPath))
                {
                    UInt64 storeSize;
                    UInt64 tempSpace;
                    // The size is updated only when the XML parses. Otherwise the earlier value is
                    // kept.
                    if (PreMigrationXmlHandler.GetSpaceInfo(appPreMigrationXmlPath, out storeSize, out tempSpace))
                    {
                        Logger.Debug($"storeSize: {storeSize}, temporarySpace: {tempSpace} in {appPreMigrationXmlPath}");
                        if (tempSpace > temporarySpace)
                        {
                            temporarySpace = tempSpace;
                        }
                        this.TotalMigAppsSize = storeSize;
                    }
                }

                string settingsPreMigrationXmlPath = Path.Combine(this.SettingsMigrationStorePath, @"usmtPreMigration.xml");
                if (File.Exists(settingsPreMigrationXmlPath))
                {
                    UInt64 storeSize;
                    UInt64 tempSpace;
                    if (PreMigrationXmlHandler.GetSpaceInfo(settingsPreMigrationXmlPath, out storeSize, out tempSpace))
                    {
                        Logger.Debug($"storeSize: {storeSize}, temporarySpace: {tempSpace} in {settingsPreMigrationXmlPath}");
                        if (tempSpace > temporarySpace)
                        {
                            temporarySpace = tempSpace;
                        }
                        this.TotalMigSettingsSize = storeSize;
                    }
                }

                this.MaxTemporarySpace = temporarySpace;

                if (CurrentMigrationConfig.IncludeApplication)
                {
                    TotalStoreSize += this.TotalMigAppsSize;
                }

                if (CurrentMigrationConfig.IncludeGeneralPrivacySettings || CurrentMigrationConfig.IncludeOSComponent || CurrentMigrationConfig.IncludeAvatar || CurrentMigrationConfig.IncludeWallPaper || CurrentMigrationConfig.IncludeWindowsThemes || CurrentMigrationConfig.IncludeCortanaSettings || CurrentMigrationConfig.IncludeWifi|| CurrentMigrationConfig.IncludePrinterDriver
                    || CurrentMigrationConfig.IncludeColor || CurrentMigrationConfig.IncludeScreenSaver || CurrentMigrationConfig.IncludePowerAndSleep || CurrentMigrationConfig.IncludeLockScreen)
                {
                    TotalStoreSize += this.TotalMigSettingsSize;
                }

                Logger.Info($"total_storeSize: {TotalStoreSize}, max_temporarySpace: {temporarySpace}, " +
                    $"TotalMigFilesCount: {TotalMigFilesCount}, TotalMigFilesSize: {TotalMigFilesSize}, " +
                    $"TotalMigAppsSize: {TotalMigAppsSize}, TotalMigSettingsSize: {TotalMigSettingsSize}");

                // Example: files 4 GB, apps 1 GB and settings 0.5 GB with both options on gives a
                // store of 5.5 GB. Needed is MinimumSrcNeededSize plus 5.5 GB.
                neededSize = huristicOffset + TotalStoreSize;
                ulong workPartitionfreeSpace = 0;
                // The work drive is found by comparing each drive's name with the root of
                // USMTWorkPath, without regard to case. If no drive matches, free space stays 0
                // and the result is unavailable.
                DriveInfo driveInfo = DriveInfo.GetDrives().FirstOrDefault(o => string.Equals(o.Name, Path.GetPathRoot(this.USMTWorkPath), StringComparison.InvariantCultureIgnoreCase));
                if (driveInfo != null)
                {
                    workPartitionfreeSpace = (ulong)driveInfo.AvailableFreeSpace;
                    Logger.Debug("USMT work partition freeSpace:" + workPartitionfreeSpace);
                }


                if (workPartitionfreeSpace < neededSize)
                {
                    isAvailable = false;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("DataMigration.CalculateNeededSpace exception: " + ex);
            }
            finally
            {
                IsTaskInProgress = false;
            }
            this._usmtNeededSizeChangedCallback?.Invoke(neededSize, TotalStoreSize, TotalMigFilesCount, isAvailable);
        }

        /// <summary>
        /// Keys The key for EFS encrypt data
        /// </summary>
        private SecureString _migrationStoreKey;
        /// <summary>
        /// The key is kept as a SecureString. The getter is private and turns it back into plain
        /// text only to build the decrypt arguments.
        /// </summary>
        public string MigrationStoreKey
        {
            private get
            {
                return _migrationStoreKey.SecureStringToString();
            }
            set
            {
                _migrationStoreKey = value.StringToSecureString();
                // A blank value clears _hasKey, so no /decrypt option is added even though a
                // SecureString is still stored.
                if (string.IsNullOrWhiteSpace(value))
                {
                    _hasKey = false;
                }
                else
                {
                    _hasKey = true;
                }
            }
        }

        /// <summary>
        /// The scanstate or loadstate process currently running. Each command replaces it,
        /// completion closes it, and a confirmed kill sets it to null.
        /// </summary>
        private Process _externalUsmtProcess;
        /// <summary>
        /// Set only while CleanupMigrationStore runs its removal helper, and always closed and set
        /// to null when that method ends.
        /// </summary>
        private Process _externalUsmtUtilProcess;
        private bool _hasKey;

        /// <summary>
        /// Turns the user data flags into a new settings object, so options from an earlier call do
        /// not carry over. None gives all false.
        /// </summary>
        private void ParseUserDataType(UserDataType DataType)
        {
            MigrationUserSettings retVal = new MigrationUserSettings();

            if (DataType != UserDataType.None)
            {
                if ((UserDataType.MyVideo & DataType) == UserDataType.MyVideo)
                {
                    retVal.MyVideo = true;
                }
                if ((UserDataType.MyMusic & DataType) == UserDataType.MyMusic)
                {
                    retVal.MyMusic = true;
                }
                if ((UserDataType.Desktop & DataType) == UserDataType.Desktop)
                {
                    retVal.Desktop = true;
                }
                if ((UserDataType.StartMenu & DataType) == UserDataType.StartMenu)
                {
                    retVal.StartMenu = true;
                }
                if ((UserDataType.MyDocuments & DataType) == UserDataType.MyDocuments)
                {
                    retVal.MyDocuments = true;
                }
                if ((UserDataType.MyPictures & DataType) == UserDataType.MyPictures)
                {
                    retVal.MyPictures = true;
                }
                if ((UserDataType.Favorites & DataType) == UserDataType.Favorites)
                {
                    retVal.Favorites = true;
                }
                if ((UserDataType.QuickLaunch & DataType) == UserDataType.QuickLaunch)
                {
                    retVal.QuickLaunch = true;
                }
            }

            MigUserSettings = retVal;
        }

        /// <summary>
        /// Copies the profile data file from the main OS partition into the store root as
        /// oobeprofile.data when any users are listed. The first three characters of the configured
        /// path are dropped before it is joined onto the partition letter.
        /// </summary>
        private void BackupProfileForAvatar()
        {
            if (MigUserInfo != null && MigUserInfo.Count > 0)
            {
                string sourceProfileData = Path.Combine(OSUtilities.GetMainOSPartitionLetter(), MainOSContents.OOBEProfileDataFilePath.Substring(3));
                string destProfileData = Path.Combine(MigrationStorePath, "oobeprofile.data");
                FileUtils.CopyFileQuietly(sourceProfileData, destProfileData);
            }
        }

        /// <summary>
        /// Writes the listed users' privacy settings into the store root as
        /// privacysettingprofile.data, and only when users are listed.
        /// </summary>
        private void BackupPrivacySettings()
        {
            if (MigUserInfo != null && MigUserInfo.Count > 0)
            {
                PrivacySettingsMigration.BackupPrivacySetting(
                    MigUserInfo,
                    Path.Combine(MigrationStorePath, "privacysettingprofile.data"));
            }
        }

        /// <summary>
        /// Extension APIs to get users with special types
        /// </summary>
        /// <returns></returns>
        public List<LocalUserWithPassword> GetAdminUsers()
        {
            // Returns the selected users in the Administrators group, and an empty list rather
            // than null when there are none.
            return MigUserInfo?.Where(user => user.IsSelected && IsAdminUser(user))?.ToList() ?? new List<LocalUserWithPassword>();
        }

        public static bool IsAdminUser(LocalUserWithPassword user)
        {
            // Group holds names separated by ';'. Each entry is trimmed and compared without
            // regard to case, so "Users; Administrators" matches. A null UserInfo or Group gives
            // false through == true.
            return user.UserInfo?.Group?.Split(';').ToList().Exists(g => g.Trim().Equals("Administrators", StringComparison.InvariantCultureIgnoreCase)) == true;
        }

        public List<LocalUserWithPassword> GetMSAUsers()
        {
            return MigUserInfo?.Where(user => user.IsSelected && IsMSAUser(user))?.ToList() ?? new List<LocalUserWithPassword>();
        }

        public static bool IsMSAUser(LocalUserWithPassword user)
        {
            // Both the account email and the provider GUID must be non-blank. Either one missing
            // gives false.
            return !string.IsNullOrWhiteSpace(user.UserInfo?.MSAEmail)
                && !string.IsNullOrWhiteSpace(user.UserInfo?.MSAProviderGuid);
        }

        public LocalUserWithPassword GetAutoLogonUser()
        {
            // Picks the selected administrator with the latest LastLogonTime and breaks ties by
            // name. Returns null when there is no selected administrator.
            return Instance.GetAdminUsers()
                .OrderByDescending(ui => ui.UserInfo?.LastLogonTime)
                .ThenBy(ui => ui.UserInfo?.Name)
                .FirstOrDefault();
        }
    }
}
