using System;
using System.Collections.Generic;
using System.Linq;

namespace ModuleShared
{
    /// <summary>
    /// Declares a definition to execute when a <see cref="TriggerInfo"/> is invoked, the enabled state is used.
    /// </summary>
    public class ScheduleEntryDefinition
    {
        public Guid Id { get; set; }
        public string TaskMethodName { get; set; }
        public Dictionary<string, string> ParameterMapping { get; set; }
        /// <summary>
        /// Controls whether this entry runs when its trigger fires.
        /// </summary>
        public ScheduleEnabledState EnabledState { get; set; } = ScheduleEnabledState.Enabled;
        public bool Locked { get; set; }
        public ScheduleErrorBehaviour ErrorBehaviour { get; set; } = ScheduleErrorBehaviour.Normal;
        public Guid? CreatedBy { get; set; }
        /// <summary>
        /// Stores this entry's position among the trigger's other entries; the default is 0.
        /// </summary>
        public int Order { get; set; } = 0;
        public bool WaitForComplete { get; set; } = false;
        public bool LastExecuteError { get; set; } = false;
        public string LastErrorReason { get; set; } = null;
        public override string ToString()
        {
            // A null ParameterMapping, its default, lists no parameters.
            return TaskMethodName + " " + string.Join(",", ParameterMapping?.Select(kvp => kvp.Key + ": " + kvp.Value) ?? []);
        }
    }
}
