/*
 * Appends one-line diagnostic entries to a single log file in the user's local application data
 * folder. The folder and file path are created on first use. Every public method formats its text
 * and passes it to Write. Write makes sure the path exists, stamps the time, level, tag and
 * managed thread id, and appends under one shared lock. File size is checked only when the path is
 * first set up: a file over 5 MB is copied to a previous-log file and emptied, so at most two log
 * files exist.
 */
using System;
using System.IO;

namespace SysaTo.Core
{
    /// <summary>
    /// Centralised logger for RENVINO Voice diagnostics.
    ///
    /// Every entry is written to the log file as:
    ///   [timestamp]  [level]  [tag]  [thread]  message
    ///
    /// Levels: DBG  INF  WRN  ERR   HTTP
    /// </summary>
    public static class AppLogger
    {
        /// <summary>
        /// Serialises file appends across threads so that entries from concurrent callers stay
        /// whole lines.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Null until EnsureInitialised runs. Once it is set, a non-null value is what marks the
        /// logger as initialised.
        /// </summary>
        private static string? _logFilePath;
        private const  long   MaxLogSizeBytes = 5 * 1024 * 1024; // 5 MB

        public static string LogFilePath
        {
            // Reading the path starts initialisation, so a caller can show or open the file before
            // anything has been logged.
            get { EnsureInitialised(); return _logFilePath!; }
        }

        // ── Initialisation ────────────────────────────────────────────────────────

        private static void EnsureInitialised()
        {
            if (_logFilePath != null) return;

            var appData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SysaTo", "Logs");

            Directory.CreateDirectory(appData);
            _logFilePath = Path.Combine(appData, "sysato.log");

            // Rotate if the existing file is already too large; under the append lock, so an entry
            // from another thread waits for the truncation and a second caller finds it done.
            lock (_lock)
            {
                try
                {
                    // Rotation happens only here, once per process, so a long-running process can
                    // grow the file past the limit. For example, a 6 MB file found at start is
                    // copied over sysato-prev.log and the live file is emptied.
                    if (File.Exists(_logFilePath) &&
                        new FileInfo(_logFilePath).Length > MaxLogSizeBytes)
                    {
                        var prev = Path.Combine(appData, "sysato-prev.log");
                        File.Copy(_logFilePath, prev, overwrite: true);
                        // Truncating rather than deleting keeps the same path for every later
                        // append.
                        File.WriteAllText(_logFilePath, string.Empty);
                    }
                }
                catch { /* ignore rotation errors */ }
            }
        }

        // ── Public API ────────────────────────────────────────────────────────────

        public static void Debug  (string tag, string message) => Write("DBG",  tag, message);
        public static void Info   (string tag, string message) => Write("INF",  tag, message);
        public static void Warn   (string tag, string message) => Write("WRN",  tag, message);
        public static void Error  (string tag, string message) => Write("ERR",  tag, message);

        /// <summary>Logs a caught exception with its full stack trace.</summary>
        public static void Error(string tag, Exception ex, string? context = null)
        {
            // Builds "context — Type: message", then puts the stack trace and the inner
            // exception's type and message on following lines. Only one level of inner exception
            // is included.
            var sb = new System.Text.StringBuilder();
            if (context != null) sb.Append(context).Append(" — ");
            sb.Append(ex.GetType().Name).Append(": ").Append(ex.Message);
            if (ex.StackTrace != null)
                sb.AppendLine().Append(ex.StackTrace);
            if (ex.InnerException != null)
                sb.AppendLine().Append("  Inner: ")
                  .Append(ex.InnerException.GetType().Name)
                  .Append(": ").Append(ex.InnerException.Message);
            Write("ERR", tag, sb.ToString());
        }

        /// <summary>Logs an HTTP response (method, URL, status, optional body).</summary>
        public static void HttpResponse(string tag, string method, string url, int statusCode, string? body = null)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(method).Append(' ').Append(url).Append(" → ").Append(statusCode);
            if (body != null)
            {
                sb.AppendLine();
                // Bodies over 2,000 characters are cut. For example, a 5,000-character body logs
                // its first 2,000 characters followed by the truncation marker.
                sb.Append(body.Length > 2_000 ? body[..2_000] + "…(truncated)" : body);
            }
            Write("HTTP", tag, sb.ToString());
        }

        // ── Core writer ───────────────────────────────────────────────────────────

        private static void Write(string level, string tag, string message)
        {
            EnsureInitialised();
            var now    = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            var thread = System.Environment.CurrentManagedThreadId;
            var line   = $"[{now}] [{level}] [{tag}] (T{thread}) {message}{Environment.NewLine}";

            lock (_lock)
            {
                // AppendAllText opens and closes the file for every entry, so no file handle is
                // held between writes.
                try   { File.AppendAllText(_logFilePath!, line); }
                catch { /* never crash the app for a log write failure */ }
            }
        }
    }
}
