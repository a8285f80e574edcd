/*
 * Holds one order as received from the server; the workflow keys it by UritId, writes Uuid,
 * NameOfAnimal, BirthDate and Gender into the ASTM patient record, and turns ResearchRequest into
 * the panel code of the order record.
 */
using System.Collections.Generic;

namespace AnalyzerGateway.SkylaVB1.Models
{
    /// <summary>
    /// Заказ (назначение на исследование), полученный с сервера
    /// </summary>
    public class RequestPost
    {
        public long UritId { get; set; }
        public string Uuid { get; set; }
        public string Version { get; set; }
        public string RequestDate { get; set; }
        public string NameOfAnimal { get; set; }
        public string NameOfOwner { get; set; }
        public string Status { get; set; }
        public string BirthDate { get; set; }
        public string Gender { get; set; }
        public string Age { get; set; }
        public string Weight { get; set; }
        public string Hl7Message { get; set; }
        public string KindOfAnimal { get; set; }
        public List<string> ResearchRequest { get; set; } = new List<string>();
    }
}
