/*
 * Default connection settings and limits for the gateway: server and adapter endpoints, analyzer
 * port, polling intervals with their lower and upper bounds, timeouts and wait times in
 * milliseconds, a record cap, and the status strings kept with orders in SQLite.
 */
namespace AnalyzerGateway.SkylaVB1.Constants
{
    public static class SkylaVb1Constants
    {
        public const string DEFAULT_SERVER_BASE_URL = "http://203.0.113.10:2233";
        public const string DEFAULT_ADAPTER_HOST = "203.0.113.10";
        public const int DEFAULT_ADAPTER_PORT = 5067;
        public const int DEFAULT_ANALYZER_PORT = 5068;
        public const int DEFAULT_POLLING_INTERVAL_SECONDS = 30;
        public const int DEFAULT_CONNECTION_TIMEOUT_MS = 30000;
        public const int MAX_DATABASE_RECORDS = 100;
        /// <summary>
        /// The default of 30 seconds lies inside this 5 to 300 range.
        /// </summary>
        public const int MIN_POLLING_INTERVAL_SECONDS = 5;
        public const int MAX_POLLING_INTERVAL_SECONDS = 300;
        /// <summary>Показывать ли блок уведомлений в интерфейсе.</summary>
        public const bool DEFAULT_NOTIFICATIONS_ENABLED = true;
        /// <summary>Интервал опроса уведомлений, сек.</summary>
        public const int DEFAULT_NOTIFICATIONS_POLLING_INTERVAL_SECONDS = 60;
        /// <summary>
        /// The notifications default of 60 seconds lies inside this 15 to 3600 range.
        /// </summary>
        public const int MIN_NOTIFICATIONS_POLLING_INTERVAL_SECONDS = 15;
        public const int MAX_NOTIFICATIONS_POLLING_INTERVAL_SECONDS = 3600;
        /// <summary>
        /// Unlike the polling values, these two waits are in milliseconds: 500 and 2000.
        /// </summary>
        public const int ENQ_WAIT_MS = 500;
        public const int ACK_WAIT_MS = 2000;

        /// <summary>Локальные статусы заказа в SQLite.</summary>
        public const string STATUS_NEW = "NEW";
        public const string STATUS_SENT = "SENT";
        public const string STATUS_ACKED = "ACKED";
        public const string STATUS_ERROR = "ERROR";
    }
}
