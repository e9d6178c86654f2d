using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Common.Core.Properties;
using Common.Define.Services;

namespace Common.Core.Logging.File
{
    /// <summary>
    /// Appends the lines of one category, in order, to a file a day in the folder
    /// ("category_yyyy-MM-dd.log"). The writing runs on a thread of its own; Dispose writes out
    /// what is still queued, then closes the file.
    /// </summary>
    internal sealed class DiskOperationsEngine : IDisposable
    {
        private readonly string _folder;
        private readonly string _categoryName;
        private readonly BlockingCollection<(DateTime RecordTime, string Line)> _queue = new();
        private readonly Thread _writerThread;
        private StreamWriter? _writer;
        private DateTime _fileDate;

        public DiskOperationsEngine(string folder, string categoryName)
        {
            _folder = folder;
            _categoryName = categoryName;
            _writerThread = new Thread(WriteQueuedLines) { IsBackground = true, Name = $"Log writer {categoryName}" };
            _writerThread.Start();
        }

        public void Enqueue(DateTime recordTime, string line)
        {
            try
            {
                _queue.Add((recordTime, line));
            }
            catch (InvalidOperationException)
            {
                // The engine is disposed: the line is ignored.
            }
        }

        private void WriteQueuedLines()
        {
            foreach (var (recordTime, line) in _queue.GetConsumingEnumerable())
            {
                if (recordTime.Date != _fileDate)
                {
                    _writer?.Dispose();
                    _fileDate = recordTime.Date;
                    _writer = OpenFile(Path.Combine(_folder, $"{_categoryName}_{_fileDate:yyyy-MM-dd}.log"));
                }

                _writer?.WriteLine(line);
                if (_queue.Count == 0) _writer?.Flush();
            }

            _writer?.Dispose();
        }

        /// <summary>
        /// A file that can't be opened is reported once; its lines are lost until the next day's file.
        /// </summary>
        private StreamWriter? OpenFile(string path)
        {
            try
            {
                Directory.CreateDirectory(_folder);
                return new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                UnhandledExceptionSink.RegisterException(
                    new InvalidOperationException(string.Format(Resources.DiskOperationsEngine_OpenFile_Cannot_open_log_file, path), e),
                    this,
                    null,
                    null);
                return null;
            }
        }

        public void Dispose()
        {
            _queue.CompleteAdding();
            _writerThread.Join();
        }
    }
}
