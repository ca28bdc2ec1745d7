/*
 * Decides on each run whether the logging service needs a new SQL Server log database and, if so,
 * creates, verifies and registers one. Run first refreshes the Always On availability group state
 * into fields that the size check, CreateDatabase and VerifyCreatedDatabase read later. It then
 * takes the active log database from LogDatabasesManager and tries three cases in order: no active
 * database, the age limit and the size limit. Each creation path ends in CreateDatabase, which
 * picks a unique name, deploys a .dacpac through Deploy, checks the result, grants roles and saves
 * the new record along with any rotated location setting. Failures go to log4net and the audit
 * log, and those that leave the service without a usable log database are also kept in
 * CriticalErrorExeption.
 */
using IBSS.Libraries.Common.Extensions;
using IBSS.Libraries.Contracts.RepositoryFramework.Config;
using IBSS.Libraries.Core;
using IBSS.Libraries.CoreServices;
using IBSS.Libraries.DAL.Config;
using IBSS.Libraries.Model.Config;
using IBSS.Libraries.Model.Config.Interfaces;
using IBSS.Libraries.Model.Config.SystemParameters;
using IBSS.Libraries.Model.Log;
using IBSS.Libraries.Models.Generic.Base.SQL;
using IBSS.Libraries.Models.Generic.Base.SQL.AvailabilityGroups;
using IBSS.Libraries.Service;
using IBSS.Libraries.Service.Constraints;
using IBSS.Libraries.Service.Contracts;
using IBSS.Libraries.Sql.DacPackageDeployer;
using IBSS.Libraries.Utils;
using IBSS.Libraries.Utils.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using IBSS.Libraries.Common.Generic;
using IBSS.Libraries.Common.Gallerel;
using IBSS.Libraries.Common.Sql;
using Gallerel.Service.LoggingService.Exceptions;
using Gallerel.Service.LoggingService.Models;

namespace Gallerel.Service.LoggingService.WorkItems
{
    /// <summary>
    /// Runs as a timed CoreServiceWorkItem. The interval and settings go to the base class, and
    /// systemParameterManager, auditManager and CurrentUser, used throughout, come from that base.
    /// </summary>
    internal class CreateDatabaseWorkItem : CoreServiceWorkItem
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger("CreateDatabaseWorkItem");
        private readonly LogDatabasesManager logDatabasesManager;
        /// <summary>
        /// Age in whole days after which the active log database is replaced, parsed from a system
        /// parameter in the constructor.
        /// </summary>
        private readonly int daysToSplitDatabaseOn;
        /// <summary>
        /// Size limit in GB. It is multiplied by 1024 before being compared with the MB total from
        /// the size query, so 50 means 51200 MB.
        /// </summary>
        private readonly int sizeToSplitDatabaseOn;
        /// <summary>
        /// Both fields are set at the start of every Run from the server's availability group and
        /// read by the size check, CreateDatabase and VerifyCreatedDatabase. A call to the public
        /// CreateDatabase before any Run sees false and null and takes the standalone path.
        /// </summary>
        private bool _isAlwaysOnHighAvailabilityGroup;
        private AvailabilityGroup _alwaysOnHighAvailabilityGroup;
        /// <summary>
        /// Path of the sqlpackage executable, refreshed by UpdateSqlPackagePath in the constructor
        /// and again before every command-line deployment.
        /// </summary>
        private string sqlPackagePath;

        private readonly MicrosoftSqlServerManager micosoftSqlServerManager;
        /// <summary>
        /// The Full variant below is chosen when the LogDatabaseRecovery parameter matches FULL.
        /// Both files are looked up next to the entry assembly.
        /// </summary>
        private const string GallerelLogDatabaseDacPacFileName = "Gallerel.LogDatabase.dacpac";
        private const string GallerelLogDatabaseFullDacPacFileName = "Gallerel.LogDatabase.Full.dacpac";
        /// <summary>
        /// Absolute path fixed at construction by GetDacPacPath, which throws if the file is
        /// missing, so no instance exists without a package file.
        /// </summary>
        private readonly string dacPacPath;
        private const string SQLPROCGETDATABASESIZE = @"SELECT 
          database_name = DB_NAME(database_id)
        , log_size_mb = CAST(SUM(CASE WHEN type_desc = 'LOG' THEN size END) / 128 AS INT)
        , row_size_mb = CAST(SUM(CASE WHEN type_desc = 'ROWS' THEN size END) / 128 AS INT)
        , total_size_mb = CAST(SUM(size) / 128 AS INT)
    FROM [{0}].[master].[sys].[master_files] WITH(NOWAIT)
    WHERE DB_NAME(database_id) = @databaseName
        OR @databaseName IS NULL
    GROUP BY database_id";

        private readonly ExtendedServiceSettings _settings;

        /// <summary>
        /// Holds a failure that left the service without a usable log database: a failed creation
        /// while no log database is registered, an unreachable linked server on first setup, or a
        /// standalone database that could not be verified. This class only assigns it.
        /// </summary>
        public Exception CriticalErrorExeption { get; set; }

