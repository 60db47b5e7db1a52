/*
 * The process-wide log. Initialise opens the writer once, and from then on every Log or SafeLog
 * call writes one line of time, severity and message to it and flushes at once. A lock serialises
 * the writes, since collectors log from pool threads and the IPC code from its own threads. Before
 * Initialise, or when the writer could not be opened, nothing is written and the caller goes on.
 */
using System;
using System.IO;

namespace Daybreak.Core
{
    public static class Lumberjack
    {
        public enum Severity
        {
            Spam,
            Verbose,
            Debug,
            Info,
            Warning,
            Error,
            Fatal
        }

        private static readonly object WriterLock = new object();

        /// <summary>
        /// Stays null until Initialise succeeds, which turns every write into a no-op.
        /// </summary>
        private static TextWriter _writer;

        /// <summary>
        /// Opens the log through the factory and records the version as the first line. A factory
        /// that throws, for example because the log's folder is missing, turns logging off.
        /// </summary>
        public static void Initialise(Func<TextWriter> writerFactory, string version)
        {
            TextWriter writer = null;
            try
            {
                writer = writerFactory();
            }
            catch (Exception)
            {
            }

            lock (WriterLock)
            {
                _writer = writer;
            }

            Log(Severity.Info, $"Log started, version {version}");
        }

        public static void Log(Severity severity, string message)
        {
            lock (WriterLock)
            {
                if (_writer == null)
                    return;

                _writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{severity}] {message}");
                _writer.Flush();
            }
        }

        /// <summary>
        /// Same as Log, but a failing write is swallowed, so threads that must not die on a log
        /// error can call it.
        /// </summary>
        public static void SafeLog(Severity severity, string message)
        {
            try
            {
                Log(severity, message);
            }
            catch (Exception)
            {
            }
        }
    }
}
