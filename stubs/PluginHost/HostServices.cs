// Stand-in for the panel's host services: the ones a plugin's constructor asks for.
using System.Collections.Concurrent;
using ModuleShared;
using Newtonsoft.Json;

namespace PluginHost
{
    /// <summary>
    /// Writes log lines to standard error, so that standard output carries only results.
    /// </summary>
    public sealed class ConsoleLogger : ILogger
    {
        public event EventHandler<LogEventArgs> MessageLogged;

        private void Write(LogLevels level, string message)
        {
            Console.Error.WriteLine($"[{level}] {message}");
            MessageLogged?.Invoke(this, new LogEventArgs { Level = level.ToString(), Message = message, Origin = "", Timestamp = DateTime.UtcNow });
        }

        public void Activity(RawString message) => Write(LogLevels.Activity, message.Value);
        public void Activity(FormattableString message) => Activity((RawString)message);
        public void Chat(string who, RawString message) => Write(LogLevels.Chat, $"{who} : {message}");
        public void Chat(string who, FormattableString message) => Chat(who, (RawString)message);
        public void Debug(RawString message) => Write(LogLevels.Debug, message.Value);
        public void Debug(FormattableString message) => Debug((RawString)message);
        public void Developer(RawString message) => Write(LogLevels.Dev, message.Value);
        public void Developer(FormattableString message) => Developer((RawString)message);
        public void Error(RawString message) => Write(LogLevels.Error, message.Value);
        public void Error(FormattableString message) => Error((RawString)message);
        public void Info(RawString message) => Write(LogLevels.Info, message.Value);
        public void Info(FormattableString message) => Info((RawString)message);
        public void Notice(RawString message) => Write(LogLevels.Notice, message.Value);
        public void Notice(FormattableString message) => Notice((RawString)message);
        public void Warning(RawString message) => Write(LogLevels.Warning, message.Value);
        public void Warning(FormattableString message) => Warning((RawString)message);
        public void Fatal(RawString message) => Write(LogLevels.Fatal, message.Value);
        public void Fatal(FormattableString message) => Fatal((RawString)message);
        public void ConsoleOutput(RawString message) => Write(LogLevels.Console, message.Value);
        public void ConsoleOutput(FormattableString message) => ConsoleOutput((RawString)message);
        public string Query(string Prompt, string DefaultValue = "", bool Hidden = false) => DefaultValue;
        public void SetContext(string Name) { }
    }

    /// <summary>
    /// The panel's feature registry: keeps what plugins register and hands it to those who ask.
    /// </summary>
    public sealed class FeatureManager : IFeatureManager
    {
        public ConcurrentDictionary<Type, object> Features { get; } = new();

        public void RegisterFeature<T>(T feature)
        {
            Features[typeof(T)] = feature!;
            Console.Error.WriteLine($"[feature] registered {typeof(T).Name}: {feature!.GetType().FullName}");
        }

        public T? RequestFeature<T>() where T : class
        {
            return Features.TryGetValue(typeof(T), out var f) ? (T)f : Features.Values.OfType<T>().FirstOrDefault();
        }
    }

    /// <summary>
    /// Keeps the tasks plugins create and prints their state changes.
    /// </summary>
    public sealed class TasksManager : IRunningTasksManager
    {
        private readonly ConcurrentDictionary<Guid, RunningTask> tasks = new();

        public RunningTask CreateTask(string Name = "", string Description = "", bool Cancellable = false, bool Indeterminate = false, bool PrimaryTask = false, Guid? WithId = null, bool Hidden = false, bool DontPropagate = false)
        {
            var task = new RunningTask(this)
            {
                Name = Name,
                Description = Description,
                Id = WithId ?? Guid.NewGuid(),
                IsCancellable = Cancellable,
                IsIndeterminate = Indeterminate,
                IsPrimaryTask = PrimaryTask,
                HideFromUI = Hidden,
                DontPropagate = DontPropagate,
            };
            tasks[task.Id] = task;
            task.TaskEnded += (_, e) => Console.Error.WriteLine($"[task] {task.Name}: {e.NewState} {(task.Status ? "" : task.Reason)}");
            return task;
        }

