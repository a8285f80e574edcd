/*
 * Defines the logging contract that the polling service uses for warnings and for errors with
 * codes.
 */
using System;

namespace EasyAnalyzerGateway.ClientNotifications.Logging
{
    /// <summary>
    /// Журнал модуля уведомлений.
    /// </summary>
    public interface IClientNotificationLog
    {
        void Warning(string message);

        void Error(string message, Exception exception, string errorCode);
    }
}
