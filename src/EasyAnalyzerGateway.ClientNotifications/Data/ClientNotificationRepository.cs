using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using EasyAnalyzerGateway.ClientNotifications.Api;

namespace EasyAnalyzerGateway.ClientNotifications.Data
{
    /// <summary>
    /// Хранилище полученных уведомлений и последнего полученного идентификатора.
    /// Каждая операция открывает своё соединение, поэтому вызывать можно из разных потоков.
    /// </summary>
    public class ClientNotificationRepository
    {
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
        private const string LastServerIdKey = "last_server_id";

        private readonly IClientNotificationsDatabase _database;
        private readonly string _table;
        private readonly string _settingsTable;

        public ClientNotificationRepository(IClientNotificationsDatabase database, string prefix)
        {
            _database = database ?? throw new ArgumentNullException(nameof(database));
            // Table names go into the SQL text, because identifiers cannot be passed as
            // parameters.
            _table = prefix + "_client_notifications";
            _settingsTable = prefix + "_client_notifications_settings";
        }

        /// <summary>Сохраняет уведомление, если его ещё нет (по server_id). true — уведомление новое.</summary>
        public bool SaveIfNew(ClientNotification notification)
        {
            if (notification == null)
                throw new ArgumentNullException(nameof(notification));
            // ExecuteNonQuery returns 0 when INSERT OR IGNORE skips the row, so this is true only
            // for a row that was actually inserted. A parsable CreatedAt is rewritten in
            // TimeFormat. Otherwise the raw text is kept, and null becomes "".
            return Execute(c => c.ExecuteNonQuery(),
                $"INSERT OR IGNORE INTO {_table} (server_id, title, message, created_at, received_at, read_at) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, NULL);",
                notification.Id, notification.Title ?? "", notification.Message ?? "",
                DateTime.TryParse(notification.CreatedAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var createdAt)
                    ? createdAt.ToString(TimeFormat, CultureInfo.InvariantCulture) : notification.CreatedAt ?? "", Now()) > 0;
        }

        /// <summary>Последний полученный идентификатор уведомления (0, если ничего не получено).</summary>
        public long GetLastServerId()
        {
            var value = Execute(c => c.ExecuteScalar(), $"SELECT value FROM {_settingsTable} WHERE key = @p0;", LastServerIdKey);
            // With no settings row, ExecuteScalar gives null and Convert.ToString yields an empty
            // string. That, or any non-numeric value, makes this return 0.
            return long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var id) ? id : 0;
        }

        public void SetLastServerId(long serverId)
        {
            Execute(c => c.ExecuteNonQuery(), $"INSERT OR REPLACE INTO {_settingsTable} (key, value) VALUES (@p0, @p1);",
                LastServerIdKey, serverId.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Сохранённые уведомления, новые первыми (Id — идентификатор сервера;
        /// CreatedAt — время сервера, а если его нет — время получения).
        /// </summary>
        public List<ClientNotification> GetHistory()
        {
            return Execute(c =>
            {
                var list = new List<ClientNotification>();
                using (var reader = c.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        list.Add(new ClientNotification
                        {
                            Id = reader.GetInt64(0),
                            Title = reader.IsDBNull(1) ? "" : reader.GetString(1),
                            Message = reader.IsDBNull(2) ? "" : reader.GetString(2),
                            CreatedAt = reader.IsDBNull(3) ? "" : reader.GetString(3)
                        });
                    }
                }
                return list;
            }, $"SELECT server_id, title, message, COALESCE(NULLIF(created_at, ''), received_at) FROM {_table} ORDER BY id DESC;");
        }

        /// <summary>Отмечает все сохранённые уведомления прочитанными; возвращает число отмеченных.</summary>
        public int MarkAllRead()
        {
            // Rows that already have read_at keep their first read time, and only newly marked
            // rows are counted.
            return Execute(c => c.ExecuteNonQuery(), $"UPDATE {_table} SET read_at = @p0 WHERE read_at IS NULL;", Now());
        }

        /// <summary>Число сохранённых, но ещё не просмотренных уведомлений (кнопка и значок в трее).</summary>
        public int CountPendingVisualUnread()
        {
            return Convert.ToInt32(Execute(c => c.ExecuteScalar(), $"SELECT COUNT(*) FROM {_table} WHERE read_at IS NULL;"),
                CultureInfo.InvariantCulture);
        }

        /// <summary>Открывает соединение и выполняет команду с параметрами @p0, @p1, …</summary>
        private T Execute<T>(Func<SQLiteCommand, T> run, string sql, params object[] parameters)
        {
            using (var connection = _database.GetConnection())
            {
                using (var command = new SQLiteCommand(sql, connection))
                {
                    // Parameter names are positional, so the order of the arguments must match
                    // @p0, @p1, … in the SQL.
                    for (var i = 0; i < parameters.Length; i++)
                        command.Parameters.AddWithValue("@p" + i, parameters[i]);
                    return run(command);
                }
            }
        }

        /// <summary>
        /// Local time in the same format SaveIfNew normalizes server times to, so history shows one
        /// format.
        /// </summary>
        private static string Now() => DateTime.Now.ToString(TimeFormat, CultureInfo.InvariantCulture);
    }
}