        /// <summary>
        /// Reads every setting it needs up front, so a bad value fails construction: a missing
        /// .dacpac or a split value that is not an integer throws ArgumentException. The two
        /// managers are built last and share the configuration connection string.
        /// </summary>
        internal CreateDatabaseWorkItem(double interval, string currentUser, ref IServiceSettings settings) : base(interval, currentUser, ref settings)
        {
            base.WorkItemName = "CreateDatabaseWorkItem";

            _settings = (ExtendedServiceSettings)settings;

            var daysToSplitDatabaseOnValue = ((Parameter)systemParameterManager.GetByKey(SystemParameterKeys.DaysToSplitDatabaseOn)).Value;
            var sizeToSplitDatabaseOnValue = ((Parameter)systemParameterManager.GetByKey(SystemParameterKeys.SizeToSplitDatabaseOn)).Value;

            var logDatabaseRecoveryModel = ((Parameter)systemParameterManager.GetByKey(SystemParameterKeys.LogDatabaseRecovery)).Value;
            dacPacPath = GetDacPacPath(logDatabaseRecoveryModel);

            // Looks for sqlpackage at construction so a missing path is found and saved early,
            // using a fresh correlation id since no Run has started.
            UpdateSqlPackagePath(SequentialGuid.NewSequentialGuid());

            if (!int.TryParse(daysToSplitDatabaseOnValue, out daysToSplitDatabaseOn))
            {
                throw new ArgumentException($"DaysToSplitDatabaseOn is not a valid int, value='{daysToSplitDatabaseOnValue}'");
            }

            if (!int.TryParse(sizeToSplitDatabaseOnValue, out sizeToSplitDatabaseOn))
            {
                throw new ArgumentException($"SizeToSplitDatabaseOn is not a valid int, value = '{sizeToSplitDatabaseOnValue}'");
            }

            logDatabasesManager = new LogDatabasesManager(_settings.ConnectionString, base.CurrentUser);
            micosoftSqlServerManager = new MicrosoftSqlServerManager(_settings.ConnectionString);
        }

        /// <summary>
        /// One check cycle. Every exception ends in the outer catch, which logs and audits it, so
        /// Run itself does not throw, and callers learn of critical failures only through
        /// CriticalErrorExeption.
        /// </summary>
        protected override void Run()
        {
            string strLog;
            // One correlation id ties together every audit entry written during this run,
            // including those from CreateDatabase and the grant steps.
            LogAuditHelper logAuditHelper = new LogAuditHelper("Logging Service", "Create Database Worker", null)
            {
                CorrelationId = SequentialGuid.NewSequentialGuid()
            };

            logAuditHelper.StartTimer();

            try
            {
                // Looked up anew on each run so group membership changes are picked up; a null
                // group means a standalone server.
                _alwaysOnHighAvailabilityGroup = micosoftSqlServerManager.GetAvailabilityGroup();
                _isAlwaysOnHighAvailabilityGroup = _alwaysOnHighAvailabilityGroup != null;

                LogDatabase logDatabase = logDatabasesManager.SelectActiveLogDatabase();

                ServerInstance serverToDeployDbOn;
                int dateDiff;

                if (logDatabase == null)
                {
                    try
                    {
                        CreateIfNoActiveLogDatabase(logAuditHelper, out logDatabase);

                        strLog = "Checks whether new log database should be created, or not";
                        _log.Info(strLog);
                        auditManager.Save(logAuditHelper.CreateLog(strLog, LogAuditStatus.None, LogAuditLevel.LogInformation));
                    }
                    catch (Exception ex)
                    {
                        // The failure is marked critical only when no log database is registered
                        // at all, meaning the service has nowhere to log. The rethrow then reaches
                        // the outer catch.
                        if (logDatabasesManager.CountAll() == 0)
                        {
                            CriticalErrorExeption = ex;
                        }
                        throw;
                    }

                    // The age and size checks are skipped after this path whether or not a
                    // database was created.
                    return;
                }

                // A registered server of localhost is replaced by the configuration connection's
                // data source as the deploy target. The registered name is still passed on as the
                // linked server name.
                serverToDeployDbOn = logDatabase.Server;
                if (String.Compare(serverToDeployDbOn.GetHost(), "localhost", true) == 0)
                {
                    SqlConnectionStringBuilder sqlConnectionStringBuilder = new SqlConnectionStringBuilder(_settings.ConnectionString);
                    serverToDeployDbOn = sqlConnectionStringBuilder.DataSource;
                }

                // The age check runs first and returns after creating. Its dateDiff out value is
                // also used in the skip message, and the size check runs only when the age check
                // did not create.
                if (CreateIfTimeExceeded(logAuditHelper, logDatabase, serverToDeployDbOn, out dateDiff)) return;
                if (CreateIfSizeExceeded(logAuditHelper, logDatabase, serverToDeployDbOn, out string readSize)) return;

                // Reached only when neither limit applies; readSize is empty if the size query
                // returned no row.
                strLog = $"The system skipped creating a new Log Database as none of the split conditions qualifies. The current size is {readSize} MB. {dateDiff} days have passed since the start of the current active database ({logDatabase.Database}@{logDatabase.Server}). System Parameters for the split conditions are {sizeToSplitDatabaseOn * 1024} MB / {daysToSplitDatabaseOn} days";
                _log.Info(strLog);
                auditManager.Save(logAuditHelper.CreateLog(strLog, LogAuditStatus.Success, LogAuditLevel.LogInformation));
            }
            catch (Exception ex)
            {
                strLog = $"An error occurred while checking/creating the Log database, exception: '{ex.Message}'";
                _log.Error(strLog, ex);
                auditManager.Save(logAuditHelper.CreateLog(strLog, LogAuditStatus.Failure, LogAuditLevel.LogError));
            }
        }

