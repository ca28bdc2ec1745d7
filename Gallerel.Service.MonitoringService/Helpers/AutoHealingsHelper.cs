/*
 * Restarts synchronizer work items that have stopped while their monitor agent is still listed as
 * active, and writes a warning audit entry for each restart. The synchronizer dictionary is the
 * caller's own instance, received by ref, so each Run sees the synchronizers the caller currently
 * holds.
 */
namespace Gallerel.Service.MonitoringService.Helpers
{
    using System.Collections.Generic;
    using System.Linq;
    using IBSS.Libraries.Core;
    using IBSS.Libraries.Model.Log;
    using IBSS.Libraries.Service.WorkItems.Base;
    using IBSS.Libraries.Utils.Helpers;
    using Gallerel.Service.MonitoringService.WorkItems;

    /// <summary>
    /// Heals the agents' synchronizers: one that has stopped while its agent is still active is
    /// started again, and the healing is audited.
    /// </summary>
    public class AutoHealingsHelper
    {
        private readonly MonitorAgentManager _monitorAgentManager;
        private readonly AuditManager _auditManager;
        private readonly LogAuditHelper _log;
        /// <summary>
        /// Keyed by monitor agent id; the keys are matched against the ids of the active agents.
        /// </summary>
        private readonly Dictionary<int, SourceSynchronizerWorkerItem> _synchronizers;

        public AutoHealingsHelper(string connectionString, string currentUser, AuditManager auditManager, LogAuditHelper log, ref Dictionary<int, SourceSynchronizerWorkerItem> synchronizers)
        {
            _monitorAgentManager = new MonitorAgentManager(connectionString, currentUser);
            _auditManager = auditManager;
            _log = log;
            _synchronizers = synchronizers;
        }

        public void Run()
        {
            // Agents without an id are left out; the HashSet makes each lookup in the loop
            // constant time.
            var active = new HashSet<int>(_monitorAgentManager.GetAllActive().Where(a => a.MonitorAgentId.HasValue).Select(a => a.MonitorAgentId.Value));
            // Loops over a copy of the pairs, so a change to the dictionary during the loop does
            // not break the enumeration.
            foreach (var pair in _synchronizers.ToList())
            {
                // Synchronizers in any state other than Stopped, and those whose agent is not
                // active, are left as they are.
                if (pair.Value.State == WorkItemState.Stopped && active.Contains(pair.Key))
                {
                    pair.Value.Start(true);
                    _auditManager.Save(_log.CreateLog($"Auto healing: the synchronizer of Monitoring Agent {pair.Key} had stopped and was started again.", LogAuditStatus.Completed, LogAuditLevel.Warning));
                }
            }
        }
    }
}
