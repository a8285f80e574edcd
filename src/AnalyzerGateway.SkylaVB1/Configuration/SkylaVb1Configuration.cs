using System;
using System.IO;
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
        public string ServerBaseUrl { get; set; } = "http://203.0.113.10:2233";

        /// <summary>TCP порт для подключения анализатора</summary>
        public int AnalyzerPort { get; set; } = 5068;

        /// <summary>Интервал опроса сервера на новые заявки (в секундах)</summary>
        public int PollingIntervalSeconds { get; set; } = 30;

        // --- Уведомления об изменении статуса заявок (настройки уведомлений) ---

        public bool NotificationsEnabled { get; set; } = true;

        public int NotificationsPollingIntervalSeconds { get; set; } = 60;

        public SkylaVb1Configuration()
        {
            AnalyzerPort = 5068;
            DatabasePath = "data/skylavb1.db";
            AdapterHost = "203.0.113.10";
            AdapterPort = 5067;
            ServerBaseUrl = "http://203.0.113.10:2233";
            PollingIntervalSeconds = 30;
            LogRetentionDays = 90;

            // Уведомления об изменении статуса заявок включены по умолчанию.
            NotificationsEnabled = true;
            NotificationsPollingIntervalSeconds = 60;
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
