namespace EasyAnalyzerGateway.Core.Models
{
    public enum AckStatus
    {
        Accepted,
        Rejected,
        Error
    }

    /// <summary>
    /// Итог отправки HL7 в адаптер: статус ACK (MSA-1), его control id (MSA-2) и текст
    /// </summary>
    public class SendResult
    {
        public bool Success { get; set; }
        public AckStatus Status { get; set; }
        public string Message { get; set; }
        public string RawAck { get; set; }
        public string AckControlId { get; set; }
    }
}
