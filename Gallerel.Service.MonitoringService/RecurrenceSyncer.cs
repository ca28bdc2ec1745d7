/*
 * Resends alarms for monitor views set up for recurrence. Sync loads those views and skips any
 * that no user notification refers to. It sets each view's status to the highest expected status
 * among its resources and keeps only the non-OK resources. For each alarm that allows recurrence,
 * it checks whether the interval for the last-sent status has passed since the last send.
 * ExecuteAlarm sends through the matching plugin, records history and the new sent status and
 * time, and logs and audits failures instead of throwing. GetProductStatus adds trial information
 * to each alarm.
 */
using IBSS.Libraries.Common.Generic;
using IBSS.Libraries.Common.ProductSecurity;
using IBSS.Libraries.Core;
using IBSS.Libraries.Model.Config;
using IBSS.Libraries.Model.Log;
using IBSS.Libraries.Models.Generic.ProductSecurity;
using IBSS.Libraries.Plugins.Core.Alarms;
using IBSS.Libraries.Service.Contracts;
using log4net;
using Gallerel.Service.MonitoringService.Helpers;
using Gallerel.Service.MonitoringService.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace Gallerel.Service.MonitoringService
{
    public class RecurrenceSyncer
    {
        #region Private fields
        private static readonly ILog _log = LogManager.GetLogger("RecurrenceSyncer");
        private readonly AlarmManager _alarmManager;
        private readonly DistributedNotificationManager _distributedNotificationManager;
        protected readonly AuditManager _auditManager;
        private readonly SystemParameterManager _systemParameterManager;
        private readonly MonitorViewManager _monitorViewManager;
        private readonly ResourceManager _resourceManager;
        private readonly UserNotificationManager _userNotificationManager;
        private readonly StylesheetManager _stylesheetManager;

        /// <summary>
        /// The cast throws InvalidCastException when the settings are not ExtendedServiceSettings.
        /// This object's AlarmPlugins supplies the plugin for each alarm.
        /// </summary>
        private readonly ExtendedServiceSettings _settings;
        #endregion

        public RecurrenceSyncer(ref IServiceSettings settings, string currentUser)
        {
            _settings = (ExtendedServiceSettings)settings;
            // The stopwatch times only the creation of the managers, and the result is logged at
            // debug level.
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            _systemParameterManager = new SystemParameterManager(settings.ConnectionString, currentUser);
            _alarmManager = new AlarmManager(settings.ConnectionString, currentUser);
            _distributedNotificationManager = new DistributedNotificationManager(settings.ConnectionString, currentUser);
            _auditManager = new AuditManager(settings.ConnectionString, currentUser);
            _monitorViewManager = new MonitorViewManager(settings.ConnectionString, currentUser);
            _resourceManager = new ResourceManager(settings.ConnectionString, currentUser);
            _stylesheetManager = new StylesheetManager(settings.ConnectionString, currentUser);
            _userNotificationManager = new UserNotificationManager(settings.ConnectionString, currentUser);
            stopwatch.Stop();
            _log.Debug(string.Format(string.Format("RecurrenceSyncer(...) Time elapsed in constructor: {0} ms", stopwatch.Elapsed.TotalMilliseconds)));
            stopwatch.Reset();
        }

        /// <summary>
        /// Always returns true, because any exception is caught and logged. The try wraps the whole
        /// loop, so one failing view ends the pass and leaves the remaining views unchecked until
        /// the next call.
        /// </summary>
        public bool Sync()
        {
            try
            {
                var currentMessageViews = _monitorViewManager.GetMonitorViewsByRecurrence();
                if (currentMessageViews.Count > 0)
                {
                    // Collects the ids of monitor views that user notifications refer to. Grouping
                    // by id removes duplicates, so ToDictionary does not throw when several
                    // notifications share a view. The dictionary is used only as a set of ids.
                    var userNotificationsDictionary = _userNotificationManager.GetByMonitorViewIds(currentMessageViews.Select(mv => mv.MonitorViewId.Value).ToList(), null, true).SelectMany(a => a.MonitorViews).Where(mv => mv.MonitorViewId != null).GroupBy(mv => mv.MonitorViewId.Value).ToDictionary(group => group.Key, _ => true);
                    foreach (var monitorView in currentMessageViews)
                    {
                        // Views that no notification refers to are skipped, so their alarms are
                        // never resent.
                        if (!userNotificationsDictionary.ContainsKey(monitorView.MonitorViewId.Value))
                        {
                            continue;
                        }

                        // Get Status code for Monitor view
                        MonitorStatusCode messageViewStatusCode = MonitorStatusCode.OK;
                        // The view's status is the largest ExpectedStatusCode by enum value,
                        // starting from OK. A view with no resources, or only OK ones, stays OK.
                        var resources = _resourceManager.GetAllByMessageViewId(monitorView.MonitorViewId.Value).ToList();
                        foreach (var resource in resources)
                        {
                            if (resource.ExpectedStatusCode > messageViewStatusCode)
                            {
                                messageViewStatusCode = resource.ExpectedStatusCode;
                            }
                        }
                        monitorView.StatusCode = messageViewStatusCode;
                        // Only resources above OK are kept. ExecuteAlarm passes this filtered list
                        // into the alarm object.
                        monitorView.Resources = resources.Where(r => r.ExpectedStatusCode > MonitorStatusCode.OK).ToList();

                        foreach (var alarm in monitorView.Alarms)
                        {
                            if (alarm.AllowRecurrence)
                            {
                                // Loads the full alarm and copies the view's own options and
                                // stylesheet id onto it, so the sent alarm uses the per-view
                                // overrides.
                                var actualAlarm = _alarmManager.GetById(alarm.AlarmId.Value);
                                actualAlarm.SpecificOptions = alarm.SpecificOptions;
                                actualAlarm.SpecificStylesheetId = alarm.SpecificStylesheetId;
                                actualAlarm.Recurrence = _alarmManager.GetRecurrenceForAlarmInMonitorView(actualAlarm.AlarmId.Value, monitorView.MonitorViewId.Value);
                                // Nothing is resent when there is no recurrence record or it is
                                // temporarily disabled. Otherwise the interval is chosen by the
                                // status last sent; for example, a last-sent Error uses
                                // ErrorTimeInterval. A null interval, or a status outside the five
                                // branches, means no resend.
                                if (actualAlarm.Recurrence != null && !actualAlarm.Recurrence.TemporarilyDisableRecurrence)
                                {
                                    // Found recurrence, let's check the resend interval!
                                    if (actualAlarm.Recurrence.LastSentStatusCode == MonitorStatusCode.Warning)
                                    {
                                        // Check Resend interval
                                        if (actualAlarm.Recurrence.WarningTimeInterval != null && ResendIntervalDateCheck(actualAlarm.Recurrence.WarningTimeInterval, actualAlarm.Recurrence.LastSent))
                                        {
                                            ExecuteAlarm(monitorView, actualAlarm);
                                        }
                                    }
                                    else if (actualAlarm.Recurrence.LastSentStatusCode == MonitorStatusCode.Error)
                                    {
                                        // Check Resend interval
                                        if (actualAlarm.Recurrence.ErrorTimeInterval != null && ResendIntervalDateCheck(actualAlarm.Recurrence.ErrorTimeInterval, actualAlarm.Recurrence.LastSent))
                                        {
                                            ExecuteAlarm(monitorView, actualAlarm);
                                        }
                                    }
                                    else if (actualAlarm.Recurrence.LastSentStatusCode == MonitorStatusCode.OK)
                                    {
                                        // Check Resend interval
                                        if (actualAlarm.Recurrence.OkTimeInterval != null && ResendIntervalDateCheck(actualAlarm.Recurrence.OkTimeInterval, actualAlarm.Recurrence.LastSent))
                                        {
                                            ExecuteAlarm(monitorView, actualAlarm);
                                        }
                                    }
                                    else if (actualAlarm.Recurrence.LastSentStatusCode == MonitorStatusCode.Unavailable)
                                    {
                                        // Check Resend interval
                                        if (actualAlarm.Recurrence.UnavailableTimeInterval != null && ResendIntervalDateCheck(actualAlarm.Recurrence.UnavailableTimeInterval, actualAlarm.Recurrence.LastSent))
                                        {
                                            ExecuteAlarm(monitorView, actualAlarm);
                                        }
                                    }
                                    else if (actualAlarm.Recurrence.LastSentStatusCode == MonitorStatusCode.ConnectionError)
                                    {
                                        // Check Resend interval
                                        if (actualAlarm.Recurrence.ConnectionErrorTimeInterval != null && ResendIntervalDateCheck(actualAlarm.Recurrence.ConnectionErrorTimeInterval, actualAlarm.Recurrence.LastSent))
                                        {
                                            ExecuteAlarm(monitorView, actualAlarm);
                                        }
                                    }
                                }
                            }
                        }


                    }
                }

            }
            catch (Exception ex)
            {
                _log.Error("There is a problem with the Sync() operation.", ex);
            }

            return true;
        }

        /// <summary>
        /// Builds the alarm object and sends it through the plugin whose id equals the alarm id. It
        /// then records history and marks the alarm sent with the view's current status and the
        /// current UTC time. That stored status chooses which interval the next Sync checks.
        /// </summary>
        private void ExecuteAlarm(MonitorView monitorView, Alarm alarm)
        {
            // Version, environment and customer are read again on every call.
            string productVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            string environment = _systemParameterManager.GetByKey(SystemParameterKeys.EnvironmentName).Value;
            string customer = _systemParameterManager.GetByKey(SystemParameterKeys.CustomerName).Value;
            ProductStatus productStatus = GetProductStatus();

            // Lines before the try are outside its catch. If no plugin has this id, First throws
            // InvalidOperationException into Sync's catch, which ends that pass.
            var alarmPlugin = _settings.AlarmPlugins.Where(ap => ap.AlarmPluginId == alarm.AlarmId).First();

            // The history id is created once and passed to SaveHistory for this send.
            var alarmHistoryId = (Guid)SequentialGuid.NewSequentialGuid();
            try
            {
                _log.Debug($"Executing alarm for Alarm Plugin with Id={alarmPlugin.AlarmPluginId}.");
                _log.Debug($"Number of resources '{monitorView.Resources.Count}', Environment '{environment}', Customer '{customer}', Version '{productVersion}'.");

                AlarmObject alarmObject = AlarmConvertModelContractHelper.CreateAlarmObject(new List<MonitorView>() { monitorView }, monitorView.Resources.ToList(), environment, customer, productVersion, _settings);

                // A null alarm object becomes an InvalidDataException, so the catch below logs and
                // audits it like any other failure.
                if (alarmObject != null)
                {
                    alarmObject.ProductStatus = productStatus;
                    Stylesheet stylesheet = null;
                    // A per-view stylesheet id takes precedence over the alarm's own stylesheet.
                    // When UsingStylesheet is false, null is passed to CreateLightStylesheet.
                    if (alarm.UsingStylesheet)
                    {
                        if (alarm.SpecificStylesheetId.HasValue)
                        {
                            stylesheet = _stylesheetManager.GetById(alarm.SpecificStylesheetId.Value);
                        }
                        else
                        {
                            stylesheet = alarm.Stylesheet;
                        }
                    }

                    var alarmDistribution = DistributeAlarmHelper.SendAlarm(alarmPlugin, alarm, alarmObject, DistributeAlarmHelper.CreateLightStylesheet(stylesheet));
                    // History is saved and the sent status and time are updated before the
                    // distribution's exception is rethrown. A send that reported an exception
                    // therefore still counts as sent for the resend interval.
                    DistributeAlarmHelper.SaveHistory(_distributedNotificationManager, alarmDistribution, monitorView, alarm, alarmHistoryId);

                    // Set Sent for alarm in MonitorView
                    _alarmManager.SetSentForAlarmInMonitorView(alarm.AlarmId.Value, monitorView.MonitorViewId.Value, monitorView.StatusCode.HasValue ? monitorView.StatusCode.Value : MonitorStatusCode.OK, DateTime.UtcNow);

                    // We need to be verbose in debugging/error reporting here!
                    if (alarmDistribution != null && alarmDistribution.Exception != null)
                        throw alarmDistribution.Exception;
                }
                else
                {
                    throw new System.IO.InvalidDataException("AlarmObject is null...");
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and audited but not rethrown, so Sync goes on with the next
                // alarm.
                var errorMessage = string.Format("Alarm plugin failed to Execute the alarm. AlarmId={0}", alarmPlugin.AlarmPluginId);
                _log.Error(errorMessage, ex);
                _auditManager.Save(string.Format("{0}. Exception={1}", errorMessage, ex), LogAuditLevel.Error);
            }
        }

        /// <summary>
        /// Adds the interval to the last-sent time and returns true once that moment is at or
        /// before the current UTC time. For example, last sent at 10:00 UTC with 15 minutes gives
        /// 10:15, so the alarm is due from 10:15 on. Weeks count as 7 days each. A unit outside the
        /// listed ones adds nothing, so the check passes at once.
        /// </summary>
        private bool ResendIntervalDateCheck(IBSS.Libraries.Model.Config.TimeInterval timeInterval, DateTime lastSentDateTime)
        {
            var alarmResendDateTime = lastSentDateTime;
            if (timeInterval.Unit == TimeUnit.Seconds)
            {
                alarmResendDateTime = alarmResendDateTime.AddSeconds(timeInterval.Quantity);
            }
            else if (timeInterval.Unit == TimeUnit.Minutes)
            {
                alarmResendDateTime = alarmResendDateTime.AddMinutes(timeInterval.Quantity);
            }
            else if (timeInterval.Unit == TimeUnit.Hours)
            {
                alarmResendDateTime = alarmResendDateTime.AddHours(timeInterval.Quantity);
            }
            else if (timeInterval.Unit == TimeUnit.Days)
            {
                alarmResendDateTime = alarmResendDateTime.AddDays(timeInterval.Quantity);
            }
            else if (timeInterval.Unit == TimeUnit.Weeks)
            {
                alarmResendDateTime = alarmResendDateTime.AddDays(timeInterval.Quantity * 7);
            }
            else if (timeInterval.Unit == TimeUnit.Months)
            {
                alarmResendDateTime = alarmResendDateTime.AddMonths(timeInterval.Quantity);
            }
            else if (timeInterval.Unit == TimeUnit.Years)
            {
                alarmResendDateTime = alarmResendDateTime.AddYears(timeInterval.Quantity);
            }

            // The comparison uses UtcNow, matching the DateTime.UtcNow passed when an alarm is
            // marked sent.
            if (alarmResendDateTime <= DateTime.UtcNow) // resend alarms if time has passed intervall, that means we need to check so time < now
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Tries full verification first and falls back to registration-only verification when that
        /// result is invalid. IsTrial, and ExpirationDate for trial keys only, come from whichever
        /// result is kept; the fallback's validity is not checked.
        /// </summary>
        private ProductStatus GetProductStatus()
        {
            ProductStatus productStatus = new ProductStatus();

            string customer = _systemParameterManager.GetByKey(SystemParameterKeys.CustomerName).Value;
            string productKey = _systemParameterManager.GetByKey(SystemParameterKeys.ProductKey).Value;

            var serialKey = SerialKeyVerification.VerifyKey(VerificationType.Full, customer, productKey);
            if (!serialKey.IsValid)
            {
                serialKey = SerialKeyVerification.VerifyKey(VerificationType.RegistrationOnly, customer, productKey);
            }

            productStatus.IsTrial = serialKey.Type == SerialKeyType.Trial;
            if (serialKey.Type == SerialKeyType.Trial)
            {
                productStatus.ExpirationDate = serialKey.ExpirationDate;
            }

            return productStatus;
        }
    }
}
