/*
 * Adapts the notification log interface to two delegates supplied by the host application; when a
 * delegate is null, the matching call does nothing.
 */
using System;

namespace EasyAnalyzerGateway.ClientNotifications.Logging
{
    /// <summary>
    /// Журнал уведомлений, передающий записи в делегаты приложения (например, в ErrorLogger).
    /// </summary>
    public class DelegateClientNotificationLog : IClientNotificationLog
    {
        private readonly Action<string> _warning;
        private readonly Action<string, Exception, string> _error;

        public DelegateClientNotificationLog(Action<string> warning, Action<string, Exception, string> error)
        {
            _warning = warning;
            _error = error;
        }

        public void Warning(string message) => _warning?.Invoke(message);

        public void Error(string message, Exception exception, string errorCode) => _error?.Invoke(message, exception, errorCode);
    }
}
