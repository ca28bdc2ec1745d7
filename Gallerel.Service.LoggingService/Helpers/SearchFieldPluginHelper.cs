/*
 * Finds search-field plugins by loading each DLL at the top of a folder and creating one instance
 * of each exported concrete type that implements the requested plugin interface. Files and types
 * that fail are collected as PluginLoadingError entries instead of being thrown. The four typed
 * getters share one generic loader. Their lists are merged into ProcessingPlugin wrappers, one for
 * each plugin GUID, and RegisterPlugins then links each loaded wrapper that has no type yet to a
 * search field expression type stored through the connection string. RegisterPlugins works on
 * those wrappers, so combining comes before registering.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using IBSS.Libraries.Common.Assemblies;
using IBSS.Libraries.Common.Generic;
using IBSS.Libraries.Core;
using IBSS.Libraries.Model.Log;
using IBSS.Libraries.Plugins.Core.SearchFieldExpressionTypes.Interfaces;
using IBSS.Libraries.Utils.Helpers;
using Gallerel.Service.LoggingService.Models;

namespace Gallerel.Service.LoggingService.Helpers
{
    /// <summary>
    /// Loads the search-field plugins of the four kinds from the assemblies in a folder, reports the
    /// files and types that do not load, and registers the plugins as search field expression types.
    /// </summary>
    public class SearchFieldPluginHelper
    {
        private readonly string _currentUser;
        private readonly string _connectionString;

        public SearchFieldPluginHelper(string currentUser, string connectionString)
        {
            _currentUser = currentUser;
            _connectionString = connectionString;
        }

        /// <summary>
        /// A null, empty or missing folder gives an empty plugin list and an empty error list, not
        /// an exception.
        /// </summary>
        private static List<T> GetPlugins<T>(string folder, out List<PluginLoadingError> notLoaded) where T : class, ISearchFieldExpressionTypeBase
        {
            var plugins = new List<T>();
            notLoaded = new List<PluginLoadingError>();
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return plugins;
            }

            // Directory.GetFiles searches only the folder itself here; DLLs in subfolders are not
            // found.
            foreach (var file in Directory.GetFiles(folder, "*.dll"))
            {
                Type[] types;
                try
                {
                    // Both loading the assembly and listing its exported types can throw, for
                    // example when a dependency cannot be resolved. Either failure records the
                    // whole file, with its name without extension as the instance.
                    types = Assembly.LoadFrom(file).GetExportedTypes();
                }
                catch (Exception ex)
                {
                    notLoaded.Add(new PluginLoadingError { Filename = file, Instance = Path.GetFileNameWithoutExtension(file), Exception = ex });
                    continue;
                }

                // Abstract classes and interfaces are skipped because Activator cannot create
                // instances of them.
                foreach (var type in types.Where(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface))
                {
                    try
                    {
                        // The type needs a public parameterless constructor; a type without one,
                        // or whose constructor throws, is recorded as not loaded.
                        plugins.Add((T)Activator.CreateInstance(type));
                    }
                    catch (Exception ex)
                    {
                        // Activator wraps an exception thrown by a constructor in a
                        // TargetInvocationException, so the inner exception is stored to keep the
                        // real cause.
                        notLoaded.Add(new PluginLoadingError { Filename = file, Instance = type.FullName, Exception = ex.InnerException ?? ex });
                    }
                }
            }

            return plugins;
        }

        public List<ISearchFieldExpressionType> GetSingleValuePlugins(string folder, out List<PluginLoadingError> notLoaded)
            => GetPlugins<ISearchFieldExpressionType>(folder, out notLoaded);

        public List<ISearchFieldMultipleValuesExpressionType> GetMultipleValuesPlugins(string folder, out List<PluginLoadingError> notLoaded)
            => GetPlugins<ISearchFieldMultipleValuesExpressionType>(folder, out notLoaded);

        public List<ISearchFieldContextBodyExpressionType> GetContextBodyPlugins(string folder, out List<PluginLoadingError> notLoaded)
            => GetPlugins<ISearchFieldContextBodyExpressionType>(folder, out notLoaded);

        public List<ISearchFieldContextBodyMultipleExpressionType> GetContextBodyMultiplePlugins(string folder, out List<PluginLoadingError> notLoaded)
            => GetPlugins<ISearchFieldContextBodyMultipleExpressionType>(folder, out notLoaded);

        /// <summary>
        /// One processing plugin for each plugin of the four kinds, not yet registered.
        /// </summary>
        public IEnumerable<ProcessingPlugin> AddToSearchFieldExpressionBaseType(
            List<ISearchFieldExpressionType> singleValuePlugins,
            List<ISearchFieldMultipleValuesExpressionType> multipleValuesPlugins,
            List<ISearchFieldContextBodyExpressionType> contextBodyPlugins,
            List<ISearchFieldContextBodyMultipleExpressionType> contextBodyMultiplePlugins)
        {
            // The Cast gives the four differently typed lists a common element type so that Concat
            // can join them. Plugins with the same PluginGUID collapse into one wrapper, and the
            // first one in the order single, multiple, context/body, context/body multiple is
            // kept. For example, a class that implements two of the interfaces is loaded twice but
            // wrapped once.
            return singleValuePlugins.Cast<ISearchFieldExpressionTypeBase>()
                .Concat(multipleValuesPlugins)
                .Concat(contextBodyPlugins)
                .Concat(contextBodyMultiplePlugins)
                .GroupBy(p => p.PluginGUID)
                .Select(g => new ProcessingPlugin { Plugin = g.First() })
                .ToList();
        }

        /// <summary>
        /// Gives each plugin its search field expression type, creating the type the first time the
        /// plugin is seen; with operationalWriteToAudit each new registration is audited.
        /// </summary>
        public void RegisterPlugins(ref List<ProcessingPlugin> processingPlugins, bool operationalWriteToAudit)
        {
            var manager = new SearchFieldExpressionTypeManager(_connectionString, _currentUser);
            var auditManager = new AuditManager(_connectionString, _currentUser);
            // Wrappers that already hold a type are skipped, so a second call registers only
            // plugins added since. The list is changed only through its elements.
            foreach (var processingPlugin in processingPlugins.Where(p => p.Loaded && p.SearchFieldExpressionType == null))
            {
                // created tells whether the manager made a new type; only then is an audit entry
                // written.
                processingPlugin.SearchFieldExpressionType = manager.Register(processingPlugin.Plugin.PluginGUID, processingPlugin.Plugin.Name, out var created);
                if (created && operationalWriteToAudit)
                {
                    auditManager.Save($"Gallerel Logging Service: registered the search field plugin '{processingPlugin.Plugin.Name}' ({processingPlugin.Plugin.PluginGUID}).", LogAuditLevel.LogInformation);
                }
            }
        }
    }
}
