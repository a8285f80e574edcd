/*
 * Turns one raw ASTM data string into an AnalysisResult.
 */
using EasyAnalyzerGateway.Core.Models;

namespace AnalyzerGateway.SkylaVB1.Parsers
{
    public interface ISkylaVb1AstmParser
    {
        AnalysisResult Parse(string data);
    }
}
