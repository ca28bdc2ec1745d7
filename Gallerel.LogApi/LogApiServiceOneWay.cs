/*
 * Logs one event through a one-way contract, so the caller gets no receipt. Each call gets a new
 * instance, and with it a new LogHelper and AuditManager under the process's Windows identity. A
 * LogAPIException is written to log4net and to a Critical audit entry and then rethrown.
 */
using System;
using System.ServiceModel;
using IBSS.Libraries.Common.Generic;
using IBSS.Libraries.Contracts.LogApi;
using IBSS.Libraries.Contracts.LogApi.Data;
using IBSS.Libraries.Core;
using IBSS.Libraries.Core.Exceptions;
using IBSS.Libraries.Model.Log;
using Newtonsoft.Json;

namespace Gallerel.LogApi
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class LogApiServiceOneWay : ILogApiServiceOneWay
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("LogApiServiceOneWay");

        private readonly LogHelper logHelper;
        private readonly AuditManager auditManager;
        private readonly string currentUser = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
        private readonly string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["GallerelConfigDatabase"].ConnectionString;

        public LogApiServiceOneWay()
        {
            logHelper = new LogHelper(connectionString, currentUser);
            auditManager = new AuditManager(connectionString, currentUser);
        }

        /// <summary>
        /// The operation runs inside a transaction scope; an exception escaping the method keeps
        /// that scope from completing.
        /// </summary>
        [OperationBehavior(TransactionScopeRequired = true)]
        public void LogEvent(IBSS.Libraries.Contracts.LogApi.Data.Event e, int logAgentId)
        {
            try
            {
                logHelper.Log(e, logAgentId, SequentialGuid.NewSequentialGuid());
            }
            catch (LogAPIException ex)
            {
                log.Error("Log of Event failed, incoming event:" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(e))), ex);
                auditManager.Save(string.Format("LogApiServiceOneWay - LogEvent failed.{0}", ex), LogAuditLevel.Critical);
                // A bare throw keeps the original stack trace and sends the failure back through
                // WCF.
                throw;
            }
        }
    }
}
