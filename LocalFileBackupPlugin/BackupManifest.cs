using Newtonsoft.Json;

namespace LocalFileBackupPlugin;

/// <summary>
/// Describes one backup: kept in Backups.json, embedded in its zip and stored beside it on S3. A new
/// manifest gets its id, its UTC time and a unique zip file name when it is created; a manifest read
/// back from JSON takes the stored values instead.
/// </summary>
public class BackupManifest
{
    public BackupManifest()
    {
        Id = Guid.NewGuid();
        Timestamp = DateTime.UtcNow;
        Filename = $"{Id}.zip";
    }

    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string? TakenBy { get; set; }
    public string? ModuleName { get; set; }
    public bool Sticky { get; set; }
    public bool CreatedAutomatically { get; set; }
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// The zip's bare file name in the store, and its key on S3.
    /// </summary>
    public string Filename { get; set; }

    public bool StoredLocally { get; set; }
    public bool StoredRemotely { get; set; }

    /// <summary>
    /// Size of the files before compression.
    /// </summary>
    public long TotalSizeBytes { get; set; }
    public long CompressedSizeBytes { get; set; }
    public string? HashSHA1 { get; set; }
    public SupportedOS SourceOS { get; set; }

    /// <summary>
    /// The backup this one was taken on top of, if any.
    /// </summary>
    public Guid? ParentManifest { get; set; }
}
