/*
 * Adapts a Microsoft.Extensions.Logging ILoggerFactory to the application's ILogService. Each
 * ForContext call creates a category logger wrapped in a small forwarding class. After disposal,
 * or when logger creation throws, ForContext returns a no-op logger instead, so callers always get
 * a usable object.
 */
using System;
using Common.Define.Services;
using Common.Define.Services.Logging;
using Lib.NetExtension.Misc;
using Microsoft.Extensions.Logging;
using ILogger = Common.Define.Services.Logging.ILogger;

namespace Common.Core.Services;

/// <summary>
/// Log service
/// </summary>
public sealed class LogService:DisposableObject, ILogService
{
    /// <summary>
    /// Construction
    /// </summary>
    /// <param name="loggerFactory"></param>
    [UsedByResolver]
    public LogService([ExternallyResolved] ILoggerFactory loggerFactory,IApplicationContext applicationContext)
    {
        _loggerFactory = loggerFactory;
    }

    /// <summary>
    /// Implements <see cref="ILogger"/> for MEL <see cref="ILogger"/>
    /// </summary>
    private sealed class Logger : ILogger
    {
        /// <summary>
        /// <see cref="ILogger"/>
        /// </summary>
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        private readonly string _context;

        /// <summary>
        /// Construction
        /// </summary>
        /// <param name="logger"></param>
        public Logger(Microsoft.Extensions.Logging.ILogger logger, string context)
        {
            _logger = logger;
            _context = context;
        }


        public void Debug(string message)
        {
            // Each level maps directly to the matching extension method on the wrapped logger.
            _logger.LogDebug(message);
        }

        public void Error(string message, Exception exception)
        {
            _logger.LogError(exception, message);
        }

        public void Error(Exception exception)
        {
            // Passes a null message, so only the exception is logged.
            _logger.LogError(exception, null);
        }

        public void Error(string message)
        {
            _logger.LogError(message);
        }

        public void Warning(string message)
        {
            _logger.LogWarning(message);
        }

        public void Info(string message)
        {
            _logger.LogInformation(message);
        }
    }

    /// <summary>
    /// Discards every call; it is returned when no real logger can be created.
    /// </summary>
    private sealed class EmptyLogger:ILogger
    {
        public void Debug(string message)
        {
        }

        public void Error(string message, Exception exception)
        {
        }

        public void Error(Exception exception)
        {
        }

        public void Error(string message)
        {
        }

        public void Warning(string message)
        {
        }

        public void Info(string message)
        {
        }
    }

    private readonly ILoggerFactory _loggerFactory;

    ILogger ILogService.ForContext(Type type)
    {
        // A disposed service hands out a silent logger rather than touching the disposed factory.
        if(IsDisposed) return new EmptyLogger();
        try
        {
            // The category comes from the type, while the stored context string is its short Name.
            return new Logger(_loggerFactory.CreateLogger(type), type.Name);
        }
        catch (Exception e)
        {
            return new EmptyLogger();
        }
    }

    ILogger ILogService.ForContext(string contextName)
    {
        if(IsDisposed) return new EmptyLogger();
        try
        {
            return new Logger(_loggerFactory.CreateLogger(contextName), contextName);
        }
        catch (Exception e)
        {
            return new EmptyLogger();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The service disposes the factory it was given.
            _loggerFactory.Dispose();
        }
    }
}
