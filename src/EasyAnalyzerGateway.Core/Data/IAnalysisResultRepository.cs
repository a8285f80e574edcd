/*
 * Declares how analysis results are saved and listed, plus the flat row type used when listing
 * them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EasyAnalyzerGateway.Core.Models;

namespace EasyAnalyzerGateway.Core.Data
{
    public interface IAnalysisResultRepository
    {
        Task SaveAnalysisResultAsync(AnalysisResult result, string patientId, string equipmentId,
            string rawMessage, string hl7Message, string ackStatus);

        /// <summary>Сохранённые результаты, новые первыми.</summary>
        Task<List<StoredAnalysisResult>> GetRecentResultsAsync(int limit);
    }

    /// <summary>
    /// Строка таблицы результатов для просмотра базы данных
    /// </summary>
    public class StoredAnalysisResult
    {
        /// <summary>
        /// Holds DateTime.MinValue when the stored time could not be parsed.
        /// </summary>
        public DateTime AnalysisDateTime { get; set; }
        public string SpecimenId { get; set; }
        /// <summary>
        /// The flattened code=value text written on save, not a parsed dictionary.
        /// </summary>
        public string Results { get; set; }
        public string RawMessage { get; set; }
        public string Hl7Message { get; set; }
    }
}
