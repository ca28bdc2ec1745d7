/*
 * Keeps the plugin lists on the service settings in step with the DLLs on disk: a caller runs
 * Sync, which fingerprints the kind's folder, rebuilds the list only when that fingerprint differs
 * or force is set, and passes it to the subclass's SetPlugins, which assigns the matching list on
 * the settings. Each syncer audits through its own AuditManager.
 */
namespace Gallerel.Service.MonitoringService
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using IBSS.Libraries.Core;
    using IBSS.Libraries.Model.Log;
    using IBSS.Libraries.Plugins.Core.Alarms.Interfaces;
    using IBSS.Libraries.Plugins.Core.CustomFieldPlugin.Interfaces;
    using IBSS.Libraries.Utils.Helpers;
    using Gallerel.Service.MonitoringService.Models;

    /// <summary>
    /// Loads plugins of one kind from their folder beside the service (Plugins/&lt;kind&gt;): every
    /// public class of an assembly there that implements the plugin interface. The folder is read
    /// again only when its files change, unless the sync is forced. A file that does not load is
    /// audited.
    /// </summary>
    internal abstract class PluginSyncer<TPlugin>
    {
        private readonly ExtendedServiceSettings _settings;
        private readonly AuditManager _auditManager;
        private readonly string _folder;
        /// <summary>
        /// Fingerprint of the last completed load; null until then, and even an empty folder
        /// fingerprints as an empty string, so the first Sync always loads.
        /// </summary>
        private string _loadedFingerprint;

        protected PluginSyncer(string currentUser, ref ExtendedServiceSettings settings, LogAuditHelper log, string kind)
        {
            _settings = settings;
            _auditManager = new AuditManager(settings.ConnectionString, currentUser);
            _folder = Path.Combine(Path.GetDirectoryName(typeof(PluginSyncer<TPlugin>).Assembly.Location), "Plugins", kind);
        }

        protected abstract void SetPlugins(ExtendedServiceSettings settings, List<TPlugin> plugins);

        public void Sync(LogAuditHelper log, bool force)
        {
            // Sorting keeps the fingerprint independent of the order in which the file system
            // lists files; a missing folder counts as no files.
            var files = Directory.Exists(_folder) ? Directory.GetFiles(_folder, "*.dll").OrderBy(f => f).ToList() : new List<string>();
            // Each path is joined with its last-write ticks, so adding, removing or rewriting a
            // DLL changes the fingerprint.
            var fingerprint = string.Join("|", files.Select(f => f + File.GetLastWriteTimeUtc(f).Ticks));
            if (!force && fingerprint == _loadedFingerprint)
            {
                return;
            }

            var plugins = new List<TPlugin>();
            foreach (var file in files)
            {
                try
                {
                    // Loading from bytes instead of the path leaves the DLL file unlocked, so it
                    // can be replaced while the service runs.
                    var assembly = Assembly.Load(File.ReadAllBytes(file));
                    // Only concrete types assignable to the plugin type that have a public
                    // parameterless constructor are created; a constructor that throws lands in
                    // the catch below.
                    plugins.AddRange(assembly.GetExportedTypes()
                        .Where(t => typeof(TPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                        .Select(t => (TPlugin)Activator.CreateInstance(t)));
                }
                catch (Exception ex)
                {
                    _auditManager.Save(log.CreateLog($"The plugin file '{file}' could not be loaded: {ex.Message}", LogAuditStatus.Error, LogAuditLevel.Error));
                }
            }

            SetPlugins(_settings, plugins);
            // Set even when some files failed, so those files are not tried again until the folder
            // changes or a sync is forced.
            _loadedFingerprint = fingerprint;
            _auditManager.Save(log.CreateLog($"{plugins.Count} {typeof(TPlugin).Name} plugin(s) loaded from '{_folder}'.", LogAuditStatus.Completed, LogAuditLevel.Information));
        }
    }

    internal class AlarmPluginSyncer : PluginSyncer<IAlarmPluginBase>
    {
        public AlarmPluginSyncer(string currentUser, ref ExtendedServiceSettings settings, LogAuditHelper log) : base(currentUser, ref settings, log, "Alarms") { }

        protected override void SetPlugins(ExtendedServiceSettings settings, List<IAlarmPluginBase> plugins) => settings.AlarmPlugins = plugins;
    }

    internal class CustomFieldPluginSyncer : PluginSyncer<ICustomFieldPluginBase>
    {
        public CustomFieldPluginSyncer(string currentUser, ref ExtendedServiceSettings settings, LogAuditHelper log) : base(currentUser, ref settings, log, "CustomFields") { }

        protected override void SetPlugins(ExtendedServiceSettings settings, List<ICustomFieldPluginBase> plugins) => settings.CustomFieldPlugins = plugins;
    }
}
