/*
 * Turns one analyzer message into an AnalysisResult by scanning it line by line and taking fields
 * from H, P, O and R records. Other record types, and lines without a record letter followed by
 * '|', are ignored. Field numbers count from 1 as in ASTM, so Field(fields, 3) reads index 2, and
 * a missing field reads as empty. The analysis time is the first parsable R timestamp, else the
 * header time, else the local clock. Any exception discards the partial data and returns a newly
 * constructed AnalysisResult.
 */
using System;
using System.Globalization;
using EasyAnalyzerGateway.Core.Models;

namespace AnalyzerGateway.SkylaVB1.Parsers
{
    /// <summary>
    /// Разбор ASTM-сообщения Skyla VB1 (одна запись на строку): H, P, O, R, L.
    /// Поле n записи — индекс n-1 после разбиения по '|'.
    /// </summary>
    public class SkylaVb1AstmParser : ISkylaVb1AstmParser
    {
        private const string DateFormat = "yyyyMMddHHmmss";

        public AnalysisResult Parse(string data)
        {
            var result = new AnalysisResult();
            DateTime? resultTime = null;
            DateTime? headerTime = null;
            try
            {
                // Splitting on CR and LF separately leaves empty entries between them; the length
                // check below skips those entries.
                foreach (var rawLine in (data ?? string.Empty).Split('\n', '\r'))
                {
                    var line = rawLine.Trim();
                    if (line.Length < 2 || line[1] != '|')
                        continue;
                    var fields = line.Split('|');
                    switch (line[0])
                    {
                        case 'H':
                            headerTime = ParseTime(Field(fields, 14));
                            break;
                        case 'P':
                            var uuid = FirstComponent(Field(fields, 3));
                            result.Uuid = uuid.Length > 0 ? uuid : null;
                            break;
                        case 'O':
                            result.SpecimenId = FirstComponent(Field(fields, 3));
                            break;
                        case 'R':
                            var testId = Field(fields, 3).Split('^');
                            // For "^^^GLU" the fourth component "GLU" is the code; for a plain
                            // "GLU" with no components the whole field is used.
                            var code = (testId.Length > 3 ? testId[3] : testId[0]).Trim();
                            if (code.Length == 0)
                                break;
                            var value = Field(fields, 4).Trim();
                            // An empty value or a value made only of dashes, such as "---", is
                            // listed as unreportable; otherwise a later R record with the same
                            // code overwrites the earlier value.
                            if (value.Trim('-').Length == 0)
                                result.UnreportableCodes.Add(code);
                            else
                                result.Results[code] = value;
                            // Only the first parsable result time is kept, and only R records with
                            // a non-empty code reach this line.
                            resultTime = resultTime ?? ParseTime(Field(fields, 13));
                            break;
                    }
                }
            }
            catch
            {
                return new AnalysisResult();
            }
            result.AnalysisDateTime = resultTime ?? headerTime ?? DateTime.Now;
            return result;
        }

        private static string Field(string[] fields, int astmNumber) =>
            fields.Length >= astmNumber ? fields[astmNumber - 1] : string.Empty;

        private static string FirstComponent(string field) => field.Split('^')[0].Trim();

        private static DateTime? ParseTime(string value)
        {
            value = value.Trim();
            // A longer value, such as one with a timezone suffix, is cut to 14 characters; a
            // shorter one fails the exact parse and gives null.
            if (value.Length > DateFormat.Length)
                value = value.Substring(0, DateFormat.Length);
            return DateTime.TryParseExact(value, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)
                ? time
                : (DateTime?)null;
        }
    }
}
