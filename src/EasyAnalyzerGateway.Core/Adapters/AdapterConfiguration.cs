namespace EasyAnalyzerGateway.Core.Adapters
{
    /// <summary>
    /// Общие настройки адаптера: оборудование, адрес адаптера (HL7/MLLP), БД и логи.
    /// Сериализуется в JSON (JavaScriptSerializer), поэтому все свойства открыты на чтение и запись.
    /// </summary>
    public class AdapterConfiguration
    {
        public string EquipmentId { get; set; }
        public string AdapterHost { get; set; }
        public int AdapterPort { get; set; }
        public string DatabasePath { get; set; }
        public int LogRetentionDays { get; set; }
        public int TimeoutMs { get; set; }
        public string SendingApplication { get; set; }

        /// <summary>Сохранять результаты анализов в БД (экран настроек его не меняет).</summary>
        public bool EnableDatabaseLogging { get; set; } = true;
    }
}
