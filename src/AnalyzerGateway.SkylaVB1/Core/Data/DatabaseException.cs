/*
 * Holds a database failure together with its context: a required error code, the SQL text, a
 * preformatted parameter string and the database file path, plus the usual message and inner
 * exception. GetExtendedMessage joins these into one multi-line text for logging.
 */
using System;

namespace AnalyzerGateway.SkylaVB1.Core.Data
{
    /// <summary>
    /// Ошибка работы с базой данных: код ошибки, SQL-запрос, его параметры и путь к БД.
    /// </summary>
    public class DatabaseException : Exception
    {
        public string ErrorCode { get; }

        public string SqlQuery { get; }

        public string SqlParameters { get; }

        public string DatabasePath { get; }

        public DatabaseException(string errorCode, string message, string sqlQuery, string sqlParameters, string databasePath, Exception innerException)
            : base(message, innerException)
        {
            // Only the error code is mandatory; a null code throws here, while query, parameters
            // and path may be null.
            ErrorCode = errorCode ?? throw new ArgumentNullException(nameof(errorCode));
            SqlQuery = sqlQuery;
            SqlParameters = sqlParameters;
            DatabasePath = databasePath;
        }

        /// <summary>Возвращает сообщение с кодом ошибки и контекстом SQL.</summary>
        public string GetExtendedMessage()
        {
            // Each optional part is added on its own line only when non-empty, so with just a code
            // and message the result is the single line "[code] message".
            string text = "[" + ErrorCode + "] " + Message;
            if (!string.IsNullOrEmpty(SqlQuery))
                text += "\nSQL: " + SqlQuery;
            if (!string.IsNullOrEmpty(SqlParameters))
                text += "\nParameters: " + SqlParameters;
            if (!string.IsNullOrEmpty(DatabasePath))
                text += "\nDatabase: " + DatabasePath;
            if (InnerException != null)
                text += "\nInner Exception: " + InnerException.Message;
            return text;
        }
    }
}
