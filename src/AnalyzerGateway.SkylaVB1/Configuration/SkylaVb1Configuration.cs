using System;
using System.IO;
using AnalyzerGateway.SkylaVB1.Constants;
using EasyAnalyzerGateway.Core.Adapters;
using EasyAnalyzerGateway.ClientNotifications.Configuration;

// JSON-настройки читаются без внешних зависимостей (System.Web.Extensions).

namespace AnalyzerGateway.SkylaVB1.Configuration
{
    /// <summary>
    /// Конфигурация адаптера SKYLA VB1.
    /// Реализует <see cref="IClientNotificationAppConfiguration"/> — интерфейс
    /// настроек уведомлений об изменении статуса заявок.
    /// </summary>
    public class SkylaVb1Configuration : AdapterConfiguration, IClientNotificationAppConfiguration
    {
        /// <summary>URL сервера для отправки RequestPost</summary>
        public string ServerBaseUrl { get; set; } = SkylaVb1Constants.DEFAULT_SERVER_BASE_URL;

        /// <summary>TCP порт для подключения анализатора</summary>
        public int AnalyzerPort { get; set; } = SkylaVb1Constants.DEFAULT_ANALYZER_PORT;

        /// <summary>Интервал опроса сервера на новые заявки (в секундах)</summary>
        public int PollingIntervalSeconds { get; set; } = SkylaVb1Constants.DEFAULT_POLLING_INTERVAL_SECONDS;

        // --- Уведомления об изменении статуса заявок (настройки уведомлений) ---

        public bool NotificationsEnabled { get; set; } = SkylaVb1Constants.DEFAULT_NOTIFICATIONS_ENABLED;

        public int NotificationsPollingIntervalSeconds { get; set; } = SkylaVb1Constants.DEFAULT_NOTIFICATIONS_POLLING_INTERVAL_SECONDS;

        public SkylaVb1Configuration()
        {
            AnalyzerPort = SkylaVb1Constants.DEFAULT_ANALYZER_PORT;
            DatabasePath = "data/skylavb1.db";
            AdapterHost = SkylaVb1Constants.DEFAULT_ADAPTER_HOST;
            AdapterPort = SkylaVb1Constants.DEFAULT_ADAPTER_PORT;
            ServerBaseUrl = SkylaVb1Constants.DEFAULT_SERVER_BASE_URL;
            PollingIntervalSeconds = SkylaVb1Constants.DEFAULT_POLLING_INTERVAL_SECONDS;
            LogRetentionDays = 90;

            // Уведомления об изменении статуса заявок включены по умолчанию.
            NotificationsEnabled = SkylaVb1Constants.DEFAULT_NOTIFICATIONS_ENABLED;
            NotificationsPollingIntervalSeconds = SkylaVb1Constants.DEFAULT_NOTIFICATIONS_POLLING_INTERVAL_SECONDS;
        }
    }

    /// <summary>
    /// Менеджер конфигурации SKYLA VB1.
    /// </summary>
    public static class SkylaVb1ConfigurationManager
    {
        private const string ConfigFileName = "skylavb1_config.json";

        // System.Web.Script.Serialization.JavaScriptSerializer исключает внешние
        // зависимости (System.Text.Json / System.Net.Http.Json).
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer Serializer =
            new System.Web.Script.Serialization.JavaScriptSerializer();

        public static string GetConfigFilePath()
        {
            // Путь относительно рабочей директории адаптера, а не домашней директории.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigFileName);
        }

        public static bool ConfigFileExists()
        {
            return File.Exists(GetConfigFilePath());
        }

        public static SkylaVb1Configuration LoadConfiguration()
        {
            string configFilePath = GetConfigFilePath();

            if (!File.Exists(configFilePath))
                return null;

            // Непарсящийся/битый конфиг считаем отсутствующим.
            try
            {
                string jsonString = File.ReadAllText(configFilePath, System.Text.Encoding.UTF8);
                return Serializer.Deserialize<SkylaVb1Configuration>(jsonString);
            }
            catch
            {
                return null;
            }
        }

        public static void SaveConfiguration(SkylaVb1Configuration config)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            string configFilePath = GetConfigFilePath();
            string jsonString = Serializer.Serialize(config);

            File.WriteAllText(configFilePath, jsonString, System.Text.Encoding.UTF8);
        }
    }
}