        public ActionResult DismissAll(Guid userId, bool otherUsers = false)
        {
            foreach (var task in tasks.Values.Where(t => t.EndTime != null && (otherUsers || t.Owner == userId)))
            {
                tasks.TryRemove(task.Id, out _);
            }
            return ActionResult.Success;
        }

        public RunningTask GetTaskByID(Guid Id) => tasks.TryGetValue(Id, out var task) ? task : null;

        public void PushTaskUpdates(RunningTask Task, bool RateLimit = false)
        {
            if (!RateLimit)
            {
                Console.Error.WriteLine($"[task] {Task.Name}: {Task.State} {Task.ProgressPercent}%");
            }
        }

        public void RemoveTask(RunningTask Task) => tasks.TryRemove(Task.Id, out _);
    }

    /// <summary>
    /// Loads a plugin's settings from a JSON file; a missing file gives the defaults.
    /// </summary>
    public sealed class JsonConfigSerializer : IConfigSerializer
    {
        private readonly string? path;

        public JsonConfigSerializer(string? path) => this.path = path;

        public T? Load<T>() where T : SettingStore
        {
            var settings = Activator.CreateInstance<T>();
            if (path != null && File.Exists(path))
            {
                JsonConvert.PopulateObject(File.ReadAllText(path), settings);
            }
            return settings;
        }
    }

    public sealed class VirtualDirectoryService : IVirtualDirectoryService
    {
        public Dictionary<string, DirectoryInfo> Directories { get; } = new();

        public void RegisterDirectory(string name, DirectoryInfo directory)
        {
            Directories[name] = directory;
            Console.Error.WriteLine($"[vds] {name} -> {directory.FullName}");
        }
    }

    public sealed class MessagePusher : IPluginMessagePusher
    {
    }

    public sealed class Session : IWebSession
    {
        public Guid UserId { get; init; } = Guid.NewGuid();
        public string Username { get; init; } = "admin";
        public string LastInvokedMethod { get; set; } = "";
        public string PreferredLocale { get; init; } = "en";
    }

    /// <summary>
    /// Stand-in for the managed game server: a state, a user list, a console whose input is
    /// printed, and quiescing that is printed.
    /// </summary>
    public sealed class StandInApplication : AppServerBase, IApplicationWrapper, IHasSimpleUserList, IHasWriteableConsole, IHasReadableConsole, IQuiescable
    {
        private readonly IRunningTasksManager tasks;

        public StandInApplication(ILogger log, IRunningTasksManager tasks, string baseDirectory, ApplicationState state, IEnumerable<string> users) : base(log)
        {
            this.tasks = tasks;
            BaseDirectory = baseDirectory;
            State = state;
            Users = users.Select(u => new SimpleUser(u)).ToList();
            StateChanged += (_, e) => Console.Error.WriteLine($"[app] {e.PreviousState} -> {e.NextState}");
        }

        public string BaseDirectory { get; }
        public List<SimpleUser> Users { get; }
        public int MaxUsers => 20;
        public event EventHandler<UserEventArgs> UserJoins;
        public event EventHandler<UserEventArgs> UserLeaves;

        public override ActionResult Start() { State = ApplicationState.Running; return ActionResult.Success; }
        public override ActionResult Stop() { State = ApplicationState.Stopped; return ActionResult.Success; }
        public override ActionResult Kill() { State = ApplicationState.Stopped; return ActionResult.Success; }

        public override RunningTask? Update()
        {
            var task = tasks.CreateTask("Updating application", "", Indeterminate: true);
            return task.RunAsync(async _ =>
            {
                Console.Error.WriteLine("[app] updating");
                await Task.Delay(200);
            });
        }

        public ActionResult Quiesce() { Console.Error.WriteLine("[app] Quiesce"); return ActionResult.Success; }
        public ActionResult DeQuiesce() { Console.Error.WriteLine("[app] DeQuiesce"); return ActionResult.Success; }

        public override void WriteLine(string message) => Console.Error.WriteLine($"[console] {message}");

        public void Join(string name)
        {
            var user = new SimpleUser(name);
            Users.Add(user);
            UserJoins?.Invoke(this, new UserEventArgs(user));
        }

        public void Leave(string name)
        {
            var user = Users.FirstOrDefault(u => u.Name == name) ?? throw new ArgumentException($"No user {name}");
            Users.Remove(user);
            UserLeaves?.Invoke(this, new UserEventArgs(user));
        }
    }
}
