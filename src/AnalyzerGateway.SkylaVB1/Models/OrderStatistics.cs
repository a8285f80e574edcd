namespace AnalyzerGateway.SkylaVB1.Models
{
    /// <summary>
    /// Количество заказов в БД по статусам
    /// </summary>
    public class OrderStatistics
    {
        public int Total { get; set; }
        public int New { get; set; }
        public int Sent { get; set; }
        public int Acked { get; set; }
        public int Error { get; set; }
    }
}