        /// <summary>
        /// Measures the active database through the linked server and creates a new one when the
        /// total MB exceeds sizeToSplitDatabaseOn times 1024. With a limit of 50, 51200 MB does not
        /// create and 51201 MB does.
        /// </summary>
        private bool CreateIfSizeExceeded(LogAuditHelper logAuditHelper, LogDatabase logTable, string serverToDeployDbOn, out string readSize)
        {
            readSize = string.Empty;
            var readyToCreate = false;

            using (SqlConnection connection = new SqlConnection(_settings.ConnectionString))
            {
                connection.Open();
                var server = logTable.Server;

                // In an availability group the size is read from the current primary replica, so
                // the four-part name uses its server name instead of the registered one.
                if (_isAlwaysOnHighAvailabilityGroup)
                {
                    server = _alwaysOnHighAvailabilityGroup.GetPrimaryReplica().ServerName;
                }

                // The server name sits inside a bracketed identifier, so each ] is doubled: A]B
                // becomes [A]]B]. A null database name is sent as an empty string, which matches
                // no database instead of all of them.
                using (SqlCommand command = new SqlCommand(string.Format(SQLPROCGETDATABASESIZE, (server ?? string.Empty).Replace("]", "]]")), connection))
                {
                    command.Parameters.AddWithValue("@databaseName", logTable.Database ?? string.Empty);
                    var dataReader = command.ExecuteReader();
                    while (dataReader.Read())
                    {
                        // Each row overwrites both results, so with more than one row the last one
                        // decides. With no row, readSize stays empty and the decision stays false.
                        readSize = dataReader[3].ToString();

                        if (int.Parse(dataReader[3].ToString()) > sizeToSplitDatabaseOn * 1024) // MB
                        {
                            // Time to split database
                            readyToCreate = true;
                        }
                        else
                        {
                            readyToCreate = false;
                        }
                    }
                }
            }

            if (readyToCreate)
            {
                string strLog = $"Time to create a new Log Database. The size of the current Log Database is '{readSize}' MB, which is greater than the value for system parameter 'sizeToSplitDatabaseOn': '{sizeToSplitDatabaseOn * 1024}' MB";
                _log.Info(strLog);
                auditManager.Save(logAuditHelper.CreateLog(strLog, LogAuditStatus.Ongoing, LogAuditLevel.LogInformation));
                // The new database goes to the deploy target resolved in Run, while the registered
                // server name is reused as its linked server.
                CreateDatabase(serverToDeployDbOn, logTable.Server, logAuditHelper);
                return true;
            }

            return false;
        }

        /// <summary>
        /// dateDiff counts whole days because TimeSpan.Days truncates: a database started 9 days
        /// and 23 hours ago counts as 9, so a limit of 10 creates nothing yet. The current time is
        /// taken as UTC and compared with StartDate as stored.
        /// </summary>
        private bool CreateIfTimeExceeded(LogAuditHelper logAuditHelper, LogDatabase logDatabase, string serverToDeployDbOn, out int dateDiff)
        {
            string strLog = string.Empty;

            DateTime currentDate = DateTime.UtcNow;
            DateTime logCreated = logDatabase.StartDate;

            dateDiff = currentDate.Subtract(logCreated).Days;

            // The age limit alone is not enough. The current database is excluded, and any other
            // registered database found for the window from now to one day ahead prevents another
            // creation.
            if (dateDiff >= daysToSplitDatabaseOn &&
                logDatabasesManager.SelectLogDatabasesInInterval(currentDate, currentDate.AddDays(1), true).Where(db => db.LogDatabaseId != logDatabase.LogDatabaseId).ToList().Count == 0)
            {
                strLog = $"Time to create a new Log Database. '{dateDiff}' days elapsed since the date of creation '{logCreated}' which is greater than the system parameter value for the days to split: '{daysToSplitDatabaseOn}'";
                _log.Info(strLog);
                auditManager.Save(logAuditHelper.CreateLog(strLog, LogAuditStatus.Ongoing, LogAuditLevel.LogInformation));
                CreateDatabase(serverToDeployDbOn, logDatabase.Server, logAuditHelper);
                return true;
            }
            return false;
        }

