/*
 * Tests the common core plugin through PluginHost's in-process Host, which builds an application
 * from "state" and "users" settings. For timing and network cases it runs the built PluginHost as
 * a separate process instead. The tests cover stop and start ordering for update and restart, work
 * scheduled for when the last user leaves, waits on and conditions over the application state,
 * comparison operators, and the Wake-on-LAN packet. Parallel runs are disabled for the assembly,
 * so tests run one at a time.
 */
using ModuleShared;
using PluginHost;
using Xunit;
using static CommonCorePlugin.PluginMain;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CommonCorePlugin.Tests
{
    public class CommonCorePluginTests
    {
        /// <summary>
        /// Users are passed as one string, for example "alice,bob" for two users who later leave
        /// one by one.
        /// </summary>
        private static (Host host, PluginMain plugin) Start(string state = "Running", string users = "")
        {
            var host = new Host(new Dictionary<string, string> { ["state"] = state, ["users"] = users });
            // Load returns the plugin object, which is cast to PluginMain for direct calls.
            return (host, (PluginMain)host.Load("CommonCorePlugin"));
        }

        [Fact]
        public async Task UpdateAndRestartRestartsOnlyWhatWasRunning()
        {
            var (host, plugin) = Start("Running");
            var states = new List<ApplicationState>();
            // Records each NextState, so the assertion checks both the order and the number of
            // transitions.
            host.App.StateChanged += (_, e) => states.Add(e.NextState);
            await plugin.UpdateAndRestart();
            // A running app goes through exactly one Stopped and one Running.
            Assert.Equal(new[] { ApplicationState.Stopped, ApplicationState.Running }, states);

            (host, plugin) = Start("Stopped");
            // Calls the method by name with no arguments. A stopped app stays stopped, so only a
            // running app is restarted.
            await host.RunAsync("UpdateAndRestart", new Dictionary<string, string>());
            Assert.Equal(ApplicationState.Stopped, host.App.State);
        }

        [Fact]
        public async Task RestartAndStopOnlyWhenEmpty()
        {
            // While a user is connected, both calls leave the app running.
            var (host, plugin) = Start("Running", "alice");
            plugin.StopIfEmpty();
            plugin.RestartIfEmpty();
            Assert.Equal(ApplicationState.Running, host.App.State);
            Assert.True(host.App.Uptime > TimeSpan.Zero);

            host.App.Leave("alice");
            // The wait task is created before RestartIfEmpty, so the Stopped transition cannot be
            // missed if it happens during the call.
            var restarted = host.App.WaitForStateAsync(ApplicationState.Stopped);
            plugin.RestartIfEmpty();
            await restarted;
            await host.App.WaitForStateAsync(ApplicationState.Running).WaitAsync(TimeSpan.FromSeconds(5));
            // With no users left, StopIfEmpty has stopped the app by the time it returns.
            plugin.StopIfEmpty();
            Assert.Equal(ApplicationState.Stopped, host.App.State);
        }

        [Fact]
        public async Task ScheduledEmptyWorkWaitsForTheLastUserAndIsDroppedOnStop()
        {
            var (host, plugin) = Start("Running", "alice,bob");
            var states = new List<ApplicationState>();
            host.App.StateChanged += (_, e) => { lock (states) states.Add(e.NextState); };
            // Both are scheduled while two users are connected. No transition happens until the
            // last one leaves.
            plugin.ScheduleEmptyRestart();
            await plugin.ScheduleEmptyUpdate();
            Assert.Empty(states);
            host.App.Leave("alice");
            Assert.Empty(states);
            host.App.Leave("bob");
            await host.App.WaitForStateAsync(ApplicationState.Running).WaitAsync(TimeSpan.FromSeconds(5));
            // The extra pause lets a second restart show up if it were going to, before the
            // assertion requires exactly one Stopped and Running pair for the two scheduled
            // actions.
            await Task.Delay(500);
            Assert.Equal(new[] { ApplicationState.Stopped, ApplicationState.Running }, states);

            (host, plugin) = Start("Running", "carol");
            plugin.ScheduleEmptyRestart();
            // Stopping and starting in between drops the scheduled restart. The handler is
            // attached only afterwards, so these manual transitions are not recorded.
            host.App.Stop();
            host.App.Start();
            states.Clear();
            host.App.StateChanged += (_, e) => { lock (states) states.Add(e.NextState); };
            host.App.Leave("carol");
            await Task.Delay(300);
            // After carol leaves, 300 ms pass with no transition.
            Assert.Empty(states);

            (host, plugin) = Start("Running");
            // With no users, the scheduled update run through the host leaves the app Running when
            // the call returns.
            await host.RunAsync("ScheduleEmptyUpdate", new Dictionary<string, string>());
            Assert.Equal(ApplicationState.Running, host.App.State);

            // Without a user list nothing is scheduled or done.
            var noUsers = new NoUserListApp();
            noUsers.Start();
            // Built directly rather than through Host, with an application that exposes no user
            // list.
            plugin = new PluginMain(noUsers, NullLogger.Default);
            plugin.ScheduleEmptyRestart();
            await plugin.ScheduleEmptyUpdate();
            Assert.Equal(ApplicationState.Running, noUsers.State);
        }

        /// <summary>
        /// Start and Stop only set State, Kill stops, Update returns null and WriteLine discards
        /// its message.
        /// </summary>
        private sealed class NoUserListApp : AppServerBase, IApplicationWrapper
        {
            public NoUserListApp() : base(null) { }
            public string BaseDirectory => ".";
            public override ActionResult Start() { State = ApplicationState.Running; return ActionResult.Success; }
            public override ActionResult Stop() { State = ApplicationState.Stopped; return ActionResult.Success; }
            public override ActionResult Kill() => Stop();
            public override RunningTask Update() => null;
            public override void WriteLine(string message) { }
        }

        [Fact]
        public async Task WaitForAppStateIsReachedOrTimesOut()
        {
            var (host, plugin) = Start("Stopped");
            // The wait starts while the app is stopped, and Start then completes it with Status
            // true.
            var waiting = plugin.WaitForAppState(ApplicationState.Running, 5);
            host.App.Start();
            Assert.True((await waiting).Status);

            // The app is now Running, so waiting one second for Stopped fails. The reason text
            // names the state and the timeout taken from the string arguments.
            var timedOut = (RunningTask)await host.RunAsync("WaitForAppState", new Dictionary<string, string> { ["State"] = "Stopped", ["TimeoutSeconds"] = "1" });
            Assert.False(timedOut.Status);
            Assert.Equal("Timed out waiting for application to reach state Stopped within 1 seconds.", timedOut.Reason);
        }

        [Fact]
        public void AppStateConditionsCompleteOrFail()
        {
            var (host, plugin) = Start("Running");
            // IfAppState completes on a match, and ElseIfAppState fails with a reason naming the
            // current and the wanted state. IfNotAppState is the reverse.
            Assert.Equal(TaskState.Completed, plugin.IfAppState(ApplicationState.Running).State);
            var failed = plugin.ElseIfAppState(ApplicationState.Stopped);
            Assert.Equal(TaskState.Failed, failed.State);
            Assert.Equal("Application is in state Running, not Stopped", failed.Reason);
            Assert.Equal(TaskState.Failed, plugin.IfNotAppState(ApplicationState.Running).State);
            Assert.Equal(TaskState.Completed, plugin.IfNotAppState(ApplicationState.Stopped).State);
            // Status is true even for a state that does not match, so a condition's result is read
            // from State, not Status.
            Assert.True(plugin.IfAppState(ApplicationState.Stopped).Status);
        }

        [Theory]
        [InlineData("abc", IfOperators.Equals, "abc", true)]
        [InlineData("abc", IfOperators.Equals, "ABC", false)]
        [InlineData("abc", IfOperators.NotEquals, "abd", true)]
        [InlineData("hello world", IfOperators.Contains, "world", true)]
        [InlineData("hello world", IfOperators.DoesNotContain, "world", false)]
        [InlineData("10", IfOperators.GreaterThan, "9.5", true)]
        [InlineData("10", IfOperators.LessThan, "9.5", false)]
        [InlineData("1.5", IfOperators.GreaterThanOrEqual, "1.5", true)]
        [InlineData("2", IfOperators.LessThanOrEqual, "1", false)]
        [InlineData("player123", IfOperators.RegexMatch, @"^player\d+$", true)]
        public void ConditionsCompareEachWay(string value, IfOperators operation, string compare, bool met)
        {
            // Each row must give the same result from IfCondition and ElseIfCondition. Equals is
            // case-sensitive ("abc" against "ABC" is unmet). Ordering operators compare numbers,
            // so "10" is greater than "9.5" even though it sorts first as text.
            Assert.Equal(met ? TaskState.Completed : TaskState.Failed, IfCondition(value, operation, compare).State);
            Assert.Equal(met ? TaskState.Completed : TaskState.Failed, ElseIfCondition(value, operation, compare).State);
        }

        [Fact]
        public async Task NumericOperatorRefusesText()
        {
            // A direct call throws FormatException. Through the host's reflective call it arrives
            // wrapped in TargetInvocationException, checked below.
            Assert.Throws<FormatException>(() => { IfCondition("abc", IfOperators.GreaterThan, "3"); });
            var (host, _) = Start();
            var ex = await Assert.ThrowsAsync<System.Reflection.TargetInvocationException>(() => host.RunAsync("IfCondition", new Dictionary<string, string> { ["ValueToCheck"] = "abc", ["Operation"] = "LessThan", ["ValueToCompare"] = "1" }));
            Assert.IsType<FormatException>(ex.InnerException);
        }

        [Fact]
        public async Task StopTriggerEndIfAndWait()
        {
            // StopTrigger reports Status false. EndIf only has to return without throwing.
            Assert.False(StopTrigger().Status);
            EndIf();
            var (host, _) = Start();
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // Wait through the host returns null after about 0.3 s. The 280 ms lower bound allows
            // for timer slack.
            Assert.Null(await host.RunAsync("Wait", new Dictionary<string, string> { ["Seconds"] = "0.3" }));
            Assert.InRange(watch.ElapsedMilliseconds, 280, 5000);
        }

        [Fact]
        public void CommandWithWarningsWritesItsLinesInOrderOverAnHour()
        {
            // libfaketime runs the clock 1000 times faster, so the hour of delays passes in 3.6 s.
            var output = TestHost.Shell($"faketime -f '+0 x1000' dotnet {TestHost.PluginHostDll} --wait=3700 CommonCorePlugin CommandWithWarnings OneHour=h60 ThirtyMins=m30 FiveMins= OneMin=m1 ThirtySecs=s30 FiveSecs=s5 Command=save");
            // Keeps only the lines prefixed [console]. The expected list shows each delay's
            // message in order, then the command.
            var lines = output.Split('\n').Where(l => l.StartsWith("[console]")).ToArray();
            Assert.Equal(new[] { "[console] h60", "[console] m30", "[console] m1", "[console] s30", "[console] s5", "[console] save" }, lines);
        }

        [Fact]
        public void WakeOnLanRefusesBadAddressesAndSendsTheMagicPacket()
        {
            var (_, plugin) = Start();
            // Five groups are refused with this reason, and six groups that are not hex are
            // refused too.
            Assert.Equal("Invalid MAC address specified", plugin.SendWakeOnLan("01:02:03:04:05").Reason);
            Assert.False(plugin.SendWakeOnLan("zz-zz-zz-zz-zz-zz").Status);

            // In a network namespace of its own with only loopback, the broadcast goes nowhere but
            // back to this listener.
            var listener = "import socket; s=socket.socket(socket.AF_INET,socket.SOCK_DGRAM); s.bind(('',9)); s.settimeout(20); print('packet', s.recv(512).hex())";
            // Routes the broadcast address to loopback, starts the Python listener on UDP port 9
            // in the background, and sleeps so it binds before the host sends. The final wait
            // keeps the listener's printed line in the output.
            var output = TestHost.Shell($"unshare -n sh -c \"ip link set lo up; ip route add 255.255.255.255/32 dev lo; python3 -c \\\"{listener}\\\" & sleep 0.5; dotnet {TestHost.PluginHostDll} CommonCorePlugin SendWakeOnLan MACAddress=01:23:45:67:89:ab; wait\"");
            Assert.Contains("\"Status\": true", output);
            var packet = output.Split('\n').Single(l => l.StartsWith("packet ")).Substring(7).Trim();
            // A Wake-on-LAN packet is six 0xFF bytes followed by the MAC repeated 16 times, 102
            // bytes in all.
            Assert.Equal("ffffffffffff" + string.Concat(Enumerable.Repeat("0123456789ab", 16)), packet);
        }
    }
}
