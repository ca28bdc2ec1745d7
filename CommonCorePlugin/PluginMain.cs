/*
 * Exposes scheduler actions for the managed application: update, restart or stop it, check
 * conditions on its state or on string and number comparisons, wait for a time, count down an hour
 * of console warnings, and send Wake-on-LAN packets. The constructor subscribes to state changes
 * and, if the application has a user list, to users leaving. ScheduleEmptyUpdate and
 * ScheduleEmptyRestart set a pending flag while users are online. The leave handler acts on that
 * flag once the list is empty, and a move to Stopped or Missing clears both flags. Condition tasks
 * report their result through RunningTask.State: Completed when the condition is met and Failed
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ModuleShared;

namespace CommonCorePlugin
{
	public class PluginMain : AMPPlugin
	{
		private readonly ModuleShared.ILogger log;

		/// <summary>
		/// No web UI and no settings are contributed; the plugin only adds scheduled tasks and a
		/// web-methods object.
		/// </summary>
		public override bool HasFrontendContent => false;

		public IApplicationWrapper App { get; }

		public override IEnumerable<SettingStore> SettingStores => Array.Empty<SettingStore>();

		public PluginMain(IApplicationWrapper app, ILogger log)
		{
			App = app;
			this.log = log;
			app.StateChanged += App_StateChanged;
			// Both casts give null when the application lacks that capability; the task methods
			// that use Console or UserList check for null before touching them.
			Console = app as IHasWriteableConsole;

			UserList = app as IHasSimpleUserList;
			if (UserList is not null)
			{
				// The leave handler is attached only here, so it runs only when a user list exists
				// and can use UserList without a null check.
				UserList.UserLeaves += PluginMain_UserLeaves;
			}
		}

		/// <summary>
		/// Set by ScheduleEmptyUpdate or ScheduleEmptyRestart while users are online, and consumed
		/// by PluginMain_UserLeaves when the count reaches zero.
		/// </summary>
		private bool PendingUpdate;
		private bool PendingRestart;
		private void App_StateChanged(object? sender, ApplicationStateChangeEventArgs e)
		{
			// Stopping or losing the application cancels any scheduled empty-server update or
			// restart, so a later leave event does not start it.
			if (e.NextState is ApplicationState.Stopped or ApplicationState.Missing)
			{
				PendingUpdate = false;
				PendingRestart = false;
			}
		}

		/// <summary>
		/// This is async void because it is an event handler, so exceptions from UpdateAndRestart
		/// reach no caller. An update takes priority: when it runs, the method returns before
		/// checking PendingRestart.
		/// </summary>
		private async void PluginMain_UserLeaves(object? sender, UserEventArgs e)
		{
			if (PendingUpdate && UserList.Users.Count == 0)
			{
				// The flag is cleared before awaiting, so further leave events during the update
				// do not start a second one.
				PendingUpdate = false;
				await UpdateAndRestart();
				return;
			}

			if (PendingRestart && UserList.Users.Count == 0)
			{
				PendingRestart = false;
				App.Restart();
			}
		}

		private IHasWriteableConsole? Console { get; }
		private IHasSimpleUserList? UserList { get; }

		public override void Init(out WebMethodsBase APIMethods)
		{
			// Gives the web API an instance bound to the same application wrapper.
			APIMethods = new WebMethods(App);
		}

		[ScheduleableTask("Update the application and restart it if it was previously running", "Application")]
		public async Task UpdateAndRestart()
		{
			// Captured before stopping, because once Stop has run the state can no longer tell
			// whether to start again.
			bool wasRunning = App.State == ApplicationState.Running;
			App.Stop();
			// Either state counts as stopped, so an application that is not installed still goes
			// on to the update.
			await App.WaitForStateAsync(ApplicationState.Stopped, ApplicationState.Missing);
			// Update may return null; the fallback to a completed task lets the method go straight
			// to the wait below.
			await (App.Update()?.WaitForCompletionAsync() ?? Task.CompletedTask);
			// Start is issued only after the application is back in Stopped.
			await App.WaitForStateAsync(ApplicationState.Stopped);
			if (wasRunning)
			{
				App.Start();
			}
		}

		[ScheduleableTask("Restart the application server, but only if it is empty", "Application")]
		public void RestartIfEmpty()
		{
			// Without a user list, emptiness cannot be known, so no restart happens.
			if (UserList is null)
			{
				return;
			}

			if (UserList.Users.Count > 0)
			{
				return;
			}

			App.Restart();
		}

		[ScheduleableTask("Stop the application server, but only if it is empty", "Application")]
		public void StopIfEmpty()
		{
			if (UserList is null)
			{
				return;
			}

			if (UserList.Users.Count > 0)
			{
				return;
			}

			App.Stop();
		}

		[ScheduleableTask("Schedule an update and restart once the last user leaves, or immediately if empty.", "Application")]
		public async Task ScheduleEmptyUpdate()
		{
			// As in RestartIfEmpty, without a user list emptiness cannot be known, so nothing is done.
			if (UserList is null)
			{
				return;
			}

			// Users are online, so the update is deferred by setting the flag;
			// PluginMain_UserLeaves runs it when the last one leaves.
			if (UserList.Users.Count > 0)
			{
				PendingUpdate = true;
				return;
			}

			await UpdateAndRestart();
		}

		[ScheduleableTask("Schedule a restart once the last user leaves, or immediately if empty.", "Application")]
		public void ScheduleEmptyRestart()
		{
			if (UserList is null)
			{
				return;
			}

			if (UserList.Users.Count > 0)
			{
				PendingRestart = true;
				return;
			}

			App.Restart();
		}

		[ScheduleableTask("Wait for the application to be in a specific state", "Conditions")]
		public async Task<RunningTask> WaitForAppState(
			[ParameterDescription("The state to wait for")]
			ApplicationState State,

			[ParameterDescription("The timeout duration in whole seconds, < 0 to wait indefinitely")]
			int TimeoutSeconds = 0)
		{
			// Only a positive timeout races a delay against the state wait; zero or a negative
			// value takes the else branch and waits with no limit. For example, 30 gives a 30000
			// ms delay, and if it finishes first the task fails with the timeout reason.
			if (TimeoutSeconds > 0)
			{
				Task timeoutTask = Task.Delay(TimeoutSeconds * 1000);
				Task<ApplicationState> stateTask = App.WaitForStateAsync(State);
				Task firstTask = await Task.WhenAny(timeoutTask, stateTask);
				if (firstTask == timeoutTask)
				{
					return RunningTask.FailureReason($"Timed out waiting for application to reach state {State} within {TimeoutSeconds} seconds.");
				}
			}
			else
			{
				await App.WaitForStateAsync(State);
			}
			return RunningTask.Success;
		}

		[ScheduleableTask("If the application is in a specific state", "Conditions", null, true, false)]
		public RunningTask IfAppState(
			[ParameterDescription("The state to check for")]
			ApplicationState State
		)
		{
			// Status is true on every outcome here, unlike StopTrigger; whether the check passed
			// is carried by State.
			RunningTask rt = new()
			{
				Status = true
			};

			if (App.State == State)
			{
				rt.State = TaskState.Completed;
			}
			else
			{
				rt.State = TaskState.Failed;
				rt.Reason = $"Application is in state {App.State}, not {State}";
			}

			return rt;
		}

		[ScheduleableTask("Else if the application is in a specific state", "Conditions", null, true, true)]
		public RunningTask ElseIfAppState(
			[ParameterDescription("The state to check for")]
			ApplicationState State
		)
		{
			// Runs the same check as IfAppState and differs only in its attribute arguments.
			return IfAppState(State);
		}

		[ScheduleableTask("If the application is *not* in a specific state", "Conditions", null, true, false)]
		public RunningTask IfNotAppState(
			[ParameterDescription("The state to check for")]
			ApplicationState State
		)
		{
			RunningTask rt = new()
			{
				Status = true
			};

			if (App.State != State)
			{
				rt.State = TaskState.Completed;
			}
			else
			{
				rt.State = TaskState.Failed;
				rt.Reason = $"Application is in state {App.State}, which is the excluded state";
			}

			return rt;
		}

		public enum IfOperators
		{
			Equals,
			NotEquals,
			Contains,
			DoesNotContain,
			GreaterThan,
			LessThan,
			GreaterThanOrEqual,
			LessThanOrEqual,
			RegexMatch
		}

		[ScheduleableTask("If condition is met", "Conditions", "If {ValueToCheck} {Operation} {ValueToCompare}", true, false)]
		public static RunningTask IfCondition(
			[ParameterDescription("The value to check")]
			string ValueToCheck,

			[ParameterDescription("How to compare the values")]
			IfOperators Operation,

			[ParameterDescription("The value to compare against")]
			string ValueToCompare
		)
		{
			RunningTask rt = new()
			{
				Status = true
			};

			bool result = false;
			// The string operators compare ordinally and case-sensitively. The numeric operators
			// parse both sides with the invariant culture, so "2.5" reads as two and a half in any
			// locale, and a non-numeric value throws FormatException instead of failing the
			// condition.
			switch (Operation)
			{
				case IfOperators.Equals:
					result = ValueToCheck == ValueToCompare;
					break;
				case IfOperators.NotEquals:
					result = ValueToCheck != ValueToCompare;
					break;
				case IfOperators.Contains:
					result = ValueToCheck.Contains(ValueToCompare);
					break;
				case IfOperators.DoesNotContain:
					result = !ValueToCheck.Contains(ValueToCompare);
					break;
				case IfOperators.GreaterThan:
					// For example, "10" GreaterThan "9" is true here, although as strings "10"
					// would sort before "9".
					result = double.Parse(ValueToCheck, CultureInfo.InvariantCulture) > double.Parse(ValueToCompare, CultureInfo.InvariantCulture);
					break;
				case IfOperators.LessThan:
					result = double.Parse(ValueToCheck, CultureInfo.InvariantCulture) < double.Parse(ValueToCompare, CultureInfo.InvariantCulture);
					break;
				case IfOperators.GreaterThanOrEqual:
					result = double.Parse(ValueToCheck, CultureInfo.InvariantCulture) >= double.Parse(ValueToCompare, CultureInfo.InvariantCulture);
					break;
				case IfOperators.LessThanOrEqual:
					result = double.Parse(ValueToCheck, CultureInfo.InvariantCulture) <= double.Parse(ValueToCompare, CultureInfo.InvariantCulture);
					break;
				case IfOperators.RegexMatch:
					// ValueToCompare is the regular-expression pattern and ValueToCheck is the
					// input; an invalid pattern throws ArgumentException.
					result = Regex.IsMatch(ValueToCheck, ValueToCompare);
					break;
			}

			rt.State = result ? TaskState.Completed : TaskState.Failed;
			rt.Reason = $"Condition not met: {ValueToCheck} {Operation} {ValueToCompare}";

			return rt;
		}

		[ScheduleableTask("Else if condition is met", "Conditions", "Else if {ValueToCheck} {Operation} {ValueToCompare}", true, true)]
		public static RunningTask ElseIfCondition(
			[ParameterDescription("The value to check")]
			string ValueToCheck,

			[ParameterDescription("How to compare the values")]
			IfOperators Operation,

			[ParameterDescription("The value to compare against")]
			string ValueToCompare
		)
		{
			return IfCondition(ValueToCheck, Operation, ValueToCompare);
		}

		[ScheduleableTask("Stop processing this trigger")]
		public static RunningTask StopTrigger()
		{
			// Status is false here, in contrast to the Status true set by the condition tasks.
			return new()
			{
				Status = false,
			};
		}

		[ScheduleableTask("End if", "Conditions", null, false, true)]
		public static void EndIf() { }

		[ScheduleableTask("Wait", "Utilities", "Wait for {Seconds} seconds")]
		public static Task Wait(double Seconds)
		{
			// Seconds is scaled to milliseconds and truncated: 1.5 gives 1500 ms, and 0.0004 gives
			// 0.
			return Task.Delay((int)(Seconds * 1000));
		}

		[ScheduleableTask("Run a command in one hour, with warnings (non-blocking)")]
		public void CommandWithWarnings(string OneHour, string ThirtyMins, string FiveMins, string OneMin, string ThirtySecs, string FiveSecs, string Command)
		{
			if (Console is null)
			{
				return;
			}
			// Runs on the thread pool without being awaited, so the scheduled task returns at once
			// while the hour-long sequence carries on.
			Task.Run(() => DoCommandWithWarnings(OneHour, ThirtyMins, FiveMins, OneMin, ThirtySecs, FiveSecs, Command));
		}

		private async Task DoCommandWithWarnings(string OneHour, string ThirtyMins, string FiveMins, string OneMin, string ThirtySecs, string FiveSecs, string Command)
		{
			if (Console is null)
			{
				return;
			}
			// Blank messages are skipped, but each delay still elapses, so the timing stays the
			// same.
			if (!string.IsNullOrWhiteSpace(OneHour))
			{
				Console.WriteLine(OneHour);
			}
			// The delays add up to one hour. Messages are written at 0, 30 min, 55 min, 59 min, 59
			// min 30 s and 59 min 55 s, and Command at 60 min.
			await Task.Delay(new TimeSpan(0, 30, 0));

			if (!string.IsNullOrWhiteSpace(ThirtyMins))
			{
				Console.WriteLine(ThirtyMins);
			}
			await Task.Delay(new TimeSpan(0, 25, 0));

			if (!string.IsNullOrWhiteSpace(FiveMins))
			{
				Console.WriteLine(FiveMins);
			}
			await Task.Delay(new TimeSpan(0, 4, 0));

			if (!string.IsNullOrWhiteSpace(OneMin))
			{
				Console.WriteLine(OneMin);
			}
			await Task.Delay(new TimeSpan(0, 0, 30));

			if (!string.IsNullOrWhiteSpace(ThirtySecs))
			{
				Console.WriteLine(ThirtySecs);
			}
			await Task.Delay(new TimeSpan(0, 0, 25));

			if (!string.IsNullOrWhiteSpace(FiveSecs))
			{
				Console.WriteLine(FiveSecs);
			}
			await Task.Delay(new TimeSpan(0, 0, 5));

			if (!string.IsNullOrWhiteSpace(Command))
			{
				// The command is sent through the same console writer as the warnings.
				Console.WriteLine(Command);
			}
		}

		/// <exception cref="ArgumentException">This is thrown if the MACAddress is not formatted correctly</exception>
		[ScheduleableTask("Send a Wake-On-LAN packet", "Network")]
		public ActionResult SendWakeOnLan(
			string MACAddress
		)
		{
			// Accepts six two-digit hex pairs separated by '-' or ':', such as 01-23-45-67-89-AB;
			// each separator is matched on its own, so a mix of the two also passes.
			if (!Regex.IsMatch(MACAddress, @"^([0-9A-Fa-f]{2}[-:]){5}([0-9A-Fa-f]{2})$"))
			{
				return ActionResult.FailureReason("Invalid MAC address specified");
			}
			string[] macBytes = MACAddress.Split(new char[] { '-', ':' });
			if (macBytes.Length != 6)
				throw new ArgumentException("MAC address should contain 6 hex numbers");

			byte[] macByteValues = new byte[6];
			for (int i = 0; i < 6; i++)
			{
				// Each pair is parsed as base 16, so "AB" becomes 171.
				macByteValues[i] = Convert.ToByte(macBytes[i], 16);
			}

			try
			{
				using var client = new UdpClient();
				// Connect sets the default destination to the limited broadcast address on UDP
				// port 9, so Send needs no endpoint.
				client.Connect(IPAddress.Broadcast, 9);

				// The Wake-on-LAN magic packet is 6 bytes of 0xFF followed by the MAC repeated 16
				// times: 6 + 16 × 6 = 102 bytes.
				var packetPayload = new byte[102];
				for (var h = 0; h < 6; h++)
					packetPayload[h] = 255;

				for (var i = 0; i < 16; i++)
				{
					// Copy i lands at offset 6 + 6i, so the last copy (i = 15) fills bytes 96
					// through 101.
					Array.Copy(macByteValues, 0, packetPayload, 6 + i * 6, 6);
				}

				client.Send(packetPayload, packetPayload.Length);
				client.Close();
				return ActionResult.Success;
			}
			catch (Exception ex)
			{
				// Socket errors are logged and returned as a failed result instead of being
				// thrown.
				log.Warning($"Failed to send WOL packet to {MACAddress}");
				log.WriteException(ex);
				return ActionResult.FailureReason($"Unable to send WOL packet: {ex.Message}");
			}
		}
	}
}
