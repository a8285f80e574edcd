using System.Collections.Generic;

namespace EasyAnalyzerGateway.Core.Configuration
{
    /// <summary>
    /// Проверка конфигурации адаптера
    /// </summary>
    public interface IConfigurationValidator
    {
        ValidationResult Validate();
    }

    /// <summary>
    /// Результат проверки: признак корректности и список ошибок
    /// </summary>
    public class ValidationResult
    {
        public bool IsValid { get; set; }
        public List<string> Errors { get; set; } = new List<string>();
    }
}
