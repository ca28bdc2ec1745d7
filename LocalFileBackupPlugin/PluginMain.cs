/*
 * Hosts the backup plugin. The constructor loads Settings, picks the origin directory and builds
 * one BackupProvider, which it shares with the WebMethods API layer. Provider events are turned
 * into the plugin's own schedulable events, each carrying a BackupActionCompleteEventArgs built
 * from the provider's manifest. Init hands the API methods to the host, registers the provider as
 * a feature and then initialises it; PostInit can also expose the backup store path through the
 * virtual directory service. The schedulable tasks all go through WebMethods, so scheduled backups
 * get the same defaults and checks as manual ones.
 */
namespace LocalFileBackupPlugin;

public sealed class PluginMain : AMPPlugin, IDisposable
{
    private readonly BackupProvider provider;
    private readonly IFeatureManager features;
    private readonly ILogger log;
    private readonly Settings settings;
    private readonly WebMethods methods;
    private readonly IRunningTasksManager tasks;
    private readonly IApplicationWrapper app;
    private IVirtualDirectoryService? vds;

    public PluginMain(ILogger log, IConfigSerializer config, IPlatformInfo currentPlatform, IRunningTasksManager tasks,
        IFeatureManager features, IApplicationWrapper app, IPluginMessagePusher messages, IAMPInstanceInfo instanceInfo)
    {
        // The null-forgiving operator treats the loaded Settings as present; every later settings
        // read in this class depends on it.
        settings = config.Load<Settings>()!;
        // With OverrideOriginDirectory off, backups come from the application's base directory and
        // OriginDirectory is ignored, even if it is set.
        var backupOriginPath = settings.Storage.OverrideOriginDirectory ? settings.Storage.OriginDirectory : app.BaseDirectory;
        provider = new BackupProvider(settings, backupOriginPath, tasks, messages, log, app, currentPlatform, instanceInfo);
        this.features = features;
        this.log = log;
        this.tasks = tasks;
        this.app = app;
        // The application type's namespace becomes the module name that WebMethods.TakeBackup
        // stamps on every manifest it creates.
        methods = new WebMethods(provider, app.GetType().Namespace, log, tasks);

        // Only Archive and Restore completions are forwarded; TransferRemote and TransferLocal
        // completions match no case and raise nothing.
        provider.BackupActionComplete += (_, e) =>
        {
            switch (e.Action)
            {
                case BackupAction.Archive:
                    TakeBackupComplete?.Invoke(this, new BackupActionCompleteEventArgs(e.Manifest));

                    // An automatic archive raises TakeBackupComplete first and then
                    // ScheduledBackupComplete, so a listener on both events sees that backup
                    // twice.
                    if (e.Manifest.CreatedAutomatically)
                    {
                        ScheduledBackupComplete?.Invoke(this, new BackupActionCompleteEventArgs(e.Manifest));
                    }
                    break;
                case BackupAction.Restore:
                    RestoreBackupComplete?.Invoke(this, new BackupActionCompleteEventArgs(e.Manifest));
                    break;
            }
        };

        // Starting and failure are forwarded for every action kind, and unlike completions they
        // pass on the provider's reason text.
        provider.BackupActionStarting +=
            (_, e) => BackupStarting?.Invoke(this, new BackupActionCompleteEventArgs(e.Manifest, e.Reason));

        provider.BackupActionFailed +=
            (_, e) => BackupFailed?.Invoke(this, new BackupActionCompleteEventArgs(e.Manifest, e.Reason));
    }


    [ScheduleableEvent("A backup has started.")]
    public event EventHandler<BackupActionCompleteEventArgs>? BackupStarting;

    [ScheduleableEvent("A backup has failed.")]
    public event EventHandler<BackupActionCompleteEventArgs>? BackupFailed;

    [ScheduleableEvent("A backup finishes archiving.")]
    public event EventHandler<BackupActionCompleteEventArgs>? TakeBackupComplete;

    [ScheduleableEvent("A scheduled backup finishes archiving.")]
    public event EventHandler<BackupActionCompleteEventArgs>? ScheduledBackupComplete;

    [ScheduleableEvent("A backup finishes restoring.")]
    public event EventHandler<BackupActionCompleteEventArgs>? RestoreBackupComplete;

    public override bool HasFrontendContent => true;

    public override IEnumerable<SettingStore> SettingStores => [settings];

    public override void Init(out WebMethodsBase APIMethods)
    {
        // The provider is registered as a feature before its own Init runs.
        APIMethods = methods;
        features.RegisterFeature(provider);

        provider.Init();
    }

