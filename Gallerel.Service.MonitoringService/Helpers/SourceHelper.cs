/*
 * Maps a monitor agent's JSON source reply onto the MonitorAgent model, then compares it with the
 * stored agent to get the categories, applications and resources to insert, update and delete.
 * Categories and applications match by name; resources match by name together with their category
 * and application names. Soft-deleted stored items take no part in the comparison, except in the
 * id lookups. The two UpdateExternalSource methods copy stored ids into the reply, and
 * GetResourcesToUpdate compares those ids, so they run first. The update getters change the stored
 * objects in place and return them.
 */
namespace Gallerel.Service.MonitoringService.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using IBSS.Libraries.Model.Config;
    using IBSS.Libraries.Plugins.Core.Sources;
    using IBSS.Libraries.Service.Contracts;
    using IBSS.Libraries.Utils.Helpers;
    using Gallerel.Service.MonitoringService.Models;
    using log4net;
    using Newtonsoft.Json;

    /// <summary>
    /// Maps a monitor agent's /source reply onto the model and works out what changed against the
    /// stored categories, applications and resources.
    /// </summary>
    public class SourceHelper
    {
        /// <summary>
        /// Levels for Log; DEBUG is written only when debug output is enabled in the settings.
        /// </summary>
        public enum LogLevel
        {
            DEBUG,
            INFO,
            WARNING,
            ERROR,
            FATAL
        }

        private readonly ILog _log;
        private readonly ExtendedServiceSettings _settings;
        private readonly int _monitorAgentId;

        /// <summary>
        /// The settings must be ExtendedServiceSettings, or the cast throws InvalidCastException.
        /// Each agent gets its own named logger, for example SourceHelper_MonitorAgentId_7.
        /// </summary>
        public SourceHelper(string currentUser, ref IServiceSettings settings, int monitorAgentId)
        {
            _settings = (ExtendedServiceSettings)settings;
            _monitorAgentId = monitorAgentId;
            _log = LogManager.GetLogger($"SourceHelper_MonitorAgentId_{monitorAgentId}");
        }

        public void Log(string message, LogLevel level, Exception exception = null)
        {
            switch (level)
            {
                case LogLevel.DEBUG:
                    if (_settings.EnableDebugOutput) _log.Debug(message, exception);
                    break;
                case LogLevel.INFO: _log.Info(message, exception); break;
                case LogLevel.WARNING: _log.Warn(message, exception); break;
                case LogLevel.ERROR: _log.Error(message, exception); break;
                // FATAL, and any value outside the listed cases, is written as Fatal.
                default: _log.Fatal(message, exception); break;
            }
        }

        /// <summary>
        /// Fills the agent with the reply: what the agent says of itself, and its categories,
        /// applications and resources. A reply that is not a source throws.
        /// </summary>
        public MonitorAgent MapJsonResponseToMonitorAgentModel(MonitorAgent monitorAgent, string json, ref LogAuditHelper logAuditHelper)
        {
            // Malformed JSON throws from Json.NET itself, and a reply that deserializes to null is
            // turned into a JsonSerializationException, so either way the caller gets an
            // exception.
            var reply = JsonConvert.DeserializeObject<SourceResponse>(json) ?? throw new JsonSerializationException("The agent's reply is empty.");

            monitorAgent.Environment = reply.Environment;
            monitorAgent.Server = reply.Server;
            monitorAgent.Version = reply.Version;
            monitorAgent.AgentType = reply.AgentType;
            monitorAgent.IsSupportingMetrics = reply.IsSupportingMetrics;
            monitorAgent.IsSupportingDynamicValues = reply.IsSupportingDynamicValues;
            // Lists missing from the reply become empty lists, so the comparisons below can
            // enumerate without null checks. Ids stay unset until the UpdateExternalSource methods
            // run.
            monitorAgent.Categories = (reply.Categories ?? new List<SourceItem>()).Select(c => new Category { MonitorAgentId = monitorAgent.MonitorAgentId, Name = c.Name, Description = c.Description }).ToList();
            monitorAgent.Applications = (reply.Applications ?? new List<SourceItem>()).Select(a => new Application { MonitorAgentId = monitorAgent.MonitorAgentId, Name = a.Name, Description = a.Description }).ToList();
            monitorAgent.Resources = (reply.Resources ?? new List<SourceResource>()).Select(r =>
            {
                // The status text is parsed ignoring case, so "warning" gives Warning. Missing or
                // unknown text gives UNKNOWN, and a numeric string parses to that number even when
                // no member has it.
                var status = Enum.TryParse(r.Status, true, out MonitorStatusCode code) ? code : MonitorStatusCode.UNKNOWN;
                // The expected status starts equal to the reported status, and LastUpdated is the
                // UTC time of mapping.
                return new Resource
                {
                    MonitorAgentId = monitorAgent.MonitorAgentId,
                    Name = r.Name,
                    CategoryName = r.Category,
                    ApplicationName = r.Application,
                    StatusCode = status,
                    ExpectedStatusCode = status,
                    LogText = r.LogText,
                    LastUpdated = DateTime.UtcNow,
                };
            }).ToList();

            return monitorAgent;
        }

        /// <summary>
        /// Gives the reply's categories the ids of the stored ones of the same name, and its
        /// resources the ids of their categories.
        /// </summary>
        public MonitorAgent UpdateExternalSourceWithCategories(MonitorAgent stored, MonitorAgent external)
        {
            foreach (var category in external.Categories)
            {
                // A stored category matches even when it is soft-deleted, and the first one with
                // the name wins; without a match the id is null.
                category.CategoryId = stored.Categories.FirstOrDefault(c => c.Name == category.Name)?.CategoryId;
            }
            foreach (var resource in external.Resources)
            {
                // Resources look up their category name in the stored list directly, so this does
                // not depend on the loop above.
                resource.CategoryId = stored.Categories.FirstOrDefault(c => c.Name == resource.CategoryName)?.CategoryId;
            }
            return external;
        }

        public MonitorAgent UpdateExternalSourceWithApplications(MonitorAgent stored, MonitorAgent external)
        {
            foreach (var application in external.Applications)
            {
                // Same rules as for categories: the first stored name match gives the id, even a
                // soft-deleted one, otherwise null.
                application.ApplicationId = stored.Applications.FirstOrDefault(a => a.Name == application.Name)?.ApplicationId;
            }
            foreach (var resource in external.Resources)
            {
                resource.ApplicationId = stored.Applications.FirstOrDefault(a => a.Name == resource.ApplicationName)?.ApplicationId;
            }
            return external;
        }

        /// <summary>
        /// Live stored categories whose name the reply no longer has. For example, stored A and B
        /// with reply B and C gives A.
        /// </summary>
        public List<Category> GetCategoriesToDelete(MonitorAgent stored, MonitorAgent external)
            => stored.Categories.Where(c => !c.IsDeleted && !external.Categories.Any(e => e.Name == c.Name)).ToList();

        /// <summary>
        /// Reply categories with no live stored namesake; the same example gives C. A name whose
        /// stored entry is soft-deleted is inserted again.
        /// </summary>
        public List<Category> GetCategoriesToInsert(MonitorAgent stored, MonitorAgent external)
            => external.Categories.Where(e => !stored.Categories.Any(c => !c.IsDeleted && c.Name == e.Name)).ToList();

        /// <summary>
        /// The selector changes the stored category's description while listing it, and ToList runs
        /// the selector, so calling this applies the new descriptions. Only categories whose
        /// description differs are listed.
        /// </summary>
        public List<Category> GetCategoriesToUpdate(MonitorAgent stored, MonitorAgent external)
            => stored.Categories.Where(c => !c.IsDeleted)
                .Select(c => (Stored: c, External: external.Categories.FirstOrDefault(e => e.Name == c.Name)))
                .Where(p => p.External != null && p.External.Description != p.Stored.Description)
                .Select(p => { p.Stored.Description = p.External.Description; return p.Stored; })
                .ToList();

        public List<Application> GetApplicationsToDelete(MonitorAgent stored, MonitorAgent external)
            => stored.Applications.Where(a => !a.IsDeleted && !external.Applications.Any(e => e.Name == a.Name)).ToList();

        public List<Application> GetApplicationsToInsert(MonitorAgent stored, MonitorAgent external)
            => external.Applications.Where(e => !stored.Applications.Any(a => !a.IsDeleted && a.Name == e.Name)).ToList();

        /// <summary>
        /// Same pattern as for categories: building the list writes the reply's descriptions into
        /// the stored applications.
        /// </summary>
        public List<Application> GetApplicationsToUpdate(MonitorAgent stored, MonitorAgent external)
            => stored.Applications.Where(a => !a.IsDeleted)
                .Select(a => (Stored: a, External: external.Applications.FirstOrDefault(e => e.Name == a.Name)))
                .Where(p => p.External != null && p.External.Description != p.Stored.Description)
                .Select(p => { p.Stored.Description = p.External.Description; return p.Stored; })
                .ToList();

        /// <summary>
        /// A resource's identity is its name plus its category and application names, so a resource
        /// moved to another category counts as one delete and one insert.
        /// </summary>
        private static bool SameResource(Resource a, Resource b) => a.Name == b.Name && a.CategoryName == b.CategoryName && a.ApplicationName == b.ApplicationName;

        public List<Resource> GetResourcesToDelete(MonitorAgent stored, MonitorAgent external)
            => stored.Resources.Where(r => !r.IsDeleted && !external.Resources.Any(e => SameResource(e, r))).ToList();

        public List<Resource> GetResourcesToInsert(MonitorAgent stored, MonitorAgent external)
            => external.Resources.Where(e => !stored.Resources.Any(r => !r.IsDeleted && SameResource(e, r))).ToList();

        /// <summary>
        /// The stored resources whose state, text or grouping the reply changes, carrying the new
        /// values.
        /// </summary>
        public List<Resource> GetResourcesToUpdate(MonitorAgent stored, MonitorAgent external)
            => stored.Resources.Where(r => !r.IsDeleted)
                .Select(r => (Stored: r, External: external.Resources.FirstOrDefault(e => SameResource(e, r))))
                .Where(p => p.External != null && (p.External.StatusCode != p.Stored.StatusCode || p.External.LogText != p.Stored.LogText
                            || p.External.CategoryId != p.Stored.CategoryId || p.External.ApplicationId != p.Stored.ApplicationId || p.Stored.ErrorCode != MonitorConnectionErrorCode.None))
                .Select(p =>
                {
                    // A stored ErrorCode other than None lists the resource even when nothing else
                    // differs, so a resource coming back from a connection error is rewritten with
                    // its error cleared.
                    p.Stored.StatusCode = p.External.StatusCode;
                    p.Stored.ExpectedStatusCode = p.External.ExpectedStatusCode;
                    p.Stored.LogText = p.External.LogText;
                    p.Stored.CategoryId = p.External.CategoryId;
                    p.Stored.ApplicationId = p.External.ApplicationId;
                    // Clearing the code here means that, once the change is saved, an unchanged
                    // resource no longer matches the condition above.
                    p.Stored.ErrorCode = MonitorConnectionErrorCode.None;
                    p.Stored.LastUpdated = p.External.LastUpdated;
                    return p.Stored;
                })
                .ToList();

        /// <summary>
        /// The resources whose state differs from the one last seen for them, or last seen in one
        /// of the monitor views.
        /// </summary>
        public List<Resource> GetResourcesToNotify(List<Resource> resources, Dictionary<int, (MonitorStatusCode, Dictionary<int, MonitorStatusCode>)> monitorViewsOldStatus, Dictionary<int, MonitorStatusCode> resourcesOldStatus)
        {
            // Resources without an id are never listed. A resource is listed when it has no
            // recorded status, when its recorded status differs, or when any view recorded a
            // different status for it. For example, a recorded OK with Warning now lists it, while
            // Warning recorded in both places with Warning now does not.
            return resources.Where(r => r.ResourceId.HasValue && (
                    !resourcesOldStatus.TryGetValue(r.ResourceId.Value, out var old) || old != r.ExpectedStatusCode
                    || monitorViewsOldStatus.Values.Any(v => v.Item2.TryGetValue(r.ResourceId.Value, out var inView) && inView != r.ExpectedStatusCode)))
                .ToList();
        }
    }
}
