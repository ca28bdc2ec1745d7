using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3.Transfer;
using ModuleShared;
using Newtonsoft.Json;
using Amazon.S3;
using Amazon.S3.Model;

namespace LocalFileBackupPlugin
{
    /// <summary>
    /// Wrapper around the ZipFile class to provide a trivial interface for performing common backup operations.
    /// Handles management of backup files and further delegates to the <see cref="Amazon.S3.AmazonS3Client"/> class when storing on AWS S3.
    /// </summary>
    public sealed class BackupProvider : IDisposable
    {
        // The default list of extensions to ignore in a backup.
        private static readonly string[] IgnoreExtensions = { ".lck", ".lock", ".backupExclude", ".ampjson", ".pending", ".tmp" };
        private static readonly string[] IgnoreDirectories = { ".trash", "temp", "backup", "backups" };
        private Dictionary<Guid, BackupManifest> Manifests;
        private const string ManifestStoreFile = "Backups.json";
        private const string ManifestDataEntryName = "__AMPBackupManifest.ampjson";

        private readonly IRunningTasksManager tasks;
        private readonly Settings settings;
        private readonly ILogger log;
        private readonly IPlatformInfo platform;
        private readonly IAMPInstanceInfo instance;
        private readonly IQuiescable appQuiesce;
        private readonly IHasSimpleUserList appUserList;

        /// <summary>
        /// Fired when a backup action has begun.
        /// </summary>
        public event EventHandler<BackupStatusChangeEventArgs> BackupActionStarting;

        /// <summary>
        /// Fired when a backup action has completed.
        /// </summary>
        public event EventHandler<BackupStatusChangeEventArgs> BackupActionComplete;

        /// <summary>
        /// Fired when a backup action has failed.
        /// </summary>
        public event EventHandler<BackupStatusChangeEventArgs> BackupActionFailed;

        /// <summary>
        /// The path to the directory containing the backup (the "backup location").
        /// </summary>
        public string StorePath { get; set; }

        /// <summary>
        /// The path to the directory containing the application being backed up.
        /// </summary>
        public string SourcePath { get; set; }

        private string StoreFile { get => Path.Combine(StorePath, ManifestStoreFile); }

        /// <summary>
        /// Semaphore to ensure only one backup is running when called in the background.
        /// </summary>
        private readonly SemaphoreSlim BackupConcurrencyCheck = new(1, 1);

        /// <summary>
        /// List of all known backups
        /// </summary>
        public IReadOnlyList<BackupManifest> BackupList
        {
            // Each access builds a new list, newest first, so callers get a snapshot that later
            // changes to Manifests do not affect.
            get => Manifests.Values.OrderByDescending(m => m.Timestamp).ToList().AsReadOnly();
        }

        /// <summary>
        /// Check if users are connected, or a user has joined the server since the last backup, or for the first backup, since the server is loaded.
        /// </summary>
        public bool ServerIsDirty
        {
            get
            {
                // Are users connected, or has any user connected since the last backup or since the server loaded?
                return appUserList?.Users.Count > 0 || UserHasJoined;
            }
        }

        /// <summary>
        /// Path to the instance-specific store of backups (if applicable)
        /// </summary>
        public string StoragePath => new
        {
            InstanceName = instance.InstanceName, InstanceId = instance.InstanceId, ProductName = appQuiesce?.GetType().Namespace
        }.MergeMembersIntoFormat(settings.Storage.StorePath, false);

        /// <summary>
        /// Indicates if a user has joined the server since the last backup, or for the first backup, since the server is loaded.
        /// </summary>
        public bool UserHasJoined { get; set; } = true;

        private bool BucketPresenceHasBeenChecked;

        /// <summary>
        /// Create a new instance of <see cref="BackupProvider" />
        /// </summary>
        /// <param name="TargetPath">Path where this container will be storing backups</param>
        /// <param name="tasks">The running tasks manager instance</param>
        /// <param name="messages">The message pusher instance to use for notifications</param>
        /// <param name="log">The logger instance to use for logging</param>
        /// <param name="app">Application instance</param>
        /// <param name="platform">Platform info instance</param>
        /// <param name="instance">Instance information - should come from <see cref="IApplicationWrapper" /></param>
        public BackupProvider(Settings settings, string TargetPath, IRunningTasksManager tasks,
            IPluginMessagePusher messages,
            ILogger log, IApplicationWrapper app, IPlatformInfo platform, IAMPInstanceInfo instance)
        {
            this.SourcePath = TargetPath;
            this.tasks = tasks;
            this.settings = settings;
            this.log = log;
            this.platform = platform;
            this.instance = instance;
            // Each cast yields null when the application does not implement that interface, and
            // every later use null-checks it.
            this.appQuiesce = app as IQuiescable;
            this.appUserList = app as IHasSimpleUserList;
            // The store path is resolved from the format once, at construction, so later changes
            // to the setting do not move an existing provider.
            this.StorePath = this.StoragePath;

            ReadBackupsList();

            if (appUserList != null)
            {
                appUserList.UserJoins += AppUserList_UserJoins;
            }
        }

        private void AppUserList_UserJoins(object sender, UserEventArgs e)
        {
            UserHasJoined = true;
        }

        /// <summary>
        /// Re-read the archive list from disk incase something has changed.
        /// </summary>
        public void RefreshBackupList()
        {
            ReadBackupsList();
        }

        /// <summary>
        /// Read and in-memorize the <see cref="Manifests" /> list.
        /// </summary>
        private void ReadBackupsList()
        {
            if (!Directory.Exists(StorePath))
            {
                Directory.CreateDirectory(StorePath);
            }

            if (File.Exists(StoreFile))
            {
                var content = File.ReadAllText(StoreFile);
                Manifests = JsonConvert.DeserializeObject<Dictionary<Guid, BackupManifest>>(content);
            }

            // This covers both a missing store file and a file whose JSON deserialises to null, so
            // Manifests is never null after this point.
            Manifests ??= new Dictionary<Guid, BackupManifest>();

            foreach (var manifest in Manifests.Values)
            {
                var fullname = Path.Combine(StorePath, manifest.Filename);
                // Local presence is re-derived from disk on every read rather than trusted from
                // the saved file.
                manifest.StoredLocally = File.Exists(fullname);
            }

            var orphansAdded = 0;

            // Do an inventory of the all the other zip files in the backup store directory
            foreach (var file in Directory.GetFiles(StorePath, "*.zip"))
            {
                var filename = Path.GetFileName(file);
                // Zips are matched to manifests by file name, not by Id.
                if (Manifests.Any(m => m.Value.Filename == filename))
                {
                    continue;
                }

                log.Info($"Found orphaned backup file {filename} in backup store. Adding...");
                var manifest = this.GetManifestFromFile(filename);
                if (manifest == null)
                {
                    log.Warning($"{filename} is missing a manifest entry. Skipping...");
                    continue;
                }

                // A zip whose embedded manifest Id is already known under another file name is
                // skipped, so Ids stay unique.
                if (Manifests.ContainsKey(manifest.Id))
                {
                    log.Warning($"Manifest for {filename} already exists in manifest list. Skipping...");
                    continue;
                }

                Manifests.Add(manifest.Id, manifest);
                orphansAdded++;
            }

            if (orphansAdded > 0)
            {
                log.Info($"{StoragePath} - Added {orphansAdded} orphaned backups to manifest list.");
                // The list is rewritten only when orphans were adopted. Plain reads do not touch
                // the store file.
                WriteBackupsList();
            }

            log.Debug($"Read manifests for {Manifests.Count} backups.");
        }

