/*
 * Listens on a TCP port on all interfaces and keeps the most recently accepted connection as the
 * target for SendData. Start launches a background accept loop. Each accepted client gets its own
 * read loop, which makes its stream the active one, raises ClientConnected, and forwards each
 * received chunk as a fresh array through DataReceived until the peer closes or Stop cancels.
 * _streamLock guards the active client and stream, so sending, the HasClient check and clean-up of
 * a finished connection do not interleave. Stop cancels the loops, stops the listener and closes
 * the active connection; Dispose also releases the cancellation source.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace AnalyzerGateway.SkylaVB1.Communication
{
    /// <summary>
    /// Simple TCP listener that receives a single persistent connection from the analyzer.
    /// Exposes IsOpen, HasClient, DataReceived, SendData, ErrorOccurred,
    /// ClientConnected and ClientDisconnected.
    /// </summary>
    public class TcpAnalyzerServer : IDisposable
    {
        private TcpListener _listener;
        private CancellationTokenSource _cts;
        private readonly object _streamLock = new object();
        /// <summary>
        /// The connection that SendData writes to; a newly accepted client replaces the previous
        /// one here, while the older read loop keeps running until its own stream ends.
        /// </summary>
        private TcpClient _activeClient;
        private NetworkStream _activeStream;
        /// <summary>
        /// Both loops check this flag together with the token; Stop clears it before cancelling.
        /// </summary>
        private bool _isRunning;

        public event EventHandler<byte[]> DataReceived;
        public event EventHandler<string> ErrorOccurred;
        public event EventHandler<string> ClientConnected;
        public event EventHandler<string> ClientDisconnected;

        /// <summary>True while the TCP listener is accepting connections.</summary>
        public bool IsOpen => _isRunning;

        /// <summary>True when an analyzer client is connected and a stream is available for sending.</summary>
        public bool HasClient
        {
            get
            {
                lock (_streamLock) return _activeStream != null;
            }
        }

        public void Start(int port)
        {
            // A second Start while running is ignored, so the port cannot change without calling
            // Stop first.
            if (_isRunning) return;
            try
            {
                _listener = new TcpListener(IPAddress.Any, port);
                _listener.Start();
                // The token source exists before the loop task starts, so the lambda reads a
                // non-null _cts.
                _cts = new CancellationTokenSource();
                _isRunning = true;

                // The accept loop is not awaited; Start returns as soon as the listener is bound.
                Task.Run(() => AcceptLoopAsync(_cts.Token));
            }
            catch (Exception ex)
            {
                _isRunning = false;
                ErrorOccurred?.Invoke(this, $"Failed to start TCP listener on port {port}: {ex.Message}");
                // The failure is reported through ErrorOccurred and also rethrown, so the caller
                // sees the exception too.
                throw;
            }
        }

        /// <summary>No-op: TCP connections have no DTR/RTS control lines.</summary>
        public void SetDtrRts(bool dtrEnable, bool rtsEnable) { /* no-op for TCP */ }

        /// <summary>
        /// ObjectDisposedException ends the loop. Other accept errors are reported only while the
        /// server is still running, and the loop keeps accepting.
        /// </summary>
        private async Task AcceptLoopAsync(CancellationToken ct)
        {
            while (_isRunning && !ct.IsCancellationRequested)
            {
                try
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    // Each client runs on its own task and is not awaited, so the loop goes
                    // straight back to accepting the next connection.
                    _ = Task.Run(() => HandleClientAsync(client, ct), ct);
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    if (_isRunning && !ct.IsCancellationRequested)
                        ErrorOccurred?.Invoke(this, $"Accept error: {ex.Message}");
                }
            }
        }

        private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
        {
            NetworkStream stream = null;
            string remote = "unknown";
            try
            {
                stream = client.GetStream();
                // If reading the endpoint throws, remote keeps "unknown"; a null endpoint makes it
                // null.
                try { remote = client.Client.RemoteEndPoint?.ToString(); } catch { }

                // The new connection becomes the SendData target and replaces any earlier one.
                lock (_streamLock)
                {
                    _activeClient = client;
                    _activeStream = stream;
                }
                ClientConnected?.Invoke(this, remote);

                // One 8192-byte buffer is reused for every read on this connection; each chunk is
                // copied out before DataReceived so handlers keep their own array.
                var buffer = new byte[8192];

                while (_isRunning && !ct.IsCancellationRequested)
                {
                    int read = await stream.ReadAsync(buffer, 0, buffer.Length, ct);
                    if (read <= 0) break; // peer closed

                    var data = new byte[read];
                    Array.Copy(buffer, data, read);
                    // Handlers run on this read task, so the next read waits until they return.
                    DataReceived?.Invoke(this, data);
                }
            }
            catch (Exception ex)
            {
                // Benign end-of-connection errors: OperationCanceled from shutdown, I/O from peer reset/closing,
                // ObjectDisposedException, and SocketException. Only real errors go to ErrorOccurred.
                bool benign = ex is OperationCanceledException
                               || ex is System.IO.IOException
                               || ex is ObjectDisposedException
                               || ex is SocketException;

                if (!benign)
                    ErrorOccurred?.Invoke(this, $"Read error: {ex.Message}");
            }
            finally
            {
                lock (_streamLock)
                {
                    // The shared fields are cleared only if this connection is still the active
                    // one; a newer client that replaced it keeps its stream.
                    if (_activeStream == stream)
                    {
                        _activeStream = null;
                        _activeClient = null;
                    }
                }
                // Raised for every connection that ends, including one that a newer client had
                // already replaced.
                ClientDisconnected?.Invoke(this, remote);
                try { stream?.Close(); } catch { }
                try { client?.Close(); } catch { }
            }
        }

        /// <summary>
        /// Writes synchronously under _streamLock, so concurrent senders never interleave bytes.
        /// With no client the data is dropped without any event, and write errors are reported
        /// through ErrorOccurred instead of being thrown.
        /// </summary>
        public void SendData(byte[] data)
        {
            if (data == null || data.Length == 0) return;

            lock (_streamLock)
            {
                if (_activeStream == null) return;
                try
                {
                    _activeStream.Write(data, 0, data.Length);
                    _activeStream.Flush();
                }
                catch (Exception ex)
                {
                    ErrorOccurred?.Invoke(this, $"Failed to send data: {ex.Message}");
                }
            }
        }

        public void Stop()
        {
            if (!_isRunning) return;
            // The flag is cleared before cancelling, so the accept loop treats the exceptions that
            // follow as shutdown rather than as errors.
            _isRunning = false;

            try { _cts?.Cancel(); } catch { }
            try { _listener?.Stop(); } catch { }

            lock (_streamLock)
            {
                // Closing the active stream ends its pending read; that loop's finally block then
                // finds the fields no longer match its stream and leaves them as set here.
                try { _activeStream?.Close(); } catch { }
                try { _activeClient?.Close(); } catch { }
                _activeStream = null;
                _activeClient = null;
            }
        }

        public void Dispose()
        {
            // Stop returns early when the server is not running, so Dispose is harmless after an
            // explicit Stop; the token source is released afterwards.
            Stop();
            try { _cts?.Dispose(); } catch { }
        }
    }
}
