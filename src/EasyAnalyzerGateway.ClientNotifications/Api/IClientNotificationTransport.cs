using System.Threading.Tasks;

namespace EasyAnalyzerGateway.ClientNotifications.Api
{
    /// <summary>
    /// Получение уведомлений с сервера.
    /// </summary>
    public interface IClientNotificationTransport
    {
        /// <summary>
        /// Возвращает следующее уведомление с идентификатором больше <paramref name="afterId"/>
        /// или null, если новых уведомлений нет.
        /// </summary>
        Task<ClientNotification> GetNextAsync(long afterId, string clientVersion);
    }
}