        /// <summary>
        /// Run a pass of rotational rules against each tier to converge history toward a set of keeper's.
        /// </summary>
        /// <param name="location">The location of the backups to consider</param>
        private void SelectTieredBackups(BackupTierLocation location = BackupTierLocation.Local)
        {
            // Define the tiers: daily (12 max), weekly (14 max), monthly (14 max), annually (12 max).
            var tiers = new List<BackupTier>
            {
                new()
                {
                    Period = TimeSpan.FromDays(1),
                    MaxBackups = 12,
                    GetPeriodStart = static date => date.Date
                },
                new()
                {
                    Period = TimeSpan.FromDays(7),
                    MaxBackups = 14,
                    GetPeriodStart = static date => date.Date.AddDays(-(int)date.DayOfWeek)
                },
                new()
                {
                    Period = TimeSpan.FromDays(28),
                    MaxBackups = 14,
                    GetPeriodStart = static date => date.Date.AddDays(-((date.Day - 1) % 28))
                },
                new()
                {
                    Period = TimeSpan.FromDays(365),
                    MaxBackups = 12,
                    GetPeriodStart = static date => new DateTime(date.Year, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                }
            };

            // The HashSet keeps a backup chosen by several tiers from being counted twice.
            var toKeep = new HashSet<BackupManifest>();

            // Apply each tier.
            foreach (var tier in tiers)
            {
                // Group by computed period start.
                var groups = Manifests.Values
                    .GroupBy(b => tier.GetPeriodStart(b.Timestamp))
                    .Select(g => new { PeriodStart = g.Key, Backups = g.OrderBy(b => b.Timestamp).ToList() });
                foreach (var group in groups)
                {
                    List<BackupManifest> backups = group.Backups;
                    int total = backups.Count;

                    // Picks evenly spaced backups within one period. Example: 30 backups with
                    // MaxBackups 12 give step 30/12 = 2, so indices 0, 2, 4 and so on are taken
                    // until the shared toKeep set reaches 12. When there are fewer backups than
                    // the maximum, step is 1.
                    int step = Math.Max(1, total / tier.MaxBackups);
                    // toKeep is shared across all tiers and all groups. The count check therefore
                    // compares the running total against this tier's maximum, not the per-group
                    // count.
                    for (int i = 0; i < total && toKeep.Count < tier.MaxBackups; i += step)
                    {
                        toKeep.Add(backups[i]);
                    }
                }
            }

            var toDelete = Manifests.Values.Except(toKeep).ToList();
        }

        private BackupManifest GetManifestFromFile(string filename)
        {
            try
            {
                using var zip = ZipFile.OpenRead(Path.Combine(StorePath, filename));
                var entry = zip.GetEntry(ManifestDataEntryName);
                if (entry == null)
                {
                    log.Warning($"Backup {filename} is missing a manifest entry. Skipping...");
                    return null;
                }

                using var entryStream = entry.Open();
                using var reader = new StreamReader(entryStream);
                var manifestJson = reader.ReadToEnd();
                var manifest = JsonConvert.DeserializeObject<BackupManifest>(manifestJson);
                if (manifest == null)
                {
                    log.Warning($"Backup {filename} has a corrupt manifest entry. Skipping...");
                    return null;
                }

                // Reading from a local zip proves the local copy exists. StoredRemotely keeps
                // whatever value was embedded in the archive.
                manifest.StoredLocally = true; // We got this from a local backup, so it must be stored locally.
                return manifest;
            }
            catch (Exception ex)
            {
                log.Error($"Unable to get backup manifest from {filename}.");
                log.WriteExceptionDebug(ex);
                return null;
            }
        }

        /// <summary>
        /// Recursively add files to the list to back up. Respects exclusion rules.
        /// </summary>
        /// <param name="Parent">Directory being scanned for files</param>
        /// <param name="FileList">List of files</param>
        private void PrepareFileListForDirectory(DirectoryInfo Parent, List<FileInfo> FileList, int MaxDepth = 8,
            RunningTask? task = null, BackupManifest? basedOn = null)
        {
            Stack<DirectoryInfo> directories = new Stack<DirectoryInfo>();

            // Depth is measured by counting path segments. Example: a root at /a/b has 3 segments
            // and /a/b/c/d has 5, giving a relative depth of 2. Directories deeper than MaxDepth
            // are still scanned for files but no longer descended into.
            var rootLength = Parent.FullName.Split(Path.DirectorySeparatorChar).Length;

            ZipArchive? LastBackup = null;
            if (basedOn != null)
            {
                var lastBackupPath = Path.Combine(StorePath, basedOn.Filename);
                // The previous archive is opened once and reused for every file in the walk.
                LastBackup = ZipFile.OpenRead(lastBackupPath);
            }
            // Closed when the walk ends, whichever way it ends.
            using var lastBackupArchive = LastBackup;

            var fileFilter = basedOn != null ?
                new Func<FileInfo, List<Regex>, bool>((f, Exclusions) =>
                {
                    if (!BackupProvider.fileFilter(f, Exclusions))
                    {
                        return false;
                    }

                    if (LastBackup is null)
                    {
                        return true;
                    }

                    // Zip entry names are relative to the root and use '/'. This rebuilds that
                    // form from the local path so it matches the name written by DoTakeBackup.
                    var basedOnEntry = LastBackup.GetEntry(f.FullName.Replace(Parent.FullName + Path.DirectorySeparatorChar, "")
                        .Replace(Path.DirectorySeparatorChar, '/'));

                    // Not in the last backup, so it is new.
                    if (basedOnEntry is null)
                    {
                        return true;
                    }

                    // Was it modified since the last backup?
                    if (basedOnEntry.LastWriteTime.UtcDateTime > basedOn.Timestamp)
                    {
                        return true;
                    }

                    // Does it have any different file attributes?
                    if (basedOnEntry.Length != f.Length)
                    {
                        return true;
                    }

                    // If CRCs do not match it is different.
                    using var fileStream = new FileStream(f.FullName, FileMode.Open, FileAccess.Read);
                    if (basedOnEntry.Crc32 != Crc32.Compute(fileStream))
                    {
                        return true;
                    }

                    // The same.
                    return false;
                }) : BackupProvider.fileFilter;

            // Add the files in this directory to the list
            directories.Push(Parent);

            while (directories.Count != 0)
            {
                if (task.CancelPending)
                {
                    return;
                }

                DirectoryInfo directory = directories.Pop();
                // This is compared against rootLength, so depth is measured relative to the walk
                // root, not the filesystem root.
                var currentDepth = directory.FullName.Split(Path.DirectorySeparatorChar).Length;

                // The exclusions are rebuilt for each directory. Patterns from a parent's
                // .backupExclude do not carry down into its subdirectories.
                List<Regex> Exclusions = new List<Regex>();

                var backupExclusionFile = Path.Combine(directory.FullName, ".backupExclude");
                var autoExclusionFile = Path.Combine(directory.FullName, ".autoExclude");

                // Add any user-configured exclusions to the list of exclusions
                if (File.Exists(backupExclusionFile))
                {
                    log.Debug($"Found backup exclusion file: {backupExclusionFile}");
                    var exclusions = File.ReadAllLines(backupExclusionFile);
                    Exclusions.AddRange(exclusions.Select(Wildcard.ToRegex));
                    log.Debug($"Added {Exclusions.Count} exclusions");

                    // An empty .backupExclude file, or one containing ".", excludes the whole directory.
                    bool hasEntries = exclusions.Length != 0;
                    // An empty file or a line containing only "." skips this directory entirely:
                    // its files, its subdirectories and any .autoExclude file in it.
                    bool excludesEverything = exclusions.Contains(".");

                    if (!hasEntries || excludesEverything)
                    {
                        log.Debug($"Skipping {directory.FullName} (Empty .backupExclude in root)");
                        continue;
                    }
                }

                // Add any automatically-generated exclusions to the list of exclusions
                if (File.Exists(autoExclusionFile) && settings.Limits.UseAutomaticExclusions)
                {
                    log.Debug($"Found auto exclusion file: {autoExclusionFile}");
                    var autoExclusions = File.ReadAllLines(autoExclusionFile);
                    Exclusions.AddRange(autoExclusions.Select(Wildcard.ToRegex));
                    log.Debug($"Added {autoExclusions.Length} auto exclusions");
                }

                // Scan for subdirectories and push to the stack
                if (currentDepth - rootLength <= MaxDepth)
                {
                    // Patterns are matched against the directory name alone, not its path. The
                    // fixed names in IgnoreDirectories are compared exactly and case-sensitively.
                    directory.EnumerateDirectories()
                        .Where(d => !Exclusions.Exists(e => e.IsMatch(d.Name)) && !IgnoreDirectories.Contains(d.Name))
                        .ForEach(directories.Push);
                }

                // Scan for files and add to the list
                FileList.AddRange(directory.EnumerateFiles()
                    .Where(f => fileFilter(f, Exclusions)));
            }
        }

        /// <summary>
        /// Enumerate the directory targetted by this instance recursively, adding files to the list and respecting exclusions.
        /// </summary>
        /// <returns>An enumerable of files to include in a backup</returns>
        public IEnumerable<FileInfo> BuildFileList(RunningTask task, BackupManifest? basedOn = null)
        {
            var Root = new DirectoryInfo(SourcePath);
            List<FileInfo> FileList = new List<FileInfo>();
            PrepareFileListForDirectory(Root, FileList, settings.Limits.MaxDirectoryTraversalDepth, task, basedOn);

            if (task.CancelPending)
            {
                return Array.Empty<FileInfo>();
            }

            return FileList;
        }

        #region Render

        /// <summary>
        /// Empty files are left out, as are files with an ignored extension and any file that has a
        /// sibling "&lt;name&gt;.lck". Exclusion patterns are tested against the file name only.
        /// </summary>
        private static bool fileFilter(FileInfo f, List<Regex> Exclusions) => f.Exists
                                                                             && f.Length > 0
                                                                             && !Exclusions.Exists(e => e.IsMatch(f.Name))
                                                                             && !IgnoreExtensions.Contains(f.Extension)
                                                                             && !File.Exists($"{f.FullName}.lck");

        #endregion

        #region Restore

        /// <summary>
        /// Restore a previously-created backup by Id.
        /// </summary>
        /// <param name="BackupId">ID of the backup to restore</param>
        /// <returns><see cref="RunningTask" /></returns>
        public ActionResult RestoreBackup(Guid BackupId)
        {
            if (!Manifests.TryGetValue(BackupId, out var toRestore))
            {
                return ActionResult.FailureReason("No such backup with this ID exists.");
            }

            return RestoreBackup(toRestore);
        }

        /// <summary>
        /// Initiate an external backup extraction.
        /// </summary>
        /// <param name="toRestore">Manifest of the backup to restore</param>
        /// <returns><see cref="RunningTask" /></returns>
        public ActionResult RestoreBackup(BackupManifest toRestore, bool deleteFirst = false, RunningTask? task = null)
        {
            BackupActionStarting?.Invoke(this, new BackupStatusChangeEventArgs(toRestore, BackupAction.Restore));

            task ??= tasks.CreateTask("Restoring Backup", toRestore.Name);

            task.RunAsync(async t => await DoExtractBackup(toRestore, deleteFirst, t));

            return task;
        }

        #endregion

        #region Storage

        /// <summary>
        /// Convert our internal storage class enum to the one used by the AWS SDK.
        /// </summary>
        public static S3StorageClass? ConvertToS3StorageClass(Settings.S3StorageClasses storageClass)
        {
            // None maps to null so no storage class is sent and the bucket's default applies.
            // Unmapped values throw.
            return storageClass switch
            {
                Settings.S3StorageClasses.None => null,
                Settings.S3StorageClasses.Standard => S3StorageClass.Standard,
                Settings.S3StorageClasses.IntelligentTiering => S3StorageClass.IntelligentTiering,
                Settings.S3StorageClasses.OneZoneInfrequentAccess => S3StorageClass.OneZoneInfrequentAccess,
                Settings.S3StorageClasses.Glacier => S3StorageClass.Glacier,
                Settings.S3StorageClasses.Snow => S3StorageClass.Snow,
                Settings.S3StorageClasses.Outposts => S3StorageClass.Outposts,
                Settings.S3StorageClasses.GlacierInstantRetrieval => S3StorageClass.GlacierInstantRetrieval,
                Settings.S3StorageClasses.DeepArchive => S3StorageClass.DeepArchive,
                Settings.S3StorageClasses.StandardInfrequentAccess => S3StorageClass.StandardInfrequentAccess,
                Settings.S3StorageClasses.ReducedRedundancy => S3StorageClass.ReducedRedundancy,
                _ => throw new ArgumentOutOfRangeException(nameof(storageClass), "Unknown storage class")
            };
        }

        private async Task<ActionResult> CheckBucketExists()
        {
            // The bucket check runs once per provider instance. Failures are not cached, so a
            // later call retries.
            if (BucketPresenceHasBeenChecked)
            {
                return ActionResult.Success;
            }

            // Check if the bucket exists
            var bucketName = settings.Cloud.SanitisedBucketName;
            // Bucket names are validated before any network call. IgnoreCase means uppercase
            // letters also pass this pattern.
            if (!bucketName.IsMatch(@"^[a-z0-9\-\.]+$", RegexOptions.IgnoreCase))
            {
                return ActionResult.FailureReason(
                    "The bucket name must only contain lower case letters (a-z), numbers (0-9), periods (.) and hyphens (-)."
                );
            }

            var s3 = GetS3Client();
            try
            {
                var listBucketsResponse = await s3.ListBucketsAsync();
                // The bucket is looked for in ListBuckets and created only if it is absent.
                var exists = listBucketsResponse.Buckets.Find(b =>
                        b.BucketName.Equals(bucketName, StringComparison.InvariantCultureIgnoreCase)
                    ) != null;
                if (!exists)
                {
                    var request = new PutBucketRequest { BucketName = bucketName };
                    try
                    {
                        await s3.PutBucketAsync(request);
                    }
                    catch (Exception ex)
                    {
                        log.Warning(
                            $"Failed to create S3 bucket {bucketName}. Please check your permissions and bucket name."
                        );
                        log.WriteExceptionDebug(ex);
                        return ActionResult.FailureReason("Unable to create S3 bucket. Please check your permissions and bucket name.");
                    }
                }

                BucketPresenceHasBeenChecked = true;
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                log.Warning(
                    $"Failed to check S3 bucket {bucketName} existence. Please check your permissions and bucket name."
                );
                log.WriteException(ex);
                return ActionResult.FailureReason(ex.Message);
            }
        }

        private async Task<ActionResult> VerifyBucketFiles()
        {
            if (!settings.Cloud.UseS3Storage)
            {
                return ActionResult.Success;
            }

            // The result of the bucket check is not inspected. Listing continues and fails in the
            // outer try if the bucket is unusable.
            await CheckBucketExists();

            var s3 = GetS3Client();
            try
            {
                var bucketName = settings.Cloud.SanitisedBucketName;
                var listObjectsRequest = new ListObjectsV2Request
                {
                    BucketName = bucketName
                };

                var listObjectsResponse = await s3.ListObjectsV2Async(listObjectsRequest);
                // Only ".zip" keys are compared. The companion ".manifest" objects are excluded
                // from both sets.
                var bucketFiles = listObjectsResponse
                    .S3Objects.Where(o => o.Key.EndsWith(".zip"))
                    .Select(o => o.Key)
                    .ToList();

                var manifestFiles = Manifests
                    .Values.Where(m => m.StoredRemotely)
                    .Select(m => m.Filename)
                    .ToList();

                // The comparison is by file name in both directions. Manifests not marked remote
                // count as absent from the list, and the next statement marks those found in the
                // bucket.
                var missingFromManifests = bucketFiles.Except(manifestFiles).ToList();
                var missingFromBucket = manifestFiles.Except(bucketFiles).ToList();

                // Backups whose files are present in the bucket are stored remotely.
                Manifests.Values.Where(m => !m.StoredRemotely && bucketFiles.Exists(b => b == m.Filename))
                    .ToList()
                    .ForEach(static r => r.StoredRemotely = true);

                if (missingFromManifests.Count > 0)
                {
                    log.Info(
                        $"Found {missingFromManifests.Count} files in the bucket that are not in the manifest. Downloading manifest files...");
                    foreach (var missing in missingFromManifests)
                    {
                        var getManifestRequest = new GetObjectRequest
                        {
                            BucketName = bucketName,
                            Key = missing + ".manifest"
                        };

                        try
                        {
                            var manifestResponse = await s3.GetObjectAsync(getManifestRequest);
                            using var reader = new StreamReader(manifestResponse.ResponseStream);
                            var manifestJson = await reader.ReadToEndAsync();
                            var manifest = JsonConvert.DeserializeObject<BackupManifest>(manifestJson);
                            if (manifest == null)
                            {
                                log.Warning($"Failed to parse manifest for {missing}. Skipping...");
                                continue;
                            }

                            manifest.StoredRemotely = true;
                            manifest.StoredLocally = false;
                            // Add throws on a duplicate Id. That is caught below and logged as a
                            // download failure, so the existing entry wins.
                            Manifests.Add(manifest.Id, manifest);
                        }
                        catch (Exception ex)
                        {
                            log.Warning($"Failed to download manifest for {missing}. Skipping...");
                            log.WriteException(ex);
                        }
                    }
                }

                if (missingFromBucket.Count > 0)
                {
                    log.Info(
                        $"Found {missingFromBucket.Count} files in the manifest that are not in the bucket. Updating manifest entries...");
                    foreach (var missing in missingFromBucket)
                    {
                        var manifest = Manifests.Values.FirstOrDefault(m => m.Filename == missing);
                        if (manifest == null)
                        {
                            log.Warning($"Failed to find manifest for {missing}. Skipping...");
                            continue;
                        }

                        manifest.StoredRemotely = false;
                        // A manifest that now has neither a local nor a remote copy is dropped
                        // from the list.
                        if (manifest is { StoredLocally: false, StoredRemotely: false })
                        {
                            log.Info(
                                $"Deleting manifest for {missing} as it is not stored locally or remotely.");
                            Manifests.Remove(manifest.Id);
                        }

                    }
                }

                return ActionResult.Success;
            }
            finally
            {
                s3.Dispose();
            }
        }

        /// <summary>
        /// Assert setup state of the plugin.
        /// </summary>
        public void Init()
        {
#pragma warning disable CS4014
            // Verification runs in the background and is not awaited. Callers of Init do not wait
            // for the bucket reconciliation.
            Task.Run(VerifyBucketFiles);
#pragma warning restore CS4014
        }

        /// <summary>
        /// Rotate S3 backups according to the setting configured for max backups and replacement policy.
        /// </summary>
        /// <returns></returns>
        private ActionResult RotateS3Backups()
        {
            if (!settings.Cloud.UseS3Storage)
            {
                log.Error("S3 backups are not enabled.");
                return ActionResult.FailureReason("S3 backups are not enabled.");
            }

            if (settings.Cloud.S3MaxBackupCount < 1)
            {
                log.Warning("Max S3 backups set less than 1.");
                return ActionResult.FailureReason("Max S3 backups set less than 1.");
            }

            var allRemote = Manifests.Values.Where(static m => m.StoredRemotely)
                .OrderByDescending(static m => m.Timestamp)
                .ToList();

            // Rotation happens only when the remote count is already at or above S3MaxBackupCount,
            // so the upload that follows has room for one more.
            if (allRemote.Count < settings.Cloud.S3MaxBackupCount)
            {
                // We have less than the limit - we can just upload.
                log.Info("No need to rotate S3 backups. Backup count within max limit.");
                return ActionResult.Success;
            }

            switch (settings.Cloud.ReplaceS3Policy)
            {
                case Settings.BackupReplacePolicy.DoNothing:
                    log.Info("No need to rotate S3 backups. Replace policy set to DoNothing.");
                    return ActionResult.Success;
                case Settings.BackupReplacePolicy.ReplaceOldest:
                    log.Info("Rotating S3 backups by deleting the oldest backup.");
                    // allRemote is sorted newest first, so [^1] is the oldest remote backup.
                    var toDelete = allRemote[^1];
                    // Blocks on the asynchronous delete, since this method is synchronous.
                    var deleteResult = DeleteS3Backup(toDelete.Id).Result;
                    if (!deleteResult.Status)
                    {
                        return deleteResult;
                    }

                    return ActionResult.Success;
                case Settings.BackupReplacePolicy.KeepDeleting:
                    log.Info("Rotating S3 backups by deleting the oldest backups.");

                    // Do an inventory of all remote backups, sorted by date, and delete the oldest ones until we are within the limit.
                    var allRemoteBackups = allRemote.Skip(settings.Cloud.S3MaxBackupCount - 1).ToList();
                    foreach (var remote in allRemoteBackups)
                    {
                        var remoteDeleteResult = DeleteS3Backup(remote.Id).Result;
                        if (!remoteDeleteResult.Status)
                        {
                            return remoteDeleteResult;
                        }
                    }

                    return ActionResult.Success;
                default:
                    log.Error("Unknown S3 backup rotation policy.");
                    return ActionResult.FailureReason("Unknown S3 backup rotation policy.");
            }
        }

        /// <summary>
        /// Upload a backup to S3 based on the desired manifest Id.
        /// </summary>
        /// <param name="ToArchive">Manifest Id of the backup to archive</param>
        /// <returns><see cref="RunningTask" /></returns>
        public RunningTask UploadToS3(Guid ToArchive)
        {
            /*
             * We need to do various pre-checks before we proceed.
             * We need to ensure that S3 storage is enabled, and we have a valid bucket name.
             * We need to ensure that the backup is not already stored remotely, and that it is stored locally.
             * We need to ensure that we are not exceeding the maximum number of S3 backups, and that the size of the backup is within the limits.
             * We should be ready to upload the backup to S3 after these checks pass.
             *
             */
            if (!settings.Cloud.UseS3Storage)
            {
                return RunningTask.FailureReason("S3 Backups are not enabled.");
            }

            if (!Manifests.TryGetValue(ToArchive, out var toArchive))
            {
                return RunningTask.FailureReason("No such backup with this ID exists.");
            }

            if (toArchive.StoredRemotely)
            {
                return RunningTask.FailureReason("This backup is already stored remotely and cannot be archived.");
            }

            if (!toArchive.StoredLocally)
            {
                return RunningTask.FailureReason("This backup is not stored locally and cannot be archived.");
            }

            var bucketName = settings.Cloud.SanitisedBucketName;
            if (!bucketName.IsMatch(@"^[a-z0-9\-\.]+$", RegexOptions.IgnoreCase))
            {
                return RunningTask.FailureReason("The bucket name must only contain letters (a-Z), numbers (0-9), periods (.) and hyphens (-).");
            }

            var res = RotateS3Backups();

            if (!res.Status)
            {
                return RunningTask.FailureReason(res.Reason);
            }

            log.Debug($"Backups stored remotely: {Manifests.Values.Count(m => m.StoredRemotely)}");
            log.Debug($"Max S3 backups: {settings.Cloud.S3MaxBackupCount}");

            // This is re-counted after rotation. DoNothing, or a failed delete, can leave the
            // count at the limit, and the upload is then refused.
            if (Manifests.Values.Count(m => m.StoredRemotely) >= settings.Cloud.S3MaxBackupCount)
            {
                return RunningTask.FailureReason("The maximum number of remote backups has been reached. Please delete some S3 backups before archiving more.");
            }

            // The remote total including this backup is tested against the pool limit.
            long totalArchivedSize = Manifests.Values.Where(m => m.StoredRemotely).Sum(m => m.CompressedSizeBytes);
            long newTotalSizeAfterArchive = totalArchivedSize + toArchive.CompressedSizeBytes;

            // MB are converted to bytes using long arithmetic (1024L), so large settings do not
            // overflow int. Example: 2048 MB gives 2,147,483,648 bytes.
            long maxTotalSize = settings.Cloud.S3MaxTotalSizeMB * 1024L * 1024L;
            long maxIndividualSize = settings.Cloud.S3MaxIndividualSizeMB * 1024L * 1024L;

            log.Debug($"Max S3 total size: {maxTotalSize}");
            log.Debug($"Total size of existing remote backups: {totalArchivedSize}");
            log.Debug($"Total size of remote backups including this one: {newTotalSizeAfterArchive}");
            log.Debug($"Max S3 individual size: {maxIndividualSize}");
            log.Debug($"Size of this backup: {toArchive.CompressedSizeBytes}");

            if (newTotalSizeAfterArchive > maxTotalSize)
            {
                return RunningTask.FailureReason("The maximum storage pool size for S3 backups has been reached. Please delete some S3 backups or search for the \"S3 Backup Space Limit\" setting in the top right of AMP before archiving more.");
            }

            if (toArchive.CompressedSizeBytes > maxIndividualSize)
            {
                return RunningTask.FailureReason("This backup would exceed the \"S3 Max Individual Backup Size\" setting. Search for this setting in the top right of AMP to increase it.");
            }

            var newtask = tasks.CreateTask("Uploading Backup to S3", toArchive.Name, Indeterminate: false, ShowProgress: true)
                .RunAsync(async (t) =>
            {
                try
                {
                    await CheckBucketExists();
                    log.Activity($"Uploading backup {toArchive.Name} to S3.");
                    // Upload the backup to S3
                    using var s3 = GetS3Client();

                    var filePath = Path.Combine(StorePath, toArchive.Filename);
                    var request = new TransferUtilityUploadRequest
                    {
                        ContentType = "application/octet-stream",
                        BucketName = bucketName,
                        FilePath = filePath,
                        Key = toArchive.Filename,
                        CannedACL = S3CannedACL.Private,
                        PartSize = 5242880L, // 5 MB
                        StorageClass = ConvertToS3StorageClass(settings.Cloud.S3StorageClass),
                        DisablePayloadSigning = settings.Cloud.S3DisablePayloadSigning
                    };
                    // User metadata is sent with the object as x-amz-meta-* headers.
                    request.Metadata.Add("AMPBackupId", toArchive.Id.ToString());
                    request.Metadata.Add("OriginallyTakenOn", toArchive.Timestamp.ToString("O"));
                    request.Metadata.Add("AMPBackupName", toArchive.Name);
                    request.Metadata.Add("AMPBackupDescription", toArchive.Description);

                    var startTime = DateTime.UtcNow;
                    void Request_UploadProgressEvent(object? sender, UploadProgressArgs e)
                    {
                        t.IsIndeterminate = false;
                        var elapsedTime = DateTime.UtcNow.Subtract(startTime);

                        // Calculate the speed
                        var speed = e.TransferredBytes / elapsedTime.TotalSeconds;

                        // Calculate the ETA
                        var eta = (e.TotalBytes - e.TransferredBytes) / speed;

                        // Convert the speed to a human-readable format
                        var speedText = Utilities.GetFriendlyFileSize(speed, 2) + "/sec";

                        // Convert the ETA to a human-readable format
                        var etaTimeSpan = new TimeSpan(0, 0, (int)eta);

                        t.Speed = $"ETA {etaTimeSpan} @{speedText} - {Utilities.GetFriendlyFileSize(e.TransferredBytes, 2)} / {Utilities.GetFriendlyFileSize(e.TotalBytes, 2)}";

                        t.ProgressPercent = e.PercentDone;
                    }

                    request.UploadProgressEvent += Request_UploadProgressEvent;
                    var fileTransferUtility = new TransferUtility(s3);

                    var manifestJson = JsonConvert.SerializeObject(toArchive);
                    var manifestRequest = new TransferUtilityUploadRequest
                    {
                        ContentType = "application/octet-stream",
                        BucketName = bucketName,
                        InputStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(manifestJson)),
                        Key = toArchive.Filename + ".manifest",
                        CannedACL = S3CannedACL.Private,
                        PartSize = 5242880L, // 5 MB
                        StorageClass = ConvertToS3StorageClass(settings.Cloud.S3StorageClass),
                        DisablePayloadSigning = settings.Cloud.S3DisablePayloadSigning
                    };

                    // The ".manifest" object is uploaded before the zip. A zip present in the
                    // bucket therefore normally has its manifest already, which VerifyBucketFiles
                    // relies on when importing.
                    await fileTransferUtility.UploadAsync(manifestRequest);
                    await fileTransferUtility.UploadAsync(request);
                    request.UploadProgressEvent -= Request_UploadProgressEvent;
                    // The remote flag is set and persisted only after both uploads have succeeded.
                    // Any exception leaves the manifest unchanged.
                    toArchive.StoredRemotely = true;
                    WriteBackupsList();
                    t.ProgressPercent = 100;
                    t.End(TaskState.Completed);
                }
                catch (Exception ex)
                {
                    log.WriteException(ex);
                    t.End(TaskState.Error, ex.Message);
                }
            });

            // Blocks the caller until the upload finishes, so the returned task is already
            // complete and callers can read its status immediately.
            newtask.WaitForCompletionAsync().Wait();
            return newtask;
        }

