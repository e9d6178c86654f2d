/*
 * Creates file loggers lazily, one per category name, each paired with its own
 * DiskOperationsEngine for the provider's folder. The pair is cached, so repeated requests for a
 * category return the same logger. Dispose releases every cached engine and empties the cache, so
 * a later CreateLogger call starts a fresh pair.
 */
using System.Collections.Concurrent;
using Lib.NetExtension.Extensions;
using Microsoft.Extensions.Logging;

namespace Common.Core.Logging.File
{
    internal sealed class FileLoggerProvider : ILoggerProvider
    {
        private readonly string                                _folder;
        private readonly ConcurrentDictionary<string, Item> _loggers = new();

        public FileLoggerProvider(string folder)
        {
            _folder = folder;
        }

        public void Dispose()
        {
            _loggers.ForEach(x => x.Value.Dispose());
            _loggers.Clear();
        }

        public ILogger CreateLogger(string categoryName) =>
            _loggers.GetOrAdd(categoryName, _ =>
            {
                var engine = new DiskOperationsEngine(_folder, categoryName);
                return new Item(new FileLogger(engine, categoryName), engine);
            }).FileLogger;

        /// <summary>
        /// Keeps the engine next to its logger so the provider can dispose it; FileLogger has no
        /// Dispose.
        /// </summary>
        private class Item : System.IDisposable
        {
            public FileLogger          FileLogger         { get; }
            public DiskOperationsEngine DiskOperationsEngine { get; }

            public Item(FileLogger fileLogger, DiskOperationsEngine diskOperationsEngine)
            {
                FileLogger = fileLogger;
                DiskOperationsEngine = diskOperationsEngine;
            }

            public void Dispose() => DiskOperationsEngine.Dispose();
        }
    }
}
