/*
 * Sends ASTM control bytes (ENQ, EOT) and data blocks to the connected analyzer through
 * TcpAnalyzerServer, and waits for the analyzer's one-byte ACK or NAK reply. A send method
 * registers a single pending TaskCompletionSource under _lock, writes the bytes, and then awaits
 * either that task or a timeout. The receive side must pass incoming bytes through TryConsumeAck,
 * which completes the pending task and hands back whatever followed the reply byte. Only one wait
 * can be pending at a time, so a second send that starts while one is waiting returns false at
 * once. Each written buffer is also reported through DataSent as a copy.
 */
using System;
using System.Threading.Tasks;

namespace AnalyzerGateway.SkylaVB1.Communication
{
    /// <summary>
    /// ASTM-отправитель заявок через TCP сервер.
    ///
    /// Ответы анализатора (ACK/NAK) передаются в TryConsumeAck,
    /// который завершает ожидающую задачу отправки.
    /// </summary>
    public class ComOrderSender : IComOrderSender
    {
        /// <summary>
        /// Single-byte ASTM control codes; ACK and NAK are matched only when they are the first
        /// byte of a received chunk.
        /// </summary>
        private const byte ASTM_ACK = 0x06;
        private const byte ASTM_ENQ = 0x05;
        private const byte ASTM_EOT = 0x04;
        private const byte ASTM_NAK = 0x15;

        private readonly TcpAnalyzerServer _server;
        private readonly object _lock = new object();
        /// <summary>
        /// Completion source of the one send that is waiting for a reply, or null when nothing
        /// waits; it is set by the send methods and cleared by TryConsumeAck or by the send's
        /// finally block, each time under _lock.
        /// </summary>
        private TaskCompletionSource<bool> _pendingAckTcs;

        public event EventHandler<byte[]> DataSent;

        /// <summary>
        /// Sending needs both a running listener and a connected client; the send methods check
        /// this first and return false without touching the pending state.
        /// </summary>
        public bool IsAvailable => _server != null && _server.IsOpen && _server.HasClient;

        public ComOrderSender(TcpAnalyzerServer server)
        {
            _server = server ?? throw new ArgumentNullException(nameof(server));
        }

        /// <summary>
        /// Получает входящие данные от сервера. Если они начинаются с ACK или NAK,
        /// завершает ожидающую задачу и возвращает оставшиеся данные.
        /// </summary>
        public bool TryConsumeAck(byte[] data, out byte[] remaining)
        {
            // remaining starts as the whole input, so on a false return the caller still has every
            // byte for ordinary processing.
            remaining = data;
            lock (_lock)
            {
                // With no send waiting, even a leading ACK is not consumed and stays in remaining.
                if (_pendingAckTcs == null || data == null || data.Length == 0)
                    return false;
                // Example: data {0x06, 0x02, 0x31} completes the wait with true and leaves
                // remaining {0x02, 0x31}; a lone 0x06 leaves an empty array.
                if (data[0] == ASTM_ACK)
                {
                    _pendingAckTcs.TrySetResult(true);
                    // Clearing the field here means the sender's finally block finds null and does
                    // not overwrite the result.
                    _pendingAckTcs = null;
                    remaining = data.Length > 1 ? Subarray(data, 1, data.Length - 1) : new byte[0];
                    return true;
                }
                if (data[0] == ASTM_NAK)
                {
                    // NAK completes the wait with false, so the sender reports a rejected block
                    // the same way as a timeout.
                    _pendingAckTcs.TrySetResult(false);
                    _pendingAckTcs = null;
                    remaining = data.Length > 1 ? Subarray(data, 1, data.Length - 1) : new byte[0];
                    return true;
                }
            }
            return false;
        }

        private static byte[] Subarray(byte[] arr, int start, int length)
        {
            var res = new byte[length];
            Array.Copy(arr, start, res, 0, length);
            return res;
        }