        /// <summary>
        /// Fetch/download a backup from S3 as designated by its manifest ID.
        /// </summary>
        /// <param name="ArchiveToFetch">Manifest Id of the backup to fetch</param>
        /// <param name="RemoveRemoteCopy">If true, the backup will be removed from S3 after downloading</param>
        /// <returns><see cref="RunningTask" /></returns>
        public RunningTask DownloadFromS3(Guid ArchiveToFetch, bool RemoveRemoteCopy = false)
        {
            if (!Manifests.TryGetValue(ArchiveToFetch, out var b))
            {
                return RunningTask.FailureReason("No such backup with this ID exists.");
            }

            var toDownload = b;
            if (toDownload.StoredLocally)
            {
                return RunningTask.FailureReason("This backup is already stored locally and cannot be archived.");
            }

            var bucketName = settings.Cloud.SanitisedBucketName;
            if (!bucketName.IsMatch(@"^[a-z0-9\-\.]+$", RegexOptions.IgnoreCase))
            {
                return RunningTask.FailureReason(
                    "The bucket name must only contain lower case letters (a-z), numbers (0-9), periods (.) and hyphens (-)."
                );
            }

            return tasks
                .CreateTask("Downloading Backup from S3", toDownload.Name, Indeterminate: false, ShowProgress: true)
                .RunAsync(DownloadFromS3Async(toDownload, bucketName, RemoveRemoteCopy));
        }

