namespace EasyAnalyzerGateway.ClientNotifications.Configuration
{
    /// <summary>
    /// Настройки приложения, нужные для опроса уведомлений сервера.
    /// </summary>
    public interface IClientNotificationAppConfiguration
    {
        /// <summary>Включён ли опрос уведомлений.</summary>
        bool NotificationsEnabled { get; }

        /// <summary>Интервал опроса в секундах (сервис ограничивает его диапазоном 15–3600).</summary>
        int NotificationsPollingIntervalSeconds { get; }
    }
}
