/*
 * Polls whether a TCP connection to the configured adapter host and port can be opened, and
 * reports changes. Start creates a timer that first fires after 10 seconds and then every 10
 * seconds. Each tick, like a manual CheckAvailability call, runs CheckAsync on the thread pool.
 * CheckAsync sets IsOnline on every run, but it logs and raises StatusChanged only when the result
 * differs from the last reported one. The last status starts as null, so the first completed check
 * always reports.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using EasyAnalyzerGateway.Core.Logging;

namespace EasyAnalyzerGateway.Core.Adapters
{
    /// <summary>
    /// Периодически проверяет TCP-доступность адаптера (AdapterHost:AdapterPort).
    /// StatusChanged — после первой проверки и при каждом изменении состояния.
    /// </summary>
    public class AdapterMonitor : IDisposable
    {
        private const int CheckIntervalMs = 10000;
        private const int ConnectTimeoutMs = 3000;

        private readonly AdapterConfiguration _config;
        private readonly ErrorLogger _errorLogger;
        private readonly object _lock = new object();
        /// <summary>
        /// Guarded by _lock and null while stopped, so Start after Stop creates a new timer.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// Null until the first check completes; each new result is compared with it to decide
        /// whether to raise StatusChanged.
        /// </summary>
        private bool? _lastStatus;
        /// <summary>
        /// Set to 1 while a check runs and set or cleared with Interlocked, so overlapping calls
        /// are skipped rather than queued.
        /// </summary>
        private int _checking;

        public event EventHandler<bool> StatusChanged;

        public bool IsOnline { get; private set; }

        public AdapterMonitor(AdapterConfiguration config, ErrorLogger errorLogger)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _errorLogger = errorLogger;
        }

        public void Start()
        {
            lock (_lock)
            {
                if (_timer == null)
                    _timer = new Timer(_ => CheckAvailability(), null, CheckIntervalMs, CheckIntervalMs);
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        /// <summary>Проверить доступность сейчас (в фоне).</summary>
        public void CheckAvailability()
        {
            Task.Run(CheckAsync);
        }

        private async Task CheckAsync()
        {
            // If another check is in progress, this one returns without probing.
            if (Interlocked.Exchange(ref _checking, 1) == 1)
                return;
            try
            {
                bool online;
                try
                {
                    using (var client = new TcpClient())
                    {
                        var connectTask = client.ConnectAsync(_config.AdapterHost, _config.AdapterPort);
                        // Online only if the connect finished within 3 seconds without faulting;
                        // on a timeout the client is disposed while the connect is still pending.
                        online = await Task.WhenAny(connectTask, Task.Delay(ConnectTimeoutMs)) == connectTask
                                 && !connectTask.IsFaulted && client.Connected;
                    }
                }
                catch
                {
                    online = false;
                }

                IsOnline = online;
                if (_lastStatus == online)
                    return;
                if (!online)
                    _errorLogger?.LogError($"Adapter {_config.AdapterHost}:{_config.AdapterPort} is offline", "VB1Err008");
                _lastStatus = online;
                StatusChanged?.Invoke(this, online);
            }
            finally
            {
                Interlocked.Exchange(ref _checking, 0);
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
