/*
 * Links the transport, the repository and the main window. A thread-pool timer triggers PollAsync,
 * which walks the server's notifications after the last stored id, saves each one, and reports the
 * new ones to the window log and the tray. _sync serialises Start, Stop and Dispose, and
 * _pollRunning keeps ticks from overlapping. Log and UI calls go through SafeInvoke, so a failing
 * callback cannot end a poll. ShowHistory runs on the UI thread and reads back what the polls
 * stored.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EasyAnalyzerGateway.ClientNotifications.Api;
using EasyAnalyzerGateway.ClientNotifications.Configuration;
using EasyAnalyzerGateway.ClientNotifications.Data;
using EasyAnalyzerGateway.ClientNotifications.Logging;

namespace EasyAnalyzerGateway.ClientNotifications.Services
{
    /// <summary>
    /// Периодически забирает новые уведомления с сервера, сохраняет их, пишет строку в журнал окна
    /// и показывает всплывающую подсказку в трее. Одновременно выполняется не больше одного опроса.
    /// </summary>
    public class ClientNotificationPollingService : IDisposable
    {
        /// <summary>
        /// Start clamps the configured interval to these bounds, so 5 becomes 15 and 7200 becomes
        /// 3600.
        /// </summary>
        private const int MinIntervalSeconds = 15;
        private const int MaxIntervalSeconds = 3600;
        private const string PollErrorCode = "NOTIFY_POLL";
        private const string HistoryErrorCode = "NOTIFY_HISTORY";

        private readonly IClientNotificationAppConfiguration _config;
        private readonly IClientNotificationTransport _transport;
        private readonly ClientNotificationRepository _repository;
        private readonly IClientNotificationLog _log;
        private readonly Form _owner;
        private readonly NotifyIcon _notifyIcon;
        private readonly Func<string> _clientVersion;
        private readonly Action<string> _addLog;
        private readonly Action _refreshUi;
        private readonly object _sync = new object();
        private System.Threading.Timer _timer;
        /// <summary>
        /// A new source is created on every Start, and the timer callback captures its token, so a
        /// tick from a stopped timer sees a cancelled token.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// The flag is 0 when idle and 1 while a poll runs; it is switched with Interlocked because
        /// ticks arrive on different thread-pool threads.
        /// </summary>
        private int _pollRunning;
        private volatile bool _notifyIconDisposed;
        private bool _disposed;

        public ClientNotificationPollingService(IClientNotificationAppConfiguration config,
            IClientNotificationTransport transport, ClientNotificationRepository repository,
            IClientNotificationLog log, Form owner, NotifyIcon notifyIcon, Func<string> clientVersion,
            Action<string> addLog, Action refreshUi)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _log = log;
            _owner = owner;
            _notifyIcon = notifyIcon;
            _clientVersion = clientVersion;
            _addLog = addLog;
            _refreshUi = refreshUi;
            if (_notifyIcon != null)
                _notifyIcon.Disposed += NotifyIcon_Disposed;
        }

        /// <summary>Первый опрос сразу, далее каждые NotificationsPollingIntervalSeconds (15–3600 с).</summary>
        public void Start()
        {
            if (!_config.NotificationsEnabled)
                return;
            lock (_sync)
            {
                if (_disposed || _timer != null)
                    return;
                var seconds = Math.Max(MinIntervalSeconds, Math.Min(MaxIntervalSeconds, _config.NotificationsPollingIntervalSeconds));
                _cts = new CancellationTokenSource();
                var token = _cts.Token;
                _timer = new System.Threading.Timer(_ => OnTimer(token), null, TimeSpan.Zero, TimeSpan.FromSeconds(seconds));
            }
        }

        /// <summary>Останавливает опрос; идущий опрос завершается после текущего запроса.</summary>
        public void Stop()
        {
            lock (_sync)
            {
                // Stop only signals cancellation. GetNextAsync takes no token, so a request in
                // flight completes, and PollAsync sees the cancellation before saving the reply or
                // asking for the next one.
                _timer?.Dispose();
                _timer = null;
                _cts?.Cancel();
                _cts?.Dispose();
                _cts = null;
            }
        }

        public void Dispose()
        {
            // Setting _disposed under the lock after Stop makes any later Start return without
            // creating a timer.
            Stop();
            lock (_sync)
                _disposed = true;
            if (_notifyIcon != null)
                _notifyIcon.Disposed -= NotifyIcon_Disposed;
        }

        private void NotifyIcon_Disposed(object sender, EventArgs e) => _notifyIconDisposed = true;

        /// <summary>
        /// Because the method is async void, every exception is caught here instead of escaping
        /// onto the thread pool. Interlocked.Exchange returns the previous flag, so a tick that
        /// finds 1 returns at once instead of waiting.
        /// </summary>
        private async void OnTimer(CancellationToken token)
        {
            if (token.IsCancellationRequested || Interlocked.Exchange(ref _pollRunning, 1) == 1)
                return;
            try
            {
                await PollAsync(token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (!token.IsCancellationRequested)
                    SafeInvoke(() => _log?.Error("Ошибка опроса уведомлений: " + ex.Message, ex, PollErrorCode));
            }
            finally
            {
                Interlocked.Exchange(ref _pollRunning, 0);
            }
        }

        /// <summary>Забирает уведомления по одному, пока сервер не ответит, что новых нет.</summary>
        private async Task PollAsync(CancellationToken token)
        {
            // This flag makes the finally block refresh the UI once per poll, and only when
            // something was newly stored, even if a later request throws.
            var stored = false;
            try
            {
                var version = _clientVersion?.Invoke() ?? "";
                var lastId = _repository.GetLastServerId();
                while (!token.IsCancellationRequested)
                {
                    // Each request asks for the single notification after lastId, and the loop
                    // stops once the server answers null.
                    var notification = await _transport.GetNextAsync(lastId, version).ConfigureAwait(false);
                    if (notification == null || token.IsCancellationRequested)
                        break;
                    if (notification.Id <= lastId)
                    {
                        // Защита от зацикливания: сервер вернул уже полученный идентификатор.
                        SafeInvoke(() => _log?.Warning($"Сервер вернул уведомление {notification.Id}, не новее {lastId}"));
                        break;
                    }

                    var isNew = _repository.SaveIfNew(notification);
                    // The cursor advances even for a duplicate, so with lastId 5 and a reply of 6
                    // that was stored before, nothing is shown and the next request asks for ids
                    // after 6.
                    _repository.SetLastServerId(notification.Id);
                    lastId = notification.Id;
                    if (!isNew)
                        continue;

                    stored = true;
                    var title = (notification.Title ?? "").Trim();
                    var message = (notification.Message ?? "").Trim();
                    // Line breaks become spaces so the notification fits on one log line; the
                    // balloon keeps the original text.
                    var logMessage = message.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
                    SafeInvoke(() => _addLog?.Invoke(title.Length > 0 ? $"[Уведомление] {title}: {logMessage}" : $"[Уведомление] {logMessage}"));
                    // An empty title falls back to a generic word, and an empty body falls back to
                    // the title; if both are empty, nothing is shown.
                    ShowBalloon(title.Length > 0 ? title : "Уведомление", message.Length > 0 ? message : title);
                }
            }
            finally
            {
                if (stored)
                    SafeInvoke(() => _refreshUi?.Invoke());
            }
        }

        private void ShowBalloon(string title, string text)
        {
            if (_notifyIcon == null || string.IsNullOrEmpty(text)) // пустой текст ShowBalloonTip не принимает
                return;
            // Disposal is checked when the action actually runs, because the form or the icon may
            // be disposed between scheduling and execution.
            Action show = () =>
            {
                if (!_notifyIconDisposed && (_owner == null || !_owner.IsDisposed))
                    SafeInvoke(() => _notifyIcon.ShowBalloonTip(10000, title, text, ToolTipIcon.Info));
            };
            // When the window has a handle, the balloon is queued to the UI thread with
            // BeginInvoke, so the polling thread does not wait; without a handle, it is shown on
            // the calling thread.
            if (_owner != null && _owner.IsHandleCreated)
                SafeInvoke(() => _owner.BeginInvoke(show));
            else
                show();
        }

        /// <summary>
        /// Модальное окно с сохранёнными уведомлениями (новые сверху); отмечает их прочитанными.
        /// Вызывать из потока UI.
        /// </summary>
        public void ShowHistory()
        {
            List<ClientNotification> items;
            try
            {
                // All items are marked read right after loading, before the window opens; a
                // failure in either step shows an error box instead of the window.
                items = _repository.GetHistory();
                _repository.MarkAllRead();
            }
            catch (Exception ex)
            {
                SafeInvoke(() => _log?.Error("Не удалось загрузить уведомления: " + ex.Message, ex, HistoryErrorCode));
                MessageBox.Show("Не удалось загрузить уведомления: " + ex.Message, "Уведомления",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            var text = new StringBuilder();
            foreach (var item in items)
            {
                text.Append(item.CreatedAt).Append("   ").AppendLine(item.Title);
                // CRLF is first reduced to LF and every LF then becomes Environment.NewLine, so
                // CRLF is not doubled and bare LF breaks also show in the multiline TextBox.
                text.AppendLine((item.Message ?? "").Replace("\r\n", "\n").Replace("\n", Environment.NewLine));
                text.AppendLine();
            }

            var ownerUsable = _owner != null && !_owner.IsDisposed;
            using (var form = new Form
            {
                Text = $"Уведомления ({items.Count})",
                Size = new Size(700, 460),
                MinimumSize = new Size(400, 250),
                StartPosition = ownerUsable && _owner.Visible ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen,
                MinimizeBox = false,
                MaximizeBox = false
            })
            {
                var txtHistory = new TextBox
                {
                    Dock = DockStyle.Fill,
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical,
                    Text = items.Count > 0 ? text.ToString() : "Уведомлений пока нет."
                };
                var bottom = new Panel { Dock = DockStyle.Bottom, Height = 44 };
                // The button is placed 10 px from the right edge while the panel still has its
                // default width, and the right anchor keeps that margin once docking stretches the
                // panel.
                var btnClose = new Button
                {
                    Text = "Закрыть",
                    DialogResult = DialogResult.OK,
                    Size = new Size(100, 28),
                    Location = new Point(bottom.Width - 110, 8),
                    Anchor = AnchorStyles.Top | AnchorStyles.Right
                };
                bottom.Controls.Add(btnClose);
                // WinForms docks the last-added control first, so the bottom panel takes its strip
                // and the Fill text box takes what remains.
                form.Controls.Add(txtHistory);
                form.Controls.Add(bottom);
                form.AcceptButton = btnClose;
                form.CancelButton = btnClose;
                txtHistory.Select(0, 0);
                if (ownerUsable)
                    form.ShowDialog(_owner);
                else
                    form.ShowDialog();
            }
        }

        private static void SafeInvoke(Action action)
        {
            try
            {
                action();
            }
            catch
            {
                // Ошибки интерфейса и журнала не должны прерывать опрос.
            }
        }
    }
}
