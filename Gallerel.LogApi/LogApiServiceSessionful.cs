/*
 * Logs single events for a sessionful contract, keeping one instance per WCF session. The user is
 * the caller's Windows identity from the service security context, read once when the instance is
 * built, so that context must exist at construction. LogEvent returns a Success receipt carrying
 * the event id. On a LogAPIException it returns an Error receipt after logging the event and
 * saving a Critical audit entry.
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
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class LogApiServiceSessionful : ILogApiServiceSessionful
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("LogApiServiceSessionful");

        private readonly LogHelper logHelper;
        private readonly AuditManager auditManager;
        private readonly string currentUser = ServiceSecurityContext.Current.WindowsIdentity.Name;
        private readonly string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["GallerelConfigDatabase"].ConnectionString;

        public LogApiServiceSessionful()
        {
            logHelper = new LogHelper(connectionString, currentUser);
            auditManager = new AuditManager(connectionString, currentUser);
        }

        public LogReceipt LogEvent(IBSS.Libraries.Contracts.LogApi.Data.Event e, int logAgentId)
        {
            LogReceipt receipt = new LogReceipt();

            try
            {
                Guid? id = logHelper.Log(e, logAgentId, SequentialGuid.NewSequentialGuid());
                // Guid?.ToString gives an empty string when no id came back, so a null id does not
                // throw here.
                receipt.EventId = id.ToString();
                receipt.LogStatus = LogStatus.Success;
            }
            catch (LogAPIException ex)
            {
                receipt.ErrorMessage = ex.ToString();
                receipt.LogStatus = LogStatus.Error;

                try
                {
                    // The event is logged as Base64 of its JSON so the full payload stays on one
                    // line.
                    log.Error("Log of Event failed, incoming event:" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(e))), ex);
                    auditManager.Save(string.Format("LogApiServiceSessionful - LogEvent failed.{0}", ex), LogAuditLevel.Critical);
                    return receipt;
                }
#pragma warning disable S108 // Nested blocks of code should not be left empty
                catch
                {
                    // A failure while logging or auditing is swallowed, so the caller still gets
                    // the Error receipt.
                    return receipt;
                }
#pragma warning restore S108 // Nested blocks of code should not be left empty
            }

            return receipt;
        }
    }
}
