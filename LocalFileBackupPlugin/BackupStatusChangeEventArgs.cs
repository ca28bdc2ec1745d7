/*
 * Carries to status-change handlers the manifest of the backup concerned, the action taken on it,
 * and a reason that is empty unless one is given.
 */
namespace LocalFileBackupPlugin;

public class BackupStatusChangeEventArgs : EventArgs
{
    public BackupStatusChangeEventArgs(BackupManifest manifest, BackupAction action, string reason = "")
    {
        Manifest = manifest;
        Action = action;
        Reason = reason;
    }

    public BackupManifest Manifest { get; }
    public BackupAction Action { get; }
    public string Reason { get; }
}
