/*
 * Logs one event for a caller and always answers with a receipt when logging fails with a
 * LogAPIException. The constructor builds a LogHelper and an AuditManager from the configured
 * connection string and the process's Windows identity. LogEvent hands the event to LogHelper
 * under a new sequential correlation id. A LogAPIException becomes an Error receipt after the
 * event is written to log4net and a Critical audit entry is saved.
 */
using System;
using IBSS.Libraries.Common.Generic;
using IBSS.Libraries.Contracts.LogApi;
using IBSS.Libraries.Contracts.LogApi.Data;
using IBSS.Libraries.Core;
using IBSS.Libraries.Core.Exceptions;
using Newtonsoft.Json;

namespace Gallerel.LogApi
{
    public class LogApiService : ILogApiService
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger("LogApiService");

        private readonly LogHelper _logHelper;
        private readonly AuditManager _auditManager;

        /// <summary>
        /// Field initializers run before the constructor body, so both values are set when the
        /// helpers are built.
        /// </summary>
        private readonly string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["GallerelConfigDatabase"].ConnectionString;
        private readonly string _currentUser = System.Security.Principal.WindowsIdentity.GetCurrent().Name;

        public LogApiService()
        {
            _logHelper = new LogHelper(connectionString, _currentUser);
            _auditManager = new AuditManager(connectionString, _currentUser);
        }

        public LogReceipt LogEvent(Event e, int logAgentId)
        {
            LogReceipt receipt = new LogReceipt();

            try
            {
                var id = _logHelper.Log(e, logAgentId, SequentialGuid.NewSequentialGuid());
                receipt.EventId = id.Value.ToString();
                receipt.LogStatus = LogStatus.Success;
            }
            catch (LogAPIException ex)
            {
                // Only LogAPIException is caught here; any other exception escapes to the caller.
                receipt.ErrorMessage = ex.ToString();
                receipt.LogStatus = LogStatus.Error;

                try
                {
                    // The event is serialized to JSON and Base64-encoded so the whole payload
                    // lands on one log line.
                    _log.Error("Log of Event failed, incoming event:"
                               + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(e))),
                        ex);
                    _auditManager.Save("LogApiService - LogEvent failed. " + ex,
                        IBSS.Libraries.Model.Log.LogAuditLevel.Critical);
                    return receipt;
                }
#pragma warning disable S108 // Nested blocks of code should not be left empty
                catch
                {
                    return receipt;
                }
#pragma warning restore S108 // Nested blocks of code should not be left empty
            }

            return receipt;
        }
    }
}
