/*
 * Runs an action at most once per minimum delay and drops calls that come too soon rather than
 * deferring them. State is kept per delegate instance in a ConditionalWeakTable. Two separately
 * created delegates are throttled apart, and an entry goes away once its delegate is collected.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace ModuleShared;

public static class ThrottledMethod
{
    private static readonly ConditionalWeakTable<Action, ThrottleState> _states = new();

    public static void Run(Action method, int minimumDelay = 500)
    {
        ArgumentNullException.ThrowIfNull(method);
        ArgumentOutOfRangeException.ThrowIfNegative(minimumDelay);

        var state = _states.GetValue(method, _ => new ThrottleState());

        while (true)
        {
            long currentTicks = Stopwatch.GetTimestamp();
            long lastTicks = System.Threading.Volatile.Read(in state.LastRunTicks);

            // A zero timestamp means the action has never run, so the first call proceeds.
            if (lastTicks != 0 && ElapsedMilliseconds(lastTicks, currentTicks) < minimumDelay)
            {
                return;
            }

            // The compare-exchange claims the run. If another thread changed the timestamp
            // meanwhile, the loop rereads it, so only one of several racing callers runs the
            // action.
            if (Interlocked.CompareExchange(ref state.LastRunTicks, currentTicks, lastTicks) == lastTicks)
            {
                break;
            }
        }

        method();
    }

    private static long ElapsedMilliseconds(long startTicks, long endTicks)
    {
        long delta = endTicks - startTicks;
        // Converts Stopwatch ticks to milliseconds: at 10,000,000 ticks per second, a delta of
        // 5,000,000 gives 500.
        return (delta * 1000) / Stopwatch.Frequency;
    }

    private sealed class ThrottleState
    {
        public long LastRunTicks;
    }
}
