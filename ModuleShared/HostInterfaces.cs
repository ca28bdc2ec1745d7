/*
 * Declares the host services a plugin works through: logging, the managed application with its
 * users and console, platform and instance facts, running tasks, auditing, a feature registry,
 * virtual directories, configuration loading and permission metadata. Three of these interfaces
 * declare no members at all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace ModuleShared
{
    /// <summary>
    /// Contracts between the panel and its plugins. The panel that loads a plugin hands in their
    /// implementations through the plugin's constructor.
    /// </summary>
    public interface ILogger
    {
        event EventHandler<LogEventArgs> MessageLogged;

        /// <summary>
        /// Each level has a RawString and a FormattableString overload, so callers can pass either
        /// kind of message.
        /// </summary>
        void Activity(RawString message);
        void Activity(FormattableString message);
        /// <summary>
        /// Chat also takes who said the message.
        /// </summary>
        void Chat(string who, RawString message);
        void Chat(string who, FormattableString message);
        void Debug(RawString message);
        void Debug(FormattableString message);
        void Developer(RawString message);
        void Developer(FormattableString message);
        void Error(RawString message);
        void Error(FormattableString message);
        void Info(RawString message);
        void Info(FormattableString message);
        void Notice(RawString message);
        void Notice(FormattableString message);
        void Warning(RawString message);
        void Warning(FormattableString message);
        void Fatal(RawString message);
        void Fatal(FormattableString message);
        void ConsoleOutput(RawString message);
        void ConsoleOutput(FormattableString message);
        /// <summary>
        /// DefaultValue is empty and Hidden is false unless the caller gives them.
        /// </summary>
        string Query(string Prompt, string DefaultValue = "", bool Hidden = false);
        void SetContext(string Name);
    }

    /// <summary>
    /// The application (game server) that the panel manages.
    /// </summary>
    public interface IApplicationWrapper
    {
        ApplicationState State { get; }
        event EventHandler<ApplicationStateChangeEventArgs> StateChanged;
        string BaseDirectory { get; }
        ActionResult Start();
        ActionResult Stop();
        ActionResult Restart();
        ActionResult Kill();
        /// <summary>
        /// Update may return null, so a caller checks the result before tracking the task.
        /// </summary>
        RunningTask? Update();
        Task<ApplicationState> WaitForStateAsync(params ApplicationState[] States);
        int GetCPUUsage();
        int GetRAMUsage();
        int MaxRAMUsage { get; }
        TimeSpan Uptime { get; }
    }

    public interface IHasSimpleUserList
    {
        /// <summary>
        /// Users and MaxUsers sit beside the join and leave events, so a reader can either poll the
        /// list or follow the changes.
        /// </summary>
        List<SimpleUser> Users { get; }
        int MaxUsers { get; }
        event EventHandler<UserEventArgs> UserJoins;
        event EventHandler<UserEventArgs> UserLeaves;
    }

    public interface IHasWriteableConsole
    {
        /// <summary>
        /// Sends a line of input to the application's console.
        /// </summary>
        void WriteLine(string message);
    }

    public interface IHasReadableConsole
    {
    }

    /// <summary>
    /// An application that can be asked to stop writing its data while a copy is taken.
    /// </summary>
    public interface IQuiescable
    {
        /// <summary>
        /// Quiesce and DeQuiesce each answer with an ActionResult, so a caller can tell whether the
        /// application stopped or resumed writing.
        /// </summary>
        ActionResult Quiesce();
        ActionResult DeQuiesce();
    }

    public interface IReportMetrics
    {
        /// <summary>
        /// May be null, so readers check it before enumerating.
        /// </summary>
        IDictionary<string, MetricInfo>? Metrics { get; }
    }

    public interface IPlatformInfo
    {
        ProcessorInfo CPUInfo { get; }
        int InstalledRAMMB { get; }
        SupportedOS OS { get; }
        Architecture SystemType { get; }
        string PlatformName { get; }
        VirtualizationType Virtualization { get; }
        bool DockerNetworkIsHostMode { get; }
        bool HasMemoryLimit { get; }
        long GetFreeDiskSpaceMB(string baseDirectory = null);
        int GetFreeRAMMB();
        int GetLoadAvg();
        int GetThreadQueueLength();
    }

    public interface IAMPInstanceInfo
    {
        Guid InstanceId { get; }
        string InstanceName { get; }
        string ModuleName { get; }
        string BasePath { get; }
    }

    /// <summary>
    /// The API session of the current async flow (see AmpSession.Current).
    /// </summary>
    public interface IWebSession
    {
        Guid UserId { get; }
        string Username { get; }
        string LastInvokedMethod { get; }
        string PreferredLocale { get; }
    }

    public interface IRunningTasksManager
    {
        /// <summary>
        /// Every parameter is optional, so CreateTask() alone yields a task with the default
        /// settings; WithId lets a caller supply the id.
        /// </summary>
        RunningTask CreateTask(string Name = "", string Description = "", bool Cancellable = false, bool Indeterminate = false, bool PrimaryTask = false, Guid? WithId = null, bool Hidden = false, bool DontPropagate = false);
        ActionResult DismissAll(Guid userId, bool otherUsers = false);
        RunningTask GetTaskByID(Guid Id);
        void PushTaskUpdates(RunningTask Task, bool RateLimit = false);
        void RemoveTask(RunningTask Task);
    }

    public interface IAuditLogEntry
    {
    }

    public interface IAuditLog
    {
        /// <summary>
        /// Category takes any enum value, so each caller can log with its own category enum; the
        /// shorter overload omits the source and user.
        /// </summary>
        void AddAuditLogEntry(string Source, string User, Enum Category, string Message = "");
        void AddAuditLogEntry(Enum Category, string Message = "");
        IEnumerable<IAuditLogEntry> GetEntries(DateTime? Before, int Count);
        IEnumerable<IAuditLogEntry> SearchEntries(AuditSearchParams parameters);
    }

    /// <summary>
    /// The panel's registry of features that plugins offer each other.
    /// </summary>
    public interface IFeatureManager
    {
        void RegisterFeature<T>(T feature);
        /// <summary>
        /// T must be a class and the result is nullable, so a caller must handle null.
        /// </summary>
        T? RequestFeature<T>() where T : class;
    }

    public interface IVirtualDirectoryService
    {
        void RegisterDirectory(string name, DirectoryInfo directory);
    }

    public interface IConfigSerializer
    {
        /// <summary>
        /// T must derive from SettingStore, and the result is nullable.
        /// </summary>
        T? Load<T>() where T : SettingStore;
    }

    public interface IPluginMessagePusher
    {
    }

    public interface IPermissionsAttribute
    {
        /// <summary>
        /// Offers permission nodes in two forms: enum types and strings.
        /// </summary>
        IEnumerable<Type> EnumTypes { get; }
        IEnumerable<string> Nodes { get; }
    }

    public interface IPermissionsTreeNode
    {
        /// <summary>
        /// Both Name and Parent are settable, so a node can be renamed or moved after it is
        /// created.
        /// </summary>
        string Name { get; set; }
        IPermissionsTreeNode Parent { get; set; }
        void UpdateHeirarchy();
    }
}
