/*
 * Builds one HL7 ORU^R01 message as UTF-8 bytes from a single analysis result. It writes an MSH
 * header stamped with the current local time, then PID and OBR segments, then one OBX per reported
 * value followed by one per unreportable code.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using EasyAnalyzerGateway.Core.Models;

namespace EasyAnalyzerGateway.Core.Adapters
{
    /// <summary>
    /// Формирует HL7 v2.5 ORU^R01 из результата анализа (сегменты через CR, без обёртки MLLP).
    /// </summary>
    public static class Hl7MessageBuilder
    {
        public static byte[] BuildHl7Message(AnalysisResult result, string specimenId, string equipmentId,
            string orderUuid, long? orderUritId, string iid)
        {
            if (result == null)
                throw new ArgumentNullException(nameof(result));

            var now = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            // Without iid, the control id is the first 20 hex digits of a new GUID.
            var controlId = iid ?? Guid.NewGuid().ToString("N").Substring(0, 20);
            var codes = string.Join("^", result.Results.Keys.Concat(result.UnreportableCodes));
            var analysisTime = result.AnalysisDateTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);

            var sb = new StringBuilder();
            sb.Append($"MSH|^~\\&|{equipmentId}||||{now}||ORU^R01|{controlId}|P|2.5\r");
            sb.Append($"PID|1||{orderUuid}\r");
            sb.Append($"OBR|1|{orderUritId}|{specimenId}|{codes}|||{analysisTime}\r");

            int n = 1;
            foreach (var item in result.Results)
            {
                // Values that parse as invariant-culture numbers, such as 5.4 or 1e3, are typed
                // NM; text such as "neg" is typed ST.
                var type = double.TryParse(item.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? "NM" : "ST";
                sb.Append($"OBX|{n++}|{type}|{item.Key}||{item.Value}||||||F\r");
            }
            // Numbering continues from the loop above: two values and one unreportable code give
            // OBX set ids 1, 2 and 3, and the last one has value --- and status X.
            foreach (var code in result.UnreportableCodes)
                sb.Append($"OBX|{n++}|ST|{code}||---||||||X\r");

            return Encoding.UTF8.GetBytes(sb.ToString());
        }
    }
}
