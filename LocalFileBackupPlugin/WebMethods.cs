/*
 * Exposes the backup operations as JSON API methods, each requiring one BackupPermissions value
 * and each handing off to the shared BackupProvider. Restore and stickiness look up the manifest
 * by id in provider.BackupList and return a failure message when it is not found. The delete and
 * S3 transfer calls pass the id straight to the provider. TakeBackup builds the manifest here, so
 * API callers and PluginMain's scheduled tasks share the same naming and user defaults.
 */
using System.ComponentModel;

namespace LocalFileBackupPlugin;

public class WebMethods : WebMethodsBase
{
    private readonly BackupProvider provider;
    private readonly string moduleName;
    private readonly ILogger log;
    private readonly IRunningTasksManager tasks;

    public WebMethods(BackupProvider provider, string moduleName, ILogger log, IRunningTasksManager tasks)
    {
        this.provider = provider;
        this.moduleName = moduleName;
        this.log = log;
        this.tasks = tasks;
    }
    
    [JSONMethod, RequiresPermissions(BackupPermissions.ViewBackupsList)]
    public void RefreshBackupList()
    {
        provider.RefreshBackupList();
    }

    [JSONMethod, RequiresPermissions(BackupPermissions.TransferBackup)]
    public RunningTask UploadToS3(Guid BackupId)
    {
        return provider.UploadToS3(BackupId);
    }

    [JSONMethod, RequiresPermissions(BackupPermissions.TransferBackup)]
    public RunningTask DownloadFromS3(Guid BackupId)
    {
        return provider.DownloadFromS3(BackupId);
    }

    [JSONMethod, RequiresPermissions(BackupPermissions.DeleteBackup)]
    public Task<ActionResult> DeleteFromS3(Guid BackupId)
    {
        return provider.DeleteS3Backup(BackupId);
    }

    [JSONMethod, RequiresPermissions(BackupPermissions.ViewBackupsList)]
    public IEnumerable<BackupManifest> GetBackups()
    {
        return provider.BackupList;
    }

    [JSONMethod, RequiresPermissions(BackupPermissions.RestoreBackup)]
    public ActionResult RestoreBackup(Guid BackupId, bool DeleteExistingData = false)
    {
        // Searches the provider's current list in order; an id that is not found returns a
        // failure, and the provider is never asked to restore.
        var backup = provider.BackupList.FirstOrDefault(l => l.Id.Equals(BackupId));

        if (backup is null)
        {
            return ActionResult.FailureReason("The supplied backup ID does not exist.");
        }

        return provider.RestoreBackup(backup, DeleteExistingData);
    }

    [JSONMethod, RequiresPermissions(BackupPermissions.DeleteBackup)]
    public void DeleteLocalBackup(Guid BackupId)
    {
        provider.DeleteLocalBackup(BackupId);
    }

    [JSONMethod, RequiresPermissions(BackupPermissions.ToggleStickiness)]
    public ActionResult SetBackupSticky(Guid BackupId, bool Sticky)
    {
        var backup = provider.BackupList.FirstOrDefault(l => l.Id.Equals(BackupId));
        
        if (backup is null)
        {
            return ActionResult.FailureReason("The supplied backup ID does not exist.");
        }

        // Stickiness is changed on the manifest object found in the list, not looked up again by
        // id.
        provider.SetBackupSticky(backup, Sticky);
        return ActionResult.Success;
    }


    [JSONMethod, RequiresPermissions(BackupPermissions.CreateBackup)]
    public ActionResult TakeBackup(string Title, string Description, bool Sticky, bool Local = true, bool S3 = false, bool WasCreatedAutomatically = false, bool DirtyOnly = false)
    {
        // At least one destination is needed: Local=false with S3=false becomes a local-only
        // backup instead of an error.
        if (!Local && !S3)
        {
            Local = true;
        }
        
        // A blank or whitespace-only title becomes Manual Backup, and when there is no current
        // session user, TakenBy is SYSTEM.
        var manifest = new BackupManifest
        {
            Name = string.IsNullOrWhiteSpace(Title) ? "Manual Backup" : Title,
            Description = Description,
            TakenBy = AmpSession.Current?.Username ?? "SYSTEM",
            Sticky = Sticky,
            ModuleName = moduleName,
            CreatedAutomatically = WasCreatedAutomatically
        };
        
        // DirtyOnly is passed through for the provider to act on. The ActionResult returned may be
        // a RunningTask, and PluginMain.TakeBackupWhileDown waits on it.
        return provider.TakeBackup(manifest, Local, S3, DirtyOnly);
    }

    /// <summary>
    /// Each member names a permission checked through RequiresPermissions on the methods above,
    /// grouped under the Backups node.
    /// </summary>
    [PermissionNodeName("Backups")]
    public enum BackupPermissions
    {
        ViewBackupsList,
        CreateBackup,
        DeleteBackup,
        RestoreBackup,
        ToggleStickiness,
        ArchiveBackup,
        TransferBackup,
    }
}
