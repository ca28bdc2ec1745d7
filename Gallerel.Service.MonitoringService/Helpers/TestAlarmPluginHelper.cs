/*
 * Runs an on-demand test of one configured alarm plugin. It finds the plugin in the loaded
 * settings by the caller's AlarmId and reloads the stored alarm. It then builds an alarm object
 * for the requested status from system parameters and passes both to
 * DistributeAlarmHelper.TestAlarm. The caller's stylesheet and settings replace the stored ones
 * unless the caller left one of them null where the stored alarm has a value. A missing plugin is
 * logged and thrown.
 */
using IBSS.Libraries.Core;
using IBSS.Libraries.Model.Config;
using IBSS.Libraries.Plugins.Core.Alarms;
using IBSS.Libraries.Plugins.Core.Alarms.Interfaces;
using IBSS.Libraries.Plugins.Core.Alarms.Models;
using IBSS.Libraries.Service.Contracts;
using IBSS.Libraries.Service.Loggers;
using Gallerel.Service.MonitoringService.Models;
using System;
using System.Linq;

namespace Gallerel.Service.MonitoringService.Helpers
{
    /// <summary>
    /// Holds one caller's user name and the service settings, and passes both to each manager it
    /// creates.
    /// </summary>
    public class TestAlarmPluginHelper : Log4NetLogger
    {
        private readonly string _currentUser;
        private readonly ExtendedServiceSettings _settings;

        public TestAlarmPluginHelper(ref IServiceSettings settings, string currentUser) : base(ref settings, "TestAlarmPluginHelper")
        {
            _currentUser = currentUser;
            // The cast throws InvalidCastException unless settings is an ExtendedServiceSettings,
            // which carries AlarmPlugins and the connection string.
            _settings = (ExtendedServiceSettings)settings;
        }

        public AlarmDistribution TestAlarmPlugin(Alarm alarmIn, MonitorStatusCode status)
        {
            LogDebug("Entered TestAlarmPlugin");

            // A null or empty plugin list is thrown as an exception rather than returned inside an
            // AlarmDistribution.
            if (_settings.AlarmPlugins == null || _settings.AlarmPlugins.Count == 0)
            {
                LogError("No Alarm Plugins are loaded, can not execute Alarm Plugin test!");
                throw new Exception("No Alarm Plugins are loaded, can not execute the Alarm Plugin test!");
            }

            var alarmMgr = new AlarmManager(_settings.ConnectionString, _currentUser);
            var smgr = new SystemParameterManager(_settings.ConnectionString, _currentUser);

            // AlarmId must be set, because .Value on an empty nullable throws
            // InvalidOperationException. The first plugin with a matching AlarmPluginId wins.
            var plugin = _settings.AlarmPlugins.Where(ap => ap.AlarmPluginId == alarmIn.AlarmId.Value).FirstOrDefault();

            if (plugin == null)
            {
                LogError($"The specified AlarmId '{alarmIn.AlarmId.Value}' did not match with any of the existing Alarm Plugins");
                throw new Exception($"The provided AlarmId '{alarmIn.AlarmId.Value}' did not match with any of the existing Alarm Plugins");
            }

            // Reloads the stored alarm so its stylesheet and settings can be compared with what
            // the caller sent.
            var alarm = alarmMgr.GetById(plugin.AlarmPluginId);
            LogInformation($"Alarm Plugin test AlarmId={alarm.AlarmId.Value}, Name={alarm.Name}, Description={alarm.Description}.");

            AlarmObject ao;
            var customer = smgr.GetByKey(SystemParameterKeys.CustomerName);
            var environment = smgr.GetByKey(SystemParameterKeys.EnvironmentName);
            var version = smgr.GetByKey(SystemParameterKeys.Version);
            LogInformation($"Plugin test CustomerName={customer}, EnvironmentName={environment}, Version={version}");

            // Each of the four named statuses gets its own alarm builder. Any other status builds
            // the OK alarm.
            if (status == MonitorStatusCode.Inactive)
                ao = AlarmObjectHelper.GetErrorAlarm(environment.Value, customer.Value, version.Value, _settings);
            else if (status == MonitorStatusCode.MessageError)
                ao = AlarmObjectHelper.GetSourceErrorAlarm(environment.Value, customer.Value, version.Value, _settings);
            else if (status == MonitorStatusCode.Unavailable)
                ao = AlarmObjectHelper.GetUnavailableAlarm(environment.Value, customer.Value, version.Value, _settings);
            else if (status == MonitorStatusCode.Warning)
                ao = AlarmObjectHelper.GetWarningAlarm(environment.Value, customer.Value, version.Value, _settings);
            else
                ao = AlarmObjectHelper.GetOkAlarm(environment.Value, customer.Value, version.Value, _settings);

            LogDebug("Plugin test An alarm object has been initialized.");

            // Make it appear as a product...
            var productStatus = new ProductStatus()
            {
                IsTrial = false
            };
            ao.ProductStatus = productStatus;

            AlarmDistribution distribution = null;

            if (plugin != null)
            {
                // If the caller left the stylesheet or the settings null while the stored alarm
                // has one, the stored alarm is tested unchanged. For example, a null Stylesheet
                // against a stored stylesheet takes this branch even when the caller sent new
                // settings.
                if ((alarmIn.Stylesheet == null && alarm.Stylesheet != null)
                    || (alarmIn.Settings == null && alarm.Settings != null))
                { 
                    distribution =  DistributeAlarmHelper.TestAlarm(plugin, alarm, ao, DistributeAlarmHelper.CreateLightStylesheet(alarm.Stylesheet));
                }
                else
                {

                    if (alarmIn.Stylesheet != null)
                    {
                        var stylesheetMgr = new StylesheetManager(_settings.ConnectionString, _currentUser);
                        // Only the caller's StylesheetId is used, and the full stylesheet is
                        // reloaded from storage, so that id must be set.
                        alarm.Stylesheet = stylesheetMgr.GetById(alarmIn.Stylesheet.StylesheetId.Value);
                    }
                    else
                    { 
                        alarm.Stylesheet = null;
                    }

                    if (alarmIn.Settings != null)
                    {
                        alarm.Settings = alarmIn.Settings;
                    }
                    else
                    {
                        alarm.Settings = null;
                    }

                    // At this point the alarm carries the caller's stylesheet and settings, and
                    // any that are null are passed on as null.
                    distribution = DistributeAlarmHelper.TestAlarm(plugin, alarm, ao, DistributeAlarmHelper.CreateLightStylesheet(alarm.Stylesheet));
                }

            }
            else
            {
                distribution = new AlarmDistribution() { Exception = new Exception("Could not find the alarm plugin") };
            }

            return distribution;
        }

    }
}
