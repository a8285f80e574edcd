namespace AnalyzerGateway.SkylaVB1.Models
{
    /// <summary>
    /// Ответ сервера: успех, HTTP-код, данные и сообщение
    /// </summary>
    public class ServerResponse<T>
    {
        public bool IsSuccess { get; set; }
        public int StatusCode { get; set; }
        public T Data { get; set; }
        public string Message { get; set; }
    }
}
