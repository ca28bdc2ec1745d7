// Stand-in for the shared library's service framework (IBSS.Libraries.Service.*, CoreServices):
// settings, timed work items, their controller, a log4net logger and the WCF host of a service.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceModel.Web;
using System.Threading;
using IBSS.Libraries.Api;
using IBSS.Libraries.Common.ProductSecurity;
using IBSS.Libraries.Core;
using IBSS.Libraries.Model.Parameter;
using IBSS.Libraries.Service.Contracts;
using IBSS.Libraries.Service.WorkItems;
using IBSS.Libraries.Service.WorkItems.Base;

namespace IBSS.Libraries.Service.Contracts
{
    public interface IServiceSettings
    {
        string ConnectionString { get; set; }
        string ServiceName { get; set; }
    }
}

namespace IBSS.Libraries.Service.Models
{
    public class ServiceSettings : IServiceSettings
    {
        public string ConnectionString { get; set; }
        public string ServiceName { get; set; }
        public bool EnableDebugOutput { get; set; }
    }
}

namespace IBSS.Libraries.Service.WorkItems.Base
{
    public enum WorkItemState
    {
        Stopped,
        Waiting,
        Running,
        StopPending,
        Paused,
    }

    /// <summary>
    /// Runs Run every Interval milliseconds on a timer, never two runs at once, and signals
    /// CompletedRun after each run. Pause waits for a running run to end, then holds the timer and
    /// signals HasPaused until Resume.
    /// </summary>
    public abstract class WorkItem : Interfaces.IWorkItem
    {
        private readonly object gate = new object();
        private Timer timer;
        private bool pauseRequested;

        protected WorkItem(double interval)
        {
            Interval = interval;
        }

        public string WorkItemName { get; set; }

        public double Interval { get; private set; }

        public WorkItemState State { get; private set; } = WorkItemState.Stopped;

        public AutoResetEvent CompletedRun { get; } = new AutoResetEvent(false);

        public ManualResetEvent HasPaused { get; } = new ManualResetEvent(false);

        protected abstract void Run();

        /// <summary>
        /// Starts the timer; with runningFirst the first run starts at once, otherwise after one
        /// interval.
        /// </summary>
        public void Start(bool runningFirst)
        {
            lock (gate)
            {
                if (timer != null)
                {
                    return;
                }
                State = WorkItemState.Waiting;
                timer = new Timer(_ => Tick(), null, runningFirst ? 0 : (long)Interval, (long)Interval);
            }
        }

        public void Stop()
        {
            lock (gate)
            {
                timer?.Dispose();
                timer = null;
                State = State == WorkItemState.Running ? WorkItemState.StopPending : WorkItemState.Stopped;
            }
        }

        public void Pause()
        {
            lock (gate)
            {
                pauseRequested = true;
                timer?.Change(Timeout.Infinite, Timeout.Infinite);
                if (State != WorkItemState.Running)
                {
                    if (State != WorkItemState.Stopped) State = WorkItemState.Paused;
                    HasPaused.Set();
                }
            }
        }

        public void Resume()
        {
            lock (gate)
            {
                pauseRequested = false;
                HasPaused.Reset();
                if (timer != null)
                {
                    if (State == WorkItemState.Paused) State = WorkItemState.Waiting;
                    timer.Change((long)Interval, (long)Interval);
                }
            }
        }

        public void UpdateInterval(double interval)
        {
            lock (gate)
            {
                Interval = interval;
                if (!pauseRequested) timer?.Change((long)interval, (long)interval);
            }
        }

        private void Tick()
        {
            if (!Monitor.TryEnter(this))
            {
                return;
            }
            try
            {
                lock (gate)
                {
                    if (pauseRequested || timer == null) return;
                    State = WorkItemState.Running;
                }
                Run();
            }
            catch (Exception ex)
            {
                log4net.LogManager.GetLogger(GetType()).Error($"{WorkItemName} failed", ex);
            }
            finally
            {
                lock (gate)
                {
                    if (State == WorkItemState.Running) State = pauseRequested ? WorkItemState.Paused : WorkItemState.Waiting;
                    else if (State == WorkItemState.StopPending) State = WorkItemState.Stopped;
                    if (pauseRequested) HasPaused.Set();
                }
                Monitor.Exit(this);
                CompletedRun.Set();
            }
        }
    }
}

namespace IBSS.Libraries.Service.WorkItems
{
    public class WorkItemController
    {
        private readonly List<WorkItem> items = new List<WorkItem>();

        /// <summary>
        /// Keeps the work item; a service's work item then finds its siblings through this
        /// controller.
        /// </summary>
        public void AddWorkItem(WorkItem workItem, bool runOnlyOnce = false)
        {
            lock (items) items.Add(workItem);
            (workItem as CoreServices.CoreServiceWorkItem)?.AttachController(this);
        }

        public List<WorkItem> GetWorkItems()
        {
            lock (items) return items.ToList();
        }

        public void StartAll()
        {
            foreach (var item in GetWorkItems()) item.Start(true);
        }

        public void StopAll()
        {
            foreach (var item in GetWorkItems()) item.Stop();
        }
    }
}

