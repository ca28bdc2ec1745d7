/*
 * Backs up the configuration of every active monitoring agent, storing a new copy only when it
 * differs from the latest stored one. Each run verifies the product key itself, reading the
 * customer name and product key through a 15-minute cache. It fetches each agent's configuration
 * over a Service Bus relay or the default request, then hashes its UTF-8 bytes with MD5 and
 * compares the result with the agent's latest backup. New or changed configurations are inserted
 * with their size, hash and any version found in the JSON. Failures are caught per agent and for
 * the whole run.
 */
namespace Gallerel.Service.MonitoringService.WorkItems
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;
    using IBSS.Libraries.Common;
    using IBSS.Libraries.Common.Cache;
    using IBSS.Libraries.CoreServices;
    using IBSS.Libraries.Core;
    using IBSS.Libraries.Model.Config;
    using IBSS.Libraries.Model.Log;
    using IBSS.Libraries.Service.Contracts;
    using IBSS.Libraries.Service.WorkItems.Base;
    using IBSS.Libraries.Utils.Helpers;
    using LazyCache;
    using Gallerel.Service.MonitoringService.Helpers;
    using Newtonsoft.Json;

    /// <summary>
    /// SourceConfigurationBackupWorkItem
    /// </summary>
    /// <seealso cref="IBSS.Libraries.CoreServices.CoreServiceWorkItem" />
    internal class SourceConfigurationBackupWorkItem : CoreServiceWorkItem
    {
        private readonly IServiceSettings _setting;
        private readonly MonitorAgentManager _monitorAgentManager;
        private readonly MonitorAgentConfigurationBackupManager _monitorAgentConfigurationBackupManager;
        /// <summary>
        /// The cache
        /// </summary>
        private readonly IAppCache _cache;

        /// <summary>
        /// Initializes a new instance of the <see cref="SourceConfigurationBackupWorkItem" /> class.
        /// </summary>
        /// <param name="interval">The interval.</param>
        /// <param name="currentUser">The current user.</param>
        /// <param name="settings">The settings.</param>
        internal SourceConfigurationBackupWorkItem(double interval, string currentUser, ref IServiceSettings settings) : base(interval, currentUser, ref settings)
        {
            this.WorkItemName = "SourceConfigurationBackupWorkItem";
            this._setting = settings;
            this._cache = new CachingService(CacheManager.Instance.GetCache(settings.ConnectionString));
            this._monitorAgentManager = new MonitorAgentManager(settings.ConnectionString, currentUser);
            this._monitorAgentConfigurationBackupManager = new MonitorAgentConfigurationBackupManager(settings.ConnectionString, currentUser);
        }

        /// <summary>
        /// Runs this instance.
        /// </summary>
        protected override void Run()
        {
            // One audit log helper, with a correlation id new to this run, is shared by every
            // agent's entries and passed to each insert.
            LogAuditHelper log = new LogAuditHelper("Monitoring Service", "Source Configuration Backup Worker") { CorrelationId = IBSS.Libraries.Common.Generic.SequentialGuid.NewSequentialGuid() };
            string message = string.Empty;
            try
            {
                log.StartTimer();

                //SerialKey
                string customerName = _cache.GetOrAdd(SystemParameterKeys.CustomerName, () => { return systemParameterManager.GetByKey(IBSS.Libraries.Core.SystemParameterKeys.CustomerName).Value; }, DateTimeOffset.Now.AddMinutes(15));
                string productKey = _cache.GetOrAdd(SystemParameterKeys.ProductKey, () => { return systemParameterManager.GetByKey(IBSS.Libraries.Core.SystemParameterKeys.ProductKey).Value; }, DateTimeOffset.Now.AddMinutes(15));
                // The key counts as valid if it verifies for the ServiceBus product type or,
                // failing that, the Logger product type. When neither succeeds, the run does
                // nothing and writes no audit entry.
                var sk = IBSS.Libraries.Common.ProductSecurity.SerialKeyVerification.VerifyKey(IBSS.Libraries.Model.Parameter.ProductType.ServiceBus,
                    customerName,
                    productKey);
                if (!sk.IsValid)
                {
                    sk = IBSS.Libraries.Common.ProductSecurity.SerialKeyVerification.VerifyKey(IBSS.Libraries.Model.Parameter.ProductType.Logger,
                        customerName,
                        productKey);
                }

                if (sk.IsValid)
                {
                    List<MonitorAgent> sources = _monitorAgentManager.GetAllActive();
                    // With no active agents, the run ends here without loading any backups.
                    if (sources.Count > 0)
                    {
                        // The latest stored backups are loaded once, before the loop, and looked
                        // up by agent id. Inserts made during this run are not added to this list;
                        // each agent is handled once per run, so none of them needs it.
                        List<MonitorAgentConfigurationBackup> content = _monitorAgentConfigurationBackupManager.GetAllLightLatest();
                        foreach (MonitorAgent source in sources)
                        {
                            // Each agent has its own try block, so a failing agent is logged as a
                            // warning and the remaining agents are still backed up.
                            try
                            {
                                ServerData response;

                                // Check Connection Type
                                if (source.ConnectionType == ConnectionType.ServiceBusRelay)
                                {
                                    response = MonitorAgentConfigurationBackupHelper.RequestMethodServiceBusRelay(source);
                                }
                                else
                                {
                                    response = MonitorAgentConfigurationBackupHelper.RequestMethodDefault(source);
                                }

                                // Success
                                if (response.HttpStatusCode == HttpStatusCode.OK && response.Result != null)
                                {
                                    MonitorAgentConfigurationBackup previousConfigBackup = null;

                                    // Only insert if the config is diffrent from previous
                                    previousConfigBackup = content.SingleOrDefault(obj => obj.MonitorAgent.MonitorAgentId.Value == source.MonitorAgentId.Value);
                                    byte[] contentBytes = GetBytes(response.Result);
                                    string contentHash = GetHash(contentBytes);

                                    // Always save if not same as old config
                                    if (previousConfigBackup == null || !contentHash.Equals(previousConfigBackup.Hash))
                                    {
                                        var configToBeSaved = new MonitorAgentConfigurationBackup()
                                        {
                                            MonitorAgent = source,
                                            Configuration = contentBytes,
                                            Hash = contentHash,
                                            Size = contentBytes.LongLength
                                        };

                                        // Get Version
                                        var tempConfigWithVersion = JsonConvert.DeserializeObject<ConfigVersion>(response.Result);
                                        if (tempConfigWithVersion != null && tempConfigWithVersion.Version != null)
                                        {
                                            configToBeSaved.Version = tempConfigWithVersion.Version;
                                        }

                                        _monitorAgentConfigurationBackupManager.Insert(configToBeSaved, log.CorrelationId);
                                    }
                                }
                            }
                            catch (Exception exc)
                            {
                                // The failure goes to the diagnostics log with the exception, and
                                // to the audit log with error status but warning level.
                                message = $"Gallerel Monitoring Service: Failure occurred when backing up agent configuration for Source: '{source.Name}', SourceId: {source.MonitorAgentId}";
                                LogWarning(message, exc);

                                message = $"Failure occurred when backing up agent configuration: '{source.Name}', SourceId: {source.MonitorAgentId}, Exception: '{exc}'";
                                auditManager.Save(log.CreateLog(message, LogAuditStatus.Error, LogAuditLevel.Warning));
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // This is reached when the key check, or loading the agents or backups, fails. The
                // whole run is abandoned and reported at error level.
                message = $"Gallerel Monitoring Service: Failure occurred when backing up agent configurations";
                LogError(message, exc);

                message = $"Failure occurred when backing up source configurations, Exception: '{exc}'";
                auditManager.Save(log.CreateLog(message, LogAuditStatus.Error, LogAuditLevel.Error));
            }
        }

        /// <summary>
        /// Gets the bytes.
        /// </summary>
        /// <param name="str">The variable.</param>
        /// <returns></returns>
        private static byte[] GetBytes(string str)
        {
            // These bytes are both stored as the configuration and hashed, so the hash matches
            // exactly what is saved.
            return Encoding.UTF8.GetBytes(str);
        }

        /// <summary>
        /// Gets the hash.
        /// </summary>
        /// <param name="bytes">The variable.</param>
        /// <returns></returns>
        private static string GetHash(byte[] bytes)
        {
            string hash = null;
            using (MD5 md5 = MD5.Create())
            {
                // The 16-byte MD5 digest becomes 32 uppercase hex characters: BitConverter writes
                // the bytes 0x0A and 0xFF as 0A-FF, and removing the dash gives 0AFF.
                hash = BitConverter.ToString(md5.ComputeHash(bytes)).Replace("-", "");
            }

            return hash;
        }

        /// <summary>
        /// Config Version
        /// </summary>
        private class ConfigVersion
        {
            /// <summary>
            /// Gets or sets the version.
            /// </summary>
            /// <value>
            /// The version.
            /// </value>
            public string Version { get; set; }
        }
    }
}
