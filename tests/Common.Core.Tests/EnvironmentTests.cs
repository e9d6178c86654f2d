/*
 * Tests the core's Environment directly, with no container. It checks that a timer ticks, that a
 * throwing tick stops its timer and reaches UnhandledExceptionSink with the context it was given,
 * that serial mode keeps ticks apart, and that Exit raises ExitEvent with the environment as
 * sender.
 */
using System;
using System.Threading;
using Common.Define.Services;
using Common.Define.Services.Environment;
using Xunit;
using CoreEnvironment = Common.Core.Services.Environment;

namespace Common.Core.Tests;

public class EnvironmentTests
{
    /// <summary>
    /// A long upper bound so slow machines don't fail. Each wait returns as soon as it is
    /// signalled.
    /// </summary>
    private static readonly TimeSpan Generous = TimeSpan.FromSeconds(20);

    private sealed class Context : IExceptionHandlingContext;

    [Fact]
    public void TimerTicks()
    {
        var ticks = 0;
        using var ticked = new ManualResetEventSlim();
        using (new CoreEnvironment().RunTimer(() =>
               {
                   if (Interlocked.Increment(ref ticks) == 3) ticked.Set();
               }, TimeSpan.Zero, TimeSpan.FromMilliseconds(10)))
        {
            Assert.True(ticked.Wait(Generous));
        }
    }

    [Fact]
    public void ThrowingCallbackStopsTheTimerAndReachesTheSinkWithItsContext()
    {
        var context = new Context();
        var calls = 0;
        using var reported = new ManualResetEventSlim();
        ExceptionEventArgs? received = null;
        EventHandler<ExceptionEventArgs> handler = (_, args) =>
        {
            // Filters by its own context because the sink is static and other tests may report to
            // it at the same time.
            if (args.Context != context) return;
            received = args;
            reported.Set();
        };
        UnhandledExceptionSink.ExceptionRegistered += handler;
        try
        {
            using var timer = new CoreEnvironment().RunTimer(() =>
            {
                Interlocked.Increment(ref calls);
                throw new ArithmeticException("tick failed");
            }, TimeSpan.Zero, TimeSpan.FromMilliseconds(5), TimerTickExecutionType.Serial, context);
            Assert.True(reported.Wait(Generous));
            // Leaves time for further ticks at the 5 ms period, so a call count of 1 shows the
            // timer stopped after the failure.
            Thread.Sleep(100);
        }
        finally
        {
            UnhandledExceptionSink.ExceptionRegistered -= handler;
        }

        Assert.Equal(1, calls);
        Assert.IsType<ArithmeticException>(received!.Exception);
    }

    [Fact]
    public void SerialModeNeverRunsTwoTicksAtOnce()
    {
        var running = 0;
        var overlapped = false;
        using var ticked = new CountdownEvent(5);
        using (new CoreEnvironment().RunTimer(() =>
               {
                   // A count above one means two ticks are running at once.
                   if (Interlocked.Increment(ref running) > 1) overlapped = true;
                   Thread.Sleep(20);
                   Interlocked.Decrement(ref running);
                   // With a 2 ms period and 20 ms of work, ticks would overlap if they were not
                   // serial. The guard avoids Signal on a count already at zero, which throws.
                   if (ticked.CurrentCount > 0) ticked.Signal();
               }, TimeSpan.Zero, TimeSpan.FromMilliseconds(2), TimerTickExecutionType.Serial))
        {
            Assert.True(ticked.Wait(Generous));
        }

        Assert.False(overlapped);
    }

    [Fact]
    public void ExitRaisesExitEvent()
    {
        var environment = new CoreEnvironment();
        object? sender = null;
        EventHandler<EventArgs> handler = (s, _) => sender = s;
        environment.ExitEvent.Subscribe(handler);

        environment.Exit();

        Assert.Same(environment, sender);
        // Keeps the handler delegate reachable until after Exit, so it can't be collected before
        // the raise.
        GC.KeepAlive(handler);
    }
}
