namespace EasyAnalyzerGateway.ClientNotifications.Api
{
    /// <summary>
    /// Уведомление сервера для клиента.
    /// </summary>
    public class ClientNotification
    {
        /// <summary>Идентификатор уведомления на сервере (возрастает).</summary>
        public long Id { get; set; }

        public string Title { get; set; } = "";

        public string Message { get; set; } = "";

        /// <summary>Время создания на сервере (текст; в БД приводится к "yyyy-MM-dd HH:mm:ss", если распознано).</summary>
        public string CreatedAt { get; set; } = "";
    }
}