        private Func<RunningTask, Task> DownloadFromS3Async(BackupManifest toDownload, string bucketName,
            bool RemoveRemoteCopy) => async (t) =>
        {
            try
            {
                log.Activity($"Downloading backup {toDownload.Name} from S3.");

                await CheckBucketExists();

                var s3 = GetS3Client();
                var filePath = Path.Combine(StorePath, toDownload.Filename);
                var request = new TransferUtilityDownloadRequest
                {
                    BucketName = bucketName,
                    FilePath = filePath,
                    Key = toDownload.Filename
                };

                var startTime = DateTime.UtcNow;
                void Request_UploadProgressEvent(object? sender, WriteObjectProgressArgs e)
                {
                    t.IsIndeterminate = false;
                    var elapsedTime = DateTime.UtcNow.Subtract(startTime);

                    // Calculate the speed
                    var speed = e.TransferredBytes / elapsedTime.TotalSeconds;

                    // Calculate the ETA
                    var eta = (e.TotalBytes - e.TransferredBytes) / speed;

                    // Convert the speed to a human-readable format
                    var speedText = Utilities.GetFriendlyFileSize(speed, 2) + "/sec";

                    // Convert the ETA to a human-readable format
                    var etaTimeSpan = new TimeSpan(0, 0, (int)eta);

                    t.Speed = $"ETA {etaTimeSpan} @{speedText} - {Utilities.GetFriendlyFileSize(e.TransferredBytes, 2)} / {Utilities.GetFriendlyFileSize(e.TotalBytes, 2)}";

                    t.ProgressPercent = e.PercentDone;
                }

                var fileTransferUtility = new TransferUtility(s3);
                request.WriteObjectProgressEvent += Request_UploadProgressEvent;
                await fileTransferUtility.DownloadAsync(request);
                request.WriteObjectProgressEvent -= Request_UploadProgressEvent;

                // StoredLocally is set only after the download completes. RemoveRemoteCopy deletes
                // only the zip object, not its ".manifest" companion.
                toDownload.StoredLocally = true;

                if (RemoveRemoteCopy)
                {
                    await s3.DeleteObjectAsync(bucketName, toDownload.Filename);
                    toDownload.StoredRemotely = false;
                }

                WriteBackupsList();
                t.ProgressPercent = 100;
                t.End(TaskState.Completed);
            }
            catch (Exception ex)
            {
                log.WriteException(ex);
                t.End(TaskState.Error, ex.Message);
            }
        };

