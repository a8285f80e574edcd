/*
 * Appends timestamped error and warning entries to one log file per day and removes old files at
 * startup. Every public method passes its data to Write. Write formats an entry as time, level,
 * optional code, equipment id and message, then adds any exception or details on the following
 * lines. Failures while writing or cleaning up are swallowed, so logging never interrupts the
 * caller.
 */
using System;
using System.IO;
using System.Text;
using EasyAnalyzerGateway.Core.Models;

namespace EasyAnalyzerGateway.Core.Logging
{
    /// <summary>
    /// Журнал ошибок: строки с временем, уровнем, кодом и кодом оборудования
    /// в файлах &lt;logDirectory&gt;/&lt;prefix&gt;_&lt;yyyy-MM-dd&gt;.log. Никогда не бросает исключений.
    /// </summary>
    public class ErrorLogger
    {
        /// <summary>
        /// Static, so all instances in the process serialize their file appends, including
        /// instances writing to the same directory.
        /// </summary>
        private static readonly object FileLock = new object();

        private readonly string _equipmentId;
        private readonly string _logDirectory;
        private readonly int _retentionDays;
        private readonly string _filePrefix;

        public ErrorLogger(string equipmentId, string logDirectory, int retentionDays, string filePrefix)
        {
            _equipmentId = equipmentId ?? "UNKNOWN";
            // A null directory becomes "logs". A relative directory such as "logs" is placed under
            // the application base directory, not the current directory.
            _logDirectory = Path.IsPathRooted(logDirectory ?? "logs")
                ? logDirectory
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, logDirectory ?? "logs");
            _retentionDays = retentionDays;
            _filePrefix = string.IsNullOrWhiteSpace(filePrefix) ? "log" : filePrefix;
            // Old files are pruned only here, once per instance.
            DeleteOldLogs();
        }

        public void LogError(string message, string errorCode) =>
            Write("ERROR", errorCode, message, null, null);

        public void LogError(string message, Exception exception, string errorCode) =>
            Write("ERROR", errorCode, message, exception, null);

        public void LogError(string message, Exception exception, string errorCode, string port) =>
            Write("ERROR", errorCode, message, exception, "Port: " + port);

        public void LogError(string message, SendResult sendResult, string specimenId, string host, int port, byte[] hl7Message, string errorCode)
        {
            var details = new StringBuilder();
            details.Append($"Specimen: {specimenId}; Adapter: {host}:{port}");
            if (sendResult != null)
                details.Append($"; Status: {sendResult.Status}; Ack: {sendResult.Message}; AckControlId: {sendResult.AckControlId}");
            // Carriage returns become line feeds, so each HL7 segment of the ACK and of the
            // message appears on its own line in the file.
            if (sendResult?.RawAck != null)
                details.Append(Environment.NewLine).Append("ACK: ").Append(sendResult.RawAck.Replace('\r', '\n'));
            if (hl7Message != null)
                details.Append(Environment.NewLine).Append("HL7: ").Append(Encoding.UTF8.GetString(hl7Message).Replace('\r', '\n'));
            Write("ERROR", errorCode, message, null, details.ToString());
        }

        public void LogWarning(string message) => Write("WARNING", null, message, null, null);

        public void LogWarning(string message, string errorCode) => Write("WARNING", errorCode, message, null, null);

        private void Write(string level, string errorCode, string message, Exception exception, string details)
        {
            try
            {
                var line = new StringBuilder();
                // The entry starts with the time in the pattern yyyy-MM-dd HH:mm:ss.fff, followed
                // by [ERROR] [code] [equipment] message; the code bracket is dropped when the code
                // is null or empty.
                line.Append($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}]");
                if (!string.IsNullOrEmpty(errorCode))
                    line.Append($" [{errorCode}]");
                line.Append($" [{_equipmentId}] {message}");
                if (exception != null)
                    line.Append(Environment.NewLine).Append(exception);
                if (!string.IsNullOrEmpty(details))
                    line.Append(Environment.NewLine).Append(details);
                line.Append(Environment.NewLine);

                lock (FileLock)
                {
                    Directory.CreateDirectory(_logDirectory);
                    // The file name takes the current date at write time, so entries move to a new
                    // file after midnight.
                    File.AppendAllText(Path.Combine(_logDirectory, $"{_filePrefix}_{DateTime.Now:yyyy-MM-dd}.log"), line.ToString(), Encoding.UTF8);
                }
            }
            catch
            {
                // Журнал не должен ронять приложение
            }
        }

        private void DeleteOldLogs()
        {
            if (_retentionDays <= 0)
                return;
            try
            {
                if (!Directory.Exists(_logDirectory))
                    return;
                foreach (var file in Directory.GetFiles(_logDirectory, _filePrefix + "_*.log"))
                {
                    // A file is deleted when it was last written more than retentionDays ago. With
                    // 7, a file untouched for eight days is removed and one written yesterday
                    // stays. Zero or negative retention keeps every file.
                    if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-_retentionDays))
                        File.Delete(file);
                }
            }
            catch
            {
                // Журнал не должен ронять приложение
            }
        }
    }
}
