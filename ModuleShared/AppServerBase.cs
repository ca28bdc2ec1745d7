using System;
using System.Linq;
using System.Threading.Tasks;

namespace ModuleShared
{
    /// <summary>
    /// Base of the application wrappers: keeps the state, raises StateChanged on every change,
    /// measures the uptime and lets callers wait for a state. Derived servers start, stop and
    /// update the application and take its console input.
    /// </summary>
    public abstract class AppServerBase
    {
        protected AppServerBase(ILogger? log)
        {
            Log = log ?? Utilities.DefaultLogger;
        }

        protected ILogger Log { get; }

        private ApplicationState _State = ApplicationState.Stopped;
        private DateTime StartedAt = DateTime.UtcNow;

        public event EventHandler<ApplicationStateChangeEventArgs> StateChanged;

        public ApplicationState State
        {
            get => _State;
            protected set
            {
                if (value == _State)
                {
                    return;
                }

                var old = _State;
                _State = value;
                if (value == ApplicationState.Running)
                {
                    StartedAt = DateTime.UtcNow;
                }
                StateChanged?.Invoke(this, new ApplicationStateChangeEventArgs(old, value));
            }
        }

        public TimeSpan Uptime => State == ApplicationState.Running ? DateTime.UtcNow - StartedAt : TimeSpan.Zero;

        public abstract ActionResult Start();

        public abstract ActionResult Stop();

        public abstract ActionResult Kill();

        public abstract RunningTask? Update();

        public abstract void WriteLine(string message);

        /// <summary>
        /// Stops the application and starts it again once it has stopped; returns at once.
        /// </summary>
        public virtual ActionResult Restart()
        {
            var stopped = WaitForStateAsync(ApplicationState.Stopped, ApplicationState.Missing);
            var result = Stop();
            if (!result.Status)
            {
                return result;
            }

            stopped.ContinueWith(_ => Start());
            return ActionResult.Success;
        }

        /// <summary>
        /// Completes with the first of the given states that the application is in or reaches.
        /// </summary>
        public Task<ApplicationState> WaitForStateAsync(params ApplicationState[] States)
        {
            var tcs = new TaskCompletionSource<ApplicationState>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<ApplicationStateChangeEventArgs> handler = null;
            handler = (_, e) =>
            {
                if (States.Contains(e.NextState))
                {
                    StateChanged -= handler;
                    tcs.TrySetResult(e.NextState);
                }
            };
            StateChanged += handler;

            if (States.Contains(State))
            {
                StateChanged -= handler;
                tcs.TrySetResult(State);
            }

            return tcs.Task;
        }

        public virtual int GetCPUUsage() => 0;

        public virtual int GetRAMUsage() => 0;

        public virtual int MaxRAMUsage => 0;
    }
}
