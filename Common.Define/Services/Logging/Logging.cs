using System;

namespace Common.Define.Services.Logging;

public interface ILogger
{
    void Debug(string message);

    void Error(string message, Exception exception);

    void Error(Exception exception);

    void Error(string message);

    void Warning(string message);

    void Info(string message);
}

public interface ILogService : ISingletonResolvableObject
{
    ILogger ForContext(Type type);

    ILogger ForContext(string contextName);
}

/// <summary>
/// Keeps the container's log service for code that has no resolver at hand.
/// </summary>
public static class WorkspaceLogger
{
    public static ILogService? LogService { get; private set; }

    public static void Initialize(ILogService logService)
    {
        LogService = logService;
    }
}
