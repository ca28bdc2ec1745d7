// Stand-in for the panel: builds a plugin with the host services its constructor asks for, calls
// Init and PostInit, and runs scheduled tasks, API methods, feature methods and application actions
// by name, with arguments turned into the parameters' types by ModuleShared's TypeCoercion.
using System.Reflection;
using ModuleShared;
using Newtonsoft.Json;

namespace PluginHost
{
    public sealed class Host
    {
        public ConsoleLogger Log { get; } = new();
        public FeatureManager Features { get; } = new();
        public TasksManager Tasks { get; } = new();
        public VirtualDirectoryService Directories { get; } = new();
        public StandInApplication App { get; }
        public AMPPlugin Plugin { get; private set; }
        public WebMethodsBase? API { get; private set; }
        private readonly List<object> services;

        /// <summary>
        /// Options: state (the application's first state), users (comma-separated), config (the
        /// plugin's settings file), basedir (the application's directory), instance (its id).
        /// </summary>
        public Host(IDictionary<string, string> options)
        {
            Utilities.DefaultLogger = Log;
            var state = (ApplicationState)TypeCoercion.CoerceOrThrow(options.TryGetValue("state", out var s) ? s : "Running", typeof(ApplicationState));
            var users = options.TryGetValue("users", out var u) ? u.Split(',', StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>();
            var baseDir = Path.GetFullPath(options.TryGetValue("basedir", out var b) ? b : Environment.CurrentDirectory);
            App = new StandInApplication(Log, Tasks, baseDir, state, users);
            var instanceId = options.TryGetValue("instance", out var i) ? Guid.Parse(i) : Guid.NewGuid();
            var instance = new AMPInstanceInfo(instanceId, "PluginHost", false, new Version(1, 0), AMPReleaseStreams.Mainline, "http://127.0.0.1:8080/", "StandIn", BasePath: baseDir);
            services = new List<object>
            {
                Log, Features, Tasks, Directories, App, instance, new MiniPlatformInfo(), new MessagePusher(),
                new JsonConfigSerializer(options.TryGetValue("config", out var c) ? c : null),
            };
            Features.RegisterFeature<IVirtualDirectoryService>(Directories);
        }

        /// <summary>
        /// Builds the plugin named by its assembly (namespace), then calls Init and PostInit.
        /// </summary>
        public AMPPlugin Load(string pluginName)
        {
            var type = Assembly.Load(pluginName).GetType($"{pluginName}.PluginMain") ?? throw new ArgumentException($"{pluginName} has no PluginMain");
            var ctor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            var args = ctor.GetParameters().Select(p => services.FirstOrDefault(p.ParameterType.IsInstanceOfType)
                ?? throw new InvalidOperationException($"The host has no {p.ParameterType.Name}")).ToArray();
            Plugin = (AMPPlugin)ctor.Invoke(args);

            foreach (var ev in type.GetEvents().Where(e => e.GetCustomAttribute<ScheduleableEventAttribute>() != null))
            {
                var name = ev.Name;
                Action<object, object> print = (_, e) => Console.Error.WriteLine($"[event] {name}: {JsonConvert.SerializeObject(e)}");
                ev.AddEventHandler(Plugin, Delegate.CreateDelegate(ev.EventHandlerType!, print.Target, print.Method));
            }

            Plugin.Init(out var api);
            API = api;
            if (API != null)
            {
                API.Application = App;
            }
            Plugin.PostInit();
            return Plugin;
        }

        /// <summary>
        /// Runs one step: "app.Start", "app.Join Name=x", "feature.IFirewallManager.AddRule ...",
        /// "api.Method", or the name of a scheduled task or API method, with Name=Value arguments. Returns the
        /// result once any Task it gives has finished, and a task of the task manager has ended.
        /// </summary>
        public async Task<object?> RunAsync(string step, IDictionary<string, string> arguments)
        {
            object? target;
            MethodInfo method;

            if (step.StartsWith("app."))
            {
                target = App;
                method = typeof(StandInApplication).GetMethod(step[4..]) ?? throw new ArgumentException($"The application has no {step[4..]}");
            }
            else if (step.StartsWith("feature."))
            {
                var parts = step.Split('.');
                target = Features.Features.FirstOrDefault(f => f.Key.Name == parts[1]).Value ?? throw new ArgumentException($"No feature {parts[1]} is registered");
                method = target.GetType().GetMethods().FirstOrDefault(m => m.Name == parts[2] && m.GetParameters().All(p => arguments.ContainsKey(p.Name!) || p.HasDefaultValue))
                    ?? throw new ArgumentException($"{parts[1]} has no {parts[2]} taking those arguments");
            }
            else if (step.StartsWith("api.") && API?.FindMethod(step[4..]) is MethodInfo named)
            {
                // api.Name picks the API method where a scheduled task has the same name.
                step = step[4..];
                target = API;
                method = named;
                AmpSession.Current = new Session { LastInvokedMethod = step };
            }
            else if (Plugin.GetType().GetMethods().FirstOrDefault(m => m.Name == step && m.GetCustomAttribute<ScheduleableTaskAttribute>() != null) is MethodInfo task)
            {
                target = task.IsStatic ? null : Plugin;
                method = task;
            }
            else if (API?.FindMethod(step) is MethodInfo apiMethod)
            {
                target = API;
                method = apiMethod;
                AmpSession.Current = new Session { LastInvokedMethod = step };
            }
            else
            {
                throw new ArgumentException($"{Plugin.GetType().Namespace} has no scheduled task or API method {step}");
            }

            var args = method.GetParameters().Select(p => Argument(p, arguments)).ToArray();
            var result = target == API && API != null ? API.InvokeMethod(step, args) : method.Invoke(target, args);

            if (result is Task awaitable)
            {
                await awaitable;
                result = awaitable.GetType().IsGenericType && awaitable.GetType().GetGenericArguments()[0].Name != "VoidTaskResult"
                    ? awaitable.GetType().GetProperty("Result")!.GetValue(awaitable)
                    : null;
            }

            if (result is RunningTask running && running.TaskManager != null)
            {
                await running.WaitForCompletionAsync();
                // A plugin may still be finishing (events, releasing locks) just after its task ends.
                await Task.Delay(200);
            }

            return result;
        }

        private static object? Argument(ParameterInfo p, IDictionary<string, string> arguments)
        {
            object? value;
            if (arguments.TryGetValue(p.Name!, out var text))
            {
                value = TypeCoercion.CoerceOrThrow(text, p.ParameterType);
            }
            else if (p.ParameterType == typeof(TriggerInfo))
            {
                // The scheduler hands in the trigger that fired; here it is a run by hand.
                value = new TriggerInfo { Id = Guid.NewGuid().ToString(), Type = "Manual", Description = "Run from PluginHost" };
            }
            else if (p.HasDefaultValue)
            {
                value = p.DefaultValue;
            }
            else
            {
                throw new ArgumentException($"Missing argument {p.Name} ({p.ParameterType.Name})");
            }

            foreach (var contract in p.GetCustomAttributes<ContractValidatorAttribute>())
            {
                if (!contract.Verify(value!))
                {
                    throw contract.Exception(p.Name!);
                }
            }

            return value;
        }
    }
}
