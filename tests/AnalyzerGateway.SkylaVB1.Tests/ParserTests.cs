/*
 * Checks that SkylaVb1AstmParser turns an ASTM message into a specimen id, a uuid, result values,
 * unreportable codes and an analysis time. It also checks that messages without result records,
 * including null, yield empty rather than null collections.
 */
using System;
using AnalyzerGateway.SkylaVB1.Parsers;
using Xunit;

namespace AnalyzerGateway.SkylaVB1.Tests
{
    public class ParserTests
    {
        private readonly SkylaVb1AstmParser _parser = new SkylaVb1AstmParser();

        [Fact]
        public void Parse_ReadsSpecimenUuidResultsUnreportableAndResultTime()
        {
            // The uuid is the first component of the third P field and the specimen id is the
            // first component of the third O field. A result of "---" (CREA) or an empty value
            // (BUN) goes to the unreportable list instead of Results.
            var result = _parser.Parse(
                "H|\\^&|||Skyla VB1^1.0|||||||P|LIS2-A2|20260101080000\n" +
                "P|1|uuid-1^x|||Rex\n" +
                "O|1|1001^1||^^^Renal Panel|R\n" +
                "R|1|^^^ALB|3.2|g/dL||N||F||||20261209101112\n" +
                "R|2|^^^#B/C|12.5|||N||F||||20261209101500\n" +
                "R|3|^^^CREA|---|mg/dL||N||F||||\n" +
                "R|4|^^^BUN||mg/dL||N||F||||\n" +
                "L|1|N\n");

            Assert.Equal("1001", result.SpecimenId);
            Assert.Equal("uuid-1", result.Uuid);
            Assert.Equal("3.2", result.Results["ALB"]);
            Assert.Equal("12.5", result.Results["#B/C"]);
            // Unreportable codes keep the order of their R records.
            Assert.Equal(new[] { "CREA", "BUN" }, result.UnreportableCodes);
            // Two results carry different times, and the expected value is the earlier one, from
            // the first R record.
            Assert.Equal(new DateTime(2026, 12, 9, 10, 11, 12), result.AnalysisDateTime);
        }

        [Fact]
        public void Parse_FallsBackToHeaderTimeAndNullUuid()
        {
            // The P record has no third field, so there is no uuid, and no R record has a time, so
            // the header's timestamp is used.
            var result = _parser.Parse("H|\\^&|||VB1|||||||P|LIS2-A2|20260101080000\nP|1|\nO|1|7\nR|1|^^^GLU|95|mg/dL\nL|1|N\n");

            Assert.Null(result.Uuid);
            Assert.Equal(new DateTime(2026, 1, 1, 8, 0, 0), result.AnalysisDateTime);
        }

        /// <summary>
        /// Cases: a header only, a query record, a bare "R|" with no test field, and a null
        /// message.
        /// </summary>
        [Theory]
        [InlineData("H|\\^&|||VB1^Connect|||||||P|LIS2-A2|20260101080000\nL|1|N\n")]
        [InlineData("H|\\^&|||VB1|||||||P|LIS2-A2|20260101080000\nQ|1|^1001||||||||||O\nL|1|N\n")]
        [InlineData("R|")]
        [InlineData(null)]
        public void Parse_GivesNoResultsForMessagesWithoutResultRecords(string message)
        {
            var result = _parser.Parse(message);

            Assert.Empty(result.Results);
            Assert.Empty(result.UnreportableCodes);
        }
    }
}
