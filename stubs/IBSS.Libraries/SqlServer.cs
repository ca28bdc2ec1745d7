// Stand-ins for the parts of the shared library that only wrap SQL Server features: availability
// groups, linked servers, recovery models, index reorganising, shrinking, access grants and
// SqlPackage deployment. No SQL Server is reachable here. The calls that need a server try the
// connection the configuration names and fail there; the maintenance reports find nothing to do.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using IBSS.Libraries.Model.Config;
using IBSS.Libraries.Model.Config.Tables;
using IBSS.Libraries.Models.Generic.Base.SQL;
using IBSS.Libraries.Models.Generic.Base.SQL.AvailabilityGroups;

namespace IBSS.Libraries.Models.Generic.Base.SQL
{
    /// <summary>
    /// A SQL Server instance name, "host\instance,port".
    /// </summary>
    public class ServerInstance
    {
        private readonly string value;

        public ServerInstance(string value) => this.value = value ?? "";

        public static implicit operator ServerInstance(string value) => new ServerInstance(value);

        public static implicit operator string(ServerInstance instance) => instance?.value;

        public string GetHost() => value.Split(',')[0].Split('\\')[0];

        public bool HasInstance() => value.Split(',')[0].Contains("\\");

        public string GetInstance() => HasInstance() ? value.Split(',')[0].Split('\\')[1] : null;

        public string ToStringWithoutPortConfig() => value.Split(',')[0];

        public override string ToString() => value;
    }
}

namespace IBSS.Libraries.Models.Generic.Base.SQL.AvailabilityGroups
{
    public enum SeedingMode { Automatic, Manual }

    public class AvailabilityReplica
    {
        public string ServerName { get; set; }
        public bool IsPrimary { get; set; }
        public SeedingMode SeedingMode { get; set; }
    }

    public class AvailabilityGroup
    {
        public string Name { get; set; }
        public List<AvailabilityReplica> Replicas { get; set; } = new List<AvailabilityReplica>();

        public AvailabilityReplica GetPrimaryReplica() => Replicas.FirstOrDefault(r => r.IsPrimary);

        public List<AvailabilityReplica> GetSecondaryReplicas() => Replicas.Where(r => !r.IsPrimary).ToList();
    }
}

namespace IBSS.Libraries.Models.Generic.Base.Time
{
    /// <summary>
    /// A daily window of time.
    /// </summary>
    public class Interval
    {
        private readonly TimeSpan from;
        private readonly TimeSpan to;

        public Interval(TimeSpan from, TimeSpan to)
        {
            this.from = from;
            this.to = to;
        }

        public bool IsWithinInterval(TimeSpan timeOfDay) => timeOfDay >= from && timeOfDay < to;

        /// <summary>
        /// How long from the time of day until the window next starts.
        /// </summary>
        public TimeSpan NextStart(TimeSpan timeOfDay) => timeOfDay < from ? from - timeOfDay : TimeSpan.FromDays(1) - timeOfDay + from;
    }
}

namespace IBSS.Libraries.Common.Sql
{
    /// <summary>
    /// Always On availability groups of the configuration's SQL Server. With no SQL Server here the
    /// server is in no availability group; the group operations are not available.
    /// </summary>
    public class MicrosoftSqlServerManager
    {
        public MicrosoftSqlServerManager(string connectionString) { }

        public AvailabilityGroup GetAvailabilityGroup() => null;

        private static Exception Unavailable() => new NotSupportedException("Availability groups are a SQL Server feature; no SQL Server is reachable here.");

        public string AvailabilityGroupBackupDatabaseOnPrimary(AvailabilityGroup group, string database, string path) => throw Unavailable();
        public void AvailabilityGroupAddDatabaseOnPrimary(AvailabilityGroup group, string database) => throw Unavailable();
        public void AvailabilityGroupBackupRestoreDatabaseOnSecondary(AvailabilityGroup group, string database, string path, string backupFile) => throw Unavailable();
        public void AvailabilityGroupAddDatabaseOnSecondary(AvailabilityGroup group, string database) => throw Unavailable();
        public void RegisterDacpacOnAllReplicas(AvailabilityGroup group, string database) => throw Unavailable();
    }
}

namespace IBSS.Libraries.Model.Config.SystemParameters
{
    /// <summary>
    /// Where a new log database's files go: the ImLogLocations parameter.
    /// </summary>
    public class DatabaseConfiguration
    {
        public int Order { get; set; }
        public string CustomPathData { get; set; }
        public string CustomPathImagedata { get; set; }
        public string CustomPathIndex { get; set; }
        public string SourceEncryptConnection { get; set; }
        public string TargetEncryptConnection { get; set; }
        public string SourceTrustServerCertificate { get; set; }
        public string TargetTrustServerCertificate { get; set; }
    }