        private AmazonS3Client GetS3Client()
        {
            var s3ClientConfig = new AmazonS3Config
            {
                ServiceURL = settings.Cloud.S3ServiceURL, // Set the S3 service URL from settings
                AuthenticationRegion = settings.Cloud.S3AuthenticationRegion, // Set the region from settings
                ForcePathStyle = settings.Cloud.S3ForcePathStyle, // Force path style if specified
                RequestChecksumCalculation = Amazon.Runtime.RequestChecksumCalculation.WHEN_REQUIRED,
                ResponseChecksumValidation = Amazon.Runtime.ResponseChecksumValidation.WHEN_REQUIRED
            };

            // A new client is created on every call. Callers are responsible for disposing it.
            return new AmazonS3Client(settings.Cloud.S3AccessKey, settings.Cloud.S3SecretKey, s3ClientConfig);
        }

        private async Task DoExtractBackup(BackupManifest toRestore, bool deleteFirst, RunningTask task)
        {
            var deleteAfter = false;

            if (!toRestore.StoredLocally)
            {
                // We need to fetch the backup from S3.
                if (toRestore.StoredRemotely)
                {
                    var dlTask = tasks.CreateTask("Downloading from S3", "Fetching backup to restore...", Indeterminate: false, ShowProgress: true);
                    await DownloadFromS3Async(toRestore, settings.Cloud.SanitisedBucketName!, false)(dlTask);
                    // The downloaded copy is temporary. deleteAfter is passed to the extractor so
                    // the archive can be removed after restoring.
                    deleteAfter = true;
                }
                else
                {
                    // This should never happen, but we need to be safe.
                    task.End(TaskState.Error, "Backup manifest has no information on where to find this backup.");
                    return;
                }
            }

            if (deleteFirst)
            {
                var allFiles = BuildFileList(task);
                if (task.CancelPending)
                {
                    task.End(TaskState.Stopped);
                    return;
                }

                // Deletion uses the same exclusion rules as a backup, so excluded files and
                // ignored directories survive a delete-first restore.
                allFiles.ForEach(static f => f.Delete());
            }

            if (task.CancelPending)
            {
                task.End(TaskState.Stopped);
                return;
            }

            log.Activity($"Restoring Backup {toRestore.Name}");

            try
            {
                // Extraction targets SourcePath, and the archive is read from the store under the
                // manifest's file name.
                await Utilities.ExtractZipArchiveAsync(Path.Combine(StorePath, toRestore.Filename), SourcePath, null, null, null, true, deleteAfter, task);
                if (deleteAfter)
                {
                    // The temporary download is gone again, so the backup is remote only as before.
                    toRestore.StoredLocally = false;
                    WriteBackupsList();
                }
                task.End(TaskState.Completed);
                BackupActionComplete?.Invoke(this, new BackupStatusChangeEventArgs(toRestore, BackupAction.Restore));
            }
            catch (Exception ex)
            {
                log.Error($"Failed to extract backup {toRestore.Name} - {ex.Message}");
                log.WriteExceptionDebug(ex);
                task.End(TaskState.Error, $"Failed to extract backup: {ex.Message}");
            }
        }
        #endregion

        #region Limits

        /// <summary>
        /// Determine if a new backup can be taken at this time. This takes the limits set in the settings into account.
        /// </summary>
        /// <param name="newBackupSize">Bytes of the new backup to be taken.</param>
        /// <returns>True if the backup may be taken, false otherwise. Will return true if a backup can be
        /// made by cycling old backups (i.e. deleting old backups to make space for the new one within the limits).</returns>
        public bool MayTakeBackup(long newBackupSize, bool AccountForCycling = true)
        {
            // BackupList is already sorted newest first. Callers that take LastOrDefault of this
            // sequence therefore get the oldest local backup.
            var localBackupList = BackupList.Where(l => l.StoredLocally);
            // All sizes here are whole megabytes from integer division, so anything under 1 MB
            // counts as 0. For example, 1,572,864 bytes becomes 1 MB. newBackupSize must also be
            // in MB; DoTakeBackup passes its MB figure.
            var totalSize = localBackupList.Where(b => b.StoredLocally).Sum(b => b.TotalSizeBytes) / 1024 / 1024;
            // && binds tighter than ||. The backup is allowed either when the count limit, the
            // current total and the total plus the new size are all within limits, or, when
            // AccountForCycling is set, when GetDeleteList finds backups it could remove.
            return localBackupList.Count() < settings.Limits.MaxBackupCount &&
                   totalSize < settings.Limits.MaxTotalSizeMB &&
                   totalSize + newBackupSize < settings.Limits.MaxTotalSizeMB ||
                   AccountForCycling && DeletingWouldAllowCycling(newBackupSize);
        }

        #endregion

        #region Manifest Management

        /// <summary>
        /// The manifest list reflects the state of several sources truthfully.
        /// It is possible the in-memory list contains an entry for a backup that no longer exists. This method will check
        /// for this condition and remove any dead backups.
        /// </summary>
        private void RemoveDeadBackups()
        {
            // Only backups that claim to be local-only are purged. Remote copies keep their
            // manifest even if the local file is gone.
            var toPurge = Manifests.Where(l => l.Value.StoredLocally && !l.Value.StoredRemotely &&
                                               !File.Exists(Path.Combine(StorePath, l.Value.Filename))).ToList();

            // WARN: Manual deletion of backups will cause issues with the manifest.
            // This warning will help users understand if they've deleted files and perhaps didn't understand that they shouldn't.
            if (toPurge.Count != 0)
            {
                log.Warning("Some backups are missing. Please remove backups via AMP instead of deleting files directly.");
            }

            foreach (var manifest in toPurge)
            {
                log.Warning($"Backup '{manifest.Value.Name}' has been removed from the manifest.");
                Manifests.Remove(manifest.Key);
            }

            if (toPurge.Count > 0)
            {
                WriteBackupsList();
            }
        }

