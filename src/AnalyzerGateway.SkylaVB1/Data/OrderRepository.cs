/*
 * Stores analyzer orders and their ordered test codes in two SQLite tables, and reads them back as
 * RequestPost objects. Each public method opens its own connection from the shared database
 * manager. Saving runs cleanup, the order upsert and the rewrite of test rows inside one
 * transaction. List methods first select matching urit_id values and then load each order through
 * GetOrderByUritIdAsync, so every listed order costs a separate lookup. Other exceptions are
 * rolled back where a transaction exists and wrapped in DatabaseException with an error code, the
 * SQL text, its parameters and the database path, while DatabaseException instances pass through
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Threading.Tasks;
using AnalyzerGateway.SkylaVB1.Constants;
using AnalyzerGateway.SkylaVB1.Core.Data;
using AnalyzerGateway.SkylaVB1.Models;

namespace AnalyzerGateway.SkylaVB1.Data
{
    /// <summary>
    /// Репозиторий для работы с заявками SKYLA VB1
    /// </summary>
    public class OrderRepository : IOrderRepository
    {
        private readonly SkylaVb1DatabaseManager _databaseManager;

        public OrderRepository(SkylaVb1DatabaseManager databaseManager)
        {
            // Creating the repository runs the table creation, which uses IF NOT EXISTS, so the
            // tables exist before the first query whether or not InitializeDatabase was called.
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
            // Обеспечиваем создание таблиц заявок.
            _databaseManager.EnsureOrdersTables();
        }

        /// <summary>Форматирует параметры SQL как строку name=value через запятую.</summary>
        private static string FormatSqlParameters(SQLiteCommand command)
        {
            // Returns "none" for a command without parameters. Null and DBNull values print as
            // name=NULL, and strings over 100 characters are cut to their first 100 and marked
            // truncated. Every other value goes through string.Format. For example, a
            // 250-character HL7 text appears as @hl7_message='<first 100 characters>...'
            // (truncated).
            if (command.Parameters == null || command.Parameters.Count == 0) return "none";
            var parts = new System.Text.StringBuilder();
            foreach (SQLiteParameter p in command.Parameters)
            {
                if (parts.Length > 0) parts.Append(", ");
                var v = p.Value;
                if (v == null || v == DBNull.Value)
                    parts.Append(p.ParameterName + "=NULL");
                else if (v is string s && s.Length > 100)
                    parts.Append(p.ParameterName + "='" + s.Substring(0, 100) + "...' (truncated)");
                else
                    parts.Append(string.Format("{0}={1}", p.ParameterName, v));
            }
            return parts.ToString();
        }

        /// <summary>
        /// Saves the order as NEW and replaces its test list. Cleanup, upsert, deletion of old
        /// tests and insertion of new tests either all commit or all roll back.
        /// </summary>
        public async Task SaveOrderAsync(RequestPost order)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            // Сохраняем параметры SQL до блока try для использования в DatabaseException
            string sqlParams = "";

            // The connection and transaction are opened outside the try, so a failure there
            // reaches the caller unwrapped and with nothing to roll back.
            using (var connection = _databaseManager.GetConnection())
            {
                using (var transaction = connection.BeginTransaction())
                {
                    // Cleanup runs first on the same transaction, so removing the oldest order and
                    // inserting this one commit or roll back together.
                    try
                    {
                        // Очистка старых заявок
                        await CleanOldOrdersIfNeededAsync(connection, transaction);

                        // Вставка заявки
                        using (var command = new SQLiteCommand(@"
                INSERT OR REPLACE INTO skylavb1_orders 
                (urit_id, uuid, version, request_date, name_of_animal, name_of_owner,
                 birth_date, gender, age, weight, status, hl7_message, added_at, updated_at)
                VALUES 
                (@urit_id, @uuid, @version, @request_date, @name_of_animal, @name_of_owner,
                 @birth_date, @gender, @age, @weight, @status, @hl7_message, @added_at, @updated_at);",
                            connection, transaction))
                        {
                            // INSERT OR REPLACE keyed on urit_id replaces an existing row whole.
                            // Its status goes back to NEW and both timestamps become now. sent_at,
                            // acked_at and error_message are not listed in the insert, so they are
                            // left NULL.
                            command.Parameters.AddWithValue("@urit_id", order.UritId);
                            // uuid is NOT NULL in the schema, so a missing value is stored as an
                            // empty string. version, request_date and the two names do the same,
                            // while the optional fields below are stored as SQL NULL.
                            command.Parameters.AddWithValue("@uuid", order.Uuid ?? "");
                            command.Parameters.AddWithValue("@version", order.Version ?? "");
                            command.Parameters.AddWithValue("@request_date", order.RequestDate ?? "");
                            command.Parameters.AddWithValue("@name_of_animal", order.NameOfAnimal ?? "");
                            command.Parameters.AddWithValue("@name_of_owner", order.NameOfOwner ?? "");
                            command.Parameters.AddWithValue("@birth_date", (object)order.BirthDate ?? DBNull.Value);
                            command.Parameters.AddWithValue("@gender", (object)order.Gender ?? DBNull.Value);
                            command.Parameters.AddWithValue("@age", (object)order.Age ?? DBNull.Value);
                            command.Parameters.AddWithValue("@weight", (object)order.Weight ?? DBNull.Value);
                            // The status is NEW on every save whatever order.Status holds, so a
                            // saved or resaved order re-enters the GetNewOrdersAsync queue.
                            command.Parameters.AddWithValue("@status", SkylaVb1Constants.STATUS_NEW);
                            command.Parameters.AddWithValue("@hl7_message", (object)order.Hl7Message ?? DBNull.Value);
                            // Local time is used here. added_at decides both which row cleanup
                            // removes first and the order of the NEW queue.
                            command.Parameters.AddWithValue("@added_at", DateTime.Now);
                            command.Parameters.AddWithValue("@updated_at", DateTime.Now);

                            // The parameter text is captured here because the command is disposed
                            // before the catch block runs.
                            sqlParams = FormatSqlParameters(command);
                            await Task.Run(() => command.ExecuteNonQuery());
                        }

                        // Удаление старых назначений тестов
                        using (var deleteCommand = new SQLiteCommand(
                            "DELETE FROM skylavb1_order_tests WHERE urit_id = @urit_id;",
                            connection, transaction))
                        {
                            // Old test rows are deleted explicitly before reinsertion, so resaving
                            // an order never piles up duplicate test codes. The table has no
                            // unique key that would stop that, and this step does not rely on the
                            // foreign-key cascade.
                            deleteCommand.Parameters.AddWithValue("@urit_id", order.UritId);
                            await Task.Run(() => deleteCommand.ExecuteNonQuery());
                        }

                        // Вставка назначений тестов
                        if (order.ResearchRequest != null && order.ResearchRequest.Count > 0)
                        {
                            // sequence_number starts at 1 and follows list order, which
                            // GetOrderByUritIdAsync restores with ORDER BY. For example, a list
                            // [X, Y] becomes rows (X, 1) and (Y, 2).
                            int sequence = 1;
                            foreach (var testCode in order.ResearchRequest)
                            {
                                using (var testCommand = new SQLiteCommand(@"
                            INSERT INTO skylavb1_order_tests (urit_id, test_code, sequence_number)
                            VALUES (@urit_id, @test_code, @sequence_number);",
                                    connection, transaction))
                                {
                                    testCommand.Parameters.AddWithValue("@urit_id", order.UritId);
                                    testCommand.Parameters.AddWithValue("@test_code", testCode);
                                    testCommand.Parameters.AddWithValue("@sequence_number", sequence);
                                    await Task.Run(() => testCommand.ExecuteNonQuery());
                                    sequence++;
                                }
                            }
                        }

                        // Commit happens only after every step succeeds. A null or empty
                        // ResearchRequest still commits the order, with no test rows.
                        transaction.Commit();
                    }
                    catch (DatabaseException)
                    {
                        // A DatabaseException, such as one from cleanup, is rethrown as is after
                        // rollback, so it keeps its own code and SQL.
                        transaction.Rollback();
                        throw;
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        // Other failures are wrapped with the save-order code. The SQL text and
                        // parameters attached are those of the order INSERT whichever step failed,
                        // and sqlParams is still empty if the failure came before it was
                        // formatted.
                        throw new DatabaseException(
                            SkylaVb1ErrorCodes.WORKFLOW_DB_SAVE_ORDER,
                            $"DB error while saving order. uritId={order.UritId}, uuid={order.Uuid ?? "null"}",
                            @"
                INSERT OR REPLACE INTO skylavb1_orders 
                (urit_id, uuid, version, request_date, name_of_animal, name_of_owner,
                 birth_date, gender, age, weight, status, hl7_message, added_at, updated_at)
                VALUES 
                (@urit_id, @uuid, @version, @request_date, @name_of_animal, @name_of_owner,
                 @birth_date, @gender, @age, @weight, @status, @hl7_message, @added_at, @updated_at);",
                            sqlParams,
                            _databaseManager.DatabasePath,
                            ex);
                    }
                }
            }
        }

        /// <summary>
        /// Loads one order with its tests, or returns null when no row has this urit_id.
        /// </summary>
        public async Task<RequestPost> GetOrderByUritIdAsync(long uritId)
        {
            try
            {
                using (var connection = _databaseManager.GetConnection())
                {
                    using (var command = new SQLiteCommand(@"
                        SELECT urit_id, uuid, version, request_date, name_of_animal, name_of_owner,
                               birth_date, gender, age, weight, status, hl7_message
                        FROM skylavb1_orders
                        WHERE urit_id = @urit_id;",
                        connection))
                    {
                        command.Parameters.AddWithValue("@urit_id", uritId);

                        // ExecuteReader runs on a worker thread via Task.Run, and rows are then
                        // advanced with ReadAsync.
                        using (var reader = await Task.Run(() => command.ExecuteReader()))
                        {
                            if (await reader.ReadAsync())
                            {
                                // NULL text columns map to null, except status, which falls back
                                // to NEW. ResearchRequest starts as an empty list, so callers get
                                // a non-null list even for an order without tests.
                                var order = new RequestPost
                                {
                                    UritId = reader.GetInt64(0),
                                    Uuid = reader.IsDBNull(1) ? null : reader.GetString(1),
                                    Version = reader.IsDBNull(2) ? null : reader.GetString(2),
                                    RequestDate = reader.IsDBNull(3) ? null : reader.GetString(3),
                                    NameOfAnimal = reader.IsDBNull(4) ? null : reader.GetString(4),
                                    NameOfOwner = reader.IsDBNull(5) ? null : reader.GetString(5),
                                    BirthDate = reader.IsDBNull(6) ? null : reader.GetString(6),
                                    Gender = reader.IsDBNull(7) ? null : reader.GetString(7),
                                    Age = reader.IsDBNull(8) ? null : reader.GetString(8),
                                    Weight = reader.IsDBNull(9) ? null : reader.GetString(9),
                                    Status = reader.IsDBNull(10) ? SkylaVb1Constants.STATUS_NEW : reader.GetString(10),
                                    Hl7Message = reader.IsDBNull(11) ? null : reader.GetString(11),
                                    ResearchRequest = new List<string>()
                                };

                                // The test query runs on the same connection while the order
                                // reader is still open, and returns the codes in their saved
                                // sequence.
                                using (var testsCommand = new SQLiteCommand(@"
                                    SELECT test_code FROM skylavb1_order_tests 
                                    WHERE urit_id = @urit_id 
                                    ORDER BY sequence_number ASC;",
                                    connection))
                                {
                                    testsCommand.Parameters.AddWithValue("@urit_id", uritId);
                                    using (var testsReader = await Task.Run(() => testsCommand.ExecuteReader()))
                                    {
                                        while (await testsReader.ReadAsync())
                                        {
                                            order.ResearchRequest.Add(testsReader.GetString(0));
                                        }
                                    }
                                }

                                return order;
                            }
                        }
                    }
                }

                return null;
            }
            catch (DatabaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Only uritId is bound in this query, so the parameter text is built by hand
                // instead of from a command.
                string sqlParams = "@urit_id=" + uritId;
                throw new DatabaseException(
                    SkylaVb1ErrorCodes.WORKFLOW_DB_GET_ORDER,
                    $"DB error while getting order by uritId. uritId={uritId}",
                    "SELECT urit_id, uuid, version, request_date, name_of_animal, name_of_owner, birth_date, gender, age, weight, status, hl7_message FROM skylavb1_orders WHERE urit_id = @urit_id;",
                    sqlParams,
                    _databaseManager.DatabasePath,
                    ex);
            }
        }

        /// <summary>
        /// Selects the ids of NEW orders, oldest added_at first, and then loads each one in full.
        /// An order that vanishes between the two steps comes back null and is skipped. The result
        /// is an empty list when nothing is NEW.
        /// </summary>
        public async Task<List<RequestPost>> GetNewOrdersAsync()
        {
            try
            {
                var orders = new List<RequestPost>();

                using (var connection = _databaseManager.GetConnection())
                {
                    using (var command = new SQLiteCommand(@"
                        SELECT urit_id FROM skylavb1_orders
                        WHERE status = @status
                        ORDER BY added_at ASC;",
                        connection))
                    {
                        command.Parameters.AddWithValue("@status", SkylaVb1Constants.STATUS_NEW);

                        using (var reader = await Task.Run(() => command.ExecuteReader()))
                        {
                            while (await reader.ReadAsync())
                            {
                                long uritId = reader.GetInt64(0);
                                // Each lookup opens its own connection while this reader stays
                                // open. A DatabaseException from it passes through the catch below
                                // unchanged.
                                var order = await GetOrderByUritIdAsync(uritId);
                                if (order != null)
                                    orders.Add(order);
                            }
                        }
                    }
                }

                return orders;
            }
            catch (DatabaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The status parameter is written out by hand here to match the NEW value bound
                // above.
                string sqlParams = "@status=NEW";
                throw new DatabaseException(
                    SkylaVb1ErrorCodes.WORKFLOW_DB_GET_ORDER,
                    "DB error while getting new orders",
                    "SELECT urit_id FROM skylavb1_orders WHERE status = @status ORDER BY added_at ASC;",
                    sqlParams,
                    _databaseManager.DatabasePath,
                    ex);
            }
        }

        /// <summary>
        /// Sets status, updated_at and error_message. error_message is overwritten on every call,
        /// so passing null clears an earlier error. SENT also stamps sent_at, ACKED also stamps
        /// acked_at, and any other status changes only the three base columns.
        /// </summary>
        public async Task UpdateOrderStatusAsync(long uritId, string status, string errorMessage = null)
        {
            try
            {
                using (var connection = _databaseManager.GetConnection())
                {
                    string sql = @"
                        UPDATE skylavb1_orders 
                        SET status = @status, 
                            updated_at = @updated_at,
                            error_message = @error_message";

                    // For example, status SENT yields "... error_message = @error_message, sent_at
                    // = @sent_at WHERE urit_id = @urit_id;".
                    if (status == SkylaVb1Constants.STATUS_SENT)
                        sql += ", sent_at = @sent_at";
                    else if (status == SkylaVb1Constants.STATUS_ACKED)
                        sql += ", acked_at = @acked_at";

                    sql += " WHERE urit_id = @urit_id;";

                    using (var command = new SQLiteCommand(sql, connection))
                    {
                        command.Parameters.AddWithValue("@status", status);
                        command.Parameters.AddWithValue("@updated_at", DateTime.Now);
                        command.Parameters.AddWithValue("@error_message", (object)errorMessage ?? DBNull.Value);
                        command.Parameters.AddWithValue("@urit_id", uritId);

                        // These branches have to stay in step with the SQL built above, so each
                        // timestamp placeholder has a matching parameter.
                        if (status == SkylaVb1Constants.STATUS_SENT)
                            command.Parameters.AddWithValue("@sent_at", DateTime.Now);
                        else if (status == SkylaVb1Constants.STATUS_ACKED)
                            command.Parameters.AddWithValue("@acked_at", DateTime.Now);

                        // The affected-row count is ignored, so an unknown urit_id updates nothing
                        // and raises no error.
                        await Task.Run(() => command.ExecuteNonQuery());
                    }
                }
            }
            catch (DatabaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The recorded SQL is the base UPDATE without the optional timestamp column, even
                // when one was added.
                string sqlParams = $"@urit_id={uritId}, @status={status}, @error_message={errorMessage ?? "null"}";
                throw new DatabaseException(
                    SkylaVb1ErrorCodes.WORKFLOW_DB_UPDATE_STATUS,
                    $"DB error while updating order status. uritId={uritId}, status={status}",
                    @"UPDATE skylavb1_orders SET status = @status, updated_at = @updated_at, error_message = @error_message WHERE urit_id = @urit_id;",
                    sqlParams,
                    _databaseManager.DatabasePath,
                    ex);
            }
        }

        /// <summary>
        /// Counts all orders and each of four statuses in one aggregate pass. Rows with any other
        /// status count only in Total. For example, rows NEW, SENT and ERROR give Total 3, New 1,
        /// Sent 1, Acked 0, Error 1.
        /// </summary>
        public async Task<OrderStatistics> GetStatisticsAsync()
        {
            try
            {
                using (var connection = _databaseManager.GetConnection())
                {
                    using (var command = new SQLiteCommand(@"
                        SELECT 
                            COUNT(*) as total,
                            SUM(CASE WHEN status = @new THEN 1 ELSE 0 END) as new_count,
                            SUM(CASE WHEN status = @sent THEN 1 ELSE 0 END) as sent_count,
                            SUM(CASE WHEN status = @acked THEN 1 ELSE 0 END) as acked_count,
                            SUM(CASE WHEN status = @error THEN 1 ELSE 0 END) as error_count
                        FROM skylavb1_orders;",
                        connection))
                    {
                        command.Parameters.AddWithValue("@new", SkylaVb1Constants.STATUS_NEW);
                        command.Parameters.AddWithValue("@sent", SkylaVb1Constants.STATUS_SENT);
                        command.Parameters.AddWithValue("@acked", SkylaVb1Constants.STATUS_ACKED);
                        command.Parameters.AddWithValue("@error", SkylaVb1Constants.STATUS_ERROR);

                        using (var reader = await Task.Run(() => command.ExecuteReader()))
                        {
                            if (await reader.ReadAsync())
                            {
                                // On an empty table COUNT(*) is 0 but each SUM is NULL, which the
                                // IsDBNull checks turn into 0.
                                return new OrderStatistics
                                {
                                    Total = reader.GetInt32(0),
                                    New = reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
                                    Sent = reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                                    Acked = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                                    Error = reader.IsDBNull(4) ? 0 : reader.GetInt32(4)
                                };
                            }
                        }
                    }
                }

                // Zero counts are returned if the reader yields no row.
                return new OrderStatistics();
            }
            catch (DatabaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DatabaseException(
                    SkylaVb1ErrorCodes.WORKFLOW_DB_GET_ORDER,
                    "DB error while getting order statistics",
                    "SELECT COUNT(*), SUM(CASE WHEN status='NEW' THEN 1 ELSE 0 END), ... FROM skylavb1_orders;",
                    "none",
                    _databaseManager.DatabasePath,
                    ex);
            }
        }

        /// <summary>
        /// Returns one page of full orders, newest added_at first. Page numbers start at 1.
        /// </summary>
        public async Task<List<RequestPost>> GetAllOrdersAsync(int page, int pageSize)
        {
            try
            {
                var orders = new List<RequestPost>();

                using (var connection = _databaseManager.GetConnection())
                {
                    string sql = @"
                        SELECT urit_id FROM skylavb1_orders
                        ORDER BY added_at DESC
                        LIMIT @pageSize OFFSET @offset;";

                    // For example, page 3 with pageSize 20 gives offset 40, which returns rows 41
                    // to 60.
                    int offset = (page - 1) * pageSize;

                    using (var command = new SQLiteCommand(sql, connection))
                    {
                        command.Parameters.AddWithValue("@pageSize", pageSize);
                        command.Parameters.AddWithValue("@offset", offset);

                        using (var reader = await Task.Run(() => command.ExecuteReader()))
                        {
                            while (await reader.ReadAsync())
                            {
                                long uritId = reader.GetInt64(0);
                                // As in GetNewOrdersAsync, each order is loaded through a separate
                                // lookup with its own connection.
                                var order = await GetOrderByUritIdAsync(uritId);
                                if (order != null)
                                    orders.Add(order);
                            }
                        }
                    }
                }

                return orders;
            }
            catch (DatabaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                string sqlParams = $"@pageSize={pageSize}, @offset={(page - 1) * pageSize}";
                throw new DatabaseException(
                    SkylaVb1ErrorCodes.WORKFLOW_DB_GET_ORDER,
                    $"DB error while getting all orders. page={page}, pageSize={pageSize}",
                    "SELECT urit_id FROM skylavb1_orders ORDER BY added_at DESC LIMIT @pageSize OFFSET @offset;",
                    sqlParams,
                    _databaseManager.DatabasePath,
                    ex);
            }
        }

        public async Task<int> GetTotalOrdersCountAsync()
        {
            try
            {
                using (var connection = _databaseManager.GetConnection())
                {
                    using (var command = new SQLiteCommand("SELECT COUNT(*) FROM skylavb1_orders;", connection))
                    {
                        var result = await Task.Run(() => command.ExecuteScalar());
                        // Convert.ToInt32 turns the boxed scalar into an int, and a null scalar
                        // gives 0.
                        return result != null ? Convert.ToInt32(result) : 0;
                    }
                }
            }
            catch (DatabaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DatabaseException(
                    SkylaVb1ErrorCodes.WORKFLOW_DB_GET_ORDER,
                    "DB error while getting total orders count",
                    "SELECT COUNT(*) FROM skylavb1_orders;",
                    "none",
                    _databaseManager.DatabasePath,
                    ex);
            }
        }

        /// <summary>
        /// Runs on the caller's connection and transaction, so its deletes commit or roll back with
        /// the save. When the table holds MAX_DATABASE_RECORDS or more rows, it deletes exactly one
        /// order, the one with the earliest added_at, together with its tests. The count is taken
        /// before the caller's insert and does not check whether that insert will replace an
        /// existing row.
        /// </summary>
        private async Task CleanOldOrdersIfNeededAsync(SQLiteConnection connection, SQLiteTransaction transaction)
        {
            try
            {
                int count;
                using (var countCommand = new SQLiteCommand("SELECT COUNT(*) FROM skylavb1_orders;", connection, transaction))
                {
                    count = await Task.Run(() => Convert.ToInt32(countCommand.ExecuteScalar()));
                }

                if (count >= SkylaVb1Constants.MAX_DATABASE_RECORDS)
                {
                    // Tests are deleted first because their subquery looks up the current oldest
                    // order. Deleting the order first would make the subquery match the next
                    // oldest order instead.
                    using (var deleteTestsCommand = new SQLiteCommand(@"
                        DELETE FROM skylavb1_order_tests 
                        WHERE urit_id = (
                            SELECT urit_id FROM skylavb1_orders 
                            ORDER BY added_at ASC 
                            LIMIT 1
                        );", connection, transaction))
                    {
                        await Task.Run(() => deleteTestsCommand.ExecuteNonQuery());
                    }

                    using (var deleteOrderCommand = new SQLiteCommand(@"
                        DELETE FROM skylavb1_orders 
                        WHERE urit_id = (
                            SELECT urit_id FROM skylavb1_orders 
                            ORDER BY added_at ASC 
                            LIMIT 1
                        );", connection, transaction))
                    {
                        await Task.Run(() => deleteOrderCommand.ExecuteNonQuery());
                    }
                }
            }
            catch (DatabaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // SaveOrderAsync catches this after rollback and rethrows it unchanged.
                throw new DatabaseException(
                    SkylaVb1ErrorCodes.WORKFLOW_DB_SAVE_ORDER,
                    "DB error while cleaning old orders",
                    "SELECT COUNT(*) FROM skylavb1_orders; DELETE FROM skylavb1_orders WHERE urit_id = (SELECT urit_id FROM skylavb1_orders ORDER BY added_at ASC LIMIT 1);",
                    "none",
                    _databaseManager.DatabasePath,
                    ex);
            }
        }
    }
}