    public class DatabaseLocations
    {
        public int LastOrderDeployed { get; set; }
        public List<DatabaseConfiguration> Configurations { get; set; } = new List<DatabaseConfiguration>();
    }
}

namespace IBSS.Libraries.Sql.DacPackageDeployer
{
    /// <summary>
    /// Deploys a dacpac with SqlPackage, which is not installed here.
    /// </summary>
    public static class IMDatabase
    {
        public static string DeployWithSqlPackage(string sqlPackage, string database, string server, string dacpac, string arguments)
        {
            if (string.IsNullOrEmpty(sqlPackage) || !File.Exists(sqlPackage))
            {
                throw new FileNotFoundException("SqlPackage is not installed here.", sqlPackage);
            }
            var process = Process.Start(new ProcessStartInfo(sqlPackage, $"/Action:Publish /SourceFile:\"{dacpac}\" /TargetServerName:\"{server}\" /TargetDatabaseName:\"{database}\" {arguments}") { UseShellExecute = false, RedirectStandardOutput = true });
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        /// <summary>
        /// The first SqlPackage program under the folder, or null.
        /// </summary>
        public static string FindSqlPackage(string folder, int depth)
        {
            try
            {
                return Directory.EnumerateFiles(folder, "SqlPackage*", SearchOption.TopDirectoryOnly).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals("SqlPackage", StringComparison.OrdinalIgnoreCase))
                       ?? (depth > 0 ? Directory.EnumerateDirectories(folder).Select(d => FindSqlPackage(d, depth - 1)).FirstOrDefault(f => f != null) : null);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}

namespace IBSS.Libraries.Common.Gallerel
{
    /// <summary>
    /// Deploys the log database's dacpac to a configured location with DacFx; SQL Server is not
    /// reachable here.
    /// </summary>
    public class GallerelLogDeployer
    {
        public string DeployWithSqlPackage(string database, string server, string dacpac, Model.Config.SystemParameters.DatabaseConfiguration configuration)
            => throw new NotSupportedException("Deploying a dacpac needs SQL Server, which is not reachable here.");
    }
}

namespace IBSS.Libraries.Core
{
    public partial class LogDatabasesManager
    {
        public LogDatabase SelectActiveLogDatabase() => All().FirstOrDefault(d => d.EndDate == null);

        public int CountAll() => All().Count;

        public List<LogDatabase> SelectLogDatabasesInInterval(DateTime from, DateTime to, bool includeActive)
            => All().Where(d => d.StartDate < to && (d.EndDate ?? DateTime.MaxValue) > from && (includeActive || d.EndDate != null)).ToList();

        public List<LogDatabase> SelectAllNoneActive(bool includeReadOnly) => All().Where(d => d.EndDate != null && (includeReadOnly || !d.IsReadOnly)).ToList();

        /// <summary>
        /// Registers the database; it starts where the newest one ended, which it closes.
        /// </summary>
        public LogDatabase Save(LogDatabase database, Guid correlationId) => store.Update<LogDatabase, LogDatabase>(table, rows =>
        {
            foreach (var active in rows.Where(d => d.EndDate == null)) active.EndDate = database.StartDate;
            database.LogDatabaseId = rows.Select(d => d.LogDatabaseId ?? 0).DefaultIfEmpty(0).Max() + 1;
            rows.Add(database);
            return database;
        });

        /// <summary>
        /// Checks that the linked server exists on the configuration's SQL Server; the connection
        /// fails where no SQL Server is reachable.
        /// </summary>
        public void VerifyLinkedServer(string linkedServer)
        {
            using (var connection = new SqlConnection(ConnectionString))
            using (var command = new SqlCommand("SELECT COUNT(*) FROM sys.servers WHERE name = @name", connection))
            {
                command.Parameters.AddWithValue("@name", linkedServer);
                connection.Open();
                if ((int)command.ExecuteScalar() == 0)
                {
                    throw new InvalidOperationException($"The linked server '{linkedServer}' does not exist.");
                }
            }
        }

        public bool IsAvailableOnCreate(LogDatabase database) => IsAvailable(database);

        public bool IsConsistent(LogDatabase database) => IsAvailable(database);

        public void GrantServicesAccess(LogDatabase database, string user, string role, Guid correlationId) => throw new NotSupportedException("Database roles are a SQL Server feature; no SQL Server is reachable here.");

        /// <summary>
        /// Fragmented indexes: SQL Server reports them; without it there are none to reorganise.
        /// </summary>
        public List<string> LogDatabaseReport_Indexes(LogDatabase database) => new List<string>();

        public int IndexesReorganize(LogDatabase database) => 0;

        public int SizeInMegabyte(LogDatabase database) => 0;

        public void Shrink(LogDatabase database) { }
    }
}
