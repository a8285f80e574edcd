/*
 * Runs a Windows Forms tray application that listens for ASTM traffic from a Skyla VB1 analyzer
 * over TCP, shows it, parses it and passes the results on. Incoming bytes are shown in the raw
 * pane, then stripped of handshake bytes with an ACK for each ENQ, EOT and complete frame. The
 * frame text builds up in a text buffer until a full H…L message can be cut out. Each message is
 * parsed, saved to the local database when enabled, turned into HL7 and sent either to the REST
 * server or to the remote adapter; sends run one message at a time. The same configuration drives
 * adapter monitoring, order polling, server notifications and the tray icon; saving settings
 * rebuilds the affected services, and closing the form only hides it unless Exit was chosen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using EasyAnalyzerGateway.ClientNotifications.Data;
using EasyAnalyzerGateway.ClientNotifications.Logging;
using EasyAnalyzerGateway.ClientNotifications.Services;
using EasyAnalyzerGateway.ClientNotifications.Tray;
using EasyAnalyzerGateway.Core.Adapters;
using EasyAnalyzerGateway.Core.Data;
using EasyAnalyzerGateway.Core.Logging;
using EasyAnalyzerGateway.Core.Models;
using AnalyzerGateway.SkylaVB1.Clients;
using AnalyzerGateway.SkylaVB1.Communication;
using AnalyzerGateway.SkylaVB1.Configuration;
using AnalyzerGateway.SkylaVB1.Constants;
using AnalyzerGateway.SkylaVB1.Data;
using AnalyzerGateway.SkylaVB1.Models;
using AnalyzerGateway.SkylaVB1.Parsers;
using AnalyzerGateway.SkylaVB1.Services;

namespace AnalyzerGateway.SkylaVB1;

/// <summary>
/// Главная форма приложения Analyzer Gateway для анализатора Skyla VB1
/// </summary>
public class MainForm : Form
{
    private const string APPLICATION_NAME = "Analyzer Gateway - Skyla VB1";
    private const string ANALYZER_NAME = "Skyla VB1";
    /// <summary>
    /// Limit on the character length of _textBuffer; once an append pushes it past 51200, both
    /// buffers are emptied.
    /// </summary>
    private const int MAX_BUFFER_SIZE = 51200; // 50 KB
    private const int ToolbarButtonHeight = 35;
    private const int ToolbarButtonPadX = 12;
    private const int ToolbarButtonGap = 10;

    private static readonly string ApplicationVersion =
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.4.1";

    private static readonly Color NotificationButtonUnreadBack = Color.FromArgb(255, 248, 210);
    private static readonly Color NotificationButtonUnreadFore = Color.FromArgb(180, 85, 0);

    private TcpAnalyzerServer? _analyzerServer;
    private ISkylaVb1AstmParser? _parser;
    private IRemoteAdapterClient? _adapterClient;
    private SkylaVb1Configuration? _config;
    private ErrorLogger? _errorLogger;
    private AdapterMonitor? _adapterMonitor;
    private SkylaVb1DatabaseManager? _databaseManager;
    private IAnalysisResultRepository? _analysisResultRepository;
    private ComOrderSender? _comOrderSender;
    private ServerApiClient? _serverClient;
    private IOrderRepository? _orderRepository;
    private OrderQueueManager? _orderQueue;
    private SkylaVb1WorkflowService? _workflowService;
    /// <summary>
    /// Holds ASTM frame text that has been acknowledged but not yet consumed as a message,
    /// including the STX, terminator, checksum and CR LF characters of every frame.
    /// </summary>
    private StringBuilder _textBuffer = new StringBuilder();
    /// <summary>
    /// Holds received bytes that have not yet formed a complete frame; ProcessAstmHandshake
    /// consumes them from the front.
    /// </summary>
    private readonly List<byte> _rawByteBuffer = new();
    /// <summary>
    /// Set while a message is being parsed, stored and sent; RemoveProcessedMessage or the catch
    /// block in ProcessReceivedData clears it, and while it is set, new data does not start a
    /// second send.
    /// </summary>
    private bool _isProcessingMessage;
    /// <summary>
    /// Reset when the analyzer server starts and set on the first online report from the adapter
    /// monitor; nothing else in this form reads it.
    /// </summary>
    private bool _wasOnline = false;
    /// <summary>
    /// Set only by the tray Exit item, so OnFormClosing can tell a real exit from the user closing
    /// the window.
    /// </summary>
    private bool _isClosing = false;
    private ClientNotificationRepository? _clientNotificationRepository;
    private ClientNotificationPollingService? _notificationPolling;
    private DelegateClientNotificationLog? _notificationLog;

    // Константы для байтов ASTM протокола
    private const byte ASTM_ENQ = 0x05; // Начать сеанс
    private const byte ASTM_ACK = 0x06; // Подтверждение
    private const byte ASTM_STX = 0x02; // Начало блока
    private const byte ASTM_ETB = 0x17; // Конец промежуточного блока
    private const byte ASTM_ETX = 0x03; // Конец последней записи
    private const byte ASTM_EOT = 0x04; // Конец сеанса
    private const byte ASTM_CR = 0x0D;  // Возврат каретки
    private const byte ASTM_LF = 0x0A;  // Перевод строки

    // UI элементы
    private Button btnSettings = null!;
    private Button btnNotifications = null!;
    private TextBox txtOutput = null!;
    private TextBox txtParsedResults = null!;
    private Label lblStatus = null!;
    private Label lblAdapterStatus = null!;
    private Label lblAdapterIndicator = null!;
    private NotifyIcon? _notifyIcon;
    private System.ComponentModel.IContainer? _notifyIconContainer;
    private Icon? _trayDynamicIcon;
    /// <summary>
    /// These two fields record the state that _trayDynamicIcon was drawn for, so RefreshTrayIcon
    /// redraws only when the status or the unread flag changes.
    /// </summary>
    private ClientNotificationTrayServerStatus _trayIconRenderedTrayStatus;
    private bool _trayIconRenderedHasUnread;
    /// <summary>
    /// Set from the adapter status strings by UpdateNotifyIconStatus; "checking" and unknown
    /// strings both map to Unknown.
    /// </summary>
    private ClientNotificationTrayServerStatus _trayServerConnectionStatus =
        ClientNotificationTrayServerStatus.Unknown;
    private string _trayStatusText = "Статус неизвестен";

    public MainForm()
    {
        // The UI is built first, so the controls exist even when the first-run settings dialog is
        // shown or the app exits early.
        InitializeUI();
        if (!SkylaVb1ConfigurationManager.ConfigFileExists())
        {
            // With no configuration file, the user must confirm the initial settings; cancelling
            // requests exit and skips every later step.
            if (!ShowInitialSettings())
            {
                Application.Exit();
                return;
            }
        }
        // The order below matters: the tray icon must exist before InitializeNotifications, which
        // returns early without it, and InitializeComponents creates the database and server
        // client that notifications and the analyzer server depend on.
        InitializeComponents();
        Icon = SystemIcons.Application;
        InitializeNotifyIcon();
        InitializeNotifications();
        StartAnalyzerServer();
        StartNotificationsPolling();
        // Runs last so that a valid configuration hides the form to the tray, while an invalid one
        // leaves it visible for correcting.
        CheckConfigurationAndStart();
    }

    private bool ShowInitialSettings()
    {
        // The dialog gets a fresh default configuration and no result repository, because nothing
        // has been loaded yet.
        using var settingsForm = new SettingsForm(new SkylaVb1Configuration(), isInitialMode: true, null);
        if (settingsForm.ShowDialog() == DialogResult.OK)
        {
            // Only a confirmed dialog writes the file, so the ConfigFileExists check in the
            // constructor passes on the next start.
            SkylaVb1ConfigurationManager.SaveConfiguration(settingsForm.GetConfiguration());
            return true;
        }
        return false;
    }

    private void InitializeComponents()
    {
        _parser = new SkylaVb1AstmParser();
        _config = SkylaVb1ConfigurationManager.LoadConfiguration();
        if (_config == null)
        {
            // No configuration means no equipment id or retention setting, so a temporary logger
            // with fixed values records the failure.
            var tempLogger = new ErrorLogger("UNKNOWN", "logs", 90, "skylavb1");
            tempLogger.LogError("Ошибка загрузки конфигурации.", SkylaVb1ErrorCodes.CONFIG_LOAD_FAILED);
            MessageBox.Show("Ошибка загрузки конфигурации.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Application.Exit();
            return;
        }

        if (string.IsNullOrWhiteSpace(_config.SendingApplication))
            _config.SendingApplication = "Local adapter SkylaVB1";
        _adapterClient = new RemoteAdapterClient(_config);
        _errorLogger = new ErrorLogger(_config.EquipmentId ?? "UNKNOWN", "logs", _config.LogRetentionDays, "skylavb1");
        _adapterMonitor = new AdapterMonitor(_config, _errorLogger);
        _adapterMonitor.StatusChanged += AdapterMonitor_StatusChanged;

        // The database is opened when result logging is on or when a server URL is set, because
        // the order repository and notification repository both live in it.
        bool dbNeeded = _config.EnableDatabaseLogging || !string.IsNullOrWhiteSpace(_config.ServerBaseUrl);
        if (dbNeeded)
        {
            try
            {
                // A relative path is resolved against the executable's folder rather than the
                // working directory, so starting from a shortcut finds the same file.
                string dbPath = _config.DatabasePath ?? "data/skylavb1.db";
                if (!Path.IsPathRooted(dbPath))
                    dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dbPath);
                _databaseManager = new SkylaVb1DatabaseManager(dbPath);
                _databaseManager.InitializeDatabase();

                // The result repository exists only with logging enabled; ViewDatabaseItem_Click
                // and ProcessReceivedData treat null as no storage.
                if (_config.EnableDatabaseLogging)
                    _analysisResultRepository = new AnalysisResultRepository(_databaseManager);

                // Repository, server client and order queue are created together, and
                // GetManualOrderRequestBlockMessage reports which of them is missing.
                if (!string.IsNullOrWhiteSpace(_config.ServerBaseUrl))
                {
                    _orderRepository = new OrderRepository(_databaseManager);
                    _serverClient = new ServerApiClient(_config);
                    _orderQueue = new OrderQueueManager(_orderRepository, _errorLogger);
                    // WorkflowService запускается в StartAnalyzerServer() после Start(), чтобы ComOrderSender был создан
                }
            }
            catch (Exception ex)
            {
                // A database failure is logged and leaves the database-backed fields null; the
                // rest of the application keeps running without them.
                _errorLogger.LogError($"Failed to initialize database: {ex.Message}", ex, SkylaVb1ErrorCodes.DATABASE_INIT_FAILED);
            }
        }
    }

    private void StartAnalyzerServer()
    {
        // An invalid configuration starts nothing here: no TCP listener, no workflow and no
        // adapter monitor.
        var validator = new SkylaVb1ConfigValidator(_config!);
        if (!validator.Validate().IsValid)
            return;
        try
        {
            _analyzerServer = new TcpAnalyzerServer();
            _analyzerServer.DataReceived += AnalyzerServer_DataReceived;
            _analyzerServer.ErrorOccurred += AnalyzerServer_ErrorOccurred;
            _analyzerServer.ClientConnected += AnalyzerServer_ClientConnected;
            _analyzerServer.ClientDisconnected += AnalyzerServer_ClientDisconnected;
            // Bytes left over from an earlier listener are dropped so they cannot merge with the
            // first frame on the new port.
            _rawByteBuffer.Clear();
            _analyzerServer.Start(_config!.AnalyzerPort);
            // The order sender wraps the started server, and the workflow below needs it, so it
            // must be created after Start and before the workflow.
            _comOrderSender = new ComOrderSender(_analyzerServer);
            _comOrderSender.DataSent += ComOrderSender_DataSent;

            // The workflow starts only when every order module object from InitializeComponents or
            // the settings handler is present; otherwise manual order requests stay blocked.
            if (!string.IsNullOrWhiteSpace(_config!.ServerBaseUrl) && _orderRepository != null && _serverClient != null && _orderQueue != null)
            {
                _workflowService = new SkylaVb1WorkflowService(_config!, _serverClient, _orderQueue, _comOrderSender, _orderRepository, _errorLogger);
                _workflowService.StatusChanged += (s, msg) => SafeSetStatus(msg);
                _workflowService.ErrorOccurredWithContext += WorkflowService_ErrorOccurredWithContext;
                _workflowService.Start();
            }

            if (_adapterMonitor != null)
            {
                // The monitor is started and checked once right away; the status shows "checking"
                // until its first StatusChanged event reports online or offline.
                _wasOnline = false;
                _adapterMonitor.Start();
                UpdateAdapterStatusDisplay("checking");
                UpdateNotifyIconStatus("checking");
                _adapterMonitor.CheckAvailability();
            }

            // Only a visible form clears and rewrites the raw pane, so a restart while minimized
            // to the tray keeps the earlier log.
            if (Visible)
            {
                txtOutput.Clear();
                txtOutput.AppendText($"=== Listening on port {_config.AnalyzerPort} (TCP) ==={Environment.NewLine}");
                lblStatus.Text = $"Listening on port {_config.AnalyzerPort} (TCP)";
            }
        }
        catch (Exception ex)
        {
            // Any failure in the start sequence, including a port already in use, is only logged;
            // the fields set before the failure keep their values.
            _errorLogger!.LogError($"Ошибка при запуске TCP-сервера (порт {_config!.AnalyzerPort}): {ex.Message}", ex, SkylaVb1ErrorCodes.COM_PORT_OPEN_FAILED);
        }
    }

    private void InitializeNotifyIcon()
    {
        _notifyIconContainer = new System.ComponentModel.Container();
        _notifyIcon = new NotifyIcon(_notifyIconContainer)
        {
            Icon = SystemIcons.Application,
            Text = APPLICATION_NAME,
            Visible = true
        };
        var contextMenu = new ContextMenuStrip();
        var notificationsItem = new ToolStripMenuItem("Уведомления…");
        notificationsItem.Click += (s, e) =>
        {
            // Shows the same history as the toolbar button, then refreshes the unread count, which
            // viewing may have changed.
            _notificationPolling?.ShowHistory();
            RefreshNotificationsUi();
        };
        contextMenu.Items.Add(notificationsItem);
        var exitItem = new ToolStripMenuItem("Выход");
        exitItem.Click += ExitMenuItem_Click;
        contextMenu.Items.Add(exitItem);
        _notifyIcon.ContextMenuStrip = contextMenu;
        _notifyIcon.DoubleClick += NotifyIcon_DoubleClick;
        _notifyIcon.Visible = false;
        _notifyIcon.Visible = true;
    }

    private void NotifyIcon_DoubleClick(object? sender, EventArgs e)
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }
    private void ExitMenuItem_Click(object? sender, EventArgs e)
    {
        // Marks a real exit so OnFormClosing releases resources instead of cancelling and hiding.
        _isClosing = true;
        Application.Exit();
    }

    private void CheckConfigurationAndStart()
    {
        // The same check as in StartAnalyzerServer: a valid configuration hides the form to the
        // tray, an invalid one shows it normally so settings can be fixed.
        var validator = new SkylaVb1ConfigValidator(_config!);
        var validationResult = validator.Validate();
        if (validationResult.IsValid)
        {
            WindowState = FormWindowState.Minimized;
            Hide();
        }
        else
        {
            Show();
            WindowState = FormWindowState.Normal;
        }
    }

    private void UpdateNotifyIconStatus(string status)
    {
        // Null becomes an empty string and the value is lowercased, so "Online" and "online" match
        // the same case; any other string gives the unknown text and status.
        var st = (status ?? "").ToLower();
        _trayStatusText = st switch
        {
            "online" => "Адаптер онлайн",
            "offline" => "Адаптер офлайн",
            "checking" => "Проверка...",
            _ => "Статус неизвестен"
        };
        _trayServerConnectionStatus = st switch
        {
            "online" => ClientNotificationTrayServerStatus.Online,
            "offline" => ClientNotificationTrayServerStatus.Offline,
            _ => ClientNotificationTrayServerStatus.Unknown
        };
        RefreshTrayIcon();
    }

    private void RefreshTrayIcon()
    {
        // This can be called before InitializeNotifyIcon runs, or after closing has disposed the
        // icon.
        if (_notifyIcon == null)
            return;
        int unread = 0;
        // A failed count query is treated as no unread notifications, so a database error cannot
        // stop the tray update.
        try
        {
            if (_clientNotificationRepository != null)
                unread = _clientNotificationRepository.CountPendingVisualUnread();
        }
        catch
        {
            unread = 0;
        }

        var hasUnread = unread > 0;
        var status = _trayServerConnectionStatus;
        // An icon is drawn only the first time, or when the connection status or the unread flag
        // changes; a change in the count alone, for example 3 to 4, keeps the current icon and
        // updates only the tooltip.
        var needRender = _trayDynamicIcon == null ||
            status != _trayIconRenderedTrayStatus ||
            hasUnread != _trayIconRenderedHasUnread;
        if (needRender)
        {
            try
            {
                var icon = ClientNotificationTrayIconRenderer.CreateTrayIcon(status, hasUnread);
                // The old icon is disposed only after the new one was created and before it is
                // replaced, so a render failure leaves the working icon in place.
                _trayDynamicIcon?.Dispose();
                _trayDynamicIcon = icon;
                _notifyIcon.Icon = _trayDynamicIcon;
                _trayIconRenderedTrayStatus = status;
                _trayIconRenderedHasUnread = hasUnread;
            }
            catch
            {
                // When rendering fails before any custom icon exists, the stock application icon
                // is used so the tray never shows an empty slot.
                if (_trayDynamicIcon == null)
                    _notifyIcon.Icon = SystemIcons.Application;
            }
        }

        var tip = unread > 0
            ? $"{APPLICATION_NAME}\n{_trayStatusText}\nУведомлений: {unread}"
            : $"{APPLICATION_NAME}\n{_trayStatusText}";
        // Long tooltips are cut to 117 characters plus an ellipsis, so a 130-character tip becomes
        // 118 characters.
        if (tip.Length > 120)
            tip = tip.Substring(0, 117) + "…";
        _notifyIcon.Text = tip;
    }

    private void AdapterMonitor_StatusChanged(object? sender, bool isOnline)
    {
        // The monitor raises events off the UI thread; the handler calls itself again through
        // Invoke and then runs the else branch on the UI thread.
        if (this.InvokeRequired)
            this.Invoke(new Action(() => AdapterMonitor_StatusChanged(sender, isOnline)));
        else
        {
            string statusStr = isOnline ? "online" : "offline";
            UpdateAdapterStatusDisplay(statusStr);
            UpdateNotifyIconStatus(statusStr);
            if (isOnline && !_wasOnline)
                _wasOnline = true;
        }
    }

    private void UpdateAdapterStatusDisplay(string status)
    {
        // The comparisons here match exactly, unlike UpdateNotifyIconStatus; all callers in this
        // form pass lowercase strings, and anything else gives grey and the plain label.
        if (lblAdapterIndicator != null)
            lblAdapterIndicator.BackColor = status == "online" ? Color.Green : status == "offline" ? Color.Red : Color.Gray;
        if (lblAdapterStatus != null)
            lblAdapterStatus.Text = status == "online" ? "Адаптер онлайн" : status == "offline" ? "Адаптер офлайн" : status == "checking" ? "Проверка..." : "Адаптер";
    }

    private void InitializeNotifications()
    {
        // Called again after settings are saved, so any existing polling service is stopped and
        // disposed first instead of running twice.
        DisposeNotifications();
        // Notifications need the database, the tray icon, the configuration and a server client;
        // without any of them the fields stay null and the unread count stays zero.
        if (_databaseManager == null || _notifyIcon == null || _config == null || _serverClient == null)
            return;
        if (string.IsNullOrWhiteSpace(_config.ServerBaseUrl))
            return;

        _notificationLog = new DelegateClientNotificationLog(
            message => { _errorLogger?.LogWarning(message); },
            (message, ex, code) => { _errorLogger?.LogError(message, ex, code); });
        // The repository is created even when notifications are disabled, so RefreshTrayIcon and
        // RefreshNotificationsUi can still count earlier unread items.
        _clientNotificationRepository = new ClientNotificationRepository(_databaseManager, "skylavb1");

        if (!_config.NotificationsEnabled)
            return;

        // The polling service gets the form, the tray icon and two callbacks, so it can write log
        // lines and refresh the button and tray after each poll.
        _notificationPolling = new ClientNotificationPollingService(
            _config,
            _serverClient.CreateNotificationTransport(),
            _clientNotificationRepository,
            _notificationLog,
            this,
            _notifyIcon,
            () => ApplicationVersion,
            AddNotificationLog,
            RefreshNotificationsUi);
    }

    private void DisposeNotifications()
    {
        StopNotificationsPolling();
        _notificationPolling?.Dispose();
        // Clearing the fields makes StartNotificationsPolling and the unread counters do nothing
        // until InitializeNotifications runs again.
        _notificationPolling = null;
        _clientNotificationRepository = null;
        _notificationLog = null;
    }

    private void StartNotificationsPolling()
    {
        // With polling disabled or not created, this only refreshes the button and tray from the
        // repository.
        _notificationPolling?.Start();
        RefreshNotificationsUi();
    }

    private void StopNotificationsPolling()
    {
        _notificationPolling?.Stop();
    }

    private void AddNotificationLog(string message)
    {
        // Empty or blank messages are dropped, so the raw pane gets no empty lines.
        if (string.IsNullOrWhiteSpace(message))
            return;
        if (InvokeRequired)
            BeginInvoke(new Action<string>(AddNotificationLog), message);
        else if (txtOutput != null && !txtOutput.IsDisposed)
        {
            txtOutput.AppendText(message);
            txtOutput.AppendText(Environment.NewLine);
        }
    }

    private void BtnNotifications_Click(object? sender, EventArgs e)
    {
        _notificationPolling?.ShowHistory();
        RefreshNotificationsUi();
    }

    private void RefreshNotificationsUi()
    {
        // Callbacks from the polling service can arrive on other threads, so the update is queued
        // to the UI thread.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(RefreshNotificationsUi));
            return;
        }
        if (btnNotifications == null)
            return;
        int unread = 0;
        try
        {
            if (_clientNotificationRepository != null)
                unread = _clientNotificationRepository.CountPendingVisualUnread();
        }
        catch
        {
            unread = 0;
        }

        // With unread items the button shows the count and highlight colours; in the else branch,
        // setting UseVisualStyleBackColor back to true restores the default background.
        if (unread > 0)
        {
            btnNotifications.Text = $"Уведомления ({unread})";
            btnNotifications.UseVisualStyleBackColor = false;
            btnNotifications.BackColor = NotificationButtonUnreadBack;
            btnNotifications.ForeColor = NotificationButtonUnreadFore;
        }
        else
        {
            btnNotifications.Text = "Уведомления";
            btnNotifications.UseVisualStyleBackColor = true;
            btnNotifications.ForeColor = SystemColors.ControlText;
        }

        // The button text changes width with the count, for example "Уведомления (12)", so both
        // buttons are laid out again.
        LayoutToolbarButtons();
        RefreshTrayIcon();
    }

    private int MeasureToolbarButtonWidth(string text)
    {
        // Width is the measured text with padding removed, plus 12 pixels on each side, so text 70
        // pixels wide gives a 94-pixel button.
        return TextRenderer.MeasureText(text, Font, Size.Empty, TextFormatFlags.NoPadding).Width
            + (ToolbarButtonPadX * 2);
    }

    private void LayoutToolbarButtons()
    {
        if (btnSettings == null || btnNotifications == null)
            return;
        // The row's height comes from btnSettings.Top, which InitializeUI sets before the first
        // layout.
        int y = btnSettings.Top;
        int settingsWidth = MeasureToolbarButtonWidth(btnSettings.Text);
        int notifWidth = MeasureToolbarButtonWidth(btnNotifications.Text);
        int x = 20;
        // Buttons are placed left to right from x = 20 with a 10-pixel gap; a settings button 80
        // wide puts the notifications button at x = 110.
        btnSettings.SetBounds(x, y, settingsWidth, ToolbarButtonHeight);
        x = btnSettings.Right + ToolbarButtonGap;
        btnNotifications.SetBounds(x, y, notifWidth, ToolbarButtonHeight);
    }

    private void AboutItem_Click(object? sender, EventArgs e)
    {
        MessageBox.Show(
            "Analyzer Gateway - Skyla VB1\n\n" +
            $"Версия: {ApplicationVersion}\n" +
            $"Локальный клиент для анализатора {ANALYZER_NAME}\n\n" +
            "Copyright © 2026",
            "О программе",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    private void InitializeUI()
    {
        Text = $"{APPLICATION_NAME} v{ApplicationVersion}";
        Size = new Size(800, 550);
        MinimumSize = new Size(600, 450);
        StartPosition = FormStartPosition.CenterScreen;

        // Создаем MenuStrip
        var menuStrip = new MenuStrip();
        
        // Данные
        var dataMenu = new ToolStripMenuItem("Данные");
        var viewDatabaseItem = new ToolStripMenuItem("Просмотр базы данных");
        viewDatabaseItem.Click += ViewDatabaseItem_Click;
        dataMenu.DropDownItems.Add(viewDatabaseItem);

        var requestOrdersItem = new ToolStripMenuItem("Запросить заказы");
        requestOrdersItem.Click += RequestOrdersItem_Click;
        dataMenu.DropDownItems.Add(requestOrdersItem);

        menuStrip.Items.Add(dataMenu);
        
        // Помощь (Справка)
        var helpMenu = new ToolStripMenuItem("Справка (&H)");
        var aboutItem = new ToolStripMenuItem("О программе (&A)");
        aboutItem.Click += AboutItem_Click;
        helpMenu.DropDownItems.Add(aboutItem);
        menuStrip.Items.Add(helpMenu);
        
        MainMenuStrip = menuStrip;
        Controls.Add(menuStrip);
        // Смещаем остальные элементы вниз на высоту меню
        int menuHeight = Math.Max(menuStrip.Height + 5, 30);

        // Индикатор состояния адаптера
        lblAdapterIndicator = new Label
        {
            Text = "",
            Location = new Point(20, 20 + menuHeight + 7),
            Size = new Size(10, 10),
            BackColor = Color.Gray,
            BorderStyle = BorderStyle.FixedSingle
        };
        Controls.Add(lblAdapterIndicator);

        lblAdapterStatus = new Label
        {
            Text = "Адаптер",
            Location = new Point(35, 20 + menuHeight),
            Size = new Size(150, 28)
        };
        Controls.Add(lblAdapterStatus);
        // The label starts in the neutral state: a grey indicator and plain text until the monitor
        // reports.
        UpdateAdapterStatusDisplay("unknown");

        btnSettings = new Button { Text = "Настройки" };
        btnSettings.Click += BtnSettings_Click;
        Controls.Add(btnSettings);

        btnNotifications = new Button { Text = "Уведомления" };
        btnNotifications.Click += BtnNotifications_Click;
        Controls.Add(btnNotifications);

        // Only the top is set here; LayoutToolbarButtons computes x and widths from the measured
        // text.
        btnSettings.Top = 55 + menuHeight;
        LayoutToolbarButtons();

        // Raw Data label
        var lblRawData = new Label
        {
            Text = "Raw Data:",
            Location = new Point(20, 105 + menuHeight),
            AutoSize = true
        };
        Controls.Add(lblRawData);

        // Parsed Results label
        var lblParsedResults = new Label
        {
            Text = "Parsed Results:",
            Location = new Point(400, 105 + menuHeight),
            AutoSize = true
        };
        Controls.Add(lblParsedResults);

        // Вычисляем координаты и размеры текстовых полей так,
        // чтобы они растягивались по ширине и высоте окна.
        int textTop = 125 + menuHeight;
        int statusHeight = 22;
        int bottomMargin = 12;
        int gapBetweenTextAndStatus = 8;

        // The text boxes fill the space between the labels and the status line; textHeight is the
        // client height minus the 12 bottom margin, the 22 status height, the 8 gap and the top
        // offset, with 200 as the minimum.
        int textBottom = ClientSize.Height - bottomMargin - statusHeight;
        int textHeight = textBottom - gapBetweenTextAndStatus - textTop;
        // On a very short client area the boxes keep a height of 200 and the anchors handle later
        // resizing.
        if (textHeight < 200) textHeight = 200;

        // Raw Data TextBox
        txtOutput = new TextBox
        {
            Location = new Point(20, textTop),
            Size = new Size(360, textHeight),
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            ReadOnly = true,
            Font = new Font("Consolas", 9),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left
        };
        Controls.Add(txtOutput);

        // Parsed Results TextBox
        txtParsedResults = new TextBox
        {
            Location = new Point(400, textTop),
            Size = new Size(ClientSize.Width - 420, textHeight),
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            ReadOnly = true,
            Font = new Font("Consolas", 9),
            BackColor = Color.LightYellow,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };
        Controls.Add(txtParsedResults);

        // Status label — к низу окна и с якорями, чтобы позиция/ширина обновлялись
        lblStatus = new Label
        {
            Text = "Ready",
            Location = new Point(20, textBottom),
            Size = new Size(ClientSize.Width - 40, statusHeight),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };
        Controls.Add(lblStatus);
    }

    private void ViewDatabaseItem_Click(object? sender, EventArgs e)
    {
        // The viewer needs the result repository, which exists only when database logging was
        // enabled at startup.
        if (_analysisResultRepository == null)
        {
            MessageBox.Show("База данных не инициализирована.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        using var dbForm = new DatabaseViewForm(_analysisResultRepository, _config!, _orderRepository);
        dbForm.ShowDialog(this);
    }

    private async void RequestOrdersItem_Click(object? sender, EventArgs e)
    {
        // Every missing piece is checked before the request, so the call below can assume
        // _workflowService is set.
        var blockMessage = GetManualOrderRequestBlockMessage();
        if (blockMessage != null)
        {
            MessageBox.Show(
                blockMessage,
                "Запрос заказов",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        try
        {
            // The cursor is reset in finally, so an exception or error response does not leave the
            // wait cursor showing.
            Cursor = Cursors.WaitCursor;
            lblStatus.Text = "Запрос заказов с сервера...";
            var response = await _workflowService!.RequestOrdersAsync();
            // Three outcomes: success with orders shows the count, success with none shows no new
            // orders, and failure is logged and shown with a hint.
            if (response.IsSuccess && response.Data != null && response.Data.Count > 0)
                lblStatus.Text = $"Получено заказов: {response.Data.Count}";
            else if (response.IsSuccess)
                lblStatus.Text = "Нет новых заказов";
            else
            {
                var responseMessage = response.Message ?? "Неизвестная ошибка";
                lblStatus.Text = $"Ошибка: {responseMessage}";
                _errorLogger?.LogError($"Ошибка ручного запроса заказов. HTTP={response.StatusCode}, URL={_config?.ServerBaseUrl ?? "N/A"}, Message={responseMessage}", SkylaVb1ErrorCodes.WORKFLOW_POLL_FAILED);
                var userMessage = $"Ошибка запроса заказов: {responseMessage}";
                // Status code 0 is handled as no HTTP answer at all, 401 and 403 as an equipment
                // code mismatch, and any other code gets only the server message.
                if (response.StatusCode == 0)
                    userMessage += "\r\n\r\nСервер недоступен или истек таймаут. Проверьте URL и сеть.";
                else if (response.StatusCode == 401 || response.StatusCode == 403)
                    userMessage += "\r\n\r\nПроверьте код оборудования в настройках (должен совпадать с анализатором в lis_adapter).";
                MessageBox.Show(userMessage, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            lblStatus.Text = $"Ошибка: {ex.Message}";
            _errorLogger?.LogError($"Исключение при ручном запросе заказов: {ex.Message}", ex, SkylaVb1ErrorCodes.WORKFLOW_POLL_FAILED);
            MessageBox.Show($"Ошибка запроса заказов: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>
    /// Проверяет готовность к ручному запросу заказов до вызова сервера.
    /// </summary>
    private string? GetManualOrderRequestBlockMessage()
    {
        if (_config == null)
            return "Конфигурация не загружена. Перезапустите клиент.";

        // The checks run from general to specific, so the first missing piece found is the one
        // reported; a missing URL is reported before a malformed one.
        if (string.IsNullOrWhiteSpace(_config.ServerBaseUrl))
            return "Не указан URL сервера (REST).\r\n\r\nОткройте «Настройки» и укажите адрес lis_adapter (тот же, что при проверке REST).";

        var serverUrl = _config.ServerBaseUrl.Trim();
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var serverUri)
            || (serverUri.Scheme != Uri.UriSchemeHttp && serverUri.Scheme != Uri.UriSchemeHttps))
            return "URL сервера (REST) указан неверно.\r\n\r\nНужен полный адрес вида http://host:port или https://host:port.";

        if (_serverClient == null)
        {
            // With a URL set but no server client, a null database means setup failed in
            // InitializeComponents or in the settings handler.
            if (_databaseManager == null)
                return "Не удалось инициализировать базу данных заказов.\r\n\r\nПроверьте папку data и права на запись, затем перезапустите клиент.";
            return "REST-клиент не создан.\r\n\r\nСохраните настройки с URL сервера и полностью перезапустите клиент.";
        }

        if (_orderQueue == null || _orderRepository == null)
            return "Модуль заказов не инициализирован.\r\n\r\nУкажите URL сервера (REST), сохраните настройки и перезапустите клиент.";

        // The workflow is created only in StartAnalyzerServer, so its absence is traced to a
        // missing port, a listener that never started, or a start that failed after the listener.
        if (_workflowService == null)
        {
            if (_config.AnalyzerPort <= 0)
                return "Не задан порт анализатора.\r\n\r\nУкажите порт в настройках и перезапустите клиент. Опрос заказов запускается после запуска TCP-сервера (URL сервера может быть указан верно).";
            if (_analyzerServer == null)
                return "TCP-сервер не запущен.\r\n\r\nПерезапустите клиент. URL сервера при этом может быть настроен и проверен в настройках.";
            return "Опрос заказов с сервера не запущен.\r\n\r\nПерезапустите клиент после настройки порта и URL.";
        }

        return null;
    }

    private void AnalyzerServer_DataReceived(object? sender, byte[] data)
    {
        if (this.InvokeRequired)
        {
            // Invoke blocks the receiving thread until the UI thread has handled this chunk, so
            // chunks are processed in arrival order.
            this.Invoke(new Action<object?, byte[]>(AnalyzerServer_DataReceived), sender, data);
        }
        else
        {
            try
            {
                // Отображаем сырые данные в читаемом виде
                string displayData = ConvertBytesToReadable(data);
                txtOutput.AppendText(displayData);
                txtOutput.SelectionStart = txtOutput.Text.Length;
                txtOutput.ScrollToCaret();

                // Сырые байты для ASTM
                byte[] rawForBuffer = data;
                // An ACK answering an order sent by ComOrderSender is taken out of the data, so
                // ProcessAstmHandshake never sees it; only the leftover bytes are buffered.
                if (_comOrderSender != null && _comOrderSender.TryConsumeAck(data, out byte[]? strippedAck) && strippedAck != null)
                    rawForBuffer = strippedAck;
                if (rawForBuffer != null && rawForBuffer.Length > 0)
                    _rawByteBuffer.AddRange(rawForBuffer);

                // Обрабатываем ENQ/ACK/EOT
                string astmText = ProcessAstmHandshake();
                
                // Добавляем обработанный ASTM протокол (без служебных байтов)
                if (string.IsNullOrEmpty(astmText))
                    return; // Нет новых данных — не дублируем уже обработанное
                
                _textBuffer.Append(astmText);

                // Проверяем размер буфера
                if (_textBuffer.Length > MAX_BUFFER_SIZE)
                {
                    _errorLogger?.LogWarning($"Buffer overflow ({_textBuffer.Length} bytes)", SkylaVb1ErrorCodes.BUFFER_OVERFLOW);
                    txtParsedResults.AppendText($"{Environment.NewLine}=== WARNING: Buffer overflow ==={Environment.NewLine}");
                    _textBuffer.Clear();
                    _rawByteBuffer.Clear();
                }

                // Пытаемся извлечь и распарсить все завершенные сообщения
                ProcessReceivedData();
            }
            catch (Exception ex)
            {
                // Errors are logged with the analyzer port and shown in the results pane; the
                // buffers are left as they were.
                _errorLogger?.LogError($"Ошибка обработки данных: {ex.Message}", ex, SkylaVb1ErrorCodes.COM_DATA_RECEIVED_ERROR, _config?.AnalyzerPort.ToString());
                txtParsedResults.AppendText($"{Environment.NewLine}=== Error: {ex.Message} ==={Environment.NewLine}");
            }
        }
    }

    /// <summary>
    /// Обрабатывает ENQ/ACK/EOT в буфере байтов. Для каждого полного блока ASTM отправляет ACK и добавляет его текст в результат.
    /// Возвращает объединённый текст новых ASTM-сообщений (без служебных байтов).
    /// </summary>
    private string ProcessAstmHandshake()
    {
        var sb = new StringBuilder();
        // Bytes are consumed from the front by their first byte; the loop ends when the buffer is
        // empty or an STX frame is still incomplete.
        while (_rawByteBuffer.Count > 0)
        {
            if (_rawByteBuffer[0] == ASTM_ENQ)
            {
                SendAckToAnalyzer();
                _rawByteBuffer.RemoveAt(0);
                txtParsedResults.AppendText($"{Environment.NewLine}[ASTM] ENQ received → ACK sent{Environment.NewLine}");
            }
            else if (_rawByteBuffer[0] == ASTM_ACK)
            {
                // A stray ACK is dropped without a reply, since ACKs from the analyzer answer our
                // frames and need no answer.
                _rawByteBuffer.RemoveAt(0);
            }
            else if (_rawByteBuffer[0] == ASTM_EOT)
            {
                // EOT ends the session and still gets an ACK; the text buffer is not touched, so a
                // message split across sessions can still complete.
                SendAckToAnalyzer();
                _rawByteBuffer.RemoveAt(0);
                txtParsedResults.AppendText($"{Environment.NewLine}[ASTM] EOT received → ACK sent (session closed){Environment.NewLine}");
            }
            else if (_rawByteBuffer[0] == 0x00)
            {
                _rawByteBuffer.RemoveAt(0);
            }
            else if (_rawByteBuffer[0] != ASTM_STX)
            {
                // Посторонний байт вне блока (NAK, CR и т.п.) — отбрасываем, иначе разбор остановится
                _rawByteBuffer.RemoveAt(0);
            }
            else
            {
                int etxEtbEnd = FindCompleteAstmBlock();
                if (etxEtbEnd >= 0)
                {
                    // The ACK is sent as soon as the frame is complete, before it is parsed, so
                    // parse or send failures later never lead to a NAK or resend.
                    SendAckToAnalyzer();
                    // The frame is taken from STX through LF inclusive; for STX '1' 'H' ETX c1 c2
                    // CR LF, etxEtbEnd is 7 and eight bytes are moved out.
                    var blockBytes = _rawByteBuffer.GetRange(0, etxEtbEnd + 1).ToArray();
                    string blockText = Encoding.ASCII.GetString(blockBytes);
                    sb.Append(blockText);
                    _rawByteBuffer.RemoveRange(0, etxEtbEnd + 1);
                }
                else
                {
                    // An incomplete frame stays at the front; the next DataReceived call appends
                    // bytes and tries again.
                    break;
                }
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Возвращает индекс последнего байта полного ASTM-блока (ETX или ETB + LF) в _rawByteBuffer, или -1.
    /// </summary>
    private int FindCompleteAstmBlock()
    {
        // A frame needs at least STX, a terminator, two checksum bytes, CR and LF, so fewer than
        // five bytes can never match.
        if (_rawByteBuffer.Count < 5 || _rawByteBuffer[0] != ASTM_STX)
            return -1;
        // The loop stops at Count - 5, so i + 4 is always in range; the two bytes between the
        // terminator and CR are taken as the checksum and not read.
        for (int i = 1; i < _rawByteBuffer.Count - 4; i++)
        {
            // The first ETX or ETB followed three bytes later by CR LF ends the frame, so a
            // terminator byte inside the data is not taken as the end unless that pattern follows.
            if ((_rawByteBuffer[i] == ASTM_ETB || _rawByteBuffer[i] == ASTM_ETX) &&
                _rawByteBuffer[i + 3] == ASTM_CR && _rawByteBuffer[i + 4] == ASTM_LF)
                return i + 4;
        }
        return -1;
    }

    /// <summary>
    /// Преобразует байты данных в читаемый формат для отображения
    /// </summary>
    private static string ConvertBytesToReadable(byte[]? data)
    {
        if (data == null || data.Length == 0)
            return string.Empty;

        var sb = new StringBuilder();
        foreach (byte b in data)
        {
            // Protocol control bytes are shown as tags and other non-printable bytes as hex; bytes
            // 0x02 0x31 0x48 become "[STX]1H".
            switch (b)
            {
                case ASTM_STX:
                    sb.Append("[STX]");
                    break;
                case ASTM_ETX:
                    sb.Append("[ETX]");
                    break;
                case ASTM_EOT:
                    sb.Append("[EOT]");
                    break;
                case ASTM_ENQ:
                    sb.Append("[ENQ]");
                    break;
                case ASTM_ACK:
                    sb.Append("[ACK]");
                    break;
                case ASTM_CR:
                    sb.Append("[CR]");
                    break;
                case ASTM_LF:
                    sb.Append("[LF]");
                    break;
                case ASTM_ETB:
                    sb.Append("[ETB]");
                    break;
                default:
                    // Печатные символы ASCII (32-126) отображаем как есть
                    if (b >= 32 && b <= 126)
                        sb.Append((char)b);
                    else
                        sb.Append($"[0x{b:X2}]");
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Отправляет ACK в анализатор (вызывается при получении ENQ, EOT или полного блока ASTM).
    /// </summary>
    private void SendAckToAnalyzer()
    {
        try
        {
            // Without an open connection the ACK is silently skipped; ProcessAstmHandshake still
            // consumes the byte or frame.
            if (_analyzerServer != null && _analyzerServer.IsOpen)
            {
                _analyzerServer.SendData(new byte[] { ASTM_ACK });
            }
        }
        catch (Exception ex)
        {
            // A failed ACK is only logged, so the caller's byte processing continues.
            _errorLogger?.LogError($"Ошибка отправки ACK: {ex.Message}", ex, SkylaVb1ErrorCodes.ASTM_ACK_SEND_FAILED, _config?.AnalyzerPort.ToString());
        }
    }

    private void ComOrderSender_DataSent(object? sender, byte[] data)
    {
        // Empty sends are ignored before switching threads, so nothing is marshalled for them.
        if (data == null || data.Length == 0) return;
        if (this.InvokeRequired)
        {
            this.Invoke(new Action<object?, byte[]>(ComOrderSender_DataSent), sender, data);
            return;
        }
        if (txtOutput == null || txtOutput.IsDisposed) return;
        // Outgoing bytes are marked with a [TX] prefix in the same pane as incoming data, so the
        // two directions can be told apart.
        txtOutput.AppendText("[TX]");
        txtOutput.AppendText(ConvertBytesToReadable(data));
        txtOutput.SelectionStart = txtOutput.Text.Length;
        txtOutput.ScrollToCaret();
    }

    private async void ProcessReceivedData()
    {
        try
        {
            var bufferText = _textBuffer.ToString();
            // The buffer is only inspected here; text is removed later by RemoveProcessedMessage
            // once the message has been fully handled.
            var (messageToParse, rawToRemove) = ExtractFirstCompleteMessage(bufferText);
            if (string.IsNullOrEmpty(messageToParse))
                return;
            // Предыдущее сообщение ещё в буфере, пока оно сохраняется и отправляется: его вызов разберёт остальное
            if (_isProcessingMessage)
                return;
            _isProcessingMessage = true;

            // Парсим сообщение
            var result = _parser!.Parse(messageToParse);

            // Проверяем, что парсинг успешен и есть данные
            bool hasPayload = result != null &&
                ((result.Results != null && result.Results.Count > 0) || (result.UnreportableCodes != null && result.UnreportableCodes.Count > 0));
            if (hasPayload)
            {
                // Отображаем результат в окне "Parsed Results"
                DisplayParsedResult(result!, messageToParse);

                // A message with unreportable codes but no results is shown, then removed without
                // being stored or sent.
                if (result!.Results == null || result.Results.Count == 0)
                {
                    // Анализатор подключился (Header), запросил заказ (Q без O) или только маркер — не отправляем в адаптер
                    RemoveProcessedMessage(rawToRemove!);
                    if (_textBuffer.Length > 0)
                        ProcessReceivedData();
                    return;
                }

                // By default the parsed UUID is used; a specimen id that is a positive number,
                // such as " 1234 ", is looked up as an order id and the stored order's UUID and id
                // replace it; "0" or "A12" skip the lookup.
                string orderUuid = result!.Uuid;
                long? orderUritId = null;
                if (_orderRepository != null && !string.IsNullOrWhiteSpace(result.SpecimenId))
                {
                    if (long.TryParse(result.SpecimenId.Trim(), out long uritIdFromSpecimen) && uritIdFromSpecimen > 0)
                    {
                        var order = await _orderRepository.GetOrderByUritIdAsync(uritIdFromSpecimen);
                        if (order != null)
                        {
                            orderUuid = order.Uuid;
                            orderUritId = order.UritId;
                        }
                    }
                }

                // Формируем HL7 и сохраняем в БД
                byte[] hl7Message = Hl7MessageBuilder.BuildHl7Message(
                    result!, result.SpecimenId, _config!.EquipmentId, orderUuid, orderUritId, iid: null);
                // The stored copy of the HL7 is the built bytes decoded as UTF-8, while the
                // original bytes are what gets sent to the server.
                string hl7MessageText = Encoding.UTF8.GetString(hl7Message);
                if (_analysisResultRepository != null)
                {
                    // A database failure is logged and does not stop the send.
                    try { await _analysisResultRepository.SaveAnalysisResultAsync(result!, null, _config!.EquipmentId, messageToParse, hl7MessageText, null); }
                    catch (Exception dbEx) { _errorLogger!.LogError($"DB save error: {dbEx.Message}", dbEx, SkylaVb1ErrorCodes.DATABASE_SAVE_FAILED); }
                }

                // Отправляем на сервер (HL7), иначе — в адаптер
                bool sendThroughServer = _serverClient != null;
                // Only the adapter path checks the monitor; an offline adapter skips the send and
                // the message is removed rather than kept for retry.
                if (!sendThroughServer && _adapterMonitor != null && !_adapterMonitor.IsOnline)
                {
                    SafeAppendParsed($"{Environment.NewLine}=== Adapter offline - skipping send ==={Environment.NewLine}");
                    RemoveProcessedMessage(rawToRemove!);
                    if (_textBuffer.Length > 0)
                        ProcessReceivedData();
                    return;
                }

                SendResult sendResult;
                if (sendThroughServer)
                {
                    var tcpResponse = await _serverClient!.SendHl7MessageAsync(hl7Message);
                    // The server response is mapped to the adapter's result type; a null response
                    // counts as a failure, and a blank message falls back to "AA" on success or
                    // "Send failed" on failure.
                    sendResult = new SendResult
                    {
                        Success = tcpResponse?.IsSuccess ?? false,
                        Status = tcpResponse?.IsSuccess == true ? AckStatus.Accepted : AckStatus.Error,
                        Message = !string.IsNullOrWhiteSpace(tcpResponse?.Message) ? tcpResponse!.Message : (tcpResponse?.IsSuccess == true ? "AA" : "Send failed"),
                        RawAck = null,
                        AckControlId = null
                    };
                }
                else
                {
                    sendResult = await _adapterClient!.SendResultAsync(result, null);
                }

                // The display update, message removal and recursion for the next buffered message
                // run together, so the busy flag is cleared only after this send is finished.
                SafeUpdateAfterSend(() =>
                {
                    if (sendResult.Success)
                    {
                        txtParsedResults.AppendText($"{Environment.NewLine}=== Results sent successfully ==={Environment.NewLine}");
                        SafeSetStatus($"Results sent: {result.Results.Count} analytes");
                    }
                    else
                    {
                        txtParsedResults.AppendText($"{Environment.NewLine}=== Adapter response: {sendResult.Message} ==={Environment.NewLine}");
                        SafeSetStatus($"Error: {sendResult.Message}");
                        // The log entry keeps the adapter host and port and the HL7 bytes, even
                        // when the message went to the server.
                        _errorLogger!.LogError("Failed to send results", sendResult, result.SpecimenId, _config!.AdapterHost, _config.AdapterPort, hl7Message, SkylaVb1ErrorCodes.ADAPTER_SEND_FAILED);
                    }
                    RemoveProcessedMessage(rawToRemove!);
                    if (_textBuffer.Length > 0)
                        ProcessReceivedData();
                });
            }
            else if (!string.IsNullOrEmpty(rawToRemove))
            {
                if (messageToParse!.IndexOf("^Connect", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    SafeAppendParsed($"{Environment.NewLine}[ASTM] Analyzer connected (Connect){Environment.NewLine}");
                    _errorLogger?.LogWarning("Analyzer Connect received");
                }
                else if (messageToParse.IndexOf("^Disconnect", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    SafeAppendParsed($"{Environment.NewLine}[ASTM] Analyzer disconnected (Disconnect){Environment.NewLine}");
                    _errorLogger?.LogWarning("Analyzer Disconnect received");
                }
                RemoveProcessedMessage(rawToRemove);
                if (_textBuffer.Length > 0)
                    ProcessReceivedData();
            }
        }
        catch (Exception ex)
        {
            // The flag is cleared so the next data can start a new parse; the message text stays
            // in the buffer.
            _isProcessingMessage = false;
            SafeAppendParsed($"{Environment.NewLine}=== Parse Error: {ex.Message} ==={Environment.NewLine}");
            _errorLogger.LogError($"Parse error: {ex.Message}", ex, SkylaVb1ErrorCodes.PARSE_ERROR);
        }
    }

    private void SafeAppendParsed(string text)
    {
        // Can be reached from background events during shutdown, so a disposed box is skipped
        // before marshalling.
        if (txtParsedResults == null || txtParsedResults.IsDisposed) return;
        if (this.InvokeRequired)
            this.Invoke(new Action<string>(SafeAppendParsed), text);
        else
            txtParsedResults.AppendText(text);
    }

    private void SafeUpdateAfterSend(Action action)
    {
        // Awaits in ProcessReceivedData resume on the UI thread, so this runs the action directly
        // there and uses Invoke only from other threads.
        if (this.InvokeRequired)
            this.Invoke(action);
        else
            action();
    }

    /// <summary>
    /// Извлекает первое полное сообщение из буфера и возвращает текст сообщения и сырой кусок буфера для удаления.
    /// Буфер не изменяется — удаление выполняет RemoveProcessedMessage.
    /// </summary>
    private (string? MessageToParse, string? RawToRemove) ExtractFirstCompleteMessage(string bufferText)
    {
        if (string.IsNullOrWhiteSpace(bufferText))
            return (null, null);

        var completeMessages = new List<string>();
        int index = 0;
        int firstCompleteMessageStart = -1;

        // Scanning starts at STX characters and skips all other characters, including whitespace
        // left by earlier removals.
        while (index < bufferText.Length)
        {
            if (bufferText[index] == ASTM_STX)
            {
                // The raw cut starts at the first STX found, so frames belonging to a rejected ETX
                // message become part of the next one.
                if (firstCompleteMessageStart == -1)
                    firstCompleteMessageStart = index;
                // An STX with no room for its frame number means the frame is still arriving.
                if (index + 2 >= bufferText.Length)
                    break;
                int etxIndex = -1;
                // As in FindCompleteAstmBlock, the end is a terminator with CR LF three characters
                // later; the search starts after the frame number, so the number is never taken as
                // a terminator.
                for (int i = index + 2; i < bufferText.Length - 4; i++)
                {
                    if ((bufferText[i] == ASTM_ETB || bufferText[i] == ASTM_ETX) &&
                        bufferText[i + 3] == ASTM_CR && bufferText[i + 4] == ASTM_LF)
                    {
                        etxIndex = i;
                        break;
                    }
                }
                if (etxIndex < 0)
                    break;
                // The frame number and the terminator, checksum and CR LF are left out; for
                // "\x021H|x\r\x03AB\r\n" the content is "H|x\r".
                string blockContent = bufferText.Substring(index + 2, etxIndex - (index + 2));
                completeMessages.Add(blockContent);
                index = etxIndex + 5;
                // Only an ETX frame can close a message; ETB frames are collected and wait for the
                // next frame.
                if (bufferText[etxIndex] == ASTM_ETX)
                {
                    // CR record separators become LF so records can be split into lines.
                    string combinedMessage = string.Concat(completeMessages).Replace('\r', '\n');
                    var lines = combinedMessage.Split('\n');
                    bool hasH = combinedMessage.IndexOf("H|", StringComparison.Ordinal) >= 0;
                    bool hasL = lines.Any(l => l.StartsWith("L|", StringComparison.Ordinal));
                    // "H|" may appear anywhere but "L|" must start a line; an ETX message without
                    // both is not returned and scanning continues to the next ETX.
                    if (hasH && hasL)
                    {
                        // The raw cut runs from the first STX through the final LF, so removing it
                        // also removes every frame that made up this message.
                        string rawToRemove = bufferText.Substring(firstCompleteMessageStart, index - firstCompleteMessageStart);
                        return (combinedMessage, rawToRemove);
                    }
                }
            }
            else
                index++;
        }
        return (null, null);
    }

    /// <summary>
    /// Удаляет уже обработанный сырой кусок из _textBuffer; после этого можно разбирать следующее сообщение.
    /// </summary>
    private void RemoveProcessedMessage(string processedMessage)
    {
        // The flag is cleared first so that even an empty argument releases the lock on
        // processing.
        _isProcessingMessage = false;
        if (string.IsNullOrEmpty(processedMessage)) return;

        var bufferText = _textBuffer.ToString();
        // The first case-insensitive match of the raw text is removed; leading whitespace left
        // behind is trimmed so the next scan starts at the next frame.
        int foundIndex = bufferText.IndexOf(processedMessage, StringComparison.OrdinalIgnoreCase);
        if (foundIndex >= 0)
        {
            _textBuffer.Remove(foundIndex, processedMessage.Length);
            while (_textBuffer.Length > 0 && char.IsWhiteSpace(_textBuffer[0]))
                _textBuffer.Remove(0, 1);
        }
        else
            _textBuffer.Clear();
    }

    /// <summary>
    /// Отображает результат парсинга в окне "Parsed Results"
    /// </summary>
    private void DisplayParsedResult(AnalysisResult result, string rawData)
    {
        txtParsedResults.AppendText($"{Environment.NewLine}=== PARSED RESULT ==={Environment.NewLine}{Environment.NewLine}");
        txtParsedResults.AppendText($"Specimen ID: {result.SpecimenId}{Environment.NewLine}");
        txtParsedResults.AppendText($"Analysis Date/Time: {result.AnalysisDateTime:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}");
        txtParsedResults.AppendText($"Results: {result.Results.Count}{Environment.NewLine}");

        foreach (var resultItem in result.Results)
        {
            txtParsedResults.AppendText($"{resultItem.Key}: {resultItem.Value}{Environment.NewLine}");
        }
        // Unreportable codes are listed after the results with "---" as their value.
        if (result.UnreportableCodes != null)
        {
            foreach (var code in result.UnreportableCodes)
                txtParsedResults.AppendText($"{code}: ---{Environment.NewLine}");
        }

        // Прокручиваем вниз
        txtParsedResults.SelectionStart = txtParsedResults.Text.Length;
        txtParsedResults.ScrollToCaret();
    }

    private void BtnSettings_Click(object? sender, EventArgs e)
    {
        // The old port is saved before the dialog so the handler can tell whether the listener
        // must move.
        var currentPort = _config?.AnalyzerPort ?? 0;
        using var settingsForm = new SettingsForm(_config, isInitialMode: false, _analysisResultRepository);
        if (settingsForm.ShowDialog() == DialogResult.OK)
        {
            _config = settingsForm.GetConfiguration();
            // A save error shows a message and stops before any service is rebuilt.
            try { SkylaVb1ConfigurationManager.SaveConfiguration(_config); }
            catch (Exception ex) { MessageBox.Show($"Ошибка сохранения: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }

            (_adapterClient as IDisposable)?.Dispose();
            _adapterClient = new RemoteAdapterClient(_config);

            // Если задан URL сервера, а модуль заказов ещё не создан — инициализируем БД и создаём клиент сервера
            if (!string.IsNullOrWhiteSpace(_config.ServerBaseUrl) && _orderRepository == null)
            {
                if (_databaseManager == null)
                {
                    try
                    {
                        string dbPath = _config.DatabasePath ?? "data/skylavb1.db";
                        if (!Path.IsPathRooted(dbPath))
                            dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dbPath);
                        _databaseManager = new SkylaVb1DatabaseManager(dbPath);
                        _databaseManager.InitializeDatabase();
                    }
                    catch (Exception ex) { _errorLogger!.LogError($"Failed to init DB: {ex.Message}", ex, SkylaVb1ErrorCodes.DATABASE_INIT_FAILED); }
                }
                // A database that could not be opened leaves the order module null, and manual
                // order requests report that.
                if (_databaseManager != null)
                {
                    _orderRepository = new OrderRepository(_databaseManager);
                    _serverClient?.Dispose();
                    _serverClient = new ServerApiClient(_config);
                    _orderQueue = new OrderQueueManager(_orderRepository, _errorLogger);
                }
            }

            // Notifications are rebuilt with the new configuration and server client, and the old
            // polling service is disposed first.
            InitializeNotifications();
            StartNotificationsPolling();

            if (_adapterMonitor != null)
            {
                // The handler is detached before disposal so the old monitor cannot update the
                // display after replacement.
                _adapterMonitor.StatusChanged -= AdapterMonitor_StatusChanged;
                _adapterMonitor.Stop(); _adapterMonitor.Dispose();
            }
            _adapterMonitor = new AdapterMonitor(_config, _errorLogger);
            _adapterMonitor.StatusChanged += AdapterMonitor_StatusChanged;
            bool portChanged = currentPort != _config.AnalyzerPort;
            // A new port means stopping the listener and the workflow that uses its order sender,
            // then starting both again; StartAnalyzerServer also starts the new monitor.
            if (_analyzerServer != null && portChanged)
            {
                _analyzerServer.Stop(); _analyzerServer.Dispose(); _analyzerServer = null;
                _workflowService?.Stop(); _workflowService?.Dispose(); _workflowService = null;
                StartAnalyzerServer();
            }
            else if (_analyzerServer == null) StartAnalyzerServer();
            else
            {
                // With the port unchanged, the existing listener and workflow are kept and only
                // the new monitor is started.
                _adapterMonitor.Start();
                UpdateAdapterStatusDisplay("checking");
                UpdateNotifyIconStatus("checking");
                _adapterMonitor.CheckAvailability();
            }
            MessageBox.Show("Настройки сохранены", "Настройки", MessageBoxButtons.OK, MessageBoxIcon.Information);
            var validator = new SkylaVb1ConfigValidator(_config);
            // The form goes back to the tray only when the saved configuration is valid.
            if (validator.Validate().IsValid) Hide();
        }
    }

    private void SafeSetStatus(string msg)
    {
        // Workflow events can arrive during shutdown, so a missing or disposed label is skipped
        // before marshalling.
        if (lblStatus == null || lblStatus.IsDisposed) return;
        if (this.InvokeRequired)
            this.Invoke(new Action<string>(SafeSetStatus), msg);
        else
            lblStatus.Text = msg;
    }

    private void WorkflowService_ErrorOccurredWithContext(object? sender, (Exception Exception, SkylaVb1WorkflowService.ErrorContext Context) args)
    {
        if (this.InvokeRequired)
        {
            this.Invoke(new Action(() => WorkflowService_ErrorOccurredWithContext(sender, args)));
            return;
        }

        var ex = args.Exception;
        var context = args.Context;
        
        // Формируем сообщение об ошибке с кодом ошибки
        string errorMessage = ex.Message;
        // The code is prepended once; with code C and message M the text becomes "[C] M", and if
        // "[C]" is already in M it is left as is.
        if (!string.IsNullOrEmpty(context?.ErrorCode))
        {
            // Добавляем код ошибки в сообщение, если его еще нет
            if (!errorMessage.Contains($"[{context.ErrorCode}]"))
                errorMessage = $"[{context.ErrorCode}] {errorMessage}";
        }

        // Network, socket and timeout errors show a 5-second tray balloon instead of a modal box,
        // so repeated connection failures do not stack up dialogs.
        bool isConnectionError = ex is System.Net.Http.HttpRequestException || 
                                ex is System.Net.Sockets.SocketException || 
                                ex is TimeoutException;

        if (isConnectionError && _notifyIcon != null)
        {
            _notifyIcon.ShowBalloonTip(5000, ANALYZER_NAME, $"Ошибка соединения: {errorMessage}", ToolTipIcon.Warning);
        }
        else
        {
            MessageBox.Show(this, $"Ошибка: {errorMessage}", "Skyla VB1 - Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void AnalyzerServer_ErrorOccurred(object? sender, string error)
    {
        // Listener events are marshalled to the UI thread before touching the log pane.
        if (this.InvokeRequired) { this.Invoke(new Action(() => AnalyzerServer_ErrorOccurred(sender, error))); return; }
        _errorLogger?.LogError($"Analyzer connection error: {error}", SkylaVb1ErrorCodes.COM_PORT_ERROR);
        txtParsedResults.AppendText($"{Environment.NewLine}=== Analyzer error: {error} ==={Environment.NewLine}");
    }

    private void AnalyzerServer_ClientConnected(object? sender, string remote)
    {
        if (this.InvokeRequired) { this.Invoke(new Action(() => AnalyzerServer_ClientConnected(sender, remote))); return; }
        _errorLogger?.LogWarning($"Analyzer TCP connected: {remote}");
        SafeAppendParsed($"{Environment.NewLine}[ASTM] Analyzer connected from {remote}{Environment.NewLine}");
    }

    private void AnalyzerServer_ClientDisconnected(object? sender, string remote)
    {
        if (this.InvokeRequired) { this.Invoke(new Action(() => AnalyzerServer_ClientDisconnected(sender, remote))); return; }
        _errorLogger?.LogWarning($"Analyzer TCP disconnected: {remote}");
        SafeAppendParsed($"{Environment.NewLine}[ASTM] Analyzer disconnected ({remote}){Environment.NewLine}");
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Closing the window only cancels and hides to the tray; a close from the Exit item, a
        // Windows shutdown or Application.Exit ends the app.
        if (e.CloseReason == CloseReason.UserClosing && !_isClosing)
        {
            e.Cancel = true;
            WindowState = FormWindowState.Minimized;
            Hide();
        }
        else
        {
            // The workflow and notification polling are stopped before the server client is
            // disposed, because both may be using its transport.
            _workflowService?.Stop();
            _workflowService?.Dispose();
            _trayDynamicIcon?.Dispose();
            _trayDynamicIcon = null;
            DisposeNotifications();
            _serverClient?.Dispose();
            if (_notifyIcon != null)
            {
                // The tray icon is hidden before disposal so it does not linger in the
                // notification area.
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
                _notifyIcon = null;
            }
            _notifyIconContainer?.Dispose();
            _notifyIconContainer = null;
            // The listener is stopped before the monitor; the base handler is called only on this
            // real-exit path.
            _analyzerServer?.Stop();
            _analyzerServer?.Dispose();
            _adapterMonitor?.Stop();
            _adapterMonitor?.Dispose();
            base.OnFormClosing(e);
        }
    }
}
