using System;

namespace ModuleShared
{
    /// <summary>
    /// ProgressPercent is only meaningful when IsIndeterminate is false; nothing here bounds it to
    /// 0-100.
    /// </summary>
    public class TaskSummary
    {
        public Guid Id { get; set; }
        public bool IsCancellable { get; set; }
        public int ProgressPercent { get; set; }
        public bool IsIndeterminate { get; set; }
        public TaskState State { get; set; }
    }

    /// <summary>
    /// Task state changed event args.
    /// </summary>
    public class TaskStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Both states are fixed at construction and cannot be changed by handlers.
        /// </summary>
        public TaskStateChangedEventArgs(TaskState OldState, TaskState NewState)
        {
            this.OldState = OldState;
            this.NewState = NewState;
        }

        /// <summary>
        /// Previous state of the task.
        /// </summary>
        public TaskState OldState { get; private set; }
        /// <summary>
        /// New state of the task.
        /// </summary>
        public TaskState NewState { get; private set; }
    }
}
