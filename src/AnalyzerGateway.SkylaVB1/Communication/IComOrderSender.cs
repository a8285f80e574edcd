using System.Threading.Tasks;

namespace AnalyzerGateway.SkylaVB1.Communication
{
    /// <summary>
    /// Отправка заказа анализатору (ENQ → ACK → блок 0 → ETX → блок 1 → EOT).
    /// </summary>
    public interface IComOrderSender
    {
        /// <summary>
        /// Order from the summary: ENQ first, blocks only after it is acknowledged, EOT last.
        /// </summary>
        Task<bool> SendEnqAndWaitForAckAsync(int timeoutMs);
        Task<bool> SendBlockAndWaitForAckAsync(byte[] block, int timeoutMs);
        Task<bool> SendEotAsync();
        bool IsAvailable { get; }
    }
}