        #endregion

        #region Backup

        /// <summary>
        /// Backup the applications document directory and all of its contents, including plugins.
        /// Local cycling may take place according to the <see cref="Settings.BackupReplacePolicy" /> setting
        /// Backups can also be stored in the cloud according to AWS S3 documentation.
        /// </summary>
        /// <param name="manifest">Manifest describing the backup</param>
        /// <returns><see cref="RunningTask" /></returns>
        public ActionResult TakeBackup(BackupManifest manifest, bool local = true, bool s3 = false, bool dirtyOnly = false)
        {
            if (dirtyOnly && !ServerIsDirty)
            {
                return ActionResult.Success; // server is not dirty, no need to backup.
            }

            // This only checks the slot and does not reserve it. The reservation happens inside
            // the task, so two calls that arrive together can both pass this check. The second one
            // then waits at WaitAsync instead of failing.
            if (BackupConcurrencyCheck.CurrentCount == 0)
            {
                // The backup slot is already reserved, so another backup is running.
                return ActionResult.FailureReason("A backup is already in progress.");
            }

            return tasks
                .CreateTask("Creating Backup", "Building file list...", Indeterminate: true, ShowProgress: true)
                .RunAsync(async
                            (t) =>
                {
                    // Immediately yield and reserve this backup slot, so that if a concurrent backup is
                    // attempted it will not exceed the max backup count.
                    await BackupConcurrencyCheck.WaitAsync();
                    try
                    {
                        await DoTakeBackup(manifest, t, local, s3);
                    }
                    finally
                    {
                        // Release only while the single slot is held. The semaphore was built with
                        // a maximum count of 1, so releasing an already-free slot would throw
                        // SemaphoreFullException and hide the real result of the backup.
                        if (BackupConcurrencyCheck.CurrentCount == 0)
                        {
                            BackupConcurrencyCheck.Release();
                        }
                    }
                }
            );
        }

