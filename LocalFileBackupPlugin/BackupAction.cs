/*
 * Names the four backup operations; PluginMain raises completion events only for Archive and
 * Restore.
 */
using System.IO.Compression;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.Runtime;
using System.Net.Http;

namespace LocalFileBackupPlugin
{
    public enum BackupAction
    {
        Archive,
        Restore,
        TransferRemote,
        TransferLocal
    }
}
