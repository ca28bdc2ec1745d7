/*
 * Runs the built logging service and checks what it does with no valid product key and no
 * reachable SQL Server, using its JSON store, log file and audits. Most tests share one class
 * fixture. The moved-install test and the stop test start fixtures of their own, which is why the
 * assembly turns off parallel test runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Gallerel.Service.LoggingService.Helpers;
using IBSS.Libraries.Common;
using IBSS.Libraries.Model.Config;
using IBSS.Libraries.Model.Config.SystemParameters;
using IBSS.Libraries.Model.Log;
using Tests.Shared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LoggingService.Tests
{
    /// <summary>
    /// The built service under mono-service, with a search-field plugin and a broken plugin file
    /// in its plugins folder.
    /// </summary>
    public sealed class ServiceFixture : MonoService
    {
        public ServiceFixture() : this(false) { }

        /// <summary>
        /// With movedInstall, the configured plugins folder is an old install's that is gone, and
        /// the plugins are in the new install's folder beside it.
        /// </summary>
        internal ServiceFixture(bool movedInstall) : base("logging", "Gallerel.Service.LoggingService.exe", "LoggingService.log")
        {
            // Path.Combine skips the empty segment, so a normal fixture uses Folder/plugins and a
            // moved one uses Folder/Logging Service/plugins.
            var plugins = Path.Combine(Folder, movedInstall ? "Logging Service" : "", "plugins");
            if (movedInstall)
                Store.Update<SystemParameter>("SystemParameters", rows => rows.Single(p => p.Key == "SearchFieldExpressionTypesPluginFolder").Value = Path.Combine(Folder, "IM Logging Service", "plugins"));
            Directory.CreateDirectory(plugins);
            // The test plugin dll must already be in Folder, since it is copied from there.
            File.Copy(Path.Combine(Folder, "LoggingService.Tests.Plugin.dll"), Path.Combine(plugins, "LoggingService.Tests.Plugin.dll"));
            // A text file with a dll name is what produces the single load-failure audit checked
            // below.
            File.WriteAllText(Path.Combine(plugins, "Broken.dll"), "not an assembly");
            // Start is given the first work item's licence-gate log text, the same text the timer
            // test later counts.
            Start("EventProcessingActiveDatabaseWorkItem: the product key");
        }
    }

    public class LoggingServiceTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture service;

        public LoggingServiceTests(ServiceFixture service) => this.service = service;

        /// <summary>
        /// Reread from the store on every access, so each assertion sees the audits written up to
        /// that moment.
        /// </summary>
        private string[] Audits => service.Store.Read<LogAudit>("LogAudits").Select(a => a.Message).ToArray();

        [Fact]
        public void PluginCheckerLoadsAndRegistersPluginsAndAuditsABrokenFileOnce()
        {
            var registered = service.Store.Read<SearchFieldExpressionType>("SearchFieldExpressionTypes");
            var type = Assert.Single(registered);
            Assert.Equal("Upper case", type.Name);
            Assert.Equal(new Guid("7d5f2e1c-6a4b-4c39-9c55-2f0a8c7b1e11"), type.PluginGUID);
            // Assert.Single with a predicate also fails when the broken file has been audited more
            // than once.
            Assert.Single(Audits, a => a.StartsWith("Could not load Search Field plugin \"Broken\""));

            // An old install's folder that is gone is followed to the new install's, which is
            // saved and scanned.
            using (var moved = new ServiceFixture(movedInstall: true))
            {
                Assert.Equal("Upper case", Assert.Single(moved.Store.Read<SearchFieldExpressionType>("SearchFieldExpressionTypes")).Name);
                // The service has replaced the stale parameter with the folder where it found the
                // plugins.
                Assert.Equal(Path.Combine(moved.Folder, "Logging Service", "plugins"), moved.Store.Read<SystemParameter>("SystemParameters").Single(p => p.Key == "SearchFieldExpressionTypesPluginFolder").Value);
            }
        }

        [Fact]
        public void CreateDatabaseFindsNoLogDatabaseAndItsSqlServerConnectionFails()
        {
            Assert.Contains(Audits, a => a.StartsWith("Time to create a new Log Database. There is no active Log Database."));
            Assert.Contains("An error occurred while checking/creating the Log database, exception: 'There is a critical problem accessing The SQL instance using the Linked Server 'localhost''", Audits);
            Assert.Contains("System.Data.SqlClient.SqlException", service.Log);
            // A failed connection leaves no log database row behind.
            Assert.Empty(service.Store.Read<LogDatabase>("LogDatabases"));
        }

        [Fact]
        public void WorkItemsRunOnTheirTimersAndStopAtTheLicenceGate()
        {
            foreach (var item in new[] { "EventProcessingActiveDatabaseWorkItem", "EventProcessingArchiveDatabaseWorkItem", "CleanActiveDatabaseWorkItem", "CleanArchiveDatabaseWorkItem", "MaintenanceActiveDatabaseWorkItem", "MaintenanceArchiveDatabaseWorkItem" })
            {
                Assert.Contains(item + ": the product key is not valid; the work item does nothing.", service.Log);
            }
            // Waits 11 seconds so the event-processing timer fires again; a second licence line
            // shows that it repeats.
            Thread.Sleep(11000);
            Assert.True(service.Log.Split('\n').Count(l => l.Contains("EventProcessingActiveDatabaseWorkItem: the product key")) >= 2);
        }

        [Fact]
        public void ActionsOfferTheExpressionTestAndReindex()
        {
            var actions = ActionsHelper.GetActions();
            // The order matters, because Reindex is read at index 1 for its fixed ActionId and its
            // single messageTypes field.
            Assert.Equal(new[] { "SearchFieldExpressionTest", "Reindex" }, actions.Select(a => a.Name).ToArray());
            Assert.Equal(new Guid("c8a37006-fbd3-4f48-a1ff-58ffe34a7987"), actions[1].ActionId);
            Assert.Equal("messageTypes", actions[1].Fields.Single().Name);
            Assert.All(actions, a => Assert.Equal("POST", a.Method));
        }

        [Fact]
        public void StopEndsTheService()
        {
            // Gets a service of its own, so stopping it leaves the shared fixture running for the
            // other tests.
            var other = new ServiceFixture();
            Assert.True(other.Running);
            other.Stop();
            Assert.False(other.Running);
        }
    }
}
