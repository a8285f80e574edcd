/*
 * Creates the two SQLite tables used by the notification module, with the given prefix prepended
 * to both table names.
 */
using System.Data.SQLite;

namespace EasyAnalyzerGateway.ClientNotifications.Data
{
    /// <summary>
    /// Схема таблиц уведомлений: {prefix}_client_notifications и {prefix}_client_notifications_settings.
    /// </summary>
    public static class ClientNotificationSchema
    {
        /// <summary>Идемпотентно создаёт таблицы уведомлений (если их ещё нет).</summary>
        public static void EnsureTables(SQLiteConnection connection, string prefix)
        {
            using (var command = connection.CreateCommand())
            {
                // The UNIQUE constraint on server_id allows only one row per server notification.
                // Both statements run in one command, and IF NOT EXISTS makes repeated calls
                // harmless but never changes the columns of an existing table.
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
    }
}
