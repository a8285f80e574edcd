/*
 * Sends one analysis result to the adapter and reports the acknowledgement outcome.
 */
using System.Threading.Tasks;
using EasyAnalyzerGateway.Core.Models;

namespace EasyAnalyzerGateway.Core.Adapters
{
    public interface IRemoteAdapterClient
    {
        Task<SendResult> SendResultAsync(AnalysisResult result, string iid);
    }
}
