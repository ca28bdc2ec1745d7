// Stand-in for the shared library's plugin contracts (IBSS.Libraries.Plugins.*): alarm plugins,
// custom-field plugins, and what a monitor agent's /source reply holds.
using System;
using System.Collections.Generic;
using IBSS.Libraries.Plugins.Core.AlarmPlugin.Models;
using IBSS.Libraries.Plugins.Core.Alarms;
using IBSS.Libraries.Plugins.Core.Alarms.Models;

namespace IBSS.Libraries.Plugins.Core.AlarmPlugin.Models
{
    public enum AlarmHistoryStatusCode { Success, Warning, Error }
}

namespace IBSS.Libraries.Plugins.Core.Alarms.Models
{
    public class AlarmHistory
    {
        public IEnumerable<int> MonitorViewIds { get; set; }
        public DateTime LogDateTime { get; set; }
        public string LogText { get; set; }
        public AlarmHistoryStatusCode StatusCode { get; set; }
    }

    /// <summary>
    /// What a distributing plugin reports back: one history entry per delivery, and the failure,
    /// if any.
    /// </summary>
    public class AlarmDistribution
    {
        public List<AlarmHistory> History { get; set; } = new List<AlarmHistory>();
        public Exception Exception { get; set; }
    }

    public class LightStylesheet
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string XSLT { get; set; }
        public string Liquid { get; set; }
    }
}

namespace IBSS.Libraries.Plugins.Core.Alarms
{
    public class ProductStatus
    {
        public bool IsTrial { get; set; }
        public DateTime? ExpirationDate { get; set; }
    }

    public class AlarmObjectResource
    {
        public int ResourceId { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public string Application { get; set; }
        public string StatusCode { get; set; }
        public string LogText { get; set; }
    }

    public class AlarmObjectIntegration
    {
        public int IntegrationId { get; set; }
        public string Name { get; set; }
        public Dictionary<string, string> CustomFields { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> CustomMetaData { get; set; } = new Dictionary<string, string>();
    }

    public class AlarmObjectMonitorView
    {
        public int MonitorViewId { get; set; }
        public string Name { get; set; }
        public string StatusCode { get; set; }
        public List<AlarmObjectResource> Resources { get; set; } = new List<AlarmObjectResource>();
        public List<AlarmObjectIntegration> Integrations { get; set; } = new List<AlarmObjectIntegration>();
    }

    /// <summary>
    /// The alarm handed to a plugin: where it comes from and the views and resources it is about.
    /// </summary>
    public class AlarmObject
    {
        public string Environment { get; set; }
        public string Customer { get; set; }
        public string Version { get; set; }
        public string StatusCode { get; set; }
        public DateTime Created { get; set; } = DateTime.UtcNow;
        public List<AlarmObjectMonitorView> MonitorViews { get; set; } = new List<AlarmObjectMonitorView>();
        public ProductStatus ProductStatus { get; set; }
    }

    public abstract class AlarmPluginBase : Interfaces.IAlarmPluginBase
    {
        public abstract int AlarmPluginId { get; }
        public abstract string Name { get; }
    }

    public abstract class AlarmPlugin : AlarmPluginBase, Interfaces.IAlarmPlugin
    {
        public abstract void ExecuteAlarm(AlarmObject alarm, LightStylesheet stylesheet, string settings);
        public abstract void ExecuteTestAlarm(AlarmObject alarm, LightStylesheet stylesheet, string settings);
    }

    public abstract class AlarmPluginSpecificOptions : AlarmPluginBase, Interfaces.IAlarmPluginSpecificOptions
    {
        public abstract void ExecuteAlarm(AlarmObject alarm, LightStylesheet stylesheet, string settings, string specificOptions);
        public abstract void ExecuteTestAlarm(AlarmObject alarm, LightStylesheet stylesheet, string settings, string specificOptions);
    }

    public abstract class AlarmPluginDistribution : AlarmPluginBase, Interfaces.IAlarmPluginDistribution
    {
        public abstract AlarmDistribution ExecuteAlarm(AlarmObject alarm, LightStylesheet stylesheet, string settings);
        public abstract AlarmDistribution ExecuteTestAlarm(AlarmObject alarm, LightStylesheet stylesheet, string settings);
    }

    public abstract class AlarmPluginSpecificOptionsDistribution : AlarmPluginBase, Interfaces.IAlarmPluginSpecificOptionsDistribution
    {
        public abstract AlarmDistribution ExecuteAlarm(AlarmObject alarm, LightStylesheet stylesheet, string settings, string specificOptions);
        public abstract AlarmDistribution ExecuteTestAlarm(AlarmObject alarm, LightStylesheet stylesheet, string settings, string specificOptions);
    }
}

namespace IBSS.Libraries.Plugins.Core.Alarms.Interfaces
{
    public interface IAlarmPluginBase
    {
        int AlarmPluginId { get; }
        string Name { get; }
    }

    public interface IAlarmPlugin : IAlarmPluginBase
    {
        void ExecuteAlarm(AlarmObject alarm, LightStylesheet stylesheet, string settings);
        void ExecuteTestAlarm(AlarmObject alarm, LightStylesheet stylesheet, string settings);
    }

    public interface IAlarmPluginSpecificOptions : IAlarmPluginBase
    {
        void ExecuteAlarm(AlarmObject alarm, LightStylesheet stylesheet, string settings, string specificOptions);
        void ExecuteTestAlarm(AlarmObject alarm, LightStylesheet stylesheet, string settings, string specificOptions);
    }

    public interface IAlarmPluginDistribution : IAlarmPluginBase
    {
        AlarmDistribution ExecuteAlarm(AlarmObject alarm, LightStylesheet stylesheet, string settings);
        AlarmDistribution ExecuteTestAlarm(AlarmObject alarm, LightStylesheet stylesheet, string settings);
    }

    public interface IAlarmPluginSpecificOptionsDistribution : IAlarmPluginBase
    {
        AlarmDistribution ExecuteAlarm(AlarmObject alarm, LightStylesheet stylesheet, string settings, string specificOptions);
        AlarmDistribution ExecuteTestAlarm(AlarmObject alarm, LightStylesheet stylesheet, string settings, string specificOptions);
    }
}

namespace IBSS.Libraries.Plugins.Core.CustomFieldPlugin.Interfaces
{
    public interface ICustomFieldPluginBase
    {
        int CustomFieldPluginId { get; }
        string Name { get; }
    }
}

namespace IBSS.Libraries.Plugins.Core.Sources
{
    /// <summary>
    /// A monitor agent's reply to GET /source: itself, and its categories, applications and
    /// resources with their states.
    /// </summary>
    public class SourceResponse
    {
        public string Environment { get; set; }
        public string Server { get; set; }
        public string Version { get; set; }
        public string AgentType { get; set; }
        public bool IsSupportingMetrics { get; set; }
        public bool IsSupportingDynamicValues { get; set; }
        public List<SourceItem> Categories { get; set; } = new List<SourceItem>();
        public List<SourceItem> Applications { get; set; } = new List<SourceItem>();
        public List<SourceResource> Resources { get; set; } = new List<SourceResource>();
    }

    public class SourceItem
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }

    public class SourceResource
    {
        public string Name { get; set; }
        public string Category { get; set; }
        public string Application { get; set; }
        public string Status { get; set; }
        public string LogText { get; set; }
    }
}
