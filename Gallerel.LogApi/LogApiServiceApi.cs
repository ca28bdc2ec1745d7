/*
 * Logs a batch of REST events by passing the list, the audit manager and one new sequential
 * correlation id to LogHelper, which returns one receipt per event; setup uses the process's
 * Windows identity.
 */
using System.Collections.Generic;
using IBSS.Libraries.Common.Generic;
using IBSS.Libraries.Contracts.LogApi.Data;
using IBSS.Libraries.Contracts.LogRestApi;
using IBSS.Libraries.Core;

namespace Gallerel.LogApi
{
    public class LogApiServiceApi
    {
        private readonly LogHelper logHelper;
        private readonly AuditManager auditManager;

        private readonly string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["GallerelConfigDatabase"].ConnectionString;
        private readonly string currentUser = System.Security.Principal.WindowsIdentity.GetCurrent().Name;

        public LogApiServiceApi()
        {
            logHelper = new LogHelper(connectionString, currentUser);
            auditManager = new AuditManager(connectionString, currentUser);
        }

        public List<IBSS.Libraries.Contracts.LogRestApi.LogReceipt> LogEvents(List<LogEvent> e)
        {
            // Every event in the batch shares this single correlation id.
            return logHelper.Log(e, auditManager, SequentialGuid.NewSequentialGuid());
        }
    }
}
