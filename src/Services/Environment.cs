/*
 * Supplies environment services: an exit notification raised through a weak-referenced event, the
 * current local time, and timers. Each timer wraps a System.Threading.Timer, and the tick mode
 * decides whether callbacks may overlap or are serialized behind a lock. A callback that throws
 * disposes its own timer and reports the exception.
 */
using System;
using System.Threading;
using Common.Define.Services;
using Common.Define.Services.Environment;
using Lib.NetExtension.Misc;
using Lib.NetExtension.Misc.Events;

namespace Common.Core.Services;

public class Environment:IEnvironment, ISingletonResolvableObject
{
    private readonly IEventRaiseable<EventArgs> _exitEvent;

    [UsedByResolver]
    public Environment()
    {
        _exitEvent = new WeakReferencedEvent<EventArgs>();
    }

    public void Exit()
    {
        _exitEvent.Raise(this, EventArgs.Empty);
    }

    public DateTime GetNow()
    {
        return DateTime.Now;
    }

    /// <summary>
    /// The returned proxy starts ticking right away; disposing it stops the underlying timer.
    /// </summary>
    public ITimer RunTimer(Action callback, TimeSpan dueTime, TimeSpan period, TimerTickExecutionType timerTickExecutionType = TimerTickExecutionType.AllowConcurrentCalls, IExceptionHandlingContext? exceptionHandlingContext=null)
    {
        return new SystemTimerProxy(callback, dueTime, period, timerTickExecutionType,exceptionHandlingContext);
    }

    public IEvent<EventArgs> ExitEvent => _exitEvent;

    private sealed class SystemTimerProxy: DisposableObject, ITimer
    {
        private readonly System.Threading.Timer _timer;

        public SystemTimerProxy(Action callback, TimeSpan dueTime, TimeSpan period, TimerTickExecutionType timerTickExecutionType, IExceptionHandlingContext? exceptionHandlingContext)
        {
            var tickLock = new object();
            var counter = 0;

            void TimerCallback(object? _)
            {
                // Checked first so that ticks already queued when the proxy is disposed do
                // nothing.
                if (IsDisposed) return;
                if (timerTickExecutionType == TimerTickExecutionType.AllowConcurrentCalls)
                {
                    ThreadWork();
                    return;
                }

                // The counter tracks ticks that are running or waiting. Once it exceeds 2, a new
                // tick only probes the lock: if a callback holds it, the tick is dropped instead
                // of queueing; if the lock is free, it is released at once and the tick goes
                // ahead. With three ticks pending, for example, a fourth returns immediately.
                if (counter > 2)
                {
                    if (!Monitor.TryEnter(tickLock)) return;
                    Monitor.Exit(tickLock);
                }

                Interlocked.Increment(ref counter);
                try
                {
                    lock (tickLock)
                    {
                        // Checked again inside the lock because the proxy may have been disposed
                        // while this tick was waiting.
                        if (!IsDisposed) ThreadWork();
                    }
                }
                finally
                {
                    Interlocked.Decrement(ref counter);
                }
            }

            void ThreadWork()
            {
                try
                {
                    callback();
                }
                catch (Exception e)
                {
                    // Disposing before reporting stops further ticks of a failing callback; the
                    // callback's target is passed along as context.
                    Dispose();
                    UnhandledExceptionSink.RegisterException(e,this,callback.Target,exceptionHandlingContext);
                }
            }

            _timer = new System.Threading.Timer(TimerCallback, null, dueTime, period);
        }

        protected override void Dispose(bool disposing)
        {
            _timer.Dispose();
        }
    }
}
