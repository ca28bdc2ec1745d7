using System;
using System.Threading.Tasks;

namespace ModuleShared
{
    public static class RunningTasksManagerExtensions
    {
        /// <summary>
        /// Creates a task; with ShowProgress its state and progress changes are pushed to the
        /// panel from the start.
        /// </summary>
        public static RunningTask CreateTask(this IRunningTasksManager manager, string Name, string Description, bool Indeterminate, bool ShowProgress)
        {
            var task = manager.CreateTask(Name, Description, Indeterminate: Indeterminate);
            if (ShowProgress)
            {
                task.EnableUpdates();
            }
            return task;
        }

        /// <summary>
        /// Runs the function in the background as a new task of this manager.
        /// </summary>
        public static RunningTask RunAsync(this IRunningTasksManager manager, Func<RunningTask, Task> value, string Name = "", string Description = "")
        {
            return manager.CreateTask(Name, Description, Indeterminate: true, ShowProgress: true).RunAsync(value);
        }
    }
}
