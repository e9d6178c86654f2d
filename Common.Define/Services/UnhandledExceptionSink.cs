/*
 * Carries exceptions that no caller can catch to whoever subscribes. RegisterException wraps the
 * exception, target and context in ExceptionEventArgs and raises the static ExceptionRegistered
 * event.
 */
using System;

namespace Common.Define.Services;

public sealed class ExceptionEventArgs : EventArgs
{
    public ExceptionEventArgs(Exception exception, object? target, IExceptionHandlingContext? context)
    {
        Exception = exception;
        Target = target;
        Context = context;
    }

    public Exception Exception { get; }

    public object? Target { get; }

    public IExceptionHandlingContext? Context { get; }
}

/// <summary>
/// Where exceptions that no caller can catch (background work, auto-start) are reported.
/// </summary>
public static class UnhandledExceptionSink
{
    public static event EventHandler<ExceptionEventArgs>? ExceptionRegistered;

    public static void RegisterException(Exception exception, object sender, object? target, IExceptionHandlingContext? context)
    {
        // With no subscriber, the null-conditional call drops the exception without a trace.
        ExceptionRegistered?.Invoke(sender, new ExceptionEventArgs(exception, target, context));
    }
}
