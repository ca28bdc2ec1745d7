/*
 * Turns events from two contracts into log model events and stores them through
 * ExternalLogManager, stripping unwanted context properties first. The single-event Log uses a
 * manager for the event's processing user, or the service's user when blank, and returns the
 * stored id. The batch Log does the same for each event, gathers message bodies, retries timeouts
 * and yields one receipt per event. Context properties are filtered by regular expressions read as
 * JSON from a system parameter, cached statically for 15 minutes, and removed from the caller's
 * dictionary in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using IBSS.Libraries.Common.Cache;
using IBSS.Libraries.Core;
using IBSS.Libraries.Core.Exceptions;
using IBSS.Libraries.Model.Config.SystemParameters;
using LazyCache;
using Newtonsoft.Json;
using Polly;

namespace Gallerel.LogApi
{
    internal class LogHelper
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger("LogApiService");
        /// <summary>
        /// Reassigned on each single-event call, so it holds only the manager for the most recent
        /// event.
        /// </summary>
        private ExternalLogManager _logManager;
        private readonly string _domainUser;
        private readonly string _connectionString;
        private readonly SystemParameterManager _systemParameterManager;

        /// <summary>
        /// Static, so the cached filter parameter is shared by every LogHelper and service instance
        /// in the process.
        /// </summary>
        private static LazyCache.IAppCache _cache = new LazyCache.CachingService(CacheManager.Instance.GetCache("LogHelper"));

        internal LogHelper(string connectionString, string domainUser)
        {
            _domainUser = domainUser;
            _connectionString = connectionString;
            _systemParameterManager = new SystemParameterManager(connectionString, domainUser);
        }

        public Guid? Log(IBSS.Libraries.Contracts.LogApi.Data.Event e, int logAgentValueId, Guid correlationId)
        {
            // A blank ProcessingUser falls back to the identity given to the constructor.
            string user = string.IsNullOrWhiteSpace(e.ProcessingUser) ? _domainUser : e.ProcessingUser;
            _logManager = new ExternalLogManager(_connectionString, user);

            // If no context properties, just set to null
            if (e.KeyValues != null && e.KeyValues.Count == 0)
            {
                // From here on the manager receives null rather than an empty dictionary.
                e.KeyValues = null;
            }

            // Remove unwanted broker context properties
            RemoveContextPropertiesUsingSP(e.KeyValues);

            // The contract's Message is passed separately from the mapped model, together with the
            // filtered key values.
            return _logManager.Log(GetModelFromLogApiContract(e, logAgentValueId), e.Message, e.KeyValues, correlationId);
        }

        /// <summary>
        /// Only TimeoutException is retried, after waits of 1, 3, 6 and 15 seconds, so an event
        /// that keeps timing out gets five attempts and 25 seconds of waiting before its error
        /// receipt.
        /// </summary>
        public List<IBSS.Libraries.Contracts.LogRestApi.LogReceipt> Log(
            List<IBSS.Libraries.Contracts.LogRestApi.LogEvent> logEvents
            , AuditManager auditManager
            , Guid correlationId)
        {
            // Retry Policy
            Polly.Retry.RetryPolicy retry = Policy
                .Handle<TimeoutException>()
                .WaitAndRetry(new List<TimeSpan>
                {
                    TimeSpan.FromSeconds(1),
                    TimeSpan.FromSeconds(3),
                    TimeSpan.FromSeconds(6),
                    TimeSpan.FromSeconds(15)
                });

            List<IBSS.Libraries.Contracts.LogRestApi.LogReceipt> receipts = new List<IBSS.Libraries.Contracts.LogRestApi.LogReceipt>();

            // Receipts are added in input order, one per event, and a failing event does not stop
            // the rest.
            foreach (var le in logEvents)
            {
                try
                {
                    // Each event gets its own manager for its ProcessingUser, or the service's
                    // user when blank. The gathered bodies and their byte total fill the model's
                    // NumberOfMessageBodies and Size, and the whole Log call is what the policy
                    // retries.
                    ExternalLogManager logManager = new ExternalLogManager(_connectionString, string.IsNullOrWhiteSpace(le.ProcessingUser) ? _domainUser : le.ProcessingUser);

                    // Calculate size of body and resend event with updated number of message bodies.
                    List<byte[]> bodies = GetEventBodies(le, out long totalSize);

                    // Remove unwanted broker context properties
                    RemoveContextPropertiesUsingSP(le.Context);

                    // Retry
                    Guid? id = retry.Execute(() =>
                        logManager
                            .Log(GetModelFromRestApiContract(le, bodies.Count, totalSize), bodies, le.Context, correlationId));

                    // A null id from the manager is reported as Guid.Empty with Success status.
                    receipts.Add(new IBSS.Libraries.Contracts.LogRestApi.LogReceipt { EventId = id != null ? id.Value : Guid.Empty, Status = IBSS.Libraries.Contracts.LogRestApi.LogReceiptStatus.Success });
                }
                catch (Exception ex)
                {
                    // Any exception, including a timeout still left after all retries, becomes an
                    // Error receipt carrying the full exception text.
                    receipts.Add(new IBSS.Libraries.Contracts.LogRestApi.LogReceipt { ErrorMessage = ex.ToString(), Status = IBSS.Libraries.Contracts.LogRestApi.LogReceiptStatus.Error });

                    try
                    {
                        _log.Error("Log of Event failed, incoming event: " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(le))), ex);
                        // The audit entry holds only the exception message, while the receipt and
                        // the log4net record keep the full text.
                        auditManager.Save("LogApiServiceApi - LogEvent failed. " + ex.Message, IBSS.Libraries.Model.Log.LogAuditLevel.Critical);
                    }
#pragma warning disable S108 // Nested blocks of code should not be left empty
                    catch
                    {
                        // Just ignore
                    }
#pragma warning restore S108 // Nested blocks of code should not be left empty
                }
            }

            return receipts;
        }

        /// <summary>
        /// Body is kept whenever it is not null, even if empty, but each entry of Bodies must be
        /// non-null and non-empty. For example, a 100-byte Body plus Bodies of 50 bytes, null and
        /// an empty array give two bodies and totalSize 150.
        /// </summary>
        private List<byte[]> GetEventBodies(IBSS.Libraries.Contracts.LogRestApi.LogEvent e, out long totalSize)
        {
            List<byte[]> bodies = new List<byte[]>();
            totalSize = 0;

            // Add Body
            if (e.Body != null)
            {
                bodies.Add(e.Body);
                totalSize += e.Body.Length;
            }

            // Add Bodies
            if (e.Bodies != null)
            {
                foreach (var body in e.Bodies)
                {
                    if (body != null && body.LongLength > 0)
                    {
                        bodies.Add(body);
                        totalSize += body.Length;
                    }
                }
            }

            return bodies;
        }

        private IBSS.Libraries.Model.Log.Event GetModelFromRestApiContract(IBSS.Libraries.Contracts.LogRestApi.LogEvent e, int? numberOfMessageBodies, long? totalSize)
        {
            IBSS.Libraries.Model.Log.EventDirection? direction = GetEventDirection(e.EventDirection);

            // Unlike the single-event mapping, this one sets NumberOfMessageBodies and Size, fixes
            // ProcessingState to Outbound, and takes the agent id from the event itself. It also
            // turns a null ServiceInstanceActivityId into Guid.Empty.
            return new IBSS.Libraries.Model.Log.Event
            {
                LogDateTime = e.LogDateTime,
                AgentSourceId = e.LogAgentValueId,
                EndpointName = e.EndPointName,
                EndpointUri = e.EndPointUri,
                EndpointTypeId = (int)e.EndPointTypeId,
                EndpointDirection = (int)e.EndPointDirection,
                OriginalMessageTypeName = e.OriginalMessageTypeName,
                EventDirection = direction,
                NumberOfMessageBodies = numberOfMessageBodies,
                EventNumber = e.EventNumber,
                LogText = GetIfNullOrWhiteSpace(e.LogText),
                LogStatusId = (int)e.LogStatus,
                ServiceInstanceActivityId = e.ServiceInstanceActivityId != null ? e.ServiceInstanceActivityId.GetValueOrDefault() : Guid.Empty,
                SequenceNo = e.SequenceNo,
                ProcessingMachineName = e.ProcessingMachineName,
                ProcessName = e.ProcessName,
                ProcessingModuleName = e.ProcessingModuleName,
                ProcessingModuleType = e.ProcessingModuleType,
                ApplicationInterchangeId = e.ApplicationInterchangeId,
                LocalInterchangeId = e.LocalInterchangeId,
                ProcessingTime = e.ProcessingTime,
                ProcessingState = IBSS.Libraries.Model.Log.ProcessingState.Outbound,
                Size = totalSize
            };
        }

        private IBSS.Libraries.Model.Log.EventDirection? GetEventDirection(
            IBSS.Libraries.Contracts.LogRestApi.LogEventEventDirection? inEventDirection)
        {
            IBSS.Libraries.Model.Log.EventDirection? direction = null;
            if (inEventDirection != null)
            {
                // The conversion goes through int, so each contract direction maps to the model
                // value with the same number; null stays null.
                direction = (IBSS.Libraries.Model.Log.EventDirection)(int)inEventDirection;
            }

            return direction;
        }

        private IBSS.Libraries.Model.Log.Event GetModelFromLogApiContract(
            IBSS.Libraries.Contracts.LogApi.Data.Event e, int logAgentSourceId)
        {
            // The agent id comes from the argument, ProcessingStateValue is 0, and no body count
            // or size is filled in.
            return new IBSS.Libraries.Model.Log.Event
            {
                LogDateTime = e.LogDateTime,
                AgentSourceId = logAgentSourceId,
                EventNumber = e.EventNumber,
                LogText = GetIfNullOrWhiteSpace(e.LogText),
                LogStatusId = e.LogStatusId,
                ServiceInstanceActivityId = e.ServiceInstanceActivityId,
                SequenceNo = e.SequenceNo,
                ProcessingMachineName = e.ProcessingMachineName,
                ProcessName = e.ProcessName,
                ProcessingModuleName = e.ProcessingModuleName,
                ProcessingModuleType = e.ProcessingModuleType,
                ApplicationInterchangeId = e.ApplicationInterchangeId,
                LocalInterchangeId = e.LocalInterchangeId,
                EndpointUri = e.EndPointUri,
                EndpointName = e.EndPointName,
                EndpointDirection = (int)e.EndPointDirection,
                ProcessingStateValue = 0,
                ProcessingTime = e.ProcessingTime,
                OriginalMessageTypeName = e.OriginalMessageTypeName,
                EndpointTypeId = (int)e.EndPointType
            };
        }

        /// <summary>
        /// Returns null for null, empty or whitespace-only text and the text unchanged otherwise; "
        /// " becomes null, while " a " stays " a ".
        /// </summary>
        private static string GetIfNullOrWhiteSpace(string inText)
        {
            string nullIfWhiteSpace = null;
            if (!string.IsNullOrWhiteSpace(inText))
            {
                nullIfWhiteSpace = inText;
            }

            return nullIfWhiteSpace;
        }

        /// <summary>
        /// Checks if any context properies should be removed using Regular Expressions loaded from SQL Server
        /// </summary>
        /// <param name="contextProperties">Context properties.</param>
        private void RemoveContextPropertiesUsingSP(IDictionary<string,string> contextProperties)
        {
            // If no context properties, just return
            if (contextProperties == null || contextProperties.Count == 0)
            {
                return;
            }

            // Detect and remove unwanted broker context properties
            try
            {
                // Get filters from Cache.
                var globalContextProperties = _cache.GetOrAdd(SystemParameterKeys.ContextPropertiesFilters,
                    () => _systemParameterManager.GetByKey(SystemParameterKeys.ContextPropertiesFilters),
                    DateTimeOffset.Now.AddMinutes(15));

                // The parameter stays cached until 15 minutes after it was loaded, so a changed
                // filter takes effect only after expiry; a blank value means no filtering.
                if (!string.IsNullOrWhiteSpace(globalContextProperties.Value))
                {
                    // The value must deserialize into ContextPropertiesFilters, and malformed JSON
                    // throws into the catch below.
                    var contextPropertiesFilters =
                        JsonConvert.DeserializeObject<ContextPropertiesFilters>(globalContextProperties.Value);
                    RemoveContextProperties(contextPropertiesFilters, contextProperties);
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a bad pattern or a regex timeout, is logged and not
                // rethrown, so the event is still stored with whatever properties remain.
                string message = @"There is a problem with the Context properties filter in use to remove Context properties. Please review the diagnostics file for additional information'";
                _log.Error(message, ex);
            }
        }

        private bool RemoveContextProperties(ContextPropertiesFilters contextPropertiesFilters, IDictionary<string, string> contextProperties)
        {
            bool removed = false;
            // Nothing is removed unless the filter set is enabled and has a list; disabled filters
            // inside it are skipped.
            if (contextPropertiesFilters.Enabled && contextPropertiesFilters.Filters != null)
            {
                foreach (ContextPropertiesFilter filter in contextPropertiesFilters.Filters.Where(f => f.Enabled))
                {
                    // Keys are copied to a list first so that removing entries does not break
                    // enumeration of the dictionary.
                    foreach (string contextPropertyName in contextProperties.Select(c => c.Key).ToList())
                    {
                        if (ShouldRemoveContextPropertyByRegExFilter(filter.RegExFilter, contextPropertyName))
                        {
                            // Every property a filter matches is removed.
                            removed |= contextProperties.Remove(contextPropertyName);
                        }
                    }
                }
            }

            // True when any property was removed.
            return removed;
        }

        private bool ShouldRemoveContextPropertyByRegExFilter(string regExpression, string contextProperty)
        {
            // A blank property name or a blank pattern never matches.
            if (string.IsNullOrWhiteSpace(contextProperty) || string.IsNullOrWhiteSpace(regExpression))
            {
                return false;
            }

            // Prepare RegEx.
            TimeSpan regExTimeout = TimeSpan.FromMilliseconds(25);
            // A new case-insensitive Regex is built for each check, so a pattern such as ^tmp
            // matches the property TmpId. A match that runs past 25 ms throws
            // RegexMatchTimeoutException, which ends filtering in the caller's catch.
            Regex regEx = new Regex(regExpression, RegexOptions.IgnoreCase, regExTimeout);

            // True if match.
            return regEx.Match(contextProperty).Success;
        }
    }
}
