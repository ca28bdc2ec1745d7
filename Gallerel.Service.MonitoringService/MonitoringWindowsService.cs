/*
 * Runs the monitoring Core as a Windows service: Main hands an instance to ServiceBase.Run,
 * OnStart configures log4net from the application configuration, reads the settings and builds the
 * Core, and OnStop stops the Core and drops the reference so a later start builds a new one.
 */
namespace Gallerel.Service.MonitoringService
{
    using System;
    using System.Configuration;
    using System.ServiceProcess;
    using IBSS.Libraries.Service.Contracts;
    using Gallerel.Service.MonitoringService.Models;

    /// <summary>
    /// The Windows service: builds the settings from the configuration, configures log4net and
    /// creates the Core on start, and stops it on stop.
    /// </summary>
    public class MonitoringWindowsService : ServiceBase
    {
        public const string Name = "Gallerel.Service.MonitoringService";

        private Core _core;

        public MonitoringWindowsService()
        {
            ServiceName = Name;
        }

        /// <summary>
        /// Throws NullReferenceException when no connection string named GallerelConfigDatabase
        /// exists; ServiceName falls back to Name, and debug output is on only for "true" in any
        /// letter case.
        /// </summary>
        public static IServiceSettings ReadSettings() => new ExtendedServiceSettings
        {
            ConnectionString = ConfigurationManager.ConnectionStrings["GallerelConfigDatabase"].ConnectionString,
            ServiceName = ConfigurationManager.AppSettings["ServiceName"] ?? Name,
            EnableDebugOutput = string.Equals(ConfigurationManager.AppSettings["EnableDebugOutput"], "true", StringComparison.OrdinalIgnoreCase),
        };

        protected override void OnStart(string[] args)
        {
            log4net.Config.XmlConfigurator.Configure();
            var settings = ReadSettings();
            _core = new Core(ref settings);
        }

        protected override void OnStop()
        {
            _core?.Stop();
            _core = null;
        }

        public static void Main()
        {
            Run(new MonitoringWindowsService());
        }
    }
}
