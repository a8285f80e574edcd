/*
 * Error code strings, each "VB1Err" followed by three digits, grouped by area: serial port,
 * parsing and ASTM acknowledgement, buffer, adapter, database, configuration and port restart, and
 * the order workflow.
 */
namespace AnalyzerGateway.SkylaVB1.Constants
{
    public static class SkylaVb1ErrorCodes
    {
        public const string COM_PORT_NOT_FOUND = "VB1Err001";
        public const string COM_PORT_OPEN_FAILED = "VB1Err002";
        public const string COM_PORT_ERROR = "VB1Err003";
        public const string COM_DATA_RECEIVED_ERROR = "VB1Err004";
        public const string PARSE_ERROR = "VB1Err005";
        public const string ASTM_ACK_SEND_FAILED = "VB1Err006";
        public const string BUFFER_OVERFLOW = "VB1Err007";
        public const string ADAPTER_OFFLINE = "VB1Err008";
        public const string ADAPTER_SEND_FAILED = "VB1Err009";
        public const string DATABASE_INIT_FAILED = "VB1Err010";
        public const string DATABASE_SAVE_FAILED = "VB1Err011";

        /// <summary>
        /// The workflow group runs from 014 to 021, while 012 and 013 are declared further down.
        /// The highest number in use is 021, not the code on the last line.
        /// </summary>
        public const string WORKFLOW_EMPTY_QUEUE = "VB1Err014";
        public const string WORKFLOW_POLL_FAILED = "VB1Err015";
        public const string WORKFLOW_SEND_ORDER_FAILED = "VB1Err016";
        public const string WORKFLOW_DB_SAVE_ORDER = "VB1Err017";
        public const string WORKFLOW_DB_GET_ORDER = "VB1Err018";
        public const string WORKFLOW_DB_UPDATE_STATUS = "VB1Err019";
        public const string WORKFLOW_ASTM_PARSE = "VB1Err020";
        public const string WORKFLOW_COM_SEND = "VB1Err021";

        public const string CONFIG_LOAD_FAILED = "VB1Err012";
        public const string PORT_RESTART_FAILED = "VB1Err013";
    }
}
