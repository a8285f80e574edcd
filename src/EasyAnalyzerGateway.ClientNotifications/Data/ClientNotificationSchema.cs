using System;
using System.Data.SQLite;
using System.Text.RegularExpressions;

namespace EasyAnalyzerGateway.ClientNotifications.Data
{
    /// <summary>
    /// Схема таблиц уведомлений: {prefix}_client_notifications и {prefix}_client_notifications_settings.
    /// </summary>
    public static class ClientNotificationSchema
    {
        private static readonly Regex PrefixPattern = new Regex("^[A-Za-z0-9_]+$");

        /// <summary>Идемпотентно создаёт таблицы уведомлений (если их ещё нет).</summary>
        public static void EnsureTables(SQLiteConnection connection, string prefix)
        {
            if (connection == null)
                throw new ArgumentNullException(nameof(connection));
            ValidatePrefix(prefix);

            using (var command = connection.CreateCommand())
            {
                command.CommandText = $@"
                    CREATE TABLE IF NOT EXISTS {prefix}_client_notifications (
                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                        server_id INTEGER NOT NULL UNIQUE,
                        title TEXT,
                        message TEXT,
                        created_at TEXT,
                        received_at TEXT,
                        read_at TEXT NULL
                    );
                    CREATE TABLE IF NOT EXISTS {prefix}_client_notifications_settings (
                        key TEXT PRIMARY KEY,
                        value TEXT
                    );";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>Префикс подставляется в имена таблиц, поэтому допускаются только буквы, цифры и '_'.</summary>
        internal static void ValidatePrefix(string prefix)
        {
            if (prefix == null || !PrefixPattern.IsMatch(prefix))
                throw new ArgumentException("Недопустимый префикс таблиц уведомлений: " + prefix, nameof(prefix));
        }
    }
}
