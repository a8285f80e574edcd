/*
 * Stores analysis results in the SQLite table created by DatabaseManager and reads them back
 * newest first. Each save opens its own connection. In one transaction it inserts the row and
 * deletes every row outside the 100 highest ids, so at most 100 rows remain after each save. Both
 * methods do their database work on the thread pool and open a fresh connection per call.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using EasyAnalyzerGateway.Core.Models;

namespace EasyAnalyzerGateway.Core.Data
{
    /// <summary>
    /// Результаты анализов в SQLite; хранятся последние 100 записей.
    /// </summary>
    public class AnalysisResultRepository : IAnalysisResultRepository
    {
        private const int MaxRecords = 100;
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        private readonly DatabaseManager _databaseManager;

        public AnalysisResultRepository(DatabaseManager databaseManager)
        {
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
        }

        public Task SaveAnalysisResultAsync(AnalysisResult result, string patientId, string equipmentId,
            string rawMessage, string hl7Message, string ackStatus)
        {
            if (result == null)
                throw new ArgumentNullException(nameof(result));

            // Flattened into one text column, with reported values in dictionary enumeration order
            // before unreportable codes: GLU=5.4 and CRP=12 plus unreportable KET become "GLU=5.4;
            // CRP=12; KET=---".
            var results = string.Join("; ", result.Results.Select(r => $"{r.Key}={r.Value}")
                .Concat(result.UnreportableCodes.Select(c => $"{c}=---")));

            // The argument check and the flattening run synchronously, so a null result throws
            // before any task is returned, while database errors surface through the returned
            // task.
            return Task.Run(() =>
            {
                using (var connection = _databaseManager.GetConnection())
                using (var transaction = connection.BeginTransaction())
                {
                    using (var command = new SQLiteCommand(@"
                        INSERT INTO analysis_results
                        (specimen_id, uuid, patient_id, equipment_id, analysis_datetime, results, raw_message, hl7_message, ack_status, created_at)
                        VALUES (@specimen_id, @uuid, @patient_id, @equipment_id, @analysis_datetime, @results, @raw_message, @hl7_message, @ack_status, @created_at);",
                        connection, transaction))
                    {
                        // Null strings are written as SQL NULL, so these columns read back as
                        // null.
                        command.Parameters.AddWithValue("@specimen_id", (object)result.SpecimenId ?? DBNull.Value);
                        command.Parameters.AddWithValue("@uuid", (object)result.Uuid ?? DBNull.Value);
                        command.Parameters.AddWithValue("@patient_id", (object)patientId ?? DBNull.Value);
                        command.Parameters.AddWithValue("@equipment_id", (object)equipmentId ?? DBNull.Value);
                        // Times are stored as invariant text in TimeFormat so
                        // GetRecentResultsAsync can parse them back with the same pattern.
                        command.Parameters.AddWithValue("@analysis_datetime", result.AnalysisDateTime.ToString(TimeFormat, CultureInfo.InvariantCulture));
                        command.Parameters.AddWithValue("@results", results);
                        command.Parameters.AddWithValue("@raw_message", (object)rawMessage ?? DBNull.Value);
                        command.Parameters.AddWithValue("@hl7_message", (object)hl7Message ?? DBNull.Value);
                        command.Parameters.AddWithValue("@ack_status", (object)ackStatus ?? DBNull.Value);
                        command.Parameters.AddWithValue("@created_at", DateTime.Now.ToString(TimeFormat, CultureInfo.InvariantCulture));
                        command.ExecuteNonQuery();
                    }

                    // Keeps the 100 rows with the highest ids: with 101 rows present after the
                    // insert, the row with the lowest id is deleted. Because this runs inside the
                    // transaction, the insert and the trim commit or roll back together.
                    using (var cleanup = new SQLiteCommand(
                        "DELETE FROM analysis_results WHERE id NOT IN (SELECT id FROM analysis_results ORDER BY id DESC LIMIT @max);",
                        connection, transaction))
                    {
                        cleanup.Parameters.AddWithValue("@max", MaxRecords);
                        cleanup.ExecuteNonQuery();
                    }

                    transaction.Commit();
                }
            });
        }

        /// <summary>
        /// Returns up to limit rows, highest id first, which means the most recently saved rows
        /// come first.
        /// </summary>
        public Task<List<StoredAnalysisResult>> GetRecentResultsAsync(int limit)
        {
            return Task.Run(() =>
            {
                var list = new List<StoredAnalysisResult>();
                using (var connection = _databaseManager.GetConnection())
                using (var command = new SQLiteCommand(
                    "SELECT analysis_datetime, specimen_id, results, raw_message, hl7_message FROM analysis_results ORDER BY id DESC LIMIT @limit;",
                    connection))
                {
                    command.Parameters.AddWithValue("@limit", limit);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A null or malformed stored time leaves analysisTime at
                            // DateTime.MinValue instead of throwing.
                            DateTime.TryParseExact(reader.IsDBNull(0) ? null : reader.GetString(0), TimeFormat,
                                CultureInfo.InvariantCulture, DateTimeStyles.None, out var analysisTime);
                            list.Add(new StoredAnalysisResult
                            {
                                AnalysisDateTime = analysisTime,
                                SpecimenId = reader.IsDBNull(1) ? null : reader.GetString(1),
                                Results = reader.IsDBNull(2) ? null : reader.GetString(2),
                                RawMessage = reader.IsDBNull(3) ? null : reader.GetString(3),
                                Hl7Message = reader.IsDBNull(4) ? null : reader.GetString(4)
                            });
                        }
                    }
                }
                return list;
            });
        }
    }
}
