/*
 * Event data for an application state change, holding the previous and next ApplicationState set
 * once in the constructor.
 */
using System;

namespace ModuleShared
{
    public class ApplicationStateChangeEventArgs : EventArgs
    {
        public ApplicationStateChangeEventArgs(ApplicationState previous, ApplicationState next)
        {
            PreviousState = previous;
            NextState = next;
        }
        /// <summary>
        /// Private setters keep handlers from altering the reported transition.
        /// </summary>
        public ApplicationState PreviousState { get; private set; }
        public ApplicationState NextState { get; private set; }
    }
}