        /// <summary>
        /// With no registration at all, sets up the first database on the configuration server.
        /// Otherwise it continues after the registered database with the latest EndDate.
        /// </summary>
        private void CreateIfNoActiveLogDatabase(LogAuditHelper logAuditHelper, out LogDatabase logTable)
        {
            string strLog = string.Empty;

            // Ingen DB med End == null hittad. Kanske blev Min borttagen, eller ändrad?
            strLog = "Time to create a new Log Database. There is no active Log Database. This usually only occurs on the very first run (but it could also occur if a user modified, or added an end date to what was once the active Log database)";
            _log.Info(strLog);
            auditManager.Save(logAuditHelper.CreateLog(strLog, LogAuditStatus.None, LogAuditLevel.LogWarning));

            // Hämta senaste loggtabellen för att kolla server
            logTable = logDatabasesManager.GetAll().OrderByDescending(lt => lt.EndDate).FirstOrDefault();

            // For a first database, the record's linked server name is localhost, or localhost
            // plus a backslash and the instance name for a named instance, or the data source
            // without its port in an availability group. The deployment itself goes to the
            // configuration connection's data source.
            if (logTable == null)
            {
                SqlConnectionStringBuilder connectionStringBuilder = new SqlConnectionStringBuilder(_settings.ConnectionString);
                ServerInstance linkedServer = "localhost";
                ServerInstance databaseServer = connectionStringBuilder.DataSource;

                if (_isAlwaysOnHighAvailabilityGroup)
                {
                    linkedServer = databaseServer.ToStringWithoutPortConfig();
                }
                else if (databaseServer.HasInstance())
                {
                    linkedServer = "localhost\\" + databaseServer.GetInstance();
                }

                _log.Debug($"Settings for the new none active Log database, linked server: '{linkedServer}', connection string: {connectionStringBuilder.DataSource}");

                try
                {
                    // The linked server is checked before anything is deployed, and a failure here
                    // is always stored as CriticalErrorExeption and thrown.
                    logDatabasesManager.VerifyLinkedServer(linkedServer);
                }
                catch (Exception ex)
                {
                    CriticalErrorExeption = new Exception($"There is a critical problem accessing The SQL instance using the Linked Server '{linkedServer}'", ex);
                    throw CriticalErrorExeption;
                }

                // The first database starts at the beginning of the local day seven days ago.
                // firstDatabase suppresses the opening audit message in CreateDatabase.
                CreateDatabase(connectionStringBuilder.DataSource, linkedServer, logAuditHelper, DateTimes.StartOf(DateTime.Now.AddDays(-7), DateTimes.Unit.Day), true);
                return;
            }

            ServerInstance dbServer = logTable.Server;

            // Same localhost mapping as in Run: the deploy target becomes the configuration data
            // source, while the registered name stays the linked server.
            if (string.Compare(dbServer.GetHost(), "localhost", true) == 0)
            {
                SqlConnectionStringBuilder connectionStringBuilder = new SqlConnectionStringBuilder(_settings.ConnectionString);
                dbServer = connectionStringBuilder.DataSource;
            }

            // The new database starts at the previous one's EndDate, so the two recording periods
            // join without a gap.
            CreateDatabase(dbServer, logTable.Server, logAuditHelper, logTable.EndDate);
        }

        /// <summary>
        /// Selects the FULL-recovery package when the parameter matches FULL through the Compare
        /// extension, otherwise the default package. A missing file is printed in red in
        /// interactive mode and then throws ArgumentException.
        /// </summary>
        private static string GetDacPacPath(string logDatabaseRecoveryValue)
        {
            string workerPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

            string result;
            if (logDatabaseRecoveryValue.Compare("FULL"))
            {
                result = Path.Combine(workerPath, GallerelLogDatabaseFullDacPacFileName);
            }
            else
            {
                result = Path.Combine(workerPath, GallerelLogDatabaseDacPacFileName);
            }

            if (!File.Exists(result))
            {
                string errLog = "Cannot create a new Log Database. The .DACPAC file does not exist, or is not accessible. Path: '"
                            + result
                            + "'.";

                if (Environment.UserInteractive)
                {
                    ConsoleApp.WriteLine(errLog, ConsoleColor.Red);
                }

                throw new ArgumentException(errLog);
            }

            return result;
        }

