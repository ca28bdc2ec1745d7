/*
 * Exercises the shared module library piece by piece: reflection dispatch with parameter
 * contracts, permission nodes and wildcards, running tasks, action results, throttling, type
 * coercion, ranges, timespans, streams, UDP metrics, loggers, localisation, processes, platform
 * info, selection sources and permission trees. The SamplePlugin namespace declares the enum and
 * methods class that the reflection and permission tests inspect. Some tests change process-wide
 * state, such as the current directory, the static localisation locale and throttling by delegate.
 * Parallel runs are turned off for the assembly.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ModuleShared;
using Newtonsoft.Json;
using SamplePlugin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SamplePlugin
{
    /// <summary>
    /// The permission tests expect Edit to map to the node "Sample.Sample.Edit".
    /// </summary>
    public enum SamplePermissions { Edit, View }

    public class SampleMethods : WebMethodsBase
    {
        /// <summary>
        /// The Range(1, 10) contract on b is read back through reflection, where 10 passes and 11
        /// fails.
        /// </summary>
        public int Add(int a, [Range(1, 10)] int b) => a + b;
    }
}

namespace ModuleShared.Tests
{
    /// <summary>
    /// A minimal application for the metrics publisher. Start sets Running, and the CPU usage is
    /// fixed, so the published values can be checked exactly.
    /// </summary>
    internal sealed class TestApp : AppServerBase, IApplicationWrapper, IHasSimpleUserList, IHasWriteableConsole
    {
        public TestApp() : base(null) { }
        public string BaseDirectory => ".";
        public List<SimpleUser> Users { get; } = new();
        public int MaxUsers => 10;
        public event EventHandler<UserEventArgs> UserJoins;
        public event EventHandler<UserEventArgs> UserLeaves;
        public override ActionResult Start() { State = ApplicationState.Running; return ActionResult.Success; }
        public override ActionResult Stop() { State = ApplicationState.Stopped; return ActionResult.Success; }
        public override ActionResult Kill() => Stop();
        public override RunningTask Update() => null;
        public override void WriteLine(string message) { }
        /// <summary>
        /// A fixed 100 makes both the raw value and the percent of "CPU Usage" equal 100 in the
        /// metrics test.
        /// </summary>
        public override int GetCPUUsage() => 100;
    }

    public class ModuleSharedTests
    {
        [Fact]
        public void ApiDispatchInvokesDeclaredMethodsAndContractsRefuseBadArguments()
        {
            var methods = new SampleMethods();
            // InvokeMethod takes the method name and its arguments and returns the boxed result,
            // or null for an unknown name.
            Assert.Equal(5, methods.InvokeMethod("Add", 2, 3));
            Assert.Null(methods.InvokeMethod("Missing"));
            // The dispatcher's own InvokeMethod cannot be found through FindMethod.
            Assert.Null(methods.FindMethod("InvokeMethod"));

            // Parameter 1 is b, and Single requires exactly one contract attribute on it.
            var contract = (ContractValidatorAttribute)methods.FindMethod("Add").GetParameters()[1].GetCustomAttributes(typeof(ContractValidatorAttribute), false).Single();
            Assert.True(contract.Verify(10));
            Assert.False(contract.Verify(11));
            // The contract builds the exception for a named parameter instead of throwing it.
            Assert.IsType<ArgumentOutOfRangeException>(contract.Exception("b"));
            // The empty string fails NotNullOrEmpty, null passes NullOrNotEmpty, and null fails
            // NotNull.
            Assert.False(new NotNullOrEmptyAttribute().Verify(""));
            Assert.True(new NullOrNotEmptyAttribute().Verify(null));
            Assert.False(new NotNullAttribute().Verify(null));
        }

        [Fact]
        public void PermissionNodesAreBuiltReducedAndCalculated()
        {
            Assert.Equal("Sample.Sample.Edit", RequiresPermissionsAttribute.EnumToNode(SamplePermissions.Edit));
            // Only the enum arguments become nodes, in their given order; the string "ignored"
            // adds none.
            Assert.Equal(new[] { "Sample.Sample.Edit", "Sample.Sample.View" }, new RequiresPermissionsAttribute(SamplePermissions.Edit, SamplePermissions.View, "ignored").Nodes);

            var perms = new List<string> { "Core.Users.Ed*", "-Core.Users.Edit", "Core.*" };
            // Reduces the list in place: Core.Users.Ed*, which Core.* already matches, is expected
            // to go, while the negation and Core.* stay in order.
            RequiresPermissionsAttribute.ReducePermissions(perms);
            Assert.Equal(new[] { "-Core.Users.Edit", "Core.*" }, perms);

            // In both lists the exact node decides over the wildcard, whatever its sign. The
            // result is a nullable bool, and it is null when no entry matches.
            Assert.False(RequiresPermissionsAttribute.CalculatePermissionState("Core.Users.Edit", new[] { "Core.*", "-Core.Users.Edit" }));
            Assert.True(RequiresPermissionsAttribute.CalculatePermissionState("Core.Users.Edit", new[] { "-Core.*", "Core.Users.Edit" }));
            Assert.Null(RequiresPermissionsAttribute.CalculatePermissionState("Core.Users.Edit", new[] { "Other.*" }));

            Assert.Matches(Wildcard.ToRegex("Core.*"), "Core.Users");
            // By default * needs at least one character, so "Core." fails; passing true lets it
            // match an empty tail, and an escaped \* is only a literal asterisk.
            Assert.DoesNotMatch(Wildcard.ToRegex("Core.*"), "Core.");
            Assert.Matches(Wildcard.ToRegex("Core.*", true), "Core.");
            Assert.DoesNotMatch(Wildcard.ToRegex(@"Core.\*"), "Core.Users");
        }

        [Fact]
        public async Task RunningTaskRunsEndsFailsAndCancels()
        {
            var manager = new NullRunningTasksManager();
            // Run executes a synchronous action; a clean finish is reported as Finished with
            // Status true.
            var ran = manager.CreateTask("Run").Run(t => t.ProgressPercent = 50);
            // The argument is a timeout in milliseconds; the 50 ms wait further down shows that an
            // expired wait throws.
            Assert.Equal(TaskState.Finished, await ran.WaitForCompletionAsync(5000));
            Assert.True(ran.Status);

            // A task that the action ends itself keeps that end and is ended once.
            var ends = 0;
            var selfEnded = manager.CreateTask("SelfEnded");
            selfEnded.TaskEnded += (_, _) => ends++;
            var selfEndedWait = selfEnded.WaitForCompletionAsync(5000);
            // The action itself ends the task with Error after 50 ms, and the wait reports this as
            // Failed.
            selfEnded.RunAsync(async t => { await Task.Delay(50); t.End(TaskState.Error, "refused"); });
            Assert.Equal(TaskState.Failed, await selfEndedWait);
            // Gives RunAsync time to add any second end before the tuple checks that the state
            // stayed Failed and TaskEnded was raised exactly once.
            await Task.Delay(200);
            Assert.Equal((TaskState.Failed, false, 1), (selfEnded.State, selfEnded.Status, ends));

            var failed = manager.CreateTask("Fail");
            var waiting = failed.WaitForCompletionAsync();
            Assert.False(waiting.IsCompleted);
            // Ending with Error completes the pending wait as Failed and keeps "broken" as the
            // Reason.
            failed.End(TaskState.Error, "broken");
            Assert.Equal(TaskState.Failed, await waiting);
            Assert.False(failed.Status);
            Assert.Equal("broken", failed.Reason);

            // A task built directly does not complete its wait until its State is set, and
            // Completed is then reported as Finished.
            var done = new RunningTask { Status = true };
            Assert.False(done.WaitForCompletionAsync().IsCompleted);
            done.State = TaskState.Completed;
            Assert.Equal(TaskState.Finished, await done.WaitForCompletionAsync());

            var cancellable = manager.CreateTask("Cancel", Cancellable: true);
            var cancelled = false;
            cancellable.OnCancel += (_, _) => cancelled = true;
            // On a cancellable task, Cancel raises OnCancel, sets CancelPending and moves the
            // state to PendingCancellation; ending it as Stopped then reads as Cancelled.
            cancellable.Cancel();
            Assert.True(cancellable.CancelPending && cancelled);
            Assert.Equal(TaskState.PendingCancellation, cancellable.State);
            cancellable.End(TaskState.Stopped);
            Assert.Equal(TaskState.Cancelled, await cancellable.WaitForCompletionAsync());

            var plain = manager.CreateTask("NotCancellable");
            // Cancel on a task created without Cancellable leaves CancelPending false.
            plain.Cancel();
            Assert.False(plain.CancelPending);

            // This task is never ended, so its 50 ms wait faults with an
            // OperationCanceledException or a subtype.
            var timeout = manager.CreateTask("Timeout").WaitForCompletionAsync(50);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => timeout);

            // An action that throws ends its task as Failed with the exception's message.
            var thrown = manager.CreateTask("Throws").Run(t => throw new InvalidOperationException("sync"));
            Assert.Equal(TaskState.Failed, await thrown.WaitForCompletionAsync(5000));
            // The exception's message becomes the task's Reason.
            Assert.Equal("sync", thrown.Reason);
            // An exception thrown after an await also ends the task as Failed.
            var thrownAsync = manager.CreateTask("ThrowsAsync").RunAsync(async t => { await Task.Delay(10); throw new InvalidOperationException("async"); });
            Assert.Equal(TaskState.Failed, await thrownAsync.WaitForCompletionAsync(5000));
        }

        [Fact]
        public void ActionResultConversions()
        {
            ActionResult ok = true;
            // Converting true gives the shared Success instance itself, not a copy.
            Assert.Same(ActionResult.Success, ok);
            ActionResult fromException = new InvalidOperationException("nope");
            Assert.False(fromException.Status);
            // An exception converts to a failure whose text is "Failure - " followed by the
            // message.
            Assert.Equal("Failure - nope", fromException.ToString());
            ActionResult<int> value = 7;
            Assert.True(value.Status);
            Assert.Equal(7, (int)value);
            // FailureReason still fails even though it carries the value 3.
            Assert.False(ActionResult<int>.FailureReason("bad", 3).Status);
        }

        [Fact]
        public void ThrottledMethodRunsOncePerDelay()
        {
            int count = 0;
            Action action = () => count++;
            // The throttle is kept per delegate: the second call with the same instance within
            // 10000 ms does not run.
            ThrottledMethod.Run(action, 10000);
            ThrottledMethod.Run(action, 10000);
            Assert.Equal(1, count);
            // A new lambda is a different delegate, so it runs even though it does the same work.
            ThrottledMethod.Run(() => count++, 10000);
            Assert.Equal(2, count);
            // A negative delay is refused with ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => ThrottledMethod.Run(action, -1));
        }

        [Fact]
        public void TypeCoercionParsesAndRefuses()
        {
            // Enums parse from a name written in any case or from their number.
            Assert.Equal(ApplicationState.Running, TypeCoercion.CoerceOrThrow("running", typeof(ApplicationState)));
            Assert.Equal(ApplicationState.Running, TypeCoercion.CoerceOrThrow("1", typeof(ApplicationState)));
            Assert.Equal(12, TypeCoercion.CoerceOrThrow("12", typeof(int)));
            Assert.Equal(1.5, TypeCoercion.CoerceOrThrow("1.5", typeof(double)));
            // Blank input to a nullable type gives null, while an empty string to Guid gives
            // Guid.Empty.
            Assert.Null(TypeCoercion.CoerceOrNull(" ", typeof(int?)));
            Assert.Equal(Guid.Empty, TypeCoercion.CoerceOrThrow("", typeof(Guid)));
            Assert.Equal(true, TypeCoercion.CoerceOrThrow("true", typeof(bool)));
            // For the same bad input, CoerceOrThrow throws ArgumentException where CoerceOrNull
            // returns null.
            Assert.Throws<ArgumentException>(() => TypeCoercion.CoerceOrThrow("abc", typeof(int)));
            Assert.Null(TypeCoercion.CoerceOrNull("abc", typeof(sbyte)));
            // The /Date(n)/ form counts milliseconds from the Unix epoch: 500000000000 ms is
            // 500000000 s, which is 1985-11-05 00:53:20 UTC.
            Assert.Equal(new DateTime(1985, 11, 5, 0, 53, 20, DateTimeKind.Utc), ((DateTime)TypeCoercion.CoerceOrThrow("/Date(500000000000)/", typeof(DateTime))).ToUniversalTime());
        }

        [Fact]
        public void SparseRangeParsesAddsAndRemoves()
        {
            // "1-3,5" gives 1, 2, 3 and 5; after Remove(2) the members are 1, 3 and 5.
            Assert.True(SparseRange.TryParse("1-3,5", out var range));
            Assert.True(range.Contains(2) && range.Contains(5));
            Assert.False(range.Contains(4));
            range.Remove(2);
            Assert.Equal(new[] { 1, 3, 5 }, range.ToArray());
            // Next gives the next member after its argument, so 5 after 3, and -1 when none
            // follows 5.
            Assert.Equal(5, range.Next(3));
            Assert.Equal(-1, range.Next(5));
            // Non-numeric bounds make TryAddRanges return false.
            Assert.False(new SparseRange().TryAddRanges("x-y"));
        }

        [Fact]
        public void SimpleTimespanRoundTripsThroughJson()
        {
            // The text form is days:hh:mm:ss, so 1 day 2 h 3 min 4 s prints as "1:02:03:04".
            var span = SimpleTimespan.FromTimespan(new TimeSpan(1, 2, 3, 4));
            Assert.Equal("1:02:03:04", span.ToString());
            // The converter writes the span as a JSON string and reads it back as an equal value.
            var json = JsonConvert.SerializeObject(span, new SimpleTimespanJsonConverter());
            Assert.Equal("\"1:02:03:04\"", json);
            Assert.Equal(span, JsonConvert.DeserializeObject<SimpleTimespan>(json, new SimpleTimespanJsonConverter()));
            Assert.Equal(new TimeSpan(1, 2, 3, 4), SimpleTimespan.Parse("1:02:03:04").ToTimespan());
            Assert.False(SimpleTimespan.TryParse("nonsense", out _));
            // A string that does not parse surfaces as JsonSerializationException from the
            // converter.
            Assert.Throws<JsonSerializationException>(() => JsonConvert.DeserializeObject<SimpleTimespan>("\"bad\"", new SimpleTimespanJsonConverter()));
        }

        [Fact]
        public async Task ThrottledStreamAndStreamExtensionsCopyData()
        {
            // The byte cast wraps, so the 4096 bytes repeat 0 to 255 sixteen times.
            var data = Enumerable.Range(0, 4096).Select(i => (byte)i).ToArray();
            var target = new MemoryStream();
            // The two limits are swapped between the write and the read stream; at 1 << 20
            // (1048576), the 4096 bytes fit in one call.
            var throttled = new ThrottledStream(target, 0, 1 << 20);
            await throttled.WriteAsync(data);
            Assert.Equal(data, target.ToArray());

            // The target is rewound so the second throttled stream reads back what the first one
            // wrote.
            target.Position = 0;
            var readBack = new byte[4096];
            Assert.Equal(4096, await new ThrottledStream(target, 1 << 20, 0).ReadAsync(readBack));
            Assert.Equal(data, readBack);

            var buffer = new MemoryStream();
            var writer = new BinaryWriter(buffer);
            writer.WriteUTF8NT("héllo");
            // Flushed before rewinding, so every byte of the UTF-8 string and its terminator is in
            // the buffer; é takes two bytes.
            writer.Flush();
            buffer.Position = 0;
            Assert.Equal("héllo", new BinaryReader(buffer).ReadUTF8NT());

            var copy = new MemoryStream();
            // With a 1000-byte buffer, 4096 bytes arrive in four full chunks and one of 96.
            new MemoryStream(data).CopyToDoubleBuffered(copy, 1000);
            Assert.Equal(data, copy.ToArray());
            copy = new MemoryStream();
            // Reads capped at 300 bytes check that short reads still copy every byte.
            new TrickleStream(data).CopyToDoubleBuffered(copy, 1000);
            Assert.Equal(data, copy.ToArray());
        }

        // Returns at most 300 bytes a read, as a pipe or socket may.
        private sealed class TrickleStream(byte[] data) : MemoryStream(data)
        {
            /// <summary>
            /// Caps each read at 300 bytes whatever count is asked for.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 300));
        }

        [Fact]
        public async Task MetricsArePublishedToTheServerAndForgedPacketsDropped()
        {
            var port = FreeUdpPort();
            var instance = new AMPInstanceInfo(Guid.NewGuid(), "test", false, new Version(1, 0), AMPReleaseStreams.Mainline, "", "Test");
            var received = new TaskCompletionSource<MetricsInfoPacket>();
            // The key lookup knows only this instance, under "secret", and returns null for any
            // other id.
            using var server = new MetricsInfoServer(port, NullLogger.Default, id => id == instance.InstanceId ? "secret" : null);
            // A handler that throws on the first packet does not stop the server receiving the next.
            var handlerThrew = false;
            server.MetricsReceived += (_, e) => { if (!handlerThrew) { handlerThrew = true; throw new InvalidOperationException("handler"); } };
            server.MetricsReceived += (_, e) => received.TrySetResult(e.Data);
            // The server is bound and receiving once Init returns true.
            Assert.True(server.Init());

            using (var forger = new UdpClient())
            {
                // Signed with the wrong key, so after 300 ms nothing must have reached the
                // handlers.
                var forged = new MetricsInfoPacket(instance.InstanceId, ApplicationState.Running, new Dictionary<string, MetricInfo>(), new SimpleTimespan()).GetBytes("wrong");
                forger.Send(forged, forged.Length, "127.0.0.1", port);
            }
            await Task.Delay(300);
            Assert.False(received.Task.IsCompleted);

            var app = new TestApp();
            app.Start();
            // One user makes "Active Users" report a raw value of 1.
            app.Users.Add(new SimpleUser());
            // Publishes to the server's port with the matching key; UpdateMetrics sends without
            // waiting for the 500 interval.
            using var publisher = new MetricsInfoPublisher(app, new MiniPlatformInfo(), instance, NullLogger.Default, "127.0.0.1", port, "secret", 500);
            Assert.True(publisher.Init());
            publisher.UpdateMetrics();
            var packet = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
            // The first handler has thrown by now, and the second one still got a packet.
            Assert.True(handlerThrew);
            Assert.Equal(instance.InstanceId, packet.InstanceID);
            Assert.Equal(100, packet.Metrics["CPU Usage"].RawValue);
            Assert.Equal(100, packet.Metrics["CPU Usage"].Percent);
            Assert.Equal(1, packet.Metrics["Active Users"].RawValue);

            // Packets are equal only when instance, state, uptime and metrics all are.
            var same = new MetricsInfoPacket(packet.InstanceID, packet.State, packet.Metrics, packet.Uptime);
            Assert.True(packet.Equals(same));
            Assert.Equal(packet.GetHashCode(), same.GetHashCode());
            // Reversing the metrics dictionary keeps both equality and the hash code, so entry
            // order does not count.
            var reordered = new MetricsInfoPacket(packet.InstanceID, packet.State, packet.Metrics.Reverse().ToDictionary(m => m.Key, m => m.Value), packet.Uptime);
            Assert.True(packet.Equals(reordered));
            Assert.Equal(packet.GetHashCode(), reordered.GetHashCode());
            // Changing only the state or only the instance id makes the packets unequal.
            Assert.False(packet.Equals(new MetricsInfoPacket(packet.InstanceID, ApplicationState.Stopped, packet.Metrics, packet.Uptime)));
            Assert.False(packet.Equals(new MetricsInfoPacket(Guid.NewGuid(), packet.State, packet.Metrics, packet.Uptime)));
        }

        private static int FreeUdpPort()
        {
            // Binding to port 0 on loopback lets the OS pick a free port, which is read back and
            // released on dispose.
            using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }

        [Fact]
        public async Task FileLoggersWriteAndTailLines()
        {
            var file = Path.GetTempFileName();
            var logger = new BasicLocalFileLogger(file);
            LogEventArgs logged = null;
            logger.MessageLogged += (_, e) => logged = e;
            // Each call appends one line at once, so the file can be read right after.
            logger.Warning("first");
            logger.AddAuditLogEntry(ApplicationState.Running, "audited");
            var lines = File.ReadAllLines(file);
            Assert.Contains("[Warning]", lines[0]);
            Assert.EndsWith(": first", lines[0]);
            Assert.Contains("Audit: Unknown/None [Running] audited", lines[1]);
            // The handler keeps only the last event, which comes from the audit entry, hence the
            // Activity level.
            Assert.Equal("Activity", logged.Level);

            var sw = new StringWriter();
            new StringWriterLogger(sw).Chat("bob", "hi");
            // Trim removes the line ending the logger adds.
            Assert.Equal("[Chat] bob : hi", sw.ToString().Trim());

            var tailed = new List<string>();
            var gotTwo = new TaskCompletionSource();
            using var tail = new FileTailLogger(file, MonitorMethod.PollInterval) { Interval = 50 };
            // The lock pairs with the one on the final check. The assertions expect the file's two
            // existing lines to be output first, making the appended line the third.
            tail.LineOutput += (_, e) => { lock (tailed) { tailed.Add(e.Data); if (tailed.Count == 3) gotTwo.TrySetResult(); } };
            tail.Start();
            File.AppendAllText(file, "appended line\n");
            await gotTwo.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal("appended line", tailed[2]);

            // A file cut shorter is followed from its start again.
            File.WriteAllText(file, "");
            // The pause lets the tail see the empty file before new text arrives.
            await Task.Delay(200);
            File.WriteAllText(file, "after truncation\n");
            await Task.Delay(500);
            lock (tailed) Assert.Equal("after truncation", tailed.Last());
            tail.Stop();
        }

        [Fact]
        public void LogLocalizationTranslatesFromLocaleFiles()
        {
            // The locale file has to be at WebRoot/Locale under the current directory, which the
            // test switches to.
            var dir = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(dir, "WebRoot", "Locale"));
            File.WriteAllText(Path.Combine(dir, "WebRoot", "Locale", "fr.json"), "{\"LocaleName\":\"fr\",\"Strings\":{\"Hello\":\"Bonjour\",\"Loaded {0} items\":\"{0} éléments chargés\"}}");
            var cwd = Environment.CurrentDirectory;
            try
            {
                Environment.CurrentDirectory = dir;
                LogLocalization.Init("fr");
                Assert.Contains("fr", LogLocalization.AvailableLocales);
                Assert.Equal("Bonjour", LogLocalization.LocaliseString("Hello"));
                // The interpolated string is looked up by its format "Loaded {0} items" and the
                // argument is put into the translation.
                Assert.Equal("3 éléments chargés", LogLocalization.LocaliseFormattable($"Loaded {3} items"));
                // A key with no translation gives text marked MISSING TRANSLATION with the locale.
                Assert.StartsWith("MISSING TRANSLATION (fr)", LogLocalization.LocaliseString("Goodbye"));
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
                // The current directory and the default locale are reset for the other tests, and
                // afterwards "Hello" comes back untranslated.
                LogLocalization.DefaultServerLocale = null;
            }
            Assert.Equal("Hello", LogLocalization.LocaliseString("Hello"));
        }

        [Fact]
        public void ProcessChildrenAndParentAreFoundOnLinux()
        {
            // The child sleeps for 5 seconds, long enough for the checks, and the finally block
            // kills it.
            using var child = Process.Start("sleep", "5");
            try
            {
                Assert.Contains(Process.GetCurrentProcess().GetChildren(), p => p.Id == child.Id);
                Assert.Equal(Environment.ProcessId, child.GetParent().Id);
                // On Linux the Win32 control signal cannot be sent, so this returns false.
                Assert.False(child.SendWin32CTRL());
            }
            finally
            {
                child.Kill();
            }
        }

        [Fact]
        public void MiniPlatformInfoReadsThisMachine()
        {
            var info = new MiniPlatformInfo();
            Assert.Equal(SupportedOS.Linux, info.OS);
            // The expected type follows the runtime's reported OS architecture.
            Assert.Equal(System.Runtime.InteropServices.RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? Architecture.aarch64 : Architecture.x86_64, info.SystemType);
            Assert.True(new PlatformFeaturesAttribute().Evaluate(info));
            // Requiring RunningInContainer fails, as the tests are expected to run outside a
            // container.
            Assert.False(new PlatformFeaturesAttribute(PlatformFeatures.RunningInContainer).Evaluate(info));
        }

        [Fact]
        public void SelectionSourcesListAddressesThroughTheAttribute()
        {
            // Maps each address to its display text, with the any-address entry labelled.
            var ips = SelectionSources.IPSelectionSource(null, null);
            Assert.Equal("0.0.0.0 (Any IPv4 Address)", ips["0.0.0.0"]);
            Assert.Contains("127.0.0.1", ips.Keys);
            // The attribute finds the named static method on the given type and calls it.
            var viaAttribute = new StringSelectionSourceAttribute(typeof(SelectionSources), nameof(SelectionSources.IPSelectionSourcev6)).GetSelectionItems(null, null);
            Assert.Contains("::", viaAttribute.Keys);
            // A specific IPv6 binding is swapped for a local IPv6 address where the machine has one.
            if (viaAttribute.Keys.Any(k => k.Contains(':') && k != "::" && k != "::1"))
                Assert.Equal(AddressFamily.InterNetworkV6, SelectionSources.DockerIPSelectionSource(IPAddress.Parse("2001:db8::1"))?.AddressFamily);
            // An unknown method name makes GetSelectionItems throw ArgumentException.
            Assert.Throws<ArgumentException>(() => new StringSelectionSourceAttribute(typeof(SelectionSources), "Nope").GetSelectionItems(null, null));
        }

        [Fact]
        public void PortRequirementComesFromProvisionSetting()
        {
            // The field type UDPPort gives UDP, DefaultValue gives the port, and Node gives the
            // name.
            var port = PortRequirement.FromProvisionSetting(new ProvisionSettingInfo { Node = "Game.Port", CustomFieldType = "UDPPort", DefaultValue = 27016, Description = "Game port" });
            Assert.Equal(PortProtocol.UDP, port.Protocol);
            Assert.Equal(27016, port.Port);
            Assert.Equal("Game.Port", port.Name);
            // Any other field type gives Both.
            Assert.Equal(PortProtocol.Both, PortRequirement.FromProvisionSetting(new ProvisionSettingInfo { CustomFieldType = "Other", DefaultValue = "x" }).Protocol);
        }

        [Fact]
        public void PermissionsTreeNodeBuildsFullNodeNames()
        {
            var root = new PermissionsTreeNode { Name = "" };
            var core = new PermissionsTreeNode { Name = "Core" };
            var edit = new PermissionsTreeNode { Name = "EditUsers" };
            root.Add(core);
            core.Add(edit);
            // UpdateHeirarchy builds each full node from its parents' names, skipping the empty
            // root name, so the result is "Core.EditUsers".
            root.UpdateHeirarchy();
            Assert.Equal("Core.EditUsers", edit.Node);
            // The display name splits the camel-case name into words.
            Assert.Equal("Edit Users", edit.DisplayName);
            Assert.True(core.ContainsNode("EditUsers"));
            // Remove finds a child by its short name and returns false once it is gone.
            Assert.True(core.Remove("EditUsers"));
            Assert.False(core.Remove("EditUsers"));
        }
    }
}
