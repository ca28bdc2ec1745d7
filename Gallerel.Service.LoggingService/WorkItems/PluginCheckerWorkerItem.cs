/*
 * A work item that fixes the search field plugin folder once, at construction, and then loads
 * plugins from it on each run. The folder comes from a system parameter read through a five-minute
 * cache. If that folder is missing, the constructor tries a sibling "Logging Service\plugins"
 * path, then falls back to a "plugins" folder beside the entry assembly, creating it if needed.
 * Run loads four kinds of plugin and logs each file that failed once. It adds plugins with new
 * GUIDs to the list received from the caller, then registers the whole list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;

using LazyCache;

using IBSS.Libraries.CoreServices;
using IBSS.Libraries.Service.Contracts;

using Gallerel.Service.LoggingService.Models;
using Gallerel.Service.LoggingService.Helpers;

using IBSS.Libraries.Common.Cache;
using IBSS.Libraries.Common.Assemblies;
using IBSS.Libraries.Common.Generic;
using IBSS.Libraries.Model.Config;
using IBSS.Libraries.Model.Log;
using IBSS.Libraries.Plugins.Core.SearchFieldExpressionTypes.Interfaces;

using IBSS.Libraries.Core;
using IBSS.Libraries.Utils.Helpers;

namespace Gallerel.Service.LoggingService.WorkItems
{
    internal class PluginCheckerWorkerItem : CoreServiceWorkItem
    {
        /// <summary>
        /// A caching service over the cache tied to the settings' connection string; it is used
        /// only to read the plugin folder parameter.
        /// </summary>
        private readonly IAppCache _cache;
        /// <summary>
        /// The list object passed in by the caller. Run adds to it and passes the field by ref to
        /// RegisterPlugins, which could replace the reference.
        /// </summary>
        private List<ProcessingPlugin> _processingPlugins;
        private readonly IServiceSettings _settings;

        // Value retrieved from the SystemParameter with key SearchFieldExpressionTypesPluginFolder.
        private string _searchFieldExpressionTypesPluginFolderValue;

        /// <summary>
        /// Throws ArgumentException when the folder parameter cannot be found, so the work item is
        /// never built without a folder.
        /// </summary>
        internal PluginCheckerWorkerItem(double interval, string currentUser, ref IServiceSettings settings, ref List<ProcessingPlugin> processingPlugins) : base(interval, currentUser, ref settings)
        {
            _cache = new CachingService(CacheManager.Instance.GetCache(settings.ConnectionString));
            _settings = settings;
            _processingPlugins = processingPlugins;

            WorkItemName = "PluginCheckerWorkerItem";

            // The same key and loader are used in UpdatePluginsFolderToGallerel5from4, so both
            // reads share one cache entry while it lives.
            var systemParameter = _cache.GetOrAdd(SystemParameterKeys.SearchFieldExpressionTypesPluginFolder,
                () => systemParameterManager.GetByKey(SystemParameterKeys.SearchFieldExpressionTypesPluginFolder),
                DateTimeOffset.Now.AddMinutes(5));

            if (systemParameter is null)
            {
                throw new ArgumentException("Gallerel Logging Service: SearchFieldExpressionTypesPluginFolder can not/should not be null.");
            }

            _searchFieldExpressionTypesPluginFolderValue = systemParameter.Value;

            // **********************************************************
            // Workaround for Search Field Expression Types Plugins Folder.
            // Check if the value exists as a folder, otherwise check alternative
            var exists = Directory.Exists(_searchFieldExpressionTypesPluginFolderValue);

            // A configured folder that exists is used as is, and no other path is tried.
            if (!exists)
            {
                // exists is false here, so the method returns false unless it finds and saves the
                // alternate folder.
                exists = UpdatePluginsFolderToGallerel5from4(exists);

                if (exists == false)
                {
                    // This local default is set only on the cached parameter object and is never
                    // saved, unlike the path found by UpdatePluginsFolderToGallerel5from4.
                    systemParameter.Value = Path.Combine(@Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "plugins");

                    if (!Directory.Exists(systemParameter.Value))
                    {
                        Directory.CreateDirectory(systemParameter.Value);
                    }

                    // Only this fallback and a found alternate folder replace the configured value
                    // in the field.
                    _searchFieldExpressionTypesPluginFolderValue = systemParameter.Value;
                }

            }

        }

        /// <summary>
        /// Only acts when the parent of the configured folder is named "IM Logging Service"
        /// (case-insensitive). For example, a configured value of C:\Program Files\IM Logging
        /// Service\plugins is checked against C:\Program Files\Logging Service\plugins. When that
        /// folder exists it is saved as the new parameter value and is the folder scanned.
        /// Otherwise the input flag is returned unchanged.
        /// </summary>
        private bool UpdatePluginsFolderToGallerel5from4(bool foundFolder)
        {

            // For C:\Program Files\IM Logging Service\plugins, this gives C:\Program Files\IM
            // Logging Service.
            var gallerelFolderPath = Path.GetDirectoryName(_searchFieldExpressionTypesPluginFolderValue);

            if (Strings.Compare(Path.GetFileName(gallerelFolderPath), "IM Logging Service", true))
            {
                var PROGRAMFILESPATH = Path.GetDirectoryName(gallerelFolderPath);
                var gallerel5FolderPath = Path.Combine(PROGRAMFILESPATH, "Logging Service", "plugins");

                foundFolder = Directory.Exists(gallerel5FolderPath);

                if (foundFolder == true)
                {
                    // Reads through the cache, so within five minutes of the constructor this
                    // returns the cached parameter instead of loading it again.
                    var systemParameter = _cache.GetOrAdd(SystemParameterKeys.SearchFieldExpressionTypesPluginFolder,
                        () => systemParameterManager.GetByKey(SystemParameterKeys.SearchFieldExpressionTypesPluginFolder),
                        DateTimeOffset.Now.AddMinutes(5));

                    systemParameter.Value = gallerel5FolderPath;

                    // Saving makes later starts find the alternate folder directly, without
                    // repeating this check.
                    systemParameterManager.Save(systemParameter, SequentialGuid.NewSequentialGuid());
                    _searchFieldExpressionTypesPluginFolderValue = gallerel5FolderPath;
                }
            }

            return foundFolder;


        }

        /// <summary>
        /// Each run reloads all four plugin kinds from the folder chosen at construction. Load
        /// failures from every kind are gathered first, so a file reported by several loaders is
        /// logged only once.
        /// </summary>
        protected override void Run()
        {
            var logAuditHelper = new LogAuditHelper("Logging Service", "Plugin Checker Worker", null)
            {
                CorrelationId = SequentialGuid.NewSequentialGuid()
            };

            // Start Timer.
            logAuditHelper.StartTimer();

            var searchFieldPluginHelper = new SearchFieldPluginHelper(CurrentUser, _settings.ConnectionString);

            var notLoadedPluginInstances = new List<PluginLoadingError>();
            // notLoadedPlugins is reused as the out argument for each kind; a null result adds
            // nothing.
            var singleValuePlugins = searchFieldPluginHelper.GetSingleValuePlugins(_searchFieldExpressionTypesPluginFolderValue, out List<PluginLoadingError> notLoadedPlugins);
            if (notLoadedPlugins != null) notLoadedPluginInstances.AddRange(notLoadedPlugins);

            var multipleValuePlugins = searchFieldPluginHelper.GetMultipleValuesPlugins(_searchFieldExpressionTypesPluginFolderValue, out notLoadedPlugins);
            if (notLoadedPlugins != null) notLoadedPluginInstances.AddRange(notLoadedPlugins);

            var contextBodyPlugins = searchFieldPluginHelper.GetContextBodyPlugins(_searchFieldExpressionTypesPluginFolderValue, out notLoadedPlugins);
            if (notLoadedPlugins != null) notLoadedPluginInstances.AddRange(notLoadedPlugins);

            var contextBodyMultiplePlugins = searchFieldPluginHelper.GetContextBodyMultiplePlugins(_searchFieldExpressionTypesPluginFolderValue, out notLoadedPlugins);
            if (notLoadedPlugins != null) notLoadedPluginInstances.AddRange(notLoadedPlugins);

            // Log not loaded plugins.
            LogNotLoadedPlugins(logAuditHelper, notLoadedPluginInstances);

            // Plugins whose PluginGUID is already in the list are skipped, so repeated runs do not
            // add the same plugin twice.
            _processingPlugins.AddRange(searchFieldPluginHelper.AddToSearchFieldExpressionBaseType(
                singleValuePlugins,
                multipleValuePlugins,
                contextBodyPlugins,
                contextBodyMultiplePlugins).Where(p => !_processingPlugins.Any(e => e.Plugin.PluginGUID == p.Plugin.PluginGUID)));

            // Every plugin in the list is registered, including ones added on earlier runs,
            // without writing operational audit entries.
            searchFieldPluginHelper.RegisterPlugins(ref _processingPlugins, operationalWriteToAudit: false);
        }

        /// <summary>
        /// Writes one fatal log and one critical audit record for each distinct file name. When a
        /// file has several errors, only its first entry is reported.
        /// </summary>
        private void LogNotLoadedPlugins(LogAuditHelper logAuditHelper, List<PluginLoadingError> notLoadedPluginInstances)
        {
            if (notLoadedPluginInstances != null)
            {
                var distinctList = new HashSet<string>();
                foreach (var notLoadedPluginInstance in notLoadedPluginInstances)
                {
                    if (!distinctList.Add(notLoadedPluginInstance.Filename))
                        continue;// Exists.

                    var detailedErrorMessages = new List<string>();

                    // Only an exception whose runtime type is exactly ReflectionTypeLoadException
                    // has its loader exceptions unpacked; subclasses fall through to the short
                    // message.
                    if (notLoadedPluginInstance.Exception.GetType() == typeof(ReflectionTypeLoadException))
                    {
                        foreach (var loadEx in ((ReflectionTypeLoadException)notLoadedPluginInstance.Exception).LoaderExceptions)
                        {
                            // A null message counts as empty, so it can still be compared and
                            // joined.
                            var message = loadEx.Message ?? "";

                            if (!detailedErrorMessages.Contains(message))
                                detailedErrorMessages.Add(message);

                            // Each loader exception is logged, including repeats; duplicates are
                            // removed only from the summary message.
                            LogError($"{logAuditHelper.CorrelationId} {message}", notLoadedPluginInstance.Exception);
                        }
                    }

                    string logMessage;
                    if (detailedErrorMessages.Count > 0)
                    {
                        // Two distinct loader messages A and B end the message with "Detailed
                        // Error: A, B".
                        logMessage = "Could not load Search Field plugin \"" + notLoadedPluginInstance.Instance + "\" from file \"" + notLoadedPluginInstance.Filename +
                        "\"! Error: " + notLoadedPluginInstance.Exception.Message + ", Detailed Error: " +
                        detailedErrorMessages.Aggregate((current, next) => current + ", " + next);
                    }
                    else
                    {
                        logMessage = "Could not load Search Field plugin \"" + notLoadedPluginInstance.Instance + "\" from file \"" + notLoadedPluginInstance.Filename +
                        "\"! Error: " + notLoadedPluginInstance.Exception.Message;
                    }


                    LogFatal($"{logAuditHelper.CorrelationId} {logMessage}", notLoadedPluginInstance.Exception);

                    // The audit record carries the run's correlation id through logAuditHelper and
                    // is marked Failed and Critical.
                    auditManager.Save(logAuditHelper.CreateLog(logMessage, LogAuditStatus.Failed, LogAuditLevel.Critical));
                }
            }
        }
    }
}