        /// <summary>
        /// Do the actual work of brining a backup into existence.
        /// </summary>
        /// <param name="manifest">Manifest describing the backup</param>
        /// <param name="task"><see cref="RunningTask" /></param>
        private async Task DoTakeBackup(BackupManifest manifest, RunningTask task, bool local = true, bool s3 = false)
        {
            // If the source path we are backing up has an empty .backupExclude,
            // then don't perform the backup, as all files will be excluded.
            var backupExclude = Path.Combine(SourcePath, ".backupExclude");
            // Only a root .backupExclude that is empty or whitespace stops the backup here. A root
            // file containing "." is instead handled by the walk, which finds no files and fails
            // with "No files discovered".
            var isDirRootExcluded = File.Exists(backupExclude);
            if (isDirRootExcluded)
            {
                isDirRootExcluded = string.IsNullOrWhiteSpace(await File.ReadAllTextAsync(backupExclude));
            }

            if (isDirRootExcluded)
            {
                task.End(TaskState.Error,
                        $"The base directory for the backup contains an empty .backupExclude file which excludes the entire directory, as such all files are excluded and there is nothing to back up.");
                return;
            }

            BackupActionStarting?.Invoke(this, new BackupStatusChangeEventArgs(manifest, BackupAction.Archive));

            // Stale entries are purged before the limits are computed, so files that were already
            // deleted are not counted against the space limit.
            RemoveDeadBackups();

            log.Activity($"Creating Backup: {manifest.Name}");

            // Check space limits
            log.Debug($"Building file list...");

            var list = BuildFileList(task);
            if (task.CancelPending)
            {
                task.End(TaskState.Stopped);
                return;
            }

            // totalSize stays in bytes for the manifest and the progress bar. newBackupSize is the
            // same value truncated to MB for the limit checks.
            long totalSize = list.Sum(f => f.Length);
            var newBackupSize = totalSize / 1024 / 1024;

            var localBackupList = BackupList.Where(l => l.StoredLocally);
            var totalLocalBackupSize = localBackupList.Where(b => b.StoredLocally)
                .Sum(b => b.TotalSizeBytes) / 1024 / 1024;

            log.Debug($"File list built: {list.Count()} files totaling {newBackupSize}MB");

            // Any() over the already materialised list. An empty result also covers a cancelled
            // walk, but cancellation is handled above.
            if (!list.Any())
            {
                log.Warning($"Backup not taken: No files discovered");
                var details = "No files were found to be backed up. Review the data contained within this instance and any backup exclusions.";
                BackupActionFailed?.Invoke(this, new BackupStatusChangeEventArgs(manifest, BackupAction.Archive, details));
                task.End(TaskState.Error, details);
                return;
            }

            if (newBackupSize > settings.Limits.MaxIndividualSizeMB)
            {
                log.Warning($"Backup not taken: Backup exceeds individual size limit.");
                var details = $"This backup exceeds the size limit for an individual backup. This backup requires {newBackupSize}MB but your current limit is configured as {settings.Limits.MaxIndividualSizeMB}. You can adjust this by searching for \"Backup\" in the top right.";
                BackupActionFailed?.Invoke(this, new BackupStatusChangeEventArgs(manifest, BackupAction.Archive, details));
                task.End(TaskState.Error, details);
                return;
            }

            // Need to do limit-checks here if we are backing up locally
            if (local) // if keeping local, check if we exceed the max backups or max storage disk space.
            {
                // The first check allows cycling. Only when even cycling cannot make room does
                // this report why, checking the count limit, then the full store, then the case
                // where this particular backup would not fit.
                if (!MayTakeBackup(newBackupSize, true))
                {
                    var advice = settings.Limits.ReplacePolicy == Settings.BackupReplacePolicy.ReplaceOldest
                        ? " The configured replacement policy only permits deleting the single oldest backup, which is not sufficient to make space for the new backup."
                        : "";

                    // When the count limit is the cause, that message takes priority over the size
                    // messages below.
                    if (localBackupList.Count() >= settings.Limits.MaxBackupCount)
                    {
                        log.Warning("Backup not taken: Backup count limit reached.");
                        var deets = "You have reached the set backup count limit. Delete some backups before taking a new one.";
                        BackupActionFailed?.Invoke(this, new BackupStatusChangeEventArgs(manifest, BackupAction.Archive, deets));
                        task.End(TaskState.Error, deets);
                        return;
                    }

                    // This is the number of MB the user must free. Example: 900 MB already stored,
                    // a 1000 MB limit and a 300 MB new backup give 900 - 1000 + 300 = 200 MB.
                    long freeup = totalLocalBackupSize - settings.Limits.MaxTotalSizeMB + newBackupSize;
                    // localBackupList is ordered newest first, so its last element is the oldest
                    // backup. With no local backups the value is 0.
                    long oldestSize = localBackupList.LastOrDefault()?.TotalSizeBytes / 1024 / 1024 ?? 0;
                    if (totalLocalBackupSize >= settings.Limits.MaxTotalSizeMB)
                    {
                        log.Warning(
                            $"Backup not taken: Total backup size exceeds limit ({totalLocalBackupSize} of {settings.Limits.MaxTotalSizeMB})");
                        string details =
                            $"You have reached the set total backup size limit of {settings.Limits.MaxTotalSizeMB}MB. You need to remove {freeup}MB worth of backups before taking a new one. Your oldest backup is {oldestSize}MB.{advice}";
                        BackupActionFailed?.Invoke(this, new BackupStatusChangeEventArgs(manifest, BackupAction.Archive, details));
                        task.End(TaskState.Error, details);
                        return;
                    }

                    if (totalLocalBackupSize + newBackupSize > settings.Limits.MaxTotalSizeMB)
                    {
                        long availForUs = settings.Limits.MaxTotalSizeMB - totalLocalBackupSize;
                        log.Warning(
                            $"Backup not taken: New backup would cause limit to be reached. {newBackupSize}MB required, {availForUs}MB remaining.");
                        string details =
                            $"You have {availForUs}MB free backup space, however this backup requires {newBackupSize}MB free space. You need to remove {freeup}MB worth of backups before taking a new one. Your oldest backup is {oldestSize}MB.{advice}";
                        BackupActionFailed?.Invoke(this, new BackupStatusChangeEventArgs(manifest, BackupAction.Archive, details));
                        task.End(TaskState.Error, details);
                        return;
                    }
                }

                // Carry on with the backup. Check if we need to cycle.
                log.Debug("Checking cycling requirements...");
                // Asked again without cycling. If the plain limits would be exceeded, old backups
                // are deleted now, before the new archive is written.
                if (!MayTakeBackup(newBackupSize, false))
                {
                    log.Info("Cycling Backups...");
                    CycleBackups(newBackupSize);
                }
            }

            task.Description = $"{manifest.Name} ({newBackupSize} MB)";
            task.IsIndeterminate = false;
            task.ProgressPercent = 0;
            var filePath = Path.Combine(StorePath, manifest.Filename);
            long bytesWritten = 0;

            if (!Directory.Exists(StorePath))
            {
                log.Debug("Backup store directory doesn't exist, creating...");
                Directory.CreateDirectory(StorePath);
            }

            // Set the origin platform in the manifest
            manifest.SourceOS = platform.OS;

            try
            {
                DateTime startTime;
                var root = new DirectoryInfo(SourcePath);
                // The application is quiesced before the archive is opened. The delay,
                // QuiesceDelay seconds converted to milliseconds, gives it time to flush before
                // files are read.
                if (appQuiesce is not null)
                {
                    appQuiesce.Quiesce();
                    await Task.Delay(settings.Limits.QuiesceDelay * 1000);
                }

                using (var archive = ZipFile.Open(filePath, ZipArchiveMode.Create))
                {
                    startTime = DateTime.UtcNow;
                    foreach (var file in list)
                    {
                        if (task.CancelPending)
                        {
                            // As on a failure, the partial zip is closed and removed.
                            archive.Dispose();
                            File.Delete(filePath);
                            task.End(TaskState.Stopped);
                            return;
                        }

                        // The FileInfo was captured while building the list. Refresh lets files
                        // that vanished since then be skipped instead of failing the archive.
                        file.Refresh();
                        if (!file.Exists)
                        {
                            // Highly unlikely, but it's happened.
                            log.Warning($"{file} was in original backup list but no longer exists. Skipping...");
                            continue;
                        }

                        // A trailing separator is guaranteed so GetRelativePath treats the root as
                        // a directory. Files directly in the root yield ".", which is mapped to an
                        // empty prefix below.
                        var rootPath = root.FullName.EndsWith(Path.DirectorySeparatorChar)
                            ? root.FullName
                            : root.FullName + Path.DirectorySeparatorChar;
                        var parentDir = file.DirectoryName ?? rootPath;
                        var relativeDir = Path.GetRelativePath(rootPath, parentDir);
                        // Entries always use '/' with no leading or trailing slash, which is the
                        // form the incremental lookup and the extractor expect.
                        relativeDir = relativeDir.Replace('\\', '/').Trim('/');
                        if (relativeDir == ".")
                        {
                            relativeDir = string.Empty;
                        }
                        var fileNameInArchive = string.IsNullOrEmpty(relativeDir)
                            ? file.Name
                            : relativeDir + "/" + file.Name;
                        try
                        {
                            var toWrite = archive.CreateEntry(fileNameInArchive, settings.Limits.CompressionLevel);
                            try
                            {
                                if (OperatingSystem.IsLinux() && NativeMethods.statx(
                                    0,
                                    file.FullName,
                                    0,
                                    0u,
                                    out var fileStats) == 0)
                                {
                                    if ((fileStats.Mode & (ushort)LinuxFileMaskBits.S_IEXEC) > 0)
                                    {
                                        toWrite.Comment = "AMP:unixflags:+x";
                                    }
                                }
                            }
                            catch {
                                // it's a metadata flag; who cares anyway?
                            }
                            await using var entryStream = toWrite.Open();
                            await using var fileStream = file.OpenRead();
                            // Files are copied in 1 MiB (1,048,576-byte) chunks. Progress is
                            // updated once per file, not per chunk.
                            await fileStream.CopyToAsync(entryStream, bufferSize: 1048576);
                            UpdateProgress(fileStream.Length);
                        }
                        catch (Exception ex)
                        {
                            log.Error(
                                $"Unable to add {file.FullName} to backup archive. Failing backup...");
                            log.WriteExceptionDebug(ex);
                            // The archive is disposed before deleting so the file handle is
                            // closed. The partial zip is then removed so ReadBackupsList will not
                            // later pick it up as an orphan.
                            archive.Dispose();
                            if (File.Exists(filePath))
                            {
                                File.Delete(filePath);
                            }

                            var deets =
                                "AMP was unable to backup one or more files. This is typically caused by the application running while taking a backup, but can be caused by multiple issues. Attempt the backup again while the application is stopped if this continues.";
                            BackupActionFailed?.Invoke(this, new BackupStatusChangeEventArgs(manifest, BackupAction.Archive, deets));
                            task.End(TaskState.Error, deets);
                            return;
                        }
                    }

                    manifest.TotalSizeBytes = totalSize;
                    manifest.CompressedSizeBytes = new FileInfo(filePath).Length;
                    manifest.StoredLocally = true;

                    // Now write the backup manifest
                    var manifestJson = JsonConvert.SerializeObject(manifest);
                    // The manifest goes into the archive itself under a fixed entry name. That
                    // entry is how GetManifestFromFile recovers orphaned zips.
                    var manifestEntry = archive.CreateEntry(ManifestDataEntryName, settings.Limits.CompressionLevel);
                    await using var manifestStream = manifestEntry.Open();
                    await using var writer = new StreamWriter(manifestStream, System.Text.Encoding.UTF8);
                    await writer.WriteAsync(manifestJson);

                    log.Debug("Saving archive...");
                }

                // The size and the hash are taken after the using block, so the archive is fully
                // written and closed before they are read from the complete file.
                manifest.CompressedSizeBytes = new FileInfo(filePath).Length;
                using (var sha = System.Security.Cryptography.SHA1.Create())
                {
                    await using var stream = File.OpenRead(filePath);
                    var hash = await sha.ComputeHashAsync(stream);
                    // The hash is stored as lowercase hex without dashes, for example "a1b2..." in
                    // 40 characters.
                    manifest.HashSHA1 = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                }

                // The manifest must be in Manifests before UploadToS3, which looks the backup up
                // by Id and requires StoredLocally to be true.
                AddManifest(manifest);
                if (settings.Cloud.UseS3Storage && s3)
                {
                    // UploadToS3 blocks until its upload task finishes, so the local file is still
                    // present during the upload even when it is deleted just below.
                    var archivalTask = UploadToS3(manifest.Id);
                    if (!archivalTask.Status)
                    {
                        log.Error($"Failed to upload backup to S3: {archivalTask.Reason}");
                        BackupActionFailed?.Invoke(this, new BackupStatusChangeEventArgs(manifest, BackupAction.Archive, "Failed to upload backup to S3. See log for more information."));
                    }
                }

                if (!local && manifest.StoredRemotely)
                {
                    // For a remote-only backup the local copy is removed after upload. If there
                    // was no upload, or it failed, the local copy is the only one and is kept.
                    var deleteTask = DeleteLocalBackup(manifest, IsAutomatic: true);
                    if (!deleteTask.Status)
                    {
                        log.Error($"Failed to delete local backup: {deleteTask.Reason}");
                        BackupActionFailed?.Invoke(this, new BackupStatusChangeEventArgs(manifest, BackupAction.Archive, "Failed to delete local backup. See log for more information."));
                    }
                }

                // The dirty flag is cleared only after a completed backup, so a failed run leaves
                // dirtyOnly backups still eligible.
                UserHasJoined = false;
                task.End(TaskState.Completed);
                log.Debug("Backup complete.");
                BackupActionComplete?.Invoke(this, new BackupStatusChangeEventArgs(manifest, BackupAction.Archive));

                // This local function captures startTime, bytesWritten and totalSize from the
                // enclosing method. It is called after each file finishes copying.
                void UpdateProgress(long bytesTransferred)
                {
                    if (task.CancelPending)
                    {
                        task.End(TaskState.Stopped);
                        return;
                    }

                    bytesWritten += bytesTransferred;
                    var elapsedTime = DateTime.UtcNow.Subtract(startTime);

                    // Calculate the speed
                    var speed = bytesWritten / (float)elapsedTime.TotalSeconds;

                    // Calculate the ETA
                    var eta = (totalSize - bytesWritten) / speed;

                    // Convert the speed to a human-readable format
                    var speedText = Utilities.GetFriendlyFileSize(speed, 2) + "/sec";

                    string etaText;
                    try
                    {
                        // Very small speeds give ETAs beyond TimeSpan's range. FromSeconds throws
                        // OverflowException in that case, which is shown as "Calculating...".
                        etaText = TimeSpan.FromSeconds(eta).ToString("hh\\:mm\\:ss");
                    }
                    catch (OverflowException)
                    {
                        etaText = "Calculating...";
                    }

                    // With zero elapsed time the speed is infinite or NaN. No progress is
                    // published in that case.
                    if (float.IsNaN(speed) || float.IsInfinity(speed))
                    {
                        return;
                    }

                    // The result is clamped to 0 through 100, because the per-file length read at
                    // copy time can differ from the size measured when the list was built.
                    var progress = (int)((float)bytesWritten / totalSize * 100.0);
                    task.Speed = $"ETA {etaText} @{speedText}";
                    task.ProgressPercent = Math.Max(0, Math.Min(progress, 100));
                }
            }
            catch (Exception ex)
            {
                task.End(TaskState.Error, ex.Message);
                log.Error($"Error writing backup: {ex}");
                BackupActionFailed?.Invoke(this, new BackupStatusChangeEventArgs(manifest, BackupAction.Archive, "Error writing backup. See log for more information."));
            }
            finally
            {
                // DeQuiesce runs on every exit after the try starts, including cancellation and
                // error returns, so the application is never left quiesced.
                appQuiesce?.DeQuiesce();
            }
        }

