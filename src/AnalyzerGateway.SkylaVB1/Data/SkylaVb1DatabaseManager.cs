/*
 * Opens SQLite connections through the base DatabaseManager and creates the tables that the order
 * repository and the notification queue use. Every creation statement uses IF NOT EXISTS, so it
 * can run at each start and in each repository constructor. The path is kept so DatabaseException
 * can report it. An explicit interface method hands the notification code connections to the same
 * database.
 */
using System;
using System.Data.SQLite;
using EasyAnalyzerGateway.ClientNotifications.Data;
using EasyAnalyzerGateway.Core.Data;

namespace AnalyzerGateway.SkylaVB1.Data
{
    /// <summary>
    /// Менеджер базы данных для адаптера SKYLA VB1.
    /// Реализует <see cref="IClientNotificationsDatabase"/> — интерфейс уведомлений
    /// об изменении статуса заявок.
    /// </summary>
    public class SkylaVb1DatabaseManager : DatabaseManager, IClientNotificationsDatabase
    {
        private readonly string _dbPath;

        /// <summary>Путь к файлу базы данных (для диагностики и сообщений об ошибках).</summary>
        public string DatabasePath => _dbPath;

        /// <summary>
        /// The path is passed to the base constructor before the null check here runs.
        /// </summary>
        public SkylaVb1DatabaseManager(string dbPath) : base(dbPath)
        {
            _dbPath = dbPath ?? throw new ArgumentNullException(nameof(dbPath));
        }

        // IClientNotificationsDatabase: открыть соединение с БД.
        SQLiteConnection IClientNotificationsDatabase.GetConnection() => base.GetConnection();

        /// <summary>
        /// Declared with new, so it hides the base method. A call through a DatabaseManager
        /// reference runs only the base initialization and skips the order tables.
        /// </summary>
        public new void InitializeDatabase()
        {
            base.InitializeDatabase();
            EnsureOrdersTables();
        }

        /// <summary>
        /// Идемпотентно создаёт таблицы заявок и уведомлений (если их ещё нет).
        /// </summary>
        public void EnsureOrdersTables()
        {
            // Opens and disposes its own connection, so it can be called before any other database
            // work.
            using (var connection = base.GetConnection())
            {
                CreateOrdersTables(connection);
            }
        }

        private void CreateOrdersTables(SQLiteConnection connection)
        {
            // urit_id INTEGER PRIMARY KEY is the row key, and it is the conflict target of the
            // repository's INSERT OR REPLACE.
            ExecuteNonQuery(connection, @"
                CREATE TABLE IF NOT EXISTS skylavb1_orders (
                    urit_id INTEGER PRIMARY KEY,
                    uuid TEXT NOT NULL,
                    version TEXT,
                    request_date TEXT,
                    name_of_animal TEXT,
                    name_of_owner TEXT,
                    birth_date TEXT,
                    gender TEXT,
                    age TEXT,
                    weight TEXT,
                    status TEXT NOT NULL,
                    hl7_message TEXT,
                    added_at DATETIME NOT NULL,
                    updated_at DATETIME,
                    sent_at DATETIME,
                    acked_at DATETIME,
                    error_message TEXT
                );");

            ExecuteNonQuery(connection, "CREATE INDEX IF NOT EXISTS idx_skylavb1_orders_uuid ON skylavb1_orders(uuid);");
            ExecuteNonQuery(connection, "CREATE INDEX IF NOT EXISTS idx_skylavb1_orders_status ON skylavb1_orders(status);");
            // The descending added_at index serves both the oldest-first queue and cleanup and the
            // newest-first paging.
            ExecuteNonQuery(connection, "CREATE INDEX IF NOT EXISTS idx_skylavb1_orders_added_at ON skylavb1_orders(added_at DESC);");

            // There is no unique key on urit_id and test_code, so duplicates are avoided only by
            // the repository deleting old rows before inserting.
            ExecuteNonQuery(connection, @"
                CREATE TABLE IF NOT EXISTS skylavb1_order_tests (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    urit_id INTEGER NOT NULL,
                    test_code TEXT NOT NULL,
                    sequence_number INTEGER,
                    FOREIGN KEY (urit_id) REFERENCES skylavb1_orders(urit_id) ON DELETE CASCADE
                );");

            // Таблицы очереди уведомлений (skylavb1_client_notifications + _settings).
            ClientNotificationSchema.EnsureTables(connection, "skylavb1");
        }

        /// <summary>Выполняет SQL-команду, не возвращающую данных, по переданному соединению.</summary>
        private static void ExecuteNonQuery(SQLiteConnection connection, string sql)
        {
            // The command is disposed here, but the connection stays open for the caller, which
            // owns it.
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }
    }
}
