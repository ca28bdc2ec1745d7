using System;
using System.Collections.Generic;
using System.Linq;

namespace ModuleShared
{
    /// <summary>
    /// Defines a trigger, that can be queried from the REST API.
    /// </summary>
    public class TriggerInfo
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string Description { get; set; }
        public IEnumerable<string> Emits { get; set; }
        /// <summary>
        /// Holds the entries run when this trigger fires.
        /// </summary>
        public IEnumerable<ScheduleEntryDefinition> Tasks { get; set; }
        public string TriggerType { get; set; }

        /// <summary>
        /// Holds this trigger's own enabled state, separate from each entry's EnabledState.
        /// </summary>
        public ScheduleEnabledState EnabledState { get; set; }
        public DateTime? LastRun { get; set; }
    }
}
