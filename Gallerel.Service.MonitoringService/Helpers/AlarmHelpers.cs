/*
 * Builds the AlarmObject that alarm plugins receive from monitor views and resources, and makes
 * canned sample alarms, one for each status, by going through the same converter, so a test alarm
 * has the same shape as a real one. AlarmGroup keeps an alarm together with the views and
 * resources it is about. ETagStore is a process-wide cache of the last ETag seen for each address,
 * shared by all callers through static state.
 */
namespace Gallerel.Service.MonitoringService.Helpers
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using IBSS.Libraries.Model.Config;
    using IBSS.Libraries.Plugins.Core.Alarms;
    using Gallerel.Service.MonitoringService.Models;

    /// <summary>
    /// One alarm to send, with the monitor views and resources it is about.
    /// </summary>
    public class AlarmGroup
    {
        public Alarm Alarm { get; set; }
        /// <summary>
        /// Both lists start empty, so callers can add to them without a null check.
        /// </summary>
        public List<MonitorView> MonitorViews { get; set; } = new List<MonitorView>();
        public List<Resource> Resources { get; set; } = new List<Resource>();
    }

    /// <summary>
    /// Turns monitor views and resources into the alarm object that plugins are handed.
    /// </summary>
    public static class AlarmConvertModelContractHelper
    {
        /// <summary>
        /// Null when there is no monitor view to tell of.
        /// </summary>
        public static AlarmObject CreateAlarmObject(List<MonitorView> monitorViews, List<Resource> resources, string environment, string customer, string version, ExtendedServiceSettings settings)
        {
            if (monitorViews == null || monitorViews.Count == 0)
            {
                return null;
            }

            // Each view lists its own resources when it has any, else the shared resources
            // argument, else none. For example, a view with no resources, given two shared ones,
            // lists both. A resource's status comes from ExpectedStatusCode, and a missing id
            // becomes 0. ToDictionary throws ArgumentException when two custom fields or two
            // metadata entries of one integration share a name, and throws when a name is null.
            var views = monitorViews.Select(view => new AlarmObjectMonitorView
            {
                MonitorViewId = view.MonitorViewId ?? 0,
                Name = view.Name,
                StatusCode = (view.StatusCode ?? MonitorStatusCode.UNKNOWN).ToString(),
                Resources = (view.Resources != null && view.Resources.Count > 0 ? view.Resources : resources ?? new List<Resource>())
                    .Select(r => new AlarmObjectResource { ResourceId = r.ResourceId ?? 0, Name = r.Name, Category = r.CategoryName, Application = r.ApplicationName, StatusCode = r.ExpectedStatusCode.ToString(), LogText = r.LogText })
                    .ToList(),
                Integrations = (view.Integrations ?? new List<Integration>()).Select(i => new AlarmObjectIntegration
                {
                    IntegrationId = i.IntegrationId ?? 0,
                    Name = i.Name,
                    CustomFields = (i.CustomFields ?? new List<CustomField>()).ToDictionary(f => f.Name, f => f.Value),
                    CustomMetaData = (i.CustomMetaDatas ?? new List<CustomMetaData>()).ToDictionary(f => f.Name, f => f.Value),
                }).ToList(),
            }).ToList();

            // The overall status is the highest MonitorStatusCode value among the views, with a
            // view that has no status counting as UNKNOWN, so the order of the enum decides which
            // state wins.
            return new AlarmObject
            {
                Environment = environment,
                Customer = customer,
                Version = version,
                StatusCode = monitorViews.Select(v => v.StatusCode ?? MonitorStatusCode.UNKNOWN).Max().ToString(),
                MonitorViews = views,
            };
        }
    }

    /// <summary>
    /// Sample alarms, one for each state, for testing an alarm plugin.
    /// </summary>
    public static class AlarmObjectHelper
    {
        private static AlarmObject Sample(MonitorStatusCode status, string text, string environment, string customer, string version, ExtendedServiceSettings settings)
        {
            // Status and expected status are set to the same value because the converter reads
            // ExpectedStatusCode for resources.
            var resource = new Resource { ResourceId = 1, Name = "Test resource", CategoryName = "Test category", ApplicationName = "Test application", StatusCode = status, ExpectedStatusCode = status, LogText = text };
            var view = new MonitorView { MonitorViewId = 1, Name = "Test monitor view", StatusCode = status, Resources = new List<Resource> { resource } };
            // The view's own list is also passed as the shared list; the converter uses the view's
            // list either way, since it is not empty.
            return AlarmConvertModelContractHelper.CreateAlarmObject(new List<MonitorView> { view }, view.Resources, environment, customer, version, settings);
        }

        public static AlarmObject GetErrorAlarm(string environment, string customer, string version, ExtendedServiceSettings settings)
            => Sample(MonitorStatusCode.Error, "This is a test alarm: the resource is in error.", environment, customer, version, settings);

        public static AlarmObject GetSourceErrorAlarm(string environment, string customer, string version, ExtendedServiceSettings settings)
            => Sample(MonitorStatusCode.MessageError, "This is a test alarm: the monitor agent reports an error.", environment, customer, version, settings);

        public static AlarmObject GetUnavailableAlarm(string environment, string customer, string version, ExtendedServiceSettings settings)
            => Sample(MonitorStatusCode.Unavailable, "This is a test alarm: the resource is unavailable.", environment, customer, version, settings);

        public static AlarmObject GetWarningAlarm(string environment, string customer, string version, ExtendedServiceSettings settings)
            => Sample(MonitorStatusCode.Warning, "This is a test alarm: the resource is in warning.", environment, customer, version, settings);

        public static AlarmObject GetOkAlarm(string environment, string customer, string version, ExtendedServiceSettings settings)
            => Sample(MonitorStatusCode.OK, "This is a test alarm: the resource is OK.", environment, customer, version, settings);
    }

    /// <summary>
    /// The last ETag each address answered with, for the process's lifetime.
    /// </summary>
    public static class ETagStore
    {
        /// <summary>
        /// ConcurrentDictionary lets concurrent callers read and write without a lock. The last
        /// write for an address wins, and no member removes an entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> ETags = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Returns null for an address that has never been stored.
        /// </summary>
        public static string GetValue(string uri) => ETags.TryGetValue(uri, out var etag) ? etag : null;

        public static void AddOrUpdate(string uri, string etag) => ETags[uri] = etag;
    }
}
