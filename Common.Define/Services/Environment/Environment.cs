using System;
using Lib.NetExtension.Misc.Events;

namespace Common.Define.Services.Environment;

public enum TimerTickExecutionType
{
    AllowConcurrentCalls,
    /// <summary>
    /// Serial mode: a tick never runs while another is running.
    /// </summary>
    Serial
}

/// <summary>
/// A running timer; disposing it stops the ticks.
/// </summary>
public interface ITimer : IDisposable
{
}

public interface IEnvironment : ISingletonResolvableObject
{
    void Exit();

    DateTime GetNow();

    ITimer RunTimer(Action callback, TimeSpan dueTime, TimeSpan period, TimerTickExecutionType timerTickExecutionType = TimerTickExecutionType.AllowConcurrentCalls, IExceptionHandlingContext? exceptionHandlingContext = null);

    IEvent<EventArgs> ExitEvent { get; }
}
