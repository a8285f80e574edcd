/*
 * Checks a SkylaVB1 configuration supplied at construction and collects every problem into one
 * list instead of stopping at the first, then returns that list with a validity flag.
 */
using EasyAnalyzerGateway.Core.Configuration;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace AnalyzerGateway.SkylaVB1.Configuration
{
    public class SkylaVb1ConfigValidator : IConfigurationValidator
    {
        private readonly SkylaVb1Configuration _config;

        public SkylaVb1ConfigValidator(SkylaVb1Configuration config)
        {
            _config = config;
        }

        // Разрешены только буквы, цифры, дефис и подчёркивание — 5–128 символов
        private static readonly Regex EquipmentIdRegex = new Regex(
            "^[A-Za-z0-9_-]{5,128}$",
            RegexOptions.Compiled);

        public ValidationResult Validate()
        {
            var errors = new List<string>();

            // Valid ports are 1 to 65535 inclusive, so 0 and negative values fail.
            if (_config.AnalyzerPort <= 0 || _config.AnalyzerPort > 65535)
                errors.Add("Порт анализатора должен быть от 1 до 65535");

            // The else-if chain gives at most one message per equipment ID, checked as missing,
            // then wrong length, then bad characters; for example "AB-1" fails the length check
            // and never reaches the regex.
            if (string.IsNullOrWhiteSpace(_config.EquipmentId))
                errors.Add("Код оборудования не указан");
            else if (_config.EquipmentId.Length < SkylaVb1EquipmentIdLimits.MinLength ||
                     _config.EquipmentId.Length > SkylaVb1EquipmentIdLimits.MaxLength)
                errors.Add("Код оборудования должен быть от 5 до 128 символов");
            else if (!EquipmentIdRegex.IsMatch(_config.EquipmentId))
                errors.Add("Код оборудования содержит недопустимые символы " +
                           "(разрешены только A-Z, a-z, 0-9, -, _)");

            // Only checks that the URL is present, not its format.
            if (string.IsNullOrWhiteSpace(_config.ServerBaseUrl))
                errors.Add("URL сервера не указан");

            if (_config.AdapterPort <= 0 || _config.AdapterPort > 65535)
                errors.Add("Порт адаптера должен быть от 1 до 65535");

            // IsValid is true only when no message was added; Errors keeps the messages in check
            // order.
            return new ValidationResult
            {
                IsValid = errors.Count == 0,
                Errors = errors
            };
        }
    }
}
