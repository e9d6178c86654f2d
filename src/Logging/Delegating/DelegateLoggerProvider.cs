/*
 * Hands out a new DelegateLogger on each CreateLogger call, all bound to the one output callback
 * given here; disposing has nothing to release.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Common.Core.Logging.Delegating
{
    public sealed class DelegateLoggerProvider : ILoggerProvider
    {
        private readonly Action<string> _logOutputFunc;

        public DelegateLoggerProvider(Action<string> logOutputFunc)
        {
            _logOutputFunc = logOutputFunc;
        }

        public ILogger CreateLogger(string categoryName) => new DelegateLogger(_logOutputFunc, categoryName);
        void IDisposable.Dispose()
        {
        }
    }
}
