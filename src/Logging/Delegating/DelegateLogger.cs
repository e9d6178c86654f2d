/*
 * Implements ILogger by formatting each entry as one text line and passing it to a callback
 * supplied by the caller. DelegateLoggerProvider creates one instance per category, and all of
 * them share the same callback. Every level is reported as enabled.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Common.Core.Logging.Delegating
{
    public class DelegateLogger : ILogger
    {
        private readonly Action<string> _logFunc;
        private readonly string        _categoryName;

        public DelegateLogger(Action<string> logFunc, string categoryName)
        {
            _logFunc = logFunc;
            _categoryName = categoryName;
        }

        public IDisposable BeginScope<TState>(TState state)
            => NoopDisposable.Instance;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            var      recordTime = DateTime.Now;
            var      line       = $"{recordTime:yyyy-MM-dd HH:mm:ss.ffff}|{logLevel}|{_categoryName}|{formatter(state, exception)}";
            // Locking on the callback serializes every logger that shares it. The entry line and
            // its exception text therefore reach the callback back to back, with no line from
            // another category between them.
            lock (_logFunc)
            {
                _logFunc(line);
                if (exception != null)
                {
                    _logFunc($"{exception.Message}{Environment.NewLine}Stack trace:{Environment.NewLine}{exception.StackTrace}");
                }
            }
        }

        private sealed class NoopDisposable : IDisposable
        {
            public static readonly NoopDisposable Instance = new NoopDisposable();
            void IDisposable.Dispose()
            {
            }
        }
    }
}
