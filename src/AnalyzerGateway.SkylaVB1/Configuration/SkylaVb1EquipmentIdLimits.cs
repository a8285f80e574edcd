namespace AnalyzerGateway.SkylaVB1.Configuration
{
    /// <summary>
    /// Длина строки после ключа equipment_id (без префикса «equipment_id=»).
    /// </summary>
    public static class SkylaVb1EquipmentIdLimits
    {
        /// <summary>
        /// Keep HintText in step with these bounds, because the hint spells out both numbers.
        /// </summary>
        public const int MinLength = 5;
        public const int MaxLength = 128;
        /// <summary>Подсказка в скобках под полем кода оборудования.</summary>
        public const string HintText = "(5-128 символов: A-Z, a-z, 0-9, -, _)";
    }
}
