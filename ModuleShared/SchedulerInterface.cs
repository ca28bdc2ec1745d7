using System;

namespace ModuleShared
{
    /// <summary>
    /// Used to mark a method as intended to be executed asynchronously even if flagged as a schedulable task.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RunTaskAsynchronouslyAttribute : Attribute
    {
    }


    /// <summary>
    /// Designates that this method is callable via the scheduler.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ScheduleableTaskAttribute : Attribute
    {
        /// <summary>
        /// Leaves Category null and both jump flags false.
        /// </summary>
        public ScheduleableTaskAttribute(string Description = "") { this.Description = Description; }
        /// <summary>
        /// Public constructor.
        /// </summary>
        /// <param name="Description">Short description of the task, and what arguments might exist.</param>
        /// <param name="Category">Scheduler category of the event, if applicable.</param>
        /// <param name="DisplayFormat">Formatting string to display the task action. {0} denotes where the first parameter should be inserted, {1} for the second parameter, etc. Do not use for user-specified strings.</param>
        /// <param name="JumpForwardOnFailure">If true, this task will try to skip to the target if the preceeding tasks fail. The task with this set directly following another task with this set can act as the "target" of the jump.</param>
        /// <param name="JumpTarget"></param>
        public ScheduleableTaskAttribute(string Description, string Category, string DisplayFormat = null, bool JumpForwardOnFailure = false, bool JumpTarget = false)
        {
            this.Description = Description;
            this.Category = Category;
            this.DisplayFormat = DisplayFormat;
            this.JumpForwardOnFailure = JumpForwardOnFailure;
            // The JumpTarget argument is stored in JumpToIfFailure; the names differ but they are
            // the same flag.
            this.JumpToIfFailure = JumpTarget;
        }

        /// <summary>
        /// Designates a task API group this task belongs to, or null if this task is API agnostic.
        /// </summary>
        public string Category { get; private set; } = null;
        /// <summary>
        /// Description of what this task does.
        /// </summary>
        public string Description { get; private set; }
        /// <summary>
        /// Format string to display this task.
        /// </summary>
        public string DisplayFormat { get; private set; }
        /// <summary>
        /// Whether this specific task can serve to jump to and skip the preceeding task. 
        /// Note that any task directly proceeded by a task with JumpToIfFailure may be used as a "skip to" target.
        /// </summary>
        public bool JumpForwardOnFailure { get; private set; }
        /// <summary>
        /// Whether this task should be skipped to on failure of a task with JumpForwardOnFailure.
        /// </summary>
        public bool JumpToIfFailure { get; set; }
    }

    /// <summary>
    /// *** NOT USED ***
    /// </summary>
    [AttributeUsage(AttributeTargets.Event)]
    public sealed class ScheduleableEventAttribute : Attribute
    {
        /// <summary>
        /// Create the attribute object
        /// </summary>
        /// <param name="Description">Description of what the event does</param>
        /// <param name="EventAvailableDelegateType">Type of the event handler. If null, no delegate is created for run-time checking of availability. Common availability-check event args are AudioPlayer (TrackChangedEventArgs) and MapDetails (MapChangedEventArgs)</param>
        /// <param name="EventAvailableDelegateName">Name of a boolean method on the event handler to run against the handler arguments. Ignored if EventAvailableDelegateType is null.</param>
        public ScheduleableEventAttribute(string Description = "", Type EventAvailableDelegateType = null, string EventAvailableDelegateName = null)
        {
            this.Description = Description;

            // The delegate is built only when both type and name are given; otherwise
            // IsEventAvailable always returns true.
            if (EventAvailableDelegateType != null && EventAvailableDelegateName != null)
                this.EventAvailableDelegate = (Func<object, bool>)Delegate.CreateDelegate(typeof(Func<object, bool>), EventAvailableDelegateType, EventAvailableDelegateName);
        }

        public string Description { get; private set; }

        private readonly Func<object, bool> EventAvailableDelegate = null;
        public bool IsEventAvailable(object instance){ return EventAvailableDelegate == null || EventAvailableDelegate(instance); }
    }
}