        /// <summary>
        /// Creates one log database end to end: reads grant settings, picks a unique name, chooses
        /// a storage configuration, deploys, decides IsRemoteServer, verifies, grants roles and
        /// registers the record. A null startTime means a start ten minutes ahead. Any failure is
        /// logged as fatal and audited with the planned name, then rethrown.
        /// </summary>
        public void CreateDatabase(ServerInstance databaseServer, ServerInstance linkedServer, LogAuditHelper logAuditHelper, DateTime? startTime = null, bool firstDatabase = false)
        {
            if (!firstDatabase)
            {
                auditManager.Save($"Gallerel Logging Service: Creating a new Gallerel Log database on server '{databaseServer}'",
                    LogAuditLevel.LogInformation);
            }

            // dacPacPath is already absolute, so Path.Combine returns it unchanged.
            string dacPacPathToUse = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), dacPacPath);

            string newDatabaseName = string.Empty;

            try
            {
                // Both lists are semicolon-separated system parameters. An empty string splits
                // into one blank entry, which the grant loops skip.
                string[] logServiceUsers = new string[] { };
                var logServiceUsersSetting = ((Parameter)systemParameterManager.GetByKey(SystemParameterKeys.ImLogServiceUsers)).Value;

                if (logServiceUsersSetting != null)
                {
                    logServiceUsers = logServiceUsersSetting.Split(new char[] { ';' });
                }

                string[] logAccessRoles = new string[] { };
                var logAccessRolesSetting = ((Parameter)systemParameterManager.GetByKey(SystemParameterKeys.ImLogAccessRoles)).Value;
                if (logAccessRolesSetting != null)
                {
                    logAccessRoles = logAccessRolesSetting.Split(new char[] { ';' });
                }

                // The name is chosen before deployment so the catch block can report it. Naming
                // checks both the registry and the target server.
                newDatabaseName = CreateNewDatabaseName(databaseServer);

                // Kolla upp vad som ska användas Default eller Parameter
                SystemParameter imLogLocations = systemParameterManager.GetByKey(SystemParameterKeys.ImLogLocations);

                DatabaseConfiguration databaseConfiguration = null;

                DatabaseLocations databaseLocations = null;
                // ImLogLocations is optional JSON. When it holds configurations they are used in
                // turn by Order, and LastOrderDeployed remembers the previous pick.
                if (!string.IsNullOrWhiteSpace(imLogLocations.Value))
                {
                    databaseLocations = JsonConvert.DeserializeObject<DatabaseLocations>(imLogLocations.Value);
                    if (databaseLocations != null && databaseLocations.Configurations != null && databaseLocations.Configurations.Count > 0)
                    {
                        int nowOrderToDeploy = databaseLocations.LastOrderDeployed;
                        if (databaseLocations.Configurations.Count > 1)
                        {
                            // With Orders 1, 2 and 3 and LastOrderDeployed 2, the next higher
                            // order, 3, is chosen. On the following call nothing is higher, so the
                            // lowest lower order, 1, is chosen, and the cycle restarts.
                            List<DatabaseConfiguration> higherOrders = databaseLocations.Configurations.Where(dl => dl.Order > databaseLocations.LastOrderDeployed).ToList();
                            if (higherOrders.Count > 0)
                            {
                                nowOrderToDeploy = higherOrders.Min(dl => dl.Order);
                                databaseConfiguration = higherOrders.First(df => df.Order == nowOrderToDeploy);
                            }
                            else
                            {
                                List<DatabaseConfiguration> lowerOrders = databaseLocations.Configurations.Where(dl => dl.Order < databaseLocations.LastOrderDeployed).ToList();
                                if (lowerOrders.Count > 0)
                                {
                                    nowOrderToDeploy = lowerOrders.Min(dl => dl.Order);
                                    databaseConfiguration = lowerOrders.First(df => df.Order == nowOrderToDeploy);
                                }
                                else
                                {
                                    // Reached only when every configuration has the same Order as
                                    // LastOrderDeployed. The first one is used and
                                    // LastOrderDeployed stays as it was.
                                    databaseConfiguration = databaseLocations.Configurations.First();
                                }
                            }
                        }
                        else
                        {
                            // With a single configuration it is used every time, and
                            // nowOrderToDeploy keeps the stored LastOrderDeployed rather than that
                            // configuration's Order.
                            databaseConfiguration = databaseLocations.Configurations.Single();
                        }
                        // Changed only in memory here. It is written back after the database is
                        // verified and registered, so a failed creation does not advance the
                        // rotation.
                        databaseLocations.LastOrderDeployed = nowOrderToDeploy;
                    }
                }

                // In an availability group the database is deployed on the primary, switched to
                // FULL recovery and backed up there, and only then added to the group. SQL Server
                // joins a database to an availability group only in FULL recovery with a full
                // backup, so this order matters.
                if (_isAlwaysOnHighAvailabilityGroup)
                {
                    var availabilityGroupBackupPath = ((Parameter)systemParameterManager.GetByKey(SystemParameterKeys.AvailabilityGroupBackupPath)).Value;
                    ServerInstance serverToDeploy = _alwaysOnHighAvailabilityGroup.GetPrimaryReplica().ServerName;

                    Deploy(serverToDeploy, newDatabaseName, dacPacPathToUse, databaseConfiguration, logAuditHelper);

                    LogDatabases logDatabases = new LogDatabases(_settings.ConnectionString, CurrentUser);
                    logDatabases.SetRecoveryFull(new LogDatabase()
                    {
                        Server = serverToDeploy,
                        Database = newDatabaseName
                    }, logAuditHelper.CorrelationId);

                    var backupFilePath = micosoftSqlServerManager.AvailabilityGroupBackupDatabaseOnPrimary(_alwaysOnHighAvailabilityGroup, newDatabaseName, availabilityGroupBackupPath);
                    micosoftSqlServerManager.AvailabilityGroupAddDatabaseOnPrimary(_alwaysOnHighAvailabilityGroup, newDatabaseName);

                    // Secondaries with manual seeding need the backup restored and the database
                    // joined explicitly, after a 2500 ms pause. Otherwise adding on the primary is
                    // all this code does for the secondaries.
                    if(_alwaysOnHighAvailabilityGroup.GetSecondaryReplicas().Any(r => r.SeedingMode == SeedingMode.Manual))
                    {
                        System.Threading.Thread.Sleep(2500);
                        micosoftSqlServerManager.AvailabilityGroupBackupRestoreDatabaseOnSecondary(_alwaysOnHighAvailabilityGroup, newDatabaseName, availabilityGroupBackupPath, backupFilePath);
                        micosoftSqlServerManager.AvailabilityGroupAddDatabaseOnSecondary(_alwaysOnHighAvailabilityGroup, newDatabaseName);
                    }
                    
                    // Registration runs on every replica, whatever seeding mode the secondaries
                    // use.
                    micosoftSqlServerManager.RegisterDacpacOnAllReplicas(_alwaysOnHighAvailabilityGroup, newDatabaseName);
                }
                else
                {
                    // Sixth, Deploy the new log db
                    Deploy(databaseServer, newDatabaseName, dacPacPathToUse, databaseConfiguration, logAuditHelper);
                }

                // Seventh, add it to our config database
                SqlConnectionStringBuilder sqlConnectionStringBuilder = new SqlConnectionStringBuilder(_settings.ConnectionString);

                // IsRemoteServer stays true unless the linked server host is localhost or a dot.
                // In an availability group it is also false when the deploy target equals the
                // configuration connection's data source.
                bool isRemoteServer = true;
                // Checks if it is remote server or not. If remote, the configuration tables can't use an INSERT TRIGGER, and we have to use stored procedures instead.
                if (linkedServer.GetHost().Compare("localhost") || linkedServer.GetHost().Compare("."))
                {
                    isRemoteServer = false;
                }
                else if ((_isAlwaysOnHighAvailabilityGroup))
                {
                    if (((string)databaseServer).Compare(sqlConnectionStringBuilder.DataSource))
                    {
                        isRemoteServer = false;
                    }
                }

                // Eight, create log table object
                LogDatabase logTable = new LogDatabase()
                {
                    Server = linkedServer,
                    IsRemoteServer = isRemoteServer,
                    IsReadOnly = false,
                    Database = newDatabaseName,
                    Description = string.Empty
                };

                _log.Debug("New Log Database: '" + logTable.DatabaseOnServerToString() + "'");

                // A call without startTime at 14:37:42 UTC gets a StartDate of 14:47:00. A given
                // startTime is truncated to the minute in whatever kind it carries.
                if (startTime == null)
                {
                    // Set a time for the db to start its log recording in the future. This is too circumvent any problems in the replication of the tables.
                    logTable.StartDate = DateTime.UtcNow.AddMinutes(10).StartOf(DateTimes.Unit.Minute);
                }
                else
                {
                    logTable.StartDate = startTime.Value.StartOf(DateTimes.Unit.Minute);
                }

                string sLog = string.Empty;
                // VerifyCreatedDatabase returns true or throws, so grants and registration happen
                // only for a database that passed its checks.
                if (VerifyCreatedDatabase(logTable))
                {
                    // Grants need both lists to be non-empty. Every user except the service's own
                    // gets every role, and a failed grant is audited as fatal without stopping the
                    // other grants or the registration.
                    if (logServiceUsers.Count() > 0 && logAccessRoles.Count() > 0)
                    {
                        foreach (string serviceUser in logServiceUsers)
                        {
                            if (string.IsNullOrWhiteSpace(serviceUser)) continue;
                            if (serviceUser.Compare(CurrentUser))
                            {
                                sLog = $"Skip granting user {serviceUser} access for database {logTable.Database}, since the user created the database and will now become the owner";
                                auditManager.Save(logAuditHelper.CreateLog(sLog, LogAuditStatus.Ongoing, LogAuditLevel.LogInformation));
                                _log.Info(sLog);
                                continue;
                            }
                            foreach (string role in logAccessRoles)
                            {
                                if (string.IsNullOrWhiteSpace(role)) continue;
                                try
                                {
                                    logDatabasesManager.GrantServicesAccess(logTable, serviceUser, role, logAuditHelper.CorrelationId);
                                    _log.Debug("Granted the role: " + role + ", to user: " + serviceUser + " the access for the database: " + logTable.Database);
                                }
                                catch (Exception ex)
                                {
                                    sLog = "Failed to grant the role: " + role + ", to user: " + serviceUser + " access for the database " + logTable.Database;
                                    auditManager.Save(logAuditHelper.CreateLog(sLog, LogAuditStatus.Ongoing, LogAuditLevel.LogFatal));
                                    _log.Error(sLog, ex);
                                }
                            }
                        }
                    }

                    // Registration happens after the grants and makes the new database known to
                    // LogDatabasesManager.
                    logDatabasesManager.Save(logTable, logAuditHelper.CorrelationId);

                    // databaseLocations is non-null only when the parameter held deserializable
                    // JSON, so an unused parameter is not rewritten.
                    if (databaseLocations != null)
                    {
                        imLogLocations.Value = JsonConvert.SerializeObject(databaseLocations);
                        systemParameterManager.Save(imLogLocations, logAuditHelper.CorrelationId);
                    }

                    sLog = $"Finished the process with creating a new Gallerel Log Database '{newDatabaseName}' on server '{databaseServer}'";
                    _log.Info(sLog);
                    auditManager.Save(logAuditHelper.CreateLog(sLog, LogAuditStatus.Success, LogAuditLevel.LogInformation));
                }
            }
            catch (Exception ex)
            {
                string sLog = $"Exception: '{ex.Message}'";

                for (Exception exInnerException = ex.InnerException; exInnerException != null; exInnerException = exInnerException.InnerException)
                {
                    sLog += $", InnerException: '{exInnerException.Message}'";
                }

                var sErrorLog = $"Error creating the new Gallerel Log Database '{newDatabaseName}' on server '{databaseServer}'";
                // LogFatal and the audit entry record the failure before the exception is rethrown
                // unchanged. When called from Run, it ends in Run's outer catch.
                LogFatal(sErrorLog, ex);
                auditManager.Save(logAuditHelper.CreateLog(sErrorLog, LogAuditStatus.Failure, LogAuditLevel.LogFatal));

                throw;
            }
        }

        /// <summary>
        /// Tests consistency only after availability succeeds. In an availability group an
        /// availability error is only logged and counts as unavailable. On a standalone server it
        /// is stored in CriticalErrorExeption and thrown. Any failed check throws a
        /// LogDatabaseException carrying the database, so the method never returns false.
        /// </summary>
        private bool VerifyCreatedDatabase(LogDatabase logDatabase)
        {
            bool isAvailable = false;
            bool isConsistent = false;
            if (_isAlwaysOnHighAvailabilityGroup)
            {
                var primaryReplica = _alwaysOnHighAvailabilityGroup.GetPrimaryReplica();
                try
                {
                    isAvailable = logDatabasesManager.IsAvailable(logDatabase);
                }
                catch (Exception ex)
                {
                    _log.Error($"Check database: '{logDatabase.Database}' on primary replica : '{logDatabase.Server}' failed", ex);
                }

                if (isAvailable)
                {
                    isConsistent = logDatabasesManager.IsConsistent(logDatabase);
                }

                _log.Debug($"Check database: '{logDatabase.Database}' on primary replica : '{primaryReplica.ServerName}', IsAvailable: {isAvailable}, IsConsistent: {isConsistent}");
            }
            else
            {
                try
                {
                    isAvailable = logDatabasesManager.IsAvailableOnCreate(logDatabase);
                }
                catch (Exception ex)
                {
                    var exceptionText = $"The Log Database cannot be verified. This is a critical error. Log Database: {logDatabase.DatabaseOnServerToString()}";
                    _log.Error(exceptionText, ex);
                    CriticalErrorExeption = new Exception(exceptionText, ex);

                    throw CriticalErrorExeption;
                }

                if (isAvailable)
                {
                    isConsistent = logDatabasesManager.IsConsistent(logDatabase);
                }
            }

            // Both operands are plain bools, so & gives the same result as && here.
            if (isAvailable & isConsistent)
            {
                return true;
            }

            throw new LogDatabaseException($"The newly created database could not be used and was therefore NOT added to the configuration database, {logDatabase.DatabaseOnServerToString()}, IsAvailable: {isAvailable}, IsConsistent: {isConsistent}")
            {
                LogDatabase = logDatabase
            };
        }

        /// <summary>
        /// Deploys the .dacpac in one of two ways. With a DatabaseConfiguration, it goes through
        /// GallerelLogDeployer after the encryption and certificate flags are copied onto it.
        /// Without one, it runs sqlpackage with those flags and fixed properties on the command
        /// line. Success is judged only from the returned output text.
        /// </summary>
        public void Deploy(string server, string newDatabaseName, string dacPacPath, DatabaseConfiguration dc, LogAuditHelper logAuditHelper)
        {
            if (Environment.UserInteractive)
            {
                string serverDisplay = (server == ".") ? "localhost" : server;
                Console.WriteLine("");
                Console.WriteLine("Deploying a new Gallerel Log database: '" + newDatabaseName + "' on server: '" + serverDisplay + "'");
            }

            var sqlPackageCommandLineParameters = GetSqlPackageParamsFromSystemParameters();

            string output;
            if (dc != null)
            {
                // These flags overwrite whatever the configuration object held, so the
                // SqlPackageParams system parameter decides them.
                dc.SourceEncryptConnection = sqlPackageCommandLineParameters.SourceEncryptConnection.ToString();
                dc.TargetEncryptConnection = sqlPackageCommandLineParameters.TargetEncryptConnection.ToString();
                dc.SourceTrustServerCertificate = sqlPackageCommandLineParameters.SourceTrustServerCertificate.ToString();
                dc.TargetTrustServerCertificate = sqlPackageCommandLineParameters.TargetTrustServerCertificate.ToString();

                output = new GallerelLogDeployer().DeployWithSqlPackage(newDatabaseName, server, dacPacPath, dc);
            }
            else
            {
                var sqlPackageCommandLineParameter = $"/SourceEncryptConnection:{sqlPackageCommandLineParameters.SourceEncryptConnection} /TargetEncryptConnection:{sqlPackageCommandLineParameters.TargetEncryptConnection} /SourceTrustServerCertificate:{sqlPackageCommandLineParameters.SourceTrustServerCertificate} /TargetTrustServerCertificate:{sqlPackageCommandLineParameters.TargetTrustServerCertificate}";
                // Fixed properties for the command-line path: file groups are not populated, and
                // the three custom path variables receive the text null.
                var sqlPackageProperties = @"/Properties:PopulateFilesOnFileGroups=False /v:CustomPathData=""null"" /v:CustomPathImagedata=""null"" /v:CustomPathIndex=""null""";

                // Refreshing the path first picks up a changed SqlPackageExecutable parameter on
                // each deployment.
                UpdateSqlPackagePath(logAuditHelper.CorrelationId);
                output = IMDatabase.DeployWithSqlPackage(sqlPackagePath, newDatabaseName, server, dacPacPath, sqlPackageCommandLineParameter + @" " + sqlPackageProperties);

            }

            if (Environment.UserInteractive)
            {
                Console.WriteLine(output);
                Console.WriteLine("");
            }

            // Both phrases must appear in the output; anything else is treated as a failure and
            // thrown as LogDatabaseException.
            if (output.Contains(@"Updating database (Complete)") && output.Contains(@"Successfully published database"))
            {
                _log.Info("Created database\r\n" + output);
            }
            else
            {
                LogFatal("Failed to create the database\r\n" + output);

                string searchStringToIndex = "*** Could not deploy package.";

                // Keeps only the text after the failure marker. The marker is 29 characters long,
                // so when it is absent IndexOf gives -1 and indexAfterStart is 28; the Contains
                // check keeps Substring from using that value, and the length check skips an empty
                // remainder.
                var indexAfterStart = output.IndexOf(searchStringToIndex) + searchStringToIndex.Length;
                var newOutput = output;

                if (output.Contains(searchStringToIndex) && indexAfterStart < output.Length)
                {
                    newOutput = output.Substring(indexAfterStart);
                }

                throw new LogDatabaseException(
                    "Failed to create the database. The information about the new Log Database was therefore NOT added to the Config database, Log database: '" +
                    newDatabaseName + "' on server: '" + server + "'\r\nError:" + newOutput);
            }
        }

        /// <summary>
        /// Returns a default SqlPackageParamsDTO when the parameter is blank or its JSON cannot be
        /// read. Parse errors are logged, not thrown.
        /// </summary>
        private SqlPackageParamsDTO GetSqlPackageParamsFromSystemParameters()
        {
            string valueFromParameter = string.Empty;

            try
            {
                valueFromParameter = ((Parameter)systemParameterManager.GetByKey("SqlPackageParams")).Value;

                if (string.IsNullOrWhiteSpace(valueFromParameter))
                {
                    return new SqlPackageParamsDTO();
                }

                return JsonConvert.DeserializeObject<SqlPackageParamsDTO>(valueFromParameter);
            }
            catch (Exception ex)
            {
                _log.Error($"Encountered error while trying to parse SqlPackageParams of System Parameters, sqlPackageCommandLineParameter is '{valueFromParameter}'. Default value is being used", ex);
            }

            return new SqlPackageParamsDTO();
        }

        /// <summary>
        /// Uses the SqlPackageExecutable parameter when it names an existing file. Otherwise it
        /// searches with IMDatabase.FindSqlPackage and saves a differing result back to the
        /// parameter. A path still empty or missing is only logged, leaving the failure to the
        /// deployment.
        /// </summary>
        private void UpdateSqlPackagePath(System.Guid correlationId)
        {
            SystemParameter sqlPackageExecutable = systemParameterManager.GetByKey(SystemParameterKeys.SqlPackageExecutable);
            sqlPackagePath = sqlPackageExecutable.Value;

            if (string.IsNullOrEmpty(sqlPackagePath) || !File.Exists(sqlPackagePath))
            {
                string oldPath = sqlPackagePath;
                sqlPackagePath = IMDatabase.FindSqlPackage(".", 200);

                if (sqlPackagePath != oldPath)
                {
                    sqlPackageExecutable.Value = sqlPackagePath;
                    systemParameterManager.Save(sqlPackageExecutable, SequentialGuid.NewSequentialGuid());
                }
            }

            if (string.IsNullOrWhiteSpace(sqlPackagePath) || !File.Exists(sqlPackagePath))
            {
                _log.Error("SystemParameter 'SqlPackageExecutable' is either empty, or the file is not accessible!");
            }
        }

        /// <summary>
        /// Creates a new database name that is unique, meaning that
        /// the name is neither registered nor does it already exist on the
        /// SQL Server.
        /// </summary>
        /// <param name="server"></param>
        /// <returns></returns>
        private string CreateNewDatabaseName(string server)
        {
            // The placeholders {year}, {month} and {day} are filled from the UTC date, zero-padded
            // to four, two and two digits, so month 3 becomes 03.
            DateTime currentDate = DateTime.UtcNow;

            List<string> logDatabases = logDatabasesManager.GetAll().Select(lt => lt.Database).ToList();

            string nameLogDatabase = ((Parameter)systemParameterManager.GetByKey(SystemParameterKeys.LogDatabaseName)).Value;

            if (nameLogDatabase.IndexOf("{year}") >= 0)
            {
                nameLogDatabase = nameLogDatabase.Replace("{year}", currentDate.Year.ToString("d4"));
            }

            if (nameLogDatabase.IndexOf("{month}") >= 0)
            {
                nameLogDatabase = nameLogDatabase.Replace("{month}", currentDate.Month.ToString("d2"));
            }

            if (nameLogDatabase.IndexOf("{day}") >= 0)
            {
                nameLogDatabase = nameLogDatabase.Replace("{day}", currentDate.Day.ToString("d2"));
            }

            string databaseName = nameLogDatabase;

            int increaseCounter = 1;

            // If Log_X is registered or exists on the server, the loop tries Log_X_1, then Log_X_2
            // and so on, suffixing the substituted pattern until a name is free in both places.
            while (logDatabases.Any(lt => lt == databaseName) || DatabaseExists(server, databaseName))
            {
                databaseName = string.Format(nameLogDatabase + "_{0}", increaseCounter);
                increaseCounter++;
            }

            return databaseName;
        }

        /// <summary>
        /// Connects to master on the given server with Windows authentication instead of the
        /// configuration connection string. A count of one or more means the name is taken.
        /// </summary>
        private static bool DatabaseExists(string server, string databaseName)
        {
            int exists = 0;

            SqlConnectionStringBuilder connectionStringBuilder = new SqlConnectionStringBuilder
            {
                DataSource = server ?? string.Empty,
                InitialCatalog = "master",
                IntegratedSecurity = true
            };

            using (SqlConnection cn = new SqlConnection(connectionStringBuilder.ConnectionString))
            {
                cn.Open();

                using (SqlCommand cmd = new SqlCommand("SELECT COUNT(1) FROM sys.databases WHERE name = @name", cn))
                {
                    cmd.Parameters.AddWithValue("@name", databaseName);
                    int.TryParse(cmd.ExecuteScalar().ToString(), out exists);
                }
            }

            return exists >= 1;
        }
    }
}