        /// <summary>
        /// Returns true only when an ACK is the first byte of a chunk received within timeoutMs
        /// after ENQ; NAK, timeout, an unavailable link, an already pending wait or any exception
        /// all give false.
        /// </summary>
        public async Task<bool> SendEnqAndWaitForAckAsync(int timeoutMs)
        {
            if (!IsAvailable) return false;

            TaskCompletionSource<bool> tcs;
            lock (_lock)
            {
                // Overlapping sends are rejected because a single reply byte could not be matched
                // to more than one waiter.
                if (_pendingAckTcs != null) return false;
                // RunContinuationsAsynchronously stops the awaiting code from running inline on
                // the receive thread, which calls TrySetResult while holding _lock.
                _pendingAckTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // The local reference keeps the wait on the same task after TryConsumeAck nulls
                // the field.
                tcs = _pendingAckTcs;
            }

            try
            {
                var enq = new byte[] { ASTM_ENQ };
                _server.SendData(enq);
                OnDataSent(enq);

                using (var cts = new System.Threading.CancellationTokenSource(timeoutMs))
                {
                    var timeoutTask = Task.Delay(timeoutMs, cts.Token);

                    // Whichever finishes first decides the outcome: the reply task or the delay.
                    var completed = await Task.WhenAny(tcs.Task, timeoutTask);

                    if (completed == tcs.Task)
                    {
                        cts.Cancel();
                        // Result does not block here because the task has already completed.
                        return tcs.Task.Result;
                    }
                }
            }
            catch (Exception)
            {
                // swallow
            }
            finally
            {
                lock (_lock)
                {
                    // After a timeout or exception the wait is still registered, so it is
                    // completed with false and cleared to let the next send start.
                    _pendingAckTcs?.TrySetResult(false);
                    _pendingAckTcs = null;
                }
            }
            return false;
        }

        /// <summary>
        /// Same flow as SendEnqAndWaitForAckAsync, but writes the given block; a null or empty
        /// block returns false without sending anything.
        /// </summary>
        public async Task<bool> SendBlockAndWaitForAckAsync(byte[] block, int timeoutMs)
        {
            if (!IsAvailable || block == null || block.Length == 0) return false;

            TaskCompletionSource<bool> tcs;
            lock (_lock)
            {
                if (_pendingAckTcs != null) return false;
                _pendingAckTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                tcs = _pendingAckTcs;
            }

            try
            {
                _server.SendData(block);
                OnDataSent(block);

                using (var cts = new System.Threading.CancellationTokenSource(timeoutMs))
                {
                    var timeoutTask = Task.Delay(timeoutMs, cts.Token);

                    var completed = await Task.WhenAny(tcs.Task, timeoutTask);

                    if (completed == tcs.Task)
                    {
                        cts.Cancel();
                        return tcs.Task.Result;
                    }
                }
            }
            catch (Exception)
            {
                // swallow
            }
            finally
            {
                lock (_lock)
                {
                    _pendingAckTcs?.TrySetResult(false);
                    _pendingAckTcs = null;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes EOT and returns an already completed task without registering a wait; true only
        /// means no exception was thrown while sending.
        /// </summary>
        public Task<bool> SendEotAsync()
        {
            if (!IsAvailable) return Task.FromResult(false);
            try
            {
                var eot = new byte[] { ASTM_EOT };
                _server.SendData(eot);
                OnDataSent(eot);
                return Task.FromResult(true);
            }
            catch
            {
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// The handler is read once into a local, and subscribers get a private copy, so they
        /// cannot change the caller's buffer; nothing is raised for null or empty data.
        /// </summary>
        private void OnDataSent(byte[] data)
        {
            var handler = DataSent;
            if (handler == null || data == null || data.Length == 0)
                return;

            var copy = new byte[data.Length];
            Array.Copy(data, copy, data.Length);
            handler(this, copy);
        }
    }
}