        /// <summary>
        /// Logic for determining what if any backups should be deleted from the store in order to make room.
        /// According to the configured replacement policy.
        /// </summary>
        /// <param name="newBackupSize">MB of the new backup that the room is made for.</param>
        /// <returns>List of <see cref="BackupManifest" /> that should be deleted to make room</returns>
        private List<BackupManifest> GetDeleteList(long newBackupSize)
        {
            var none = new List<BackupManifest>();

            // DoNothing never deletes anything, so DeletingWouldAllowCycling is false and
            // MayTakeBackup relies only on the limits.
            if (settings.Limits.ReplacePolicy == Settings.BackupReplacePolicy.DoNothing)
            {
                return none;
            }

            // Sticky backups and remote-only backups are never candidates for cycling. This is
            // sorted oldest first so that FirstOrDefault below picks the oldest.
            var sorted = Manifests.Where(m => m.Value.Sticky == false && m.Value.StoredLocally)
                .Select(static kvp => kvp.Value).OrderBy(static m => m.Timestamp).ToList();

            if (sorted.Count == 0)
            {
                return none;
            }

            var localBackupList = BackupList.Where(b => b.StoredLocally);
            var currentUsedSpace = localBackupList.Sum(b => b.TotalSizeBytes) / 1024 / 1024;

            var toDelete = new List<BackupManifest>();

            // Removes the oldest non-sticky local backups one at a time until usage plus the new
            // backup drops below MaxTotalSizeMB. If the candidates run out first, an empty list is
            // returned, meaning no solution, and nothing is deleted at all. Example: with a limit
            // of 1000 MB, a usage of 1200 MB, a new backup of 0 MB and oldest backups of 150 MB
            // and 100 MB, the usage goes 1050 then 950, so both are returned.
            while (true)
            {
                var deleteBackup = sorted.FirstOrDefault();
                if (deleteBackup is null)
                {
                    // we failed to find a solution.
                    return new List<BackupManifest>();
                }

                currentUsedSpace -= deleteBackup.TotalSizeBytes / 1024 / 1024;
                toDelete.Add(deleteBackup);
                sorted.Remove(deleteBackup);

                // ReplaceOldest may remove exactly one backup. If dropping the oldest one still
                // leaves usage plus the new backup at or above the limit, the whole attempt counts
                // as failed and an empty list is returned, rather than a partial list.
                if (settings.Limits.ReplacePolicy == Settings.BackupReplacePolicy.ReplaceOldest)
                {
                    if (currentUsedSpace + newBackupSize >= settings.Limits.MaxTotalSizeMB)
                    {
                        return new List<BackupManifest>();
                    }

                    return toDelete;
                }

                if (currentUsedSpace + newBackupSize < settings.Limits.MaxTotalSizeMB)
                {
                    break;
                }
            }

            return toDelete;
        }

        /// <summary>
        /// Cycle and delete backups according to the determined <see cref="GetDeleteList"/>
        /// </summary>
        private void CycleBackups(long newBackupSize)
        {
            var toDelete = GetDeleteList(newBackupSize);
            foreach (var b in toDelete)
            {
                DeleteLocalBackup(b, IsAutomatic: true);
            }
        }

        /// <summary>
        /// Determine if backups need to be deleted to allow the an operation (e.g. taking a new backup)
        /// to exceed the set <see cref="Settings.Limits"/> according to the configured <see cref="Settings.BackupReplacePolicy"/>.
        /// </summary>
        /// <returns>True if backups need to be cycled to accommodate a new backup</returns>
        private bool DeletingWouldAllowCycling(long newBackupSize)
        {
            // An empty delete list means either that the policy forbids deleting or that no
            // combination of deletions fits. Both cases count as "cycling cannot help".
            return GetDeleteList(newBackupSize).Count != 0;
        }

        /// <summary>
        /// Add a new manifest to the list and write the updated list.
        /// </summary>
        private void AddManifest(BackupManifest manifest)
        {
            Manifests.Add(manifest.Id, manifest);
            WriteBackupsList();
        }

        #endregion

        #region Delete

        /// <summary>
        /// Delete a backup by Id.
        /// </summary>
        /// <param name="BackupId">The Id of the backup to delete</param>
        /// <returns><see cref="ActionResult" /></returns>
        public Task<ActionResult> DeleteS3Backup(Guid BackupId)
        {
            if (!Manifests.TryGetValue(BackupId, out var toDelete))
            {
                return Task.FromResult(ActionResult.FailureReason("No such backup with this ID exists."));
            }

            return DeleteS3Backup(toDelete);
        }

        /// <summary>
        /// Delete a backup out of S3.
        /// </summary>
        /// <param name="manifest"><see cref="BackupManifest"/> to delete</param>
        /// <returns><see cref="ActionResult"/></returns>
        public async Task<ActionResult> DeleteS3Backup(BackupManifest manifest)
        {
            if (!manifest.StoredRemotely)
            {
                return new ActionResult(false, "Backup is not stored remotely.");
            }

            try
            {
                var s3 = GetS3Client();
                // The archive and its ".manifest" companion are deleted together, so
                // VerifyBucketFiles will not later re-import a manifest for a zip that is gone.
                await s3.DeleteObjectAsync(settings.Cloud.SanitisedBucketName, manifest.Filename);
                await s3.DeleteObjectAsync(settings.Cloud.SanitisedBucketName, manifest.Filename + ".manifest");
            }
            catch (Exception ex)
            {
                log.WriteException(ex);
                return new ActionResult(false, ex.Message);
            }

            manifest.StoredRemotely = false;

            // A manifest is kept while at least one copy, local or remote, exists, and removed
            // when neither does. DeleteLocalBackup applies the same rule from the other side.
            if (!manifest.StoredLocally)
            {
                Manifests.Remove(manifest.Id);
            }

            WriteBackupsList();

            return ActionResult.Success;
        }

        /// <summary>
        /// Delete a backup stored locally.
        /// </summary>
        /// <param name="BackupId">Manifest ID to find and delete</param>
        /// <returns><see cref="ActionResult" /></returns>
        public ActionResult DeleteLocalBackup(Guid BackupId)
        {
            if (!Manifests.TryGetValue(BackupId, out var toDelete))
            {
                return ActionResult.FailureReason("No such backup with this ID exists.");
            }

            return DeleteLocalBackup(toDelete);
        }

        public ActionResult DeleteLocalBackup(BackupManifest manifest, bool IsAutomatic = false)
        {
            // Sticky backups block only automatic deletion. A user-initiated delete still removes
            // them.
            if (manifest.Sticky && IsAutomatic)
            {
                return ActionResult.FailureReason("Sticky backups may not be deleted by automatic processes");
            }

            if (!manifest.StoredLocally)
            {
                return ActionResult.FailureReason("Backup is not stored locally and cannot be deleted.");
            }

            // if this backup forms a incremental chain, it is not removable.
            if (Manifests.FirstOrDefault(m => m.Value.ParentManifest == manifest.Id).Value != null)
            {
                return ActionResult.FailureReason("This backup has child backups and cannot be deleted.");
            }

            log.Activity($"Deleting Backup {manifest.Name}{(IsAutomatic ? $" (Automatic Operation)" : "")}");
            // Delete the file
            var filePath = Path.Combine(StorePath, manifest.Filename);
            // A file that is already missing is tolerated. The manifest state is still updated.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            manifest.StoredLocally = false;
            if (!manifest.StoredRemotely)
            {
                // The entry is removed only when no remote copy remains. Otherwise it stays so the
                // remote copy can still be downloaded or restored.
                Manifests.Remove(manifest.Id);
            }

            WriteBackupsList();

            return ActionResult.Success;
        }
        #endregion

        public void SetBackupSticky(BackupManifest manifest, bool sticky)
        {
            log.Activity($"Backup {manifest.Name} made {(sticky ? "sticky" : "unsticky")}");
            manifest.Sticky = sticky;
            WriteBackupsList();
        }

        private void WriteBackupsList()
        {
            // The whole dictionary is serialised and replaces the file, keyed by Id, in the same
            // shape that ReadBackupsList deserialises.
            var content = JsonConvert.SerializeObject(Manifests);

            if (!Directory.Exists(StorePath))
            {
                try
                {
                    Directory.CreateDirectory(StorePath);
                }
                catch
                {
                    // Every handler here rethrows. Failures to create the directory or write the
                    // file reach the caller with their original stack trace.
                    throw;
                }
            }

            try
            {
                File.WriteAllText(StoreFile, content);
            }
            catch (UnauthorizedAccessException)
            {
                throw;
            }
            catch (IOException)
            {
                throw;
            }
            catch
            {
                throw;
            }
        }

        private enum BackupTierLocation
        {
            Local,
            Remote
        }

        private sealed class BackupTier
        {
            public TimeSpan Period { get; set; }
            public int MaxBackups { get; set; }
            public Func<DateTime, DateTime> GetPeriodStart { get; set; }
        }

        public void Dispose()
        {
            BackupConcurrencyCheck?.Dispose();
        }
    }
}
