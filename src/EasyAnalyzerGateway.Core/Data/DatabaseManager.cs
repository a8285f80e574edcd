/*
 * Opens SQLite connections to one file path and creates the analysis results table. The table
 * exists only after InitializeDatabase has run. Running it again does no harm, because the table
 * is created only if it is absent.
 */
using System;
using System.Data.SQLite;
using System.IO;

namespace EasyAnalyzerGateway.Core.Data
{
    /// <summary>
    /// Базовый менеджер SQLite: открывает соединение (создавая папку и файл) и создаёт таблицу результатов анализов.
    /// </summary>
    public class DatabaseManager
    {
        private readonly string _databasePath;

        public DatabaseManager(string dbPath)
        {
            _databasePath = dbPath ?? throw new ArgumentNullException(nameof(dbPath));
        }

        /// <summary>Открытое соединение; вызывающий его закрывает.</summary>
        public SQLiteConnection GetConnection()
        {
            // The parent folder is created on every call. A relative path is resolved against the
            // current directory, and a path with no parent folder skips this step.
            var directory = Path.GetDirectoryName(Path.GetFullPath(_databasePath));
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            var connection = new SQLiteConnection("Data Source=" + _databasePath);
            connection.Open();
            return connection;
        }

        public void InitializeDatabase()
        {
            using (var connection = GetConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
                    CREATE TABLE IF NOT EXISTS analysis_results (
                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                        specimen_id TEXT,
                        uuid TEXT,
                        patient_id TEXT,
                        equipment_id TEXT,
                        analysis_datetime TEXT,
                        results TEXT,
                        raw_message TEXT,
                        hl7_message TEXT,
                        ack_status TEXT,
                        created_at TEXT NOT NULL
                    );";
                command.ExecuteNonQuery();
            }
        }
    }
}
