/*
 * Formats log entries as single text records, appends the full inner-exception chain and its stack
 * traces, and queues each record with its timestamp on a DiskOperationsEngine. FileLoggerProvider
 * gives each category its own engine and logger, so an engine receives only that category's
 * records.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Lib.NetExtension.Extensions;
using Microsoft.Extensions.Logging;

namespace Common.Core.Logging.File
{
    internal sealed class FileLogger : ILogger
    {
        private const string LogLineSeparator = "|";
        private const string LogLineDateEntry = "{date}";
        private const string LogLineTimeEntry = "{time}";
        private const string LogLineSeverityEntry = "{severity}";
        private const string LogLineSourceEntry = "{source}";
        private const string LogLineMessageEntry = "{message}";
        private const string DefaultDateFormat = "yyyy-MM-dd";
        private const string DefaultTimeFormat = "HH:mm:ss.ffff";
        /// <summary>
        /// Expands to "{date} {time}|{severity}|{source}|{message}"; FormatLine swaps each
        /// placeholder for its value.
        /// </summary>
        private const string LogLineFormat = LogLineDateEntry + " " + LogLineTimeEntry + LogLineSeparator + LogLineSeverityEntry + LogLineSeparator + LogLineSourceEntry + LogLineSeparator + LogLineMessageEntry;

        private readonly DiskOperationsEngine _engine;
        private readonly string _context;

        public FileLogger(DiskOperationsEngine engine, string context)
        {
            _engine = engine;
            _context = context;
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, System.Exception exception, System.Func<TState, System.Exception, string> formatter)
        {
            var      recordTime = System.DateTime.Now;
            var      line       = FormatLine(recordTime, logLevel, formatter(state, exception));
            if (exception != null)
            {
                var exceptions = new List<System.Exception>();
                // Walks from the outer exception inward. For an exception A wrapping B, the
                // summary " A: text << B: text" is appended right after the message. The stack
                // traces follow in the same order, separated by a marker line, with null traces
                // written as empty strings.
                for (var x = exception; x != null; x = x.InnerException)
                {
                    exceptions.Add(x);
                }

                line += string.Join(" << ", exceptions.Select(x=>$" {x.GetType()}: {x.Message}")); 
                var detail = string.Join("\r\n   <<<<<<<<<\r\n", exceptions.Select(x=>x.StackTrace??""));
                line += System.Environment.NewLine + "Stack trace:" + System.Environment.NewLine + detail;
            }
            _engine.Enqueue(recordTime, line);
        }

        private string FormatLine(System.DateTime recordTime, LogLevel logLevel, string message)
        {
            var sb = new StringBuilder(LogLineFormat);
            sb.Replace(LogLineDateEntry, recordTime.ToString(DefaultDateFormat));
            sb.Replace(LogLineTimeEntry, recordTime.ToString(DefaultTimeFormat));
            sb.Replace(LogLineSeverityEntry, logLevel.ToString());
            sb.Replace(LogLineSourceEntry, _context);
            // The message goes in last, so placeholder-like text inside it is left as written.
            sb.Replace(LogLineMessageEntry, message);
            return sb.ToString();
        }

        public bool IsEnabled(LogLevel logLevel) => true;

        /// <summary>
        /// No scope support: callers receive null.
        /// </summary>
        public System.IDisposable? BeginScope<TState>(TState state) => null;
    }
}
