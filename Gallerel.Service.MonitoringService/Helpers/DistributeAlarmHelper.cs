/*
 * Runs an alarm plugin for a monitor view and records what it reports. SendAlarm and TestAlarm
 * choose how to call the plugin from its direct base type. They pass the alarm's settings, and for
 * the specific-options kinds also its specific options. Only the two distribution kinds hand back
 * an AlarmDistribution; the others yield null. CreateLightStylesheet builds the stylesheet
 * argument those calls take. SaveHistory takes the returned distribution, stores each history
 * entry tagged with the view's id as a notification and logs it, so a null distribution leaves it
 * nothing to do.
 */
using System;
using System.Linq;
using log4net;
using IBSS.Libraries.Model.Config;
using IBSS.Libraries.Model.Log;
using IBSS.Libraries.Core;
using IBSS.Libraries.Plugins.Core.AlarmPlugin.Models;
using IBSS.Libraries.Plugins.Core.Alarms;
using IBSS.Libraries.Plugins.Core.Alarms.Interfaces;
using IBSS.Libraries.Plugins.Core.Alarms.Models;

namespace Gallerel.Service.MonitoringService.Helpers
{
    /// <summary>
    /// Static helpers only; the single piece of shared state is the logger.
    /// </summary>
    internal class DistributeAlarmHelper
    {
        /// <summary>
        /// Named logger used by SaveHistory to echo each stored history entry at the level matching
        /// its status.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger("DistributeAlarmHelper");

        /// <summary>
        /// Executes the alarm for real and returns the plugin's distribution report, or null when
        /// the plugin kind has none. The comparison is against BaseType, so only a class deriving
        /// directly from one of the four plugin bases is matched; one deriving through an
        /// intermediate class reaches the ArgumentException.
        /// </summary>
        internal static AlarmDistribution SendAlarm(IAlarmPluginBase alarmPlugin, Alarm alarm, AlarmObject alarmObject, LightStylesheet lightStylesheet)
        {
            Type alarmPluginType = alarmPlugin.GetType();

            Type t_AlarmPlugin = typeof(AlarmPlugin);
            Type t_AlarmPluginSpecificOptions = typeof(AlarmPluginSpecificOptions);

            Type t_AlarmPluginDistribution = typeof(AlarmPluginDistribution);
            Type t_AlarmPluginSpecificOptionsDistribution = typeof(AlarmPluginSpecificOptionsDistribution);

            // Stays null for the two plugin kinds whose ExecuteAlarm returns nothing.
            AlarmDistribution alarmDistribution = null;

            if (alarmPluginType.BaseType == t_AlarmPlugin)
            {
                (alarmPlugin as IAlarmPlugin).ExecuteAlarm(alarmObject, lightStylesheet, alarm.Settings);
            }
            else if (alarmPluginType.BaseType == t_AlarmPluginSpecificOptions)
            {
                (alarmPlugin as IAlarmPluginSpecificOptions).ExecuteAlarm(alarmObject, lightStylesheet, alarm.Settings, alarm.SpecificOptions);
            }
            else if (alarmPluginType.BaseType == t_AlarmPluginDistribution)
            {
                alarmDistribution = (alarmPlugin as IAlarmPluginDistribution).ExecuteAlarm(alarmObject, lightStylesheet, alarm.Settings);
            }
            else if (alarmPluginType.BaseType == t_AlarmPluginSpecificOptionsDistribution)
            {
                alarmDistribution = (alarmPlugin as IAlarmPluginSpecificOptionsDistribution).ExecuteAlarm(alarmObject, lightStylesheet, alarm.Settings, alarm.SpecificOptions);
            }
            else
            {
                // The message names the base type rather than the plugin's own type, because the
                // base type is what the dispatch compared.
                throw new ArgumentException($"There is a problem to distribute the alarm. Alarm plugin of type: '{alarmPluginType.BaseType.FullName}' is not known");
            }

            return alarmDistribution;
        }

