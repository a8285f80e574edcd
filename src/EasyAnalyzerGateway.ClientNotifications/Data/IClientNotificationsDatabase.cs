using System.Data.SQLite;

namespace EasyAnalyzerGateway.ClientNotifications.Data
{
    /// <summary>
    /// Доступ к базе данных приложения для хранения уведомлений.
    /// </summary>
    public interface IClientNotificationsDatabase
    {
        /// <summary>Возвращает открытое соединение; освобождает его вызывающий код.</summary>
        SQLiteConnection GetConnection();
    }
}
