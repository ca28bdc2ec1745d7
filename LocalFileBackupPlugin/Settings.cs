/*
 * Defines the stored configuration tree that PluginMain loads at start-up, made of nested section
 * stores for local limits, storage paths and S3 options. Fields marked WebSetting carry the label,
 * description and order used for display. Some fields have no such attribute, including
 * MaxDirectoryTraversalDepth and every field in StorageSettings. Both the local and the S3 limits
 * use the same replacement-policy enum, and all size limits are whole megabytes.
 */
using System.Configuration;
using System.ComponentModel;
using System.IO.Compression;

namespace LocalFileBackupPlugin;

[Description("Backups")]
public class Settings : SettingStore
{
    public BackupLimits Limits = new();
    public StorageSettings Storage = new();
    public CloudStorageSettings Cloud = new();
    /// <summary>
    /// Used by both ReplacePolicy and ReplaceS3Policy. Each member's display text describes how a
    /// full store is handled, from skipping the backup to deleting as many old backups as needed.
    /// </summary>
    public enum BackupReplacePolicy
    {
        [EnumDisplayName("Do Nothing", "Backups will be skipped entirely if there isn't enough free space, and backups must be periodically deleted manually.")]
        DoNothing,
        [EnumDisplayName("Delete Single Oldest", "Only deletes the oldest backup. If this isn't enough to make space, no backup is taken and no deletion occurs.")]
        ReplaceOldest,
        [EnumDisplayName("Delete Multiple", "Keeps deleting as many backups as are necessary to make room for a new one. If the new backup is larger than the total backup limit, no deletion or backup takes place.")]
        KeepDeleting,
    }

    /// <summary>
    /// Only S3UploadMode uses this enum, and that field is marked obsolete in favour of the S3 size
    /// and count limits.
    /// </summary>
    public enum S3UtilisationMode
    {
        [EnumDisplayName("Upload all backups")]
        UploadAllBackups,
        [EnumDisplayName("Manual only")]
        Manual
    }

    /// <summary>
    /// None is the first member and so the enum's default value, while the S3StorageClass field
    /// starts as Standard instead.
    /// </summary>
    public enum S3StorageClasses
    {
        None,
        Standard,
        IntelligentTiering,
        OneZoneInfrequentAccess,
        Glacier,
        DeepArchive,
#pragma warning disable CS1591
        StandardInfrequentAccess,
        ReducedRedundancy,
        Snow,
        Outposts,
        GlacierInstantRetrieval,
#pragma warning restore CS1591
    }

    [Description("Backups"), SettingsGroupName("Local:storage")]
    public class BackupLimits : SettingSectionStore
    {
        /// <summary>
        /// When this field is left unset it defaults to DoNothing, the enum's first member.
        /// </summary>
        [WebSetting("Backup Replacement Policy", "What action should be taken if the backup limit is reached and a new backup is started", Order = 0)]
        public BackupReplacePolicy ReplacePolicy;

        /// <summary>
        /// This is System.IO.Compression's CompressionLevel; when left unset it takes the zero
        /// member, Optimal.
        /// </summary>
        [WebSetting("Backup Compression Level", "What level of compression to apply to newly created backups. Lower levels of compressison require less CPU time to create and extract, but result in larger files.", Order = 2)]
        public CompressionLevel CompressionLevel;
        
        [WebSetting("Use Smart Backup Exclusions", "If enabled and supported by the current application, files that were present immediately after the first time the application was installed are automatically excluded from backups.", Order = 1)]
        public bool UseAutomaticExclusions;
        
        /// <summary>
        /// Caps the combined size of local backups. MaxIndividualSizeMB below measures one backup
        /// uncompressed, so the two limits are on different scales.
        /// </summary>
        [WebSetting("Backup Space Limit (MB)", "The maximum amount of disk space to allow for all locally stored backups", options: "MB")]
        public int MaxTotalSizeMB = 20280;

        [WebSetting("Individual Backup Limit (MB)", "The maximum amount of disk space (uncompressed) to allow for a single backup", options: "MB")]
        public int MaxIndividualSizeMB = 10140;

        [WebSetting("Backup Count Limit", "The maximum number of backups to store irrespective of size", options: "backups")]
        public int MaxBackupCount = 28;

        /// <summary>
        /// Unlike the fields around it, this has no WebSetting attribute; it defaults to 8.
        /// </summary>
        public int MaxDirectoryTraversalDepth = 8;

        /// <summary>
        /// Given in seconds; PluginMain.TakeBackupWhileDown multiplies it by 1000 before the stop
        /// call.
        /// </summary>
        [WebSetting("Stop-and-Go Shutdown Timeout", "The maximum amount of time to wait for the application to shut down before forcibly stopping it.", options: "seconds")]
        public int ShutdownTimeout = 60;

        [WebSetting("Quiesce delay", "How long to wait after asking the application to stop writing data before taking the backup. This is to allow the application to finish writing any data it has in memory.", options: "seconds")]
        public int QuiesceDelay = 5;
    }