    [ScheduleableTask("Take a backup", "Backups")]
    public ActionResult TakeBackup(TriggerInfo source,
        [ParameterDescription("Whether to store the backup locally.")] bool Local = true,
        [ParameterDescription("Whether to store the backup in S3.")] bool S3 = false,
        [ParameterDescription("A 'sticky' backup will not be automatically deleted by retention policies.")] bool Sticky = false,
        [ParameterDescription("A server is 'dirty' if AMP sees a player join since the last time a backup was taken or if the instance has been fully restarted.")] bool DirtyOnly = false)
    {
        // Passing true for WasCreatedAutomatically marks the manifest as automatic, so its
        // completion also raises ScheduledBackupComplete. A call with Local and S3 both false
        // still produces a local backup.
        return methods.TakeBackup("Scheduled Backup", source.Description, Sticky, Local, S3, true, DirtyOnly);
    }

    [ScheduleableTask("Take a sticky backup", "Backups")]
    [Obsolete("This method is deprecated, use TakeBackup instead.")]
    public ActionResult TakeStickyBackup(TriggerInfo source, bool Local = true, bool S3 = false, bool DirtyOnly = false)
    {
        return methods.TakeBackup("Scheduled Backup", source.Description, true, Local, S3, true, DirtyOnly);
    }

    [ScheduleableTask("Restore a backup", "Backups")]
    public ActionResult RestoreBackup(string BackupId)
    {
        if (!Guid.TryParse(BackupId, out var id))
        {
            // A malformed id fails here, before any lookup. A well-formed but unknown id is
            // rejected by WebMethods.RestoreBackup instead. This path always keeps existing data,
            // because DeleteExistingData stays false.
            return ActionResult.FailureReason("The supplied backup ID is not a valid GUID.");
        }

        return methods.RestoreBackup(id);
    }

    [ScheduleableTask("Shut the server down, take a backup, and start it up again.", "Backups")]
    public ActionResult TakeBackupWhileDown(TriggerInfo source,
        [ParameterDescription("Whether to restart the server even if it's not running.")] bool RestartEvenIfNotRunning, [ParameterDescription("Whether to store the backup locally.")]
        bool Local = true,
        [ParameterDescription("Whether to store the backup in S3.")] bool S3 = false,
        [ParameterDescription("A 'sticky' backup will not be automatically deleted by retention policies.")] bool Sticky = false,
        [ParameterDescription("A server is 'dirty' if AMP sees a player join since the last time a backup was taken or if the instance has been fully restarted.")] bool DirtyOnly = false)
    {
        return tasks.RunAsync(async task =>
        {
            // Captured before stopping, because once the stop has run the state can no longer show
            // whether a restart is wanted.
            var wasRunning = app.State is ApplicationState.Running;

            if (app.State != ApplicationState.Offline)
            {
                // ShutdownTimeout is in seconds and is multiplied by 1000, so the default 60
                // passes 60000, i.e. milliseconds.
                await app.StopAndWaitAsync(settings.Limits.ShutdownTimeout * 1000);
            }

            // Only a RunningTask result is awaited. Any other result, such as a failure, skips the
            // wait and the restart step follows at once.
            if (methods.TakeBackup("Scheduled Backup", source.Description, Sticky, Local, S3, true, DirtyOnly) is RunningTask taskInstance)
            {
                await taskInstance.WaitForCompletionAsync();
            }

            if (wasRunning || RestartEvenIfNotRunning)
            {
                app.Start();
            }

            // The wrapper task is marked completed whether or not the backup itself succeeded.
            task.End(TaskState.Completed);
        });
    }

    public override void PostInit()
    {
        // With UseVDS off, vds stays null and no directory is registered.
        if (settings.Storage.UseVDS)
        {
            vds = features.RequestFeature<IVirtualDirectoryService>();

            try
            {
                // Registration errors, such as a badly formed StoragePath, are logged and not
                // rethrown, so PostInit still returns normally.
                vds?.RegisterDirectory("LocalBackups", new DirectoryInfo(provider.StoragePath));
            }
            catch (Exception e)
            {
                log.Error($"Unable to add default directory store of {provider.StoragePath} (is the path format valid?) - {e.Message}");
                log.WriteExceptionDebug(e);
            }
        }
    }

    public void Dispose()
    {
        // The plugin owns the provider, so disposing the plugin disposes it.
        provider.Dispose();
    }
}
