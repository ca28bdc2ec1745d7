/*
 * Integration tests for the local file backup plugin, run through PluginHost on temporary data
 * folders against an S3-compatible server that a class fixture starts. Backups builds one plugin
 * instance: it seeds an app folder, writes the settings JSON with the store path filled in, loads
 * the plugin and records every backup event it raises. Tests drive the plugin through Call, which
 * maps "key=value" strings onto the named step's arguments, and inspect results through List, the
 * plugin's backup manifests. A second Backups on the same directory reloads saved state, which
 * several tests use to check that changes persist.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using ModuleShared;
using Newtonsoft.Json;
using PluginHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LocalFileBackupPlugin.Tests
{
    /// <summary>
    /// Runs the S3 server (npm's s3rver) over HTTPS on 127.0.0.1 for the tests, with the stand-in
    /// servers' certificate, which this machine trusts.
    /// </summary>
    public sealed class S3ServerFixture : IDisposable
    {
        private readonly Process server;
        public string Url { get; }

        public S3ServerFixture()
        {
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "All.sln"))) root = root.Parent;
            var stubs = Path.Combine(root.FullName, "stubs");
            // The certificate script runs, and is waited for, on every fixture start, before the
            // server needs the key and certificate.
            Process.Start("sh", new[] { Path.Combine(stubs, "make-cert.sh") }).WaitForExit();
            // npm ci runs only when the s3rver binary is missing, so later runs reuse the
            // installed modules.
            if (!File.Exists(Path.Combine(stubs, "S3", "node_modules", ".bin", "s3rver")))
            {
                Process.Start(new ProcessStartInfo("npm", new[] { "ci", "--no-audit", "--no-fund" }) { WorkingDirectory = Path.Combine(stubs, "S3") }).WaitForExit();
            }

            int port;
            // The probe is disposed at once, which releases the port for the server.
            using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; }
            server = Process.Start(new ProcessStartInfo(Path.Combine(stubs, "S3", "node_modules", ".bin", "s3rver"),
                new[] { "-d", Directory.CreateTempSubdirectory().FullName, "-a", "127.0.0.1", "-p", port.ToString(), "--key", Path.Combine(stubs, "localhost.key"), "--cert", Path.Combine(stubs, "localhost.crt"), "-s" }));
            Url = $"https://127.0.0.1:{port}";
            // Polls up to 100 times, 100 ms apart (about 10 seconds), until a TCP connect
            // succeeds. If none does, the constructor still returns and the failure only shows
            // later, when a request is made.
            for (var i = 0; i < 100; i++)
            {
                try { using var c = new TcpClient("127.0.0.1", port); break; } catch { Thread.Sleep(100); }
            }
        }

        /// <summary>
        /// Kill(true) also ends the server's child processes.
        /// </summary>
        public void Dispose() => server.Kill(true);
    }

    /// <summary>
    /// The plugin as the panel's stand-in loads it, on a data directory and a store of its own.
    /// </summary>
    internal sealed class Backups
    {
        public Host Host;
        public PluginMain Plugin;
        public string App, Store;
        public readonly List<(string Event, BackupActionCompleteEventArgs Args)> Events = new();

        /// <summary>
        /// state and users set the host's starting application state and user list; dir lets a
        /// second instance reopen the folders of an earlier one.
        /// </summary>
        public Backups(object settings, string state = "Running", string users = "", string dir = null)
        {
            dir ??= Directory.CreateTempSubdirectory().FullName;
            App = Path.Combine(dir, "app");
            Store = Path.Combine(dir, "store");
            Directory.CreateDirectory(Path.Combine(App, "sub"));
            // Seed files are written only into a new app folder, so reopening with dir keeps
            // whatever a test changed there.
            if (!File.Exists(Path.Combine(App, "data.txt")))
            {
                File.WriteAllText(Path.Combine(App, "data.txt"), "original");
                File.WriteAllText(Path.Combine(App, "sub", "nested.txt"), "nested");
                File.WriteAllText(Path.Combine(App, "start.sh"), "#!/bin/sh\n");
                // start.sh gets an executable mode, which the archive must record and a restore
                // must bring back.
                File.SetUnixFileMode(Path.Combine(App, "start.sh"), (UnixFileMode)0x1ED);
            }
            var config = Path.Combine(dir, "settings.json");
            // The settings object holds the literal "STORE". Replacing its JSON string form with
            // the serialized store path puts in a properly escaped path.
            File.WriteAllText(config, JsonConvert.SerializeObject(settings).Replace("\"STORE\"", JsonConvert.SerializeObject(Store)));
            Host = new Host(new Dictionary<string, string> { ["config"] = config, ["basedir"] = App, ["state"] = state, ["users"] = users });
            // The cast requires the host to return the plugin's PluginMain type.
            Plugin = (PluginMain)Host.Load("LocalFileBackupPlugin");
            // The handlers are attached after Load, so events raised while loading are not
            // recorded.
            Plugin.BackupStarting += (_, e) => Add("BackupStarting", e);
            Plugin.BackupFailed += (_, e) => Add("BackupFailed", e);
            Plugin.TakeBackupComplete += (_, e) => Add("TakeBackupComplete", e);
            Plugin.ScheduledBackupComplete += (_, e) => Add("ScheduledBackupComplete", e);
            Plugin.RestoreBackupComplete += (_, e) => Add("RestoreBackupComplete", e);
        }

        /// <summary>
        /// Takes the same lock as EventNames, so a read never sees the list halfway through an
        /// update.
        /// </summary>
        private void Add(string name, BackupActionCompleteEventArgs e) { lock (Events) Events.Add((name, e)); }

        public string[] EventNames { get { lock (Events) return Events.Select(e => e.Event).ToArray(); } }

        /// <summary>
        /// Each argument is split at its first "=" only, so values may contain "="; an argument
        /// with no "=" throws, and so does a repeated key in ToDictionary.
        /// </summary>
        public async Task<ActionResult> Call(string step, params string[] args)
            => (ActionResult)await Host.RunAsync(step, args.Select(a => a.Split('=', 2)).ToDictionary(p => p[0], p => p[1]));

        /// <summary>
        /// Null when the plugin assembly has no LocalFileBackupPlugin.WebMethods type. Otherwise it
        /// calls GetBackups through the host API and copies the result, so each access gives a new
        /// list.
        /// </summary>
        public List<BackupManifest> List => Plugin.GetType().Assembly.GetType("LocalFileBackupPlugin.WebMethods") is not null
            ? ((IEnumerable<BackupManifest>)Host.API.InvokeMethod("GetBackups")).ToList() : null;
    }

    public class LocalFileBackupPluginTests : IClassFixture<S3ServerFixture>
    {
        private readonly S3ServerFixture s3;

        public LocalFileBackupPluginTests(S3ServerFixture s3) => this.s3 = s3;

        /// <summary>
        /// Mirrors the plugin's settings shape. StorePath keeps the placeholder STORE until Backups
        /// replaces it, and each call makes a random 12-character bucket name, so tests never share
        /// S3 state. Sizes are in MB, and policy is passed on as the ReplacePolicy number.
        /// </summary>
        private object Settings(int maxCount = 28, int maxIndividualMB = 10140, int policy = 0, bool useS3 = false, int maxTotalMB = 20280) => new
        {
            Storage = new { StorePath = "STORE" },
            Limits = new { MaxBackupCount = maxCount, MaxIndividualSizeMB = maxIndividualMB, MaxTotalSizeMB = maxTotalMB, ReplacePolicy = policy, QuiesceDelay = 0, ShutdownTimeout = 5 },
            Cloud = new { UseS3Storage = useS3, S3ServiceURL = s3.Url, S3ForcePathStyle = true, S3AccessKey = "S3RVER", S3SecretKey = "S3RVER", S3AuthenticationRegion = "us-east-1", S3DisablePayloadSigning = true, S3BucketName = "b" + Guid.NewGuid().ToString("N")[..12] },
        };

        [Fact]
        public async Task TakeBackupArchivesTheDataWithItsManifestAndExecBits()
        {
            var b = new Backups(Settings());
            // The plugin's LocalBackups directory must resolve to the store path taken from the
            // settings.
            Assert.Equal(b.Store, b.Host.Directories.Directories["LocalBackups"].FullName);
            // stderr is swapped for a writer during the backup so the application's log lines can
            // be matched; finally restores it even if the call throws.
            var stderr = Console.Error;
            var log = new StringWriter();
            Console.SetError(log);
            ActionResult task;
            try { task = await b.Call("api.TakeBackup", "Title=First", "Description=desc", "Sticky=false"); }
            finally { Console.SetError(stderr); }
            Assert.True(task.Status, task.Reason);
            Assert.Equal(TaskState.Finished, ((RunningTask)task).State);
            // The application is quiesced while the archive is written.
            Assert.Matches(new System.Text.RegularExpressions.Regex(@"\[app\] Quiesce\n.*Saving archive.*\[app\] DeQuiesce", System.Text.RegularExpressions.RegexOptions.Singleline), log.ToString());
            Assert.Equal(new[] { "BackupStarting", "TakeBackupComplete" }, b.EventNames);

            var manifest = Assert.Single(b.List);
            Assert.Equal(manifest.Id.ToString(), b.Events[1].Args.Id);
            Assert.Equal("First", manifest.Name);
            Assert.Equal("admin", manifest.TakenBy);
            Assert.Equal(DateTimeKind.Utc, manifest.Timestamp.Kind);
            // A bare zip name with no folder part.
            Assert.Matches(@"^[^/]+\.zip$", manifest.Filename);
            Assert.True(manifest.StoredLocally && !manifest.StoredRemotely);
            Assert.Equal(SupportedOS.Linux, manifest.SourceOS);
            // 40 hex characters is the length of a SHA-1 digest.
            Assert.Equal(40, manifest.HashSHA1.Length);

            using (var zip = ZipFile.OpenRead(Path.Combine(b.Store, manifest.Filename)))
            {
                // Entry comments carry the unix flags; a file without the executable bit gets an
                // empty comment.
                Assert.Equal("AMP:unixflags:+x", zip.GetEntry("start.sh").Comment);
                Assert.Equal("", zip.GetEntry("data.txt").Comment);
                Assert.NotNull(zip.GetEntry("sub/nested.txt"));
                // The manifest is also stored inside the zip, which is what lets a refresh rebuild
                // the list from the zips alone.
                var embedded = JsonConvert.DeserializeObject<BackupManifest>(new StreamReader(zip.GetEntry("__AMPBackupManifest.ampjson").Open()).ReadToEnd());
                Assert.Equal(manifest.Id, embedded.Id);
            }

            // A new Backups on the same folder loads the plugin again, checking that the list and
            // its UTC timestamp survive a reload.
            var reloaded = new Backups(Settings(), dir: Path.GetDirectoryName(b.App));
            Assert.Equal(manifest.Id, Assert.Single(reloaded.List).Id);
            Assert.Equal(manifest.Timestamp, reloaded.List[0].Timestamp);
        }

        [Fact]
        public async Task DirtyOnlyBacksUpOnlyAfterAUserJoined()
        {
            var b = new Backups(Settings());
            // With DirtyOnly the first call backs up. Later calls return the shared Success result
            // without a new backup until the application reports a user joining.
            Assert.True((await b.Call("api.TakeBackup", "Title=a", "Description=", "Sticky=false", "DirtyOnly=true")).Status);
            Assert.Single(b.List);
            var clean = await b.Call("api.TakeBackup", "Title=b", "Description=", "Sticky=false", "DirtyOnly=true");
            Assert.Same(ActionResult.Success, clean);
            Assert.Single(b.List);
            b.Host.App.Join("bob");
            Assert.True((await b.Call("api.TakeBackup", "Title=c", "Description=", "Sticky=false", "DirtyOnly=true")).Status);
            Assert.Equal(2, b.List.Count);
        }

        [Fact]
        public async Task BackupsAreRefusedWhileOneRunsAndOverTheLimits()
        {
            var b = new Backups(Settings());
            // 32 << 20 is 32 MiB of random bytes, which do not compress, so the first backup
            // should still be running when the second request comes 300 ms later.
            File.WriteAllBytes(Path.Combine(b.App, "large.bin"), System.Security.Cryptography.RandomNumberGenerator.GetBytes(32 << 20));
            // Calling TakeBackup directly returns the running task without waiting for it.
            var first = (RunningTask)b.Plugin.TakeBackup(new TriggerInfo { Description = "t" });
            await Task.Delay(300);
            var second = b.Plugin.TakeBackup(new TriggerInfo { Description = "t" });
            Assert.Equal("A backup is already in progress.", second.Reason);
            await first.WaitForCompletionAsync();

            var big = new Backups(Settings(maxIndividualMB: 1));
            // A 3 MB file against a 1 MB individual limit must be refused, raise BackupFailed last
            // and leave no manifest.
            File.WriteAllBytes(Path.Combine(big.App, "big.bin"), new byte[3 * 1024 * 1024]);
            var refused = await big.Call("api.TakeBackup", "Title=big", "Description=", "Sticky=false");
            Assert.False(refused.Status);
            Assert.StartsWith("This backup exceeds the size limit for an individual backup.", refused.Reason);
            Assert.Equal("BackupFailed", big.EventNames.Last());
            Assert.Empty(big.List);

            var empty = new Backups(Settings());
            // Deleting every file leaves only empty folders, and the task must then fail with
            // nothing to back up.
            foreach (var file in Directory.GetFiles(empty.App, "*", SearchOption.AllDirectories)) File.Delete(file);
            var none = (RunningTask)await empty.Call("api.TakeBackup", "Title=none", "Description=", "Sticky=false");
            Assert.Equal((TaskState.Failed, false), (none.State, none.Status));
            Assert.StartsWith("No files were found to be backed up.", none.Reason);

            // With maxCount 1 and the default ReplacePolicy 0, a second backup is refused instead
            // of replacing the first.
            var counted = new Backups(Settings(maxCount: 1));
            await counted.Call("api.TakeBackup", "Title=one", "Description=", "Sticky=false");
            var full = await counted.Call("api.TakeBackup", "Title=two", "Description=", "Sticky=false");
            Assert.Equal("You have reached the set backup count limit. Delete some backups before taking a new one.", full.Reason);
        }

        [Fact]
        public async Task TheOldestNonStickyBackupIsCycledOutAtTheCountLimit()
        {
            // With room for two and policy 1, the third backup removes the oldest non-sticky one,
            // "old", while the sticky first backup stays. The list is expected newest first.
            var b = new Backups(Settings(maxCount: 2, policy: 1));
            await b.Call("api.TakeBackup", "Title=sticky", "Description=", "Sticky=true");
            await b.Call("api.TakeBackup", "Title=old", "Description=", "Sticky=false");
            await b.Call("api.TakeBackup", "Title=new", "Description=", "Sticky=false");
            Assert.Equal(new[] { "new", "sticky" }, b.List.Select(m => m.Name));
            Assert.Equal(2, Directory.GetFiles(b.Store, "*.zip").Length);

            // Cycling makes room for the new backup too: 2 + 2 MB stored, 3 MB more under a 5 MB
            // limit, so both old backups go.
            var sized = new Backups(Settings(policy: 2, maxTotalMB: 5));
            File.WriteAllBytes(Path.Combine(sized.App, "large.bin"), new byte[2 << 20]);
            await sized.Call("api.TakeBackup", "Title=first", "Description=", "Sticky=false");
            await sized.Call("api.TakeBackup", "Title=second", "Description=", "Sticky=false");
            File.WriteAllBytes(Path.Combine(sized.App, "large.bin"), new byte[3 << 20]);
            Assert.True((await sized.Call("api.TakeBackup", "Title=third", "Description=", "Sticky=false")).Status);
            Assert.Equal(new[] { "third" }, sized.List.Select(m => m.Name));
        }

        [Fact]
        public async Task RefreshAdoptsAnOrphanZipThroughItsEmbeddedManifest()
        {
            var b = new Backups(Settings());
            await b.Call("api.TakeBackup", "Title=orphan", "Description=", "Sticky=false");
            var id = b.List[0].Id;
            // Overwriting the list file with an empty object drops every manifest, while the zip
            // stays in the store.
            File.WriteAllText(Path.Combine(b.Store, "Backups.json"), "{}");
            // RefreshBackupList rescans the store and reads the manifest embedded in each zip.
            await b.Call("RefreshBackupList");
            Assert.Equal(id, Assert.Single(b.List).Id);
            Assert.Equal("orphan", b.List[0].Name);
        }

        [Fact]
        public async Task StickinessDeletionAndRestoreWorkLocally()
        {
            var b = new Backups(Settings());
            await b.Call("api.TakeBackup", "Title=keep", "Description=", "Sticky=false");
            var id = b.List[0].Id.ToString();
            Assert.True((await b.Call("api.SetBackupSticky", $"BackupId={id}", "Sticky=true")).Status);
            // Stickiness is checked through a reloaded instance, so it must be saved and not only
            // held in memory.
            Assert.True(new Backups(Settings(), dir: Path.GetDirectoryName(b.App)).List[0].Sticky);
            Assert.Equal("The supplied backup ID does not exist.", (await b.Call("api.SetBackupSticky", $"BackupId={Guid.NewGuid()}", "Sticky=true")).Reason);

            // The three changes test different restore behaviour: an overwritten file, an extra
            // file and a deleted executable file.
            File.WriteAllText(Path.Combine(b.App, "data.txt"), "changed");
            File.WriteAllText(Path.Combine(b.App, "extra.txt"), "new file");
            File.Delete(Path.Combine(b.App, "start.sh"));
            // Without DeleteExistingData the restore brings back data.txt, and start.sh with its
            // execute bit, but leaves extra.txt in place.
            Assert.True((await b.Call("api.RestoreBackup", $"BackupId={id}")).Status);
            Assert.Equal("original", File.ReadAllText(Path.Combine(b.App, "data.txt")));
            Assert.True(File.GetUnixFileMode(Path.Combine(b.App, "start.sh")).HasFlag(UnixFileMode.UserExecute));
            Assert.True(File.Exists(Path.Combine(b.App, "extra.txt")));
            Assert.Contains("RestoreBackupComplete", b.EventNames);

            // With DeleteExistingData the app folder is cleared first, so extra.txt goes and the
            // nested file is back.
            Assert.True((await b.Call("api.RestoreBackup", $"BackupId={id}", "DeleteExistingData=true")).Status);
            Assert.False(File.Exists(Path.Combine(b.App, "extra.txt")));
            Assert.Equal("nested", File.ReadAllText(Path.Combine(b.App, "sub", "nested.txt")));

            // Deleting the only copy removes the manifest as well as the zip, unlike the S3 case,
            // where the manifest stays.
            await b.Call("api.DeleteLocalBackup", $"BackupId={id}");
            Assert.Empty(b.List);
            Assert.Empty(Directory.GetFiles(b.Store, "*.zip"));
        }

        [Fact]
        public async Task BackupsTravelToS3AndBack()
        {
            var settings = Settings(useS3: true);
            var b = new Backups(settings);
            // Local=true and S3=true store the archive in both places.
            Assert.True((await b.Call("api.TakeBackup", "Title=both", "Description=", "Sticky=false", "Local=true", "S3=true")).Status);
            var manifest = b.List[0];
            Assert.True(manifest.StoredLocally && manifest.StoredRemotely);
            var id = manifest.Id.ToString();

            // Deleting the local copy of a remote backup keeps its manifest, now marked as remote
            // only.
            await b.Call("api.DeleteLocalBackup", $"BackupId={id}");
            Assert.True(b.List[0].StoredRemotely && !b.List[0].StoredLocally);

            File.WriteAllText(Path.Combine(b.App, "data.txt"), "changed");
            // The restore has to fetch the remote-only archive, because no local zip is left.
            Assert.True((await b.Call("api.RestoreBackup", $"BackupId={id}")).Status);
            Assert.Equal("original", File.ReadAllText(Path.Combine(b.App, "data.txt")));
            // The download for the restore is removed again, and the backup stays remote only.
            Assert.False(b.List[0].StoredLocally);
            Assert.Empty(Directory.GetFiles(b.Store, "*.zip"));

            // A second instance on the same folder reuses the same settings object, and so the
            // same bucket name, and reopens the saved manifests.
            var again = new Backups(settings, dir: Path.GetDirectoryName(b.App));
            var download = await again.Call("api.DownloadFromS3", $"BackupId={id}");
            Assert.True(download.Status, download.Reason);
            Assert.True(File.Exists(Path.Combine(again.Store, manifest.Filename)));
            using (var zip = ZipFile.OpenRead(Path.Combine(again.Store, manifest.Filename))) Assert.NotNull(zip.GetEntry("data.txt"));

            // Deleting from S3 and uploading again turn the remote flag off and back on for the
            // same backup.
            Assert.True((await again.Call("api.DeleteFromS3", $"BackupId={id}")).Status);
            Assert.False(again.List[0].StoredRemotely);
            Assert.True((await again.Call("api.UploadToS3", $"BackupId={id}")).Status);
            Assert.True(again.List[0].StoredRemotely);

            // Local=false stores the new backup in S3 only.
            var remoteOnly = await b.Call("api.TakeBackup", "Title=remote", "Description=", "Sticky=false", "Local=false", "S3=true");
            Assert.True(remoteOnly.Status);
            var remote = b.List.Single(m => m.Name == "remote");
            Assert.True(remote.StoredRemotely && !remote.StoredLocally);

            // With S3 off, a backup asked to be remote only keeps its local copy.
            var noCloud = new Backups(Settings());
            Assert.True((await noCloud.Call("api.TakeBackup", "Title=kept", "Description=", "Sticky=false", "Local=false", "S3=true")).Status);
            Assert.True(Assert.Single(noCloud.List).StoredLocally);
            Assert.Single(Directory.GetFiles(noCloud.Store, "*.zip"));
        }

        [Fact]
        public async Task ScheduledTasksBackUpRestoreAndStopTheApplication()
        {
            var b = new Backups(Settings());
            // Steps without the api. prefix are the scheduled tasks; their backups raise
            // ScheduledBackupComplete and are marked as created automatically.
            Assert.True((await b.Call("TakeBackup")).Status);
            Assert.Contains("ScheduledBackupComplete", b.EventNames);
            Assert.True(b.List[0].CreatedAutomatically);
            Assert.True((await b.Call("TakeStickyBackup")).Status);
            Assert.Single(b.List, m => m.Sticky);

            Assert.Equal("The supplied backup ID is not a valid GUID.", (await b.Call("RestoreBackup", "BackupId=nope")).Reason);
            File.WriteAllText(Path.Combine(b.App, "data.txt"), "changed");
            Assert.True((await b.Call("RestoreBackup", $"BackupId={b.List[0].Id}")).Status);
            // Unlike the api restore, the restored file is read only after a one-second wait.
            await Task.Delay(1000);
            Assert.Equal("original", File.ReadAllText(Path.Combine(b.App, "data.txt")));

            var states = new List<ApplicationState>();
            // Recording state changes from this point captures the stop and restart around the
            // backup taken while down.
            b.Host.App.StateChanged += (_, e) => states.Add(e.NextState);
            var whileDown = (RunningTask)await b.Call("TakeBackupWhileDown", "RestartEvenIfNotRunning=false");
            Assert.Equal(TaskState.Finished, whileDown.State);
            Assert.Equal(new[] { ApplicationState.Stopped, ApplicationState.Running }, states);
            // Three backups in all: the scheduled one, the sticky one and the one taken while
            // down.
            Assert.Equal(3, b.List.Count);

            // An application that starts Stopped stays stopped after the backup unless
            // RestartEvenIfNotRunning is true.
            var stopped = new Backups(Settings(), state: "Stopped");
            await stopped.Call("TakeBackupWhileDown", "RestartEvenIfNotRunning=false");
            Assert.Equal(ApplicationState.Stopped, stopped.Host.App.State);
            Assert.Single(stopped.List);
            await stopped.Call("TakeBackupWhileDown", "RestartEvenIfNotRunning=true");
            Assert.Equal(ApplicationState.Running, stopped.Host.App.State);
        }
    }
}
