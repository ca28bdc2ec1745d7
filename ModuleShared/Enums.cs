using System;

namespace ModuleShared
{
    /// <summary>
    /// States of the managed application. Offline is the name some plugins use for Stopped.
    /// </summary>
    public enum ApplicationState
    {
        Stopped = 0,
        Offline = Stopped,
        Running,
        Missing,
        Indeterminate,
    }

    /// <summary>
    /// States of a RunningTask. Running (0) has not ended. Completed, Error and Stopped are the
    /// names some plugins use for Finished, Failed and Cancelled.
    /// </summary>
    public enum TaskState
    {
        Running = 0,
        Finished,
        Completed = Finished,
        Failed,
        Error = Failed,
        Cancelled,
        Stopped = Cancelled,
        TimedOut,
        UserActionRequired,
        PendingCancellation,
    }

    public enum LogLevels
    {
        Activity,
        Chat,
        Console,
        Debug,
        Dev,
        Error,
        Fatal,
        Info,
        Notice,
        Warning,
    }

    public enum PortProtocol
    {
        TCP,
        UDP,
        Both,
    }

    [Flags]
    public enum PlatformFeatures
    {
        None = 0,
        RunningInContainer = 1,
        MemoryLimit = 2,
        HostModeNetworking = 4,
        ContainedNetworking = 8,
    }

    public enum SupportedOS
    {
        Windows,
        Linux,
        MacOS,
        BSD,
    }

    public enum Architecture
    {
        Unknown,
        x86_64,
        aarch64,
    }

    public enum VirtualizationType
    {
        None,
        Docker,
        Podman,
    }

    public enum MonitorMethod
    {
        FileSystemWatcher,
        PollInterval,
        EventLog,
    }

    public enum LicenceFeatures
    {
        CommercialUsage,
        CommercialBypass,
    }

    public enum AMPReleaseStreams
    {
        Mainline,
    }

    public enum ScheduleEnabledState
    {
        Enabled,
        Disabled,
    }

    public enum ScheduleErrorBehaviour
    {
        Normal,
    }
}
