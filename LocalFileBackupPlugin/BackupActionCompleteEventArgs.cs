/*
 * Wraps a backup manifest for plugin events and exposes only three of its values: the id as a
 * string, the filename and the automatic flag. It also carries an optional reason, which defaults
 * to empty.
 */
namespace LocalFileBackupPlugin;

public class BackupActionCompleteEventArgs : EventArgs
{
    public BackupActionCompleteEventArgs(BackupManifest manifest, string reason = "")
    {
        Manifest = manifest;
        Reason = reason;
    }

    private BackupManifest Manifest { get; }
    public string Reason { get; }
    public string Id => Manifest.Id.ToString();
    public string Filename => Manifest.Filename;
    public bool WasCreatedAutomatically => Manifest.CreatedAutomatically;
}
