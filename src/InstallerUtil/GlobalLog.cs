/*
 * Writes log entries to standard output, one line each, tagged with the level in brackets and
 * optionally prefixed by a source name and suffixed with an exception's message. Every public
 * overload funnels into Write, which runs string.Format only when format arguments are passed.
 */
using System;

namespace Installer.InstallerUtil
{
    /// <summary>
    /// The installer's log: each entry is one line on standard output.
    /// </summary>
    public static class GlobalLog
    {
        public enum LogLevel
        {
            Trace,
            Debug,
            Information,
            Warning,
            /// <summary>
            /// Warn sits beside Warning as a separate member, and each prints its own name, so
            /// callers get "[Warn]" or "[Warning]" depending on which they pick.
            /// </summary>
            Warn,
            Error,
        }

        public static void Log(LogLevel level, string format, params object[] args)
        {
            Write(level, null, null, format, args);
        }

        public static void Log(LogLevel level, Exception exception, string format, params object[] args)
        {
            Write(level, null, exception, format, args);
        }

        /// <summary>
        /// No arguments are passed on, so the message is written verbatim, braces included.
        /// </summary>
        public static void Log(string source, LogLevel level, string message)
        {
            Write(level, source, null, message);
        }

        public static void LogInfo(string format, params object[] args)
        {
            Write(LogLevel.Information, null, null, format, args);
        }

        public static void LogError(string format, params object[] args)
        {
            Write(LogLevel.Error, null, null, format, args);
        }

        public static void LogError(Exception exception, string format, params object[] args)
        {
            Write(LogLevel.Error, null, exception, format, args);
        }

        /// <summary>
        /// Writes one entry. The message is formatted only when arguments are given, since messages can hold braces.
        /// </summary>
        private static void Write(LogLevel level, string source, Exception exception, string format, params object[] args)
        {
            // With arguments, any brace that is not part of a placeholder makes string.Format
            // throw FormatException. For example, Log(LogLevel.Error, "{0} failed", "copy") gives
            // "[Error] copy failed".
            var message = args.Length > 0 ? string.Format(format, args) : format;
            var sourcePrefix = source == null ? string.Empty : source + ": ";
            // Only the exception's Message is added, with no type, stack trace or inner
            // exceptions: "[Error] Setup: copy failed (Access denied)".
            var exceptionSuffix = exception == null ? string.Empty : " (" + exception.Message + ")";
            Console.WriteLine($"[{level}] {sourcePrefix}{message}{exceptionSuffix}");
        }
    }
}
