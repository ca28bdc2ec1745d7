/*
 * Describes a unit of work shown to the front end, carrying state, progress and timing, and also
 * serves as an ActionResult. Changes to State, ProgressPercent and IsIndeterminate raise events
 * and push to the attached IRunningTasksManager. They do so only once EnableUpdates has run and
 * HideFromUI is false. End records the end time, settles Status, schedules removal from the
 * manager and raises TaskEnded, which WaitForCompletionAsync listens for. Run and RunAsync execute
 * work on the thread pool and end the task when the work returns or throws.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ModuleShared
{
    /// <summary>
    /// This is just now used as a shared model to describe the actively running Excecuting Items to for the front-end and internal logging/auditiing
    /// </summary>
    public class RunningTask : ActionResult
    {
        public RunningTask(IRunningTasksManager source)
        {
            this.TaskManager = source;
            // Owner and Origin come from the async-local session, so a task created outside a
            // request gets Guid.Empty and an empty origin.
            this.Owner = AmpSession.Current?.UserId ?? Guid.Empty;
            this.Origin = AmpSession.Current?.LastInvokedMethod ?? string.Empty;
            StartTime = DateTime.UtcNow;
            LastUpdatePushed = DateTime.UtcNow;

            this.Status = true;
        }

        [JsonConstructor]
        public RunningTask() : base()
        {

        }

        /// <summary>
        /// Used for the shared result instances; State follows Status, and since updates start
        /// suppressed no events or pushes fire.
        /// </summary>
        private RunningTask(bool Status) : base(Status)
        {
            this.State = Status ? TaskState.Finished : TaskState.Failed;
        }

        /// <summary>
        /// Starts true, so a new task raises no events and pushes nothing until EnableUpdates is
        /// called.
        /// </summary>
        private bool _SuppressUpdates = true;

        private bool SuppressUpdates
        {
            // HideFromUI suppresses updates even after EnableUpdates.
            get => _SuppressUpdates || HideFromUI;
            set { _SuppressUpdates = value; }
        }

        private RunningTask(bool Status, RawString Reason) : base(Status, Reason, null, (RawString)null)
        {
            this.State = Status ? TaskState.Finished : TaskState.Failed;
        }

        private RunningTask(bool Status, FormattableString Reason) : base(Status, Reason, null, (FormattableString)null)
        {
            this.State = Status ? TaskState.Finished : TaskState.Failed;
        }

        private RunningTask(bool Status, FormattableString Reason, string SupportURL, FormattableString SupportTitle) : base(Status, Reason, SupportURL, SupportTitle)
        {
            this.State = Status ? TaskState.Finished : TaskState.Failed;
        }

        private RunningTask(bool Status, RawString Reason, string SupportURL, RawString SupportTitle) : base(Status, Reason, SupportURL, SupportTitle)
        {
            this.State = Status ? TaskState.Finished : TaskState.Failed;
        }

        /// <summary>
        /// A single shared instance, as are Success and Failure, so anything that changes it
        /// affects every caller that returns it.
        /// </summary>
        [JsonIgnore]
        public static RunningTask AccessDenied { get; } = new RunningTask(false, (RawString)"Access Denied. You do not have permission to perform this operation");

        public static RunningTask AccessDeniedReason(FormattableString Reason) => new RunningTask(false, Reason);
        public static RunningTask AccessDeniedReason(RawString Reason) => new RunningTask(false, Reason);

        public static RunningTask FailureReason(RawString Reason) => new RunningTask(false, (RawString)Reason.Value);

        public static RunningTask FailureReason(FormattableString Reason) => new RunningTask(false, Reason);

        public static RunningTask FailureReason(RawString Reason, string SupportURL, RawString SupportTitle = null) => new RunningTask(false, Reason, SupportURL, SupportTitle);
        public static RunningTask FailureReason(FormattableString Reason, string SupportURL, FormattableString SupportTitle = null) => new RunningTask(false, Reason, SupportURL, SupportTitle);

        [JsonIgnore]
        public static RunningTask Success { get; } = new RunningTask(true);
        [JsonIgnore]
        public static RunningTask Failure { get; } = new RunningTask(false);

        /// <summary>
        /// Returns the shared Success or Failure instance rather than a new task.
        /// </summary>
        public static RunningTask FromBool(bool value) => value ? Success : Failure;


        public event EventHandler<TaskStateChangedEventArgs> StateChanged;
        public event EventHandler<TaskStateChangedEventArgs> TaskEnded;
        public event EventHandler<EventArgs> ProgressChanged;
        public event EventHandler<EventArgs> OnCancel;

        TaskState _State;

        public TaskState State
        {
            get
            {
                return _State;
            }
            set
            {
                // Assigning the current value does nothing; a real change is stored even when
                // updates are suppressed, and only the event and push are skipped.
                if (value != _State)
                {
                    var old = _State;
                    _State = value;
                    if (SuppressUpdates) return;
                    StateChanged?.Invoke(this, new TaskStateChangedEventArgs(old, value));
                    TaskManager?.PushTaskUpdates(this);
                }
            }
        }
        public string StateMessage { get; set; }

        [JsonIgnore]
        public IRunningTasksManager TaskManager { get; private set; }

        /// <summary>
        /// Marks the task as pending cancellation and raises the cancel event, if the task is cancellable
        /// </summary>
        public void Cancel()
        {
            // A task that is not cancellable ignores the call, leaving its state and CancelPending
            // unchanged.
            if (!this.IsCancellable) return;

            CancelPending = true;
            // The state change may push an update before OnCancel handlers run.
            State = TaskState.PendingCancellation;
            OnCancel?.Invoke(this, new EventArgs());
        }

        public void PushUpdates(bool RateLimited = false)
        {
            // Without a task manager this does nothing.
            TaskManager?.PushTaskUpdates(this, RateLimited);
        }

        internal bool HasBeenRemoved { get; set; }

        public void End(TaskState NewState = TaskState.Finished, string Reason = "")
        {
            var old = this.State;
            this.EndTime = DateTime.UtcNow;

            // Existing StateMessage and Reason are kept; the Reason argument fills them only when
            // they are null, so an empty string already set is not replaced.
            StateMessage ??= Reason;
            this.Reason ??= Reason;
            State = NewState;

            // Finished and non-end states leave Status as it was; these four end states force it
            // to false.
            if (NewState == TaskState.Failed || NewState == TaskState.UserActionRequired || NewState == TaskState.Cancelled || NewState == TaskState.TimedOut)
            {
                this.Status = false;
            }

            TimeSpan runtime = this.EndTime.Value - this.StartTime;

            // Force tasks that run for less than 5 seconds to at least last their liftetime at least 5 seconds, so that the UI can see it
            if (runtime.TotalSeconds < 5 && !FastDismiss)
            {
                // The delay tops the lifetime up to five seconds: a run of 1.2 s waits 3800 ms
                // before removal, while TaskEnded below fires without waiting.
                Task.Run(async () =>
                {
                    await Task.Delay(Math.Max(0, 5000 - (int)runtime.TotalMilliseconds));
                    this.TaskManager?.RemoveTask(this);
                });
            } else
            {
                TaskManager?.RemoveTask(this);
            }

            // Raised on every End call, even when updates are suppressed and even if the state did
            // not change.
            TaskEnded?.Invoke(this, new TaskStateChangedEventArgs(old, NewState));
        }

        public bool IsPrimaryTask { get; set; } = false;
        public DateTime StartTime { get; private set; }

        /// <summary>
        /// Creates a task completion source that will release when the task has transitioned into an end state
        /// <para>If the task has already ended, its current state is returned</para>
        /// </summary>
        /// <returns></returns>
        public Task<TaskState> WaitForCompletionAsync(int timeout = 0)
        {
            // Any of these five states counts as ended, matching the handler below.
            if (this.State == TaskState.Failed ||
                    this.State == TaskState.Finished ||
                    this.State == TaskState.TimedOut ||
                    this.State == TaskState.Cancelled ||
                    this.State == TaskState.UserActionRequired)
            {
                return Task.FromResult(this.State);
            }

            var tcs = new TaskCompletionSource<TaskState>();

            if (timeout > 0)
            {
                // Timeout is in milliseconds; on expiry the returned task is cancelled, so
                // awaiting it throws.
                var ct = new CancellationTokenSource(timeout);
                ct.Token.Register(() => tcs.TrySetCanceled(), useSynchronizationContext: false);
            }

            EventHandler<TaskStateChangedEventArgs> handler = null;
            handler = (sender, e) =>
            {

                if (e.NewState == TaskState.Failed ||
                    e.NewState == TaskState.Finished ||
                    e.NewState == TaskState.TimedOut ||
                    e.NewState == TaskState.Cancelled ||
                    e.NewState == TaskState.UserActionRequired)
                {
                    // Unsubscribes before completing so the handler acts at most once;
                    // TrySetResult has no effect if the timeout already cancelled the task.
                    this.TaskEnded -= handler;
                    tcs.TrySetResult(e.NewState);
                }
            };
            this.TaskEnded += handler;
            // A task that ended between the state check above and the subscription completes here.
            if (EndTime != null) handler(this, new TaskStateChangedEventArgs(State, State));

            return tcs.Task;
        }

        bool _isIndeterminate = false;

        /// <summary>
        /// This will start a sync task , and call the given method
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public RunningTask Run(Action<RunningTask> value)
        {
            // The task is ended as Finished if the action returns without ending it itself, and as
            // Failed with the exception's message if the action throws.
            Task.Run(() => {
                try { value.Invoke(this); }
                catch (Exception ex) { if (EndTime == null) this.End(TaskState.Failed, ex.Message); return; }
                if (EndTime == null) this.End();
            });

            // Returns without waiting for the action, so callers that need the outcome can use
            // WaitForCompletionAsync.
            return this;
        }

        /// <summary>
        /// This will start an async task , and call the given method
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public RunningTask RunAsync(Func<RunningTask, Task> value)
        {
            Task.Run(async () => {
                // Exceptions from the awaited work are caught like synchronous ones: a task not
                // yet ended is ended as Failed with the exception message, otherwise its own end
                // state stands.
                try { await value.Invoke(this); }
                catch (Exception ex) { if (EndTime == null) this.End(TaskState.Failed, ex.Message); return; }
                // Ends as Finished only if the work did not end the task itself.
                if (EndTime == null) this.End();
            });

            return this;
        }

        public Guid Id { get; set; }

        Guid? remoteInstanceId = null;

        public Guid? RemoteInstanceId {
            get => this.remoteInstanceId;
            set => this.remoteInstanceId = value;
        }

        Guid? parentTaskId = null;

        public Guid? ParentTaskId
        {
            get => this.parentTaskId;
            set => this.parentTaskId = value;
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public bool HideFromUI { get; set; } = false;

        public bool FastDismiss { get; set; } = false;

        /// <summary>
        /// Starts at creation time for tasks built with a manager; only code in this assembly can
        /// change it.
        /// </summary>
        public DateTime LastUpdatePushed { get; internal set; }

        [JsonIgnore]
        public DateTime LastUpdateReceived { get; set; }

        int _progressPercent = 0;
        public int ProgressPercent
        {
            get => _progressPercent;
            set
            {
                if(value != _progressPercent)
                {
                    _progressPercent = value;
                    // Progress pushes pass true for rate limiting, unlike pushes from State and
                    // IsIndeterminate changes.
                    if (SuppressUpdates) return;
                    this.ProgressChanged?.Invoke(this, new EventArgs());
                    TaskManager?.PushTaskUpdates(this, true);
                }
            }
        }
        /// <summary>
        /// String representation of MB/s? KB/s etc, bytes per second etc
        /// </summary>
        public string Speed { get; set; }
        /// <summary>
        /// Must be true for Cancel to have any effect.
        /// </summary>
        public bool IsCancellable { get; set; } = false;

        [JsonIgnore]
        public bool CancelPending { get; private set; }

        [JsonIgnore]
        public Guid Owner { get; private set; }

        public string Origin { get; private set; }

        /// <summary>
        /// Null until End runs; Run, RunAsync and WaitForCompletionAsync use it to tell whether the
        /// task has ended.
        /// </summary>
        public DateTime? EndTime { get; private set; }
        public bool DontPropagate { get; set; }

        public bool IsIndeterminate {
            get => _isIndeterminate;
            set
            {
                if (value != _isIndeterminate)
                {
                    _isIndeterminate = value;
                    if (SuppressUpdates) return;
                    TaskManager?.PushTaskUpdates(this);
                }
            }
        }

        public void EnableUpdates()
        {
            // Call after setting up the task; changes made before this raised no events and were
            // not pushed.
            this.SuppressUpdates = false;
        }

        public override string ToString()
        {
            return $"{this.Name} - {this.State}";
        }
    }
}