    [Description("Backups"), SettingsGroupName("Cloud:cloud_sync")]
    public class CloudStorageSettings : SettingSectionStore
    {
        [WebSetting("Use S3 Storage for Backups", "If enabled, AMP will be able to upload backups to any S3 compatible storage service.", Order = 0)]
        public bool UseS3Storage;

        [WebSetting("S3 Service URL", "Endpoint for your S3 compatible service. Must be prefixed with http:// or https://", Order = 2)]
        public string S3ServiceURL = "";

        [WebSetting("Force Path Style", "If enabled, the S3 client will use path style URLs for all requests. This is required for some S3 compatible services.", Order = 10)]
        public bool S3ForcePathStyle;

        [WebSetting("S3 Authentication Region", "Optional - Some S3 compatible services require a region to be specified for authentication.", Order = 10)]
        public string S3AuthenticationRegion = "";

        /// <summary>
        /// Recomputed from S3BucketName on each read, turning underscores into hyphens, which
        /// bucket names allow: my_bucket becomes my-bucket. No other part of the name is changed.
        /// </summary>
        public string SanitisedBucketName => S3BucketName.Replace("_", "-");

        /// <summary>
        /// What level of utilization to S3 should there be for the instance.
        /// </summary>
        [Obsolete("This setting is no longer used. It has been replaced by the S3 max limits.")]
        public S3UtilisationMode S3UploadMode;

        /// <summary>
        /// Configures what action should be taken when an upload to S3 would put the instance
        /// over the defined S3 limits.
        /// </summary>
        [WebSetting("S3 Backup Replacement Policy", "What action should be taken if the backup limit is reached and a new backup is started", Order = 1)]
        public BackupReplacePolicy ReplaceS3Policy;

        /// <summary>
        /// Should payload signing be disabled (Some providers don't support it and cause uploads to fail).
        /// </summary>
        [WebSetting("Disable S3 Payload Signing", "Required for some providers (Such as Cloudflare R2) - Disables the data integrity check on uploaded backups.", Order = 10)]
        public bool S3DisablePayloadSigning;

        /// <summary>
        /// Read through SanitisedBucketName, so underscores typed here end up as hyphens.
        /// </summary>
        [WebSetting("S3 Bucket Name", "The name of the bucket to be used for this instances backups. Use different buckets for different instances. Naming rules: 3 to 63 characters long. Lowercase letters, numbers, periods (.), and hyphens (-). Begins and ends with a letter or number.", Order = 10)]
        public string S3BucketName = "ampbackups";

        /// <summary>
        /// Both keys are marked StoreEncrypted, are entered as password inputs and default to
        /// empty.
        /// </summary>
        [StoreEncrypted]
        [WebSetting("S3 Access Key", "Your access key for your chosen S3 service", inputType: "Password", Order = 10)]
        public string S3AccessKey = "";

        [StoreEncrypted]
        [WebSetting("S3 Secret Key", "Your secret key for your chosen S3 service", inputType: "Password", Order = 10)]
        public string S3SecretKey = "";

        /// <summary>
        /// The S3 limits follow the local ones with larger defaults: 251904 MB and 256 backups,
        /// against 20280 MB and 28 backups locally. The per-backup cap of 10140 MB is the same in
        /// both.
        /// </summary>
        [WebSetting("S3 Backup Space Limit (MB)", "The maximum amount of disk space to allow for all S3 stored backups", options: "MB")]
        public int S3MaxTotalSizeMB = 251904;

        [WebSetting("S3 Individual Backup Limit (MB)", "The maximum amount of disk space (uncompressed) to allow for a single S3 backup", options: "MB")]
        public int S3MaxIndividualSizeMB = 10140;

        [WebSetting("S3 Backup Count Limit", "The maximum number of S3 backups to store irrespective of size", options: "backups")]
        public int S3MaxBackupCount = 256;

        /// <summary>
        /// Defaults to Standard rather than to the enum's None member.
        /// </summary>
        [WebSetting("S3 Storage Class", "Which storage classification to use for uploaded backups. Determines the cost and access limitations of the uploaded object.", Order = 10)]
        public S3StorageClasses S3StorageClass = S3StorageClasses.Standard;
    }

    /// <summary>
    /// Unlike the other two sections, this has no Description or SettingsGroupName attribute and no
    /// WebSetting fields.
    /// </summary>
    public class StorageSettings : SettingSectionStore
    {
        public bool OverrideOriginDirectory;
        /// <summary>
        /// A relative default; PluginMain registers provider.StoragePath with the virtual directory
        /// service, not this raw value.
        /// </summary>
        public string StorePath = "./Backups/";
        /// <summary>
        /// Used only when OverrideOriginDirectory is true; otherwise PluginMain uses the
        /// application's base directory.
        /// </summary>
        public string OriginDirectory = "";
        /// <summary>
        /// On by default, which makes PostInit request the virtual directory service and register
        /// the backup store.
        /// </summary>
        public bool UseVDS = true;
    }
}