        /// <summary>
        /// Same dispatch as SendAlarm, but it calls ExecuteTestAlarm so the plugin takes its test
        /// path. The result follows the same rule: a distribution for the two distribution kinds,
        /// null for the others.
        /// </summary>
        internal static AlarmDistribution TestAlarm(IAlarmPluginBase alarmPlugin, Alarm alarm, AlarmObject alarmObject, LightStylesheet lightStylesheet)
        {
            Type alarmPluginType = alarmPlugin.GetType();

            Type t_AlarmPlugin = typeof(AlarmPlugin);
            Type t_AlarmPluginSpecificOptions = typeof(AlarmPluginSpecificOptions);

            Type t_AlarmPluginDistribution = typeof(AlarmPluginDistribution);
            Type t_AlarmPluginSpecificOptionsDistribution = typeof(AlarmPluginSpecificOptionsDistribution);

            AlarmDistribution alarmDistribution = null;

            if (alarmPluginType.BaseType == t_AlarmPlugin)
            {
                (alarmPlugin as IAlarmPlugin).ExecuteTestAlarm(alarmObject, lightStylesheet, alarm.Settings);
            }
            else if (alarmPluginType.BaseType == t_AlarmPluginSpecificOptions)
            {
                (alarmPlugin as IAlarmPluginSpecificOptions).ExecuteTestAlarm(alarmObject, lightStylesheet, alarm.Settings, alarm.SpecificOptions);
            }
            else if (alarmPluginType.BaseType == t_AlarmPluginDistribution)
            {
                alarmDistribution = (alarmPlugin as IAlarmPluginDistribution).ExecuteTestAlarm(alarmObject, lightStylesheet, alarm.Settings);
            }
            else if (alarmPluginType.BaseType == t_AlarmPluginSpecificOptionsDistribution)
            {
                alarmDistribution = (alarmPlugin as AlarmPluginSpecificOptionsDistribution).ExecuteTestAlarm(alarmObject, lightStylesheet, alarm.Settings, alarm.SpecificOptions);
            }
            else
            {
                throw new ArgumentException($"Alarm plugin of type {alarmPluginType.BaseType.FullName}, is not known and no alarm could be distributed for testing");
            }

            return alarmDistribution;
        }

        /// <summary>
        /// Copies name and description, and puts the template into XSLT when the template type is
        /// XSLT; every other template type goes into Liquid, so exactly one of the two is filled. A
        /// null stylesheet gives null.
        /// </summary>
        internal static LightStylesheet CreateLightStylesheet(Stylesheet stylesheet)
        {
            if (stylesheet != null)
            {
                if (stylesheet.TemplateType == StylesheetTemplateType.XSLT)
                {
                    return new LightStylesheet
                    {
                        Name = stylesheet.Name,
                        Description = stylesheet.Description,
                        XSLT = stylesheet.Template
                    };
                }
                else
                {
                    return new LightStylesheet
                    {
                        Name = stylesheet.Name,
                        Description = stylesheet.Description,
                        Liquid = stylesheet.Template
                    };
                }
            }
            else
            {
                return null;
            }


        }

        /// <summary>
        /// Persists the distribution's history for one monitor view. A null distribution or null
        /// History is skipped, which is what happens for plugins that return no distribution.
        /// </summary>
        internal static void SaveHistory(
            DistributedNotificationManager distributedNotificationManager,
            AlarmDistribution alarmDistribution,
            MonitorView monitorView,
            Alarm alarm,
            Guid correlationId)
        {
            if (alarmDistribution != null && alarmDistribution.History != null)
            {
                // Keeps only entries whose MonitorViewIds contain this view's id; e.g. with view
                // 5, entries tagged [3] and [5, 7] store only the second.
                foreach (var history in alarmDistribution.History.Where(h =>
                            h.MonitorViewIds.Any(monitorViewId =>
                                monitorViewId == monitorView.MonitorViewId.Value)))
                {

                    // The caller's correlation id and the alarm id are attached to each
                    // notification, while time, text and status come from the history entry
                    // itself.
                    var savedHistory = new DistributedNotification
                    {
                        CorrelationId = correlationId,
                        NotificationType = NotificationType.AlarmStatus,
                        MonitorViewId = monitorView.MonitorViewId.Value,
                        AlarmId = alarm.AlarmId,
                        LogDateTime = history.LogDateTime,
                        LogText = history.LogText,
                        StatusCode = history.StatusCode,
                    };

                    // Inserted before logging, so an insert that throws leaves the loop: that
                    // entry is not logged and later entries are neither stored nor logged.
                    distributedNotificationManager.Insert(savedHistory, correlationId);

                    var logText = $"MonitorViewId: {monitorView.MonitorViewId} [AlarmHistory] {history.LogDateTime} - {history.LogText}";

                    // Status codes other than Success, Warning and Error are stored but produce no
                    // log line.
                    if (history.StatusCode == AlarmHistoryStatusCode.Success)
                    {
                        _log.Info(logText);
                    }
                    else if (history.StatusCode == AlarmHistoryStatusCode.Warning)
                    {
                        _log.Warn(logText);
                    }
                    else if (history.StatusCode == AlarmHistoryStatusCode.Error)
                    {
                        _log.Error(logText);
                    }
                }
            }
        }
    }
}
