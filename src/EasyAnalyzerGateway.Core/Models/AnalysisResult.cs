/*
 * Carries one specimen's outcome: measured values keyed by test code, plus the codes that produced
 * no reportable value.
 */
using System;
using System.Collections.Generic;

namespace EasyAnalyzerGateway.Core.Models
{
    /// <summary>
    /// Результат анализа одного образца: код анализа → значение
    /// </summary>
    public class AnalysisResult
    {
        public string SpecimenId { get; set; }
        public string Uuid { get; set; }
        public DateTime AnalysisDateTime { get; set; }
        /// <summary>
        /// Dictionary keys are unique, so each test code appears at most once.
        /// </summary>
        public Dictionary<string, string> Results { get; set; } = new Dictionary<string, string>();
        public List<string> UnreportableCodes { get; set; } = new List<string>();
    }
}
