/*
 * Hands one context and body plugin the event's context properties and message stream, and merges
 * the values it returns for several search fields into the caller's per-field sets. The plugin is
 * called through a delegate started with BeginInvoke, so this thread can wait a bounded time and
 * then collect the result or the plugin's exception with EndInvoke. What happened is reported
 * through the DefaultContextPropertyValues passed by ref, whose ProcessingState the caller reads
 * after the call. The dictionary passed in is changed in place and also returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IBSS.Libraries.Model.Config;
using IBSS.Libraries.Model.Log;
using IBSS.Libraries.Model.Log.MessageProcessing;
using IBSS.Libraries.Plugins.Core.SearchFieldExpressionTypes.Interfaces;
using IBSS.Libraries.Plugins.Exceptions;
using Gallerel.Service.LoggingService.Models;

namespace Gallerel.Service.LoggingService.Helpers
{
    public partial class EventProcessingHelper
    {
        /// <summary>
        /// The cast expects a plugin of the context/body multiple kind; if it is not one, the
        /// InvalidCastException comes back through EndInvoke and is handled by the general catch.
        /// </summary>
        private Dictionary<int, HashSet<string>> DoWorkGetValueFromContextBodyMultiplePlugin(ISearchFieldExpressionTypeBase plugin, string expression, IDictionary<string, object> contextPropertiesToPlugin, MemoryStream messageStreamToPlugin)
        {
            return ((ISearchFieldContextBodyMultipleExpressionType)plugin).ExtractValuesFromEvent(expression, contextPropertiesToPlugin, messageStreamToPlugin);
        }

        /// <summary>
        /// Runs a context/body plugin that finds values for several search fields at once (keyed
        /// by search field id), with the same 30-second cap as the other plugins, and adds every
        /// non-blank value it finds. Finding nothing warns on the event unless the expression is
        /// global or its warnings are suppressed.
        /// </summary>
        private Dictionary<int, HashSet<string>> GetValueFromContextBodyMultiplePlugin(ref IBSS.Libraries.Utils.Helpers.LogAuditHelper logAuditHelper, Dictionary<int, HashSet<string>> valuesList, SearchFieldExpression searchFieldExpression, ISearchFieldExpressionTypeBase plugin, MemoryStream messageStreamToPlugin, ref DefaultContextPropertyValues defaultContextPropertyValues, IDictionary<string, object> contextPropertiesToPlugin)
        {
            // Stays null when the plugin throws or times out. The merge loop is then skipped, and
            // only the warning check runs.
            Dictionary<int, HashSet<string>> values = null;
            var numberOfResults = 0;
            // Starts as string.Empty rather than null because the warning text compares it with
            // string.Empty to decide whether to add an error part.
            var pluginError = string.Empty;

            try
            {
                Func<ISearchFieldExpressionTypeBase, string, IDictionary<string, object>, MemoryStream, Dictionary<int, HashSet<string>>> work = DoWorkGetValueFromContextBodyMultiplePlugin;
                // BeginInvoke runs the plugin on a thread-pool thread. This thread only waits on
                // the handle, which is what makes the time limit possible.
                IAsyncResult asyncHandle = work.BeginInvoke(plugin, searchFieldExpression.Expression, contextPropertiesToPlugin, messageStreamToPlugin, null, null);

                if (!asyncHandle.IsCompleted)
                {
                    // Waits at most 30000 ms. Nothing here cancels the plugin's thread, so a
                    // plugin that runs past the limit keeps running, and its result is never
                    // collected.
                    asyncHandle.AsyncWaitHandle.WaitOne(30 * 1000, false);
                    if (!asyncHandle.IsCompleted)
                    {
                        throw new TimeoutException("Timeout extracting data from plugin");
                    }
                }

                // EndInvoke returns the plugin's dictionary, or rethrows the exception the plugin
                // threw, so plugin failures reach the catch blocks below.
                values = work.EndInvoke(asyncHandle);
            }
            catch (PluginLoadReferenceException ex2)
            {
                _log.Error("Problem with plugin '" + plugin.Name + "'", ex2);
                // A plugin that cannot load its references fails the event's processing, and its
                // message is kept for the warning text.
                defaultContextPropertyValues.ProcessingState = ProcessingState.Failed;
                pluginError = ex2.Message;
            }
            catch (TimeoutException ex)
            {
                defaultContextPropertyValues.ProcessingState = ProcessingState.Failed;
                pluginError = ex.Message;
            }
            catch (Exception ex)
            {
                // Only in test mode does a plugin's own exception leave this method. Otherwise the
                // message is kept and the processing state is not touched here.
                if (_isTest)
                {
                    throw new PluginExtractException("Failed with GetValueFromContextBodyMultiplePlugin", ex);
                }
                pluginError = ex.Message;
            }

            if (values != null)
            {
                foreach (var field in values)
                {
                    // A field the plugin returns with a null set is treated as having no values.
                    foreach (var value in field.Value ?? new HashSet<string>())
                    {
                        // Blank values are neither stored nor counted, so a plugin that returns
                        // only blanks ends up on the no-values path.
                        if (string.IsNullOrWhiteSpace(value))
                        {
                            continue;
                        }
                        if (!valuesList.ContainsKey(field.Key))
                        {
                            valuesList.Add(field.Key, new HashSet<string>());
                        }
                        // The HashSet ignores a value that is already present, but the count still
                        // goes up. For example, if valuesList already holds 5: {"A"} and the
                        // plugin returns 5: {"A"}, the set stays the same and numberOfResults
                        // becomes 1, so no warning follows.
                        valuesList[field.Key].Add(value);
                        numberOfResults++;
                    }
                }
            }

            // This branch is also reached after a timeout or a load failure, because no values
            // were merged. Global expressions, and expressions with warnings suppressed, stay
            // silent.
            if (numberOfResults == 0 && !searchFieldExpression.IsGlobal && !searchFieldExpression.SuppressWarnings)
            {
                defaultContextPropertyValues.ProcessingState = SetCompletedWithWarnings(defaultContextPropertyValues);

                if (!_isTest)
                {
                    // Turns a captured error into a suffix such as ", Error='Timeout extracting
                    // data from plugin'", or into nothing when no exception was caught.
                    pluginError = pluginError != string.Empty ? ", Error='" + pluginError + "'" : string.Empty;
                    var message = string.Format("No values were extracted using plugin '{0}', Expression='{1}', SearchFieldId='{2}', MessageTypeId='{3}'. {4}", plugin.Name, searchFieldExpression.Expression, searchFieldExpression.SearchFieldId, defaultContextPropertyValues.MessageTypeId, pluginError);
                    _log.Warn(message);
                    _auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Error, LogAuditLevel.Warning));
                }
            }

            // Returns the caller's own dictionary instance, now holding the merged values.
            return valuesList;
        }
    }
}