namespace IBSS.Libraries.Service.Loggers
{
    public class Log4NetLogger
    {
        private readonly log4net.ILog log;
        protected IServiceSettings settings;

        public Log4NetLogger(ref IServiceSettings settings, string name)
        {
            this.settings = settings;
            log = log4net.LogManager.GetLogger(name);
        }

        public void LogDebug(string message) => log.Debug(message);
        public void LogInformation(string message) => log.Info(message);
        public void LogWarning(string message, Exception exception = null) => log.Warn(message, exception);
        public void LogError(string message, Exception exception = null) => log.Error(message, exception);
    }
}

namespace IBSS.Libraries.Service.Utils
{
    public static class ServiceModelConfiguration
    {
        /// <summary>
        /// The address of the endpoint of that name in the program's system.serviceModel section.
        /// </summary>
        public static Uri GetEndPointAddressByName(string name)
        {
            var services = (ServicesSection)ConfigurationManager.GetSection("system.serviceModel/services");
            foreach (ServiceElement service in services.Services)
            {
                foreach (ServiceEndpointElement endpoint in service.Endpoints)
                {
                    if (endpoint.Name == name)
                    {
                        return endpoint.Address;
                    }
                }
            }
            throw new ConfigurationErrorsException($"No endpoint is named {name}.");
        }
    }
}

namespace IBSS.Libraries.Service.Core
{
    /// <summary>
    /// A host for one service instance, its endpoints and their behaviours (webHttp for the REST
    /// ones) from the program's configuration.
    /// </summary>
    public class SingletonServiceHost : ServiceHost
    {
        public SingletonServiceHost(object instance) : base(instance)
        {
        }
    }
}

namespace IBSS.Libraries.CoreServices
{
    /// <summary>
    /// Base of a service's core: its settings, user, version, system parameters, work items and
    /// web service host.
    /// </summary>
    public abstract class CoreServiceWorkItemController
    {
        private readonly log4net.ILog log;
        protected IServiceSettings _settings;
        protected ApiConnection _apiConnection;
        protected string _version;
        protected string _currentUser;
        protected WorkItemController workItemController = new WorkItemController();
        protected SystemParameterManager systemParameterManager;
        protected ServiceHost _webServiceHost;

        protected CoreServiceWorkItemController(Type type, ref IServiceSettings settings)
        {
            log = log4net.LogManager.GetLogger(type);
            _settings = settings;
            _currentUser = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            _version = System.Diagnostics.FileVersionInfo.GetVersionInfo(type.Assembly.Location).FileVersion;
            systemParameterManager = new SystemParameterManager(settings.ConnectionString, _currentUser);
        }

        protected void LogDebug(string message) => log.Debug(message);

        protected void LogError(string message, Exception exception) => log.Error(message, exception);

        protected Uri GetEndPointAddressByName(string name) => Service.Utils.ServiceModelConfiguration.GetEndPointAddressByName(name);

        /// <summary>
        /// Opens the host for the service instance; its endpoints come from the configuration.
        /// </summary>
        protected void StartWebServiceHost(Type serviceType, object instance)
        {
            _webServiceHost = new Service.Core.SingletonServiceHost(instance);
            _webServiceHost.Open();
            foreach (var endpoint in _webServiceHost.Description.Endpoints)
            {
                log.Info($"{serviceType.Name} listening on {endpoint.Address.Uri} ({endpoint.Binding.Name})");
            }
        }
    }

    /// <summary>
    /// A work item of a service, gated by the product key: IsSerialKeyValid asks the key check with
    /// the stored customer name and product key.
    /// </summary>
    public abstract class CoreServiceWorkItem : WorkItem
    {
        private readonly log4net.ILog log;
        protected SystemParameterManager systemParameterManager;
        protected AuditManager auditManager;
        protected WorkItemController workItemController = new WorkItemController();

        protected CoreServiceWorkItem(double interval, string currentUser, ref IServiceSettings settings) : base(interval)
        {
            CurrentUser = currentUser;
            log = log4net.LogManager.GetLogger(GetType());
            systemParameterManager = new SystemParameterManager(settings.ConnectionString, currentUser);
            auditManager = new AuditManager(settings.ConnectionString, currentUser);
        }

        public string CurrentUser { get; }

        internal void AttachController(WorkItemController controller) => workItemController = controller;

        public bool IsSerialKeyValid
        {
            get
            {
                var customer = systemParameterManager.GetByKey(SystemParameterKeys.CustomerName)?.Value;
                var key = systemParameterManager.GetByKey(SystemParameterKeys.ProductKey)?.Value;
                var valid = SerialKeyVerification.VerifyKey(ProductType.ServiceBus, customer, key).IsValid
                            || SerialKeyVerification.VerifyKey(ProductType.Logger, customer, key).IsValid;
                if (!valid)
                {
                    log.Warn($"{WorkItemName}: the product key is not valid; the work item does nothing.");
                }
                return valid;
            }
        }

        protected void LogInformation(string message) => log.Info(message);
        protected void LogWarning(string message, Exception exception) => log.Warn(message, exception);
        protected void LogError(string message, Exception exception) => log.Error(message, exception);
        protected void LogFatal(string message, Exception exception = null) => log.Fatal(message, exception);
    }
}
