/*
 * Edits a SkylaVb1Configuration in a fixed-size dialog whose controls are built in code, row by
 * row, from a running vertical offset. The constructor builds the controls, and then LoadSettings
 * fills them from the configuration, putting in constants for unset or out-of-range values.
 * BtnOK_Click checks every field and lists all problems in one message box. Only when no problems
 * remain does it write the values back into the same configuration object and close with
 * DialogResult.OK, after which GetConfiguration returns that object. Two test buttons check the
 * adapter over TCP and the server over REST, using the unsaved text in the fields. In first-run
 * mode the dialog can only be left by saving or by exiting the whole application.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AnalyzerGateway.SkylaVB1.Configuration;
using AnalyzerGateway.SkylaVB1.Constants;
using AnalyzerGateway.SkylaVB1.Services;
using AnalyzerGateway.SkylaVB1.Clients;
using AnalyzerGateway.SkylaVB1.Models;
using EasyAnalyzerGateway.Core.Data;

namespace AnalyzerGateway.SkylaVB1
{
    /// <summary>
    /// Saving changes the configuration instance passed to the constructor in place, so a caller
    /// holding that reference sees the new values even without calling GetConfiguration.
    /// </summary>
    public class SettingsForm : Form
    {
        private TextBox txtAdapterPort;
        private TextBox txtServerBaseUrl;
        private TextBox txtPollingInterval;
        private TextBox txtAnalyzerPort;
        private TextBox txtEquipmentId;
        private TextBox txtLogRetentionDays;
        private CheckBox chkNotificationsEnabled;
        private TextBox txtNotificationsPollingInterval;
        private Button btnTestConnection;
        private Button btnTestServerConnection;
        private Label lblConnectionStatus;
        private Label lblServerConnectionStatus;
        private Button btnOK;
        private Button btnCancel;
        /// <summary>
        /// Never null after construction, so LoadSettings and BtnOK_Click read and write it without
        /// checks.
        /// </summary>
        private SkylaVb1Configuration _config;
        /// <summary>
        /// Set once from isInitialMode. It picks the title, the button captions, whether the window
        /// has a close box and whether Cancel exits the application or just closes the dialog.
        /// </summary>
        private bool _isFirstRun;
        private IAnalysisResultRepository _analysisResultRepository;

        public SettingsForm(SkylaVb1Configuration config, bool isInitialMode = false, IAnalysisResultRepository analysisResultRepository = null)
        {
            // When null is passed, a fresh configuration is edited instead, and the caller can
            // only get the result back through GetConfiguration.
            _config = config ?? new SkylaVb1Configuration();
            _isFirstRun = isInitialMode;
            _analysisResultRepository = analysisResultRepository;
            // InitializeUI must run first because LoadSettings writes into the text boxes it
            // creates.
            InitializeUI();
            // Setting txtEquipmentId.Text here already fires TxtEquipmentId_TextChanged, so a
            // stored code is filtered and coloured as soon as the dialog opens.
            LoadSettings();
        }

        private void InitializeUI()
        {
            Text = _isFirstRun ? "Настройка Skyla VB1 (первый запуск)" : "Настройки Skyla VB1";
            Size = new Size(600, 520);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // Диалог обязателен на первый запуск: скрываем кнопку закрытия окна
            if (_isFirstRun) ControlBox = false;

            // Every row is placed at y and then moves y down by its own step. Rows inserted later
            // shift everything below them, and the button row and form height are derived from the
            // final y.
            int y = 20;
            // Labels start at x = 20 with width 160, and fields start at x = 190, leaving a
            // 10-pixel gap.
            const int labelWidth = 160;
            const int fieldX = 190;
            const int fieldWidth = 350;
            const int lineH = 35;

            // При первом запуске — заголовок как «первое подключение»
            if (_isFirstRun)
            {
                // The banner takes 50 pixels, so in first-run mode every following row sits 50
                // pixels lower.
                Label lblFirstRun = new Label
                {
                    Text = "Настройте параметры подключения к Skyla VB1 и серверу lis_adapter.",
                    Location = new Point(20, y),
                    Size = new Size(540, 40),
                    ForeColor = Color.DarkBlue
                };
                Controls.Add(lblFirstRun);
                y += 50;
            }

            // Порт адаптера (HL7) с сервера
            Label lblAdapterPort = new Label
            {
                Text = "Порт адаптера (HL7):",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 20)
            };
            // Numeric fields use a narrow 80-pixel box, and only URL and code fields get the full
            // width.
            txtAdapterPort = new TextBox
            {
                Location = new Point(fieldX, y),
                Size = new Size(80, 20)
            };
            Controls.Add(lblAdapterPort);
            Controls.Add(txtAdapterPort);
            y += lineH;

            // URL сервера (REST API)
            Label lblServerBaseUrl = new Label
            {
                Text = "URL сервера (REST):",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 20)
            };
            txtServerBaseUrl = new TextBox
            {
                Location = new Point(fieldX, y),
                Size = new Size(fieldWidth, 20)
            };
            Controls.Add(lblServerBaseUrl);
            Controls.Add(txtServerBaseUrl);
            y += lineH;

            // Интервал опроса адаптера
            Label lblPollingInterval = new Label
            {
                Text = "Интервал опроса (сек):",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 20)
            };
            txtPollingInterval = new TextBox
            {
                Location = new Point(fieldX, y),
                Size = new Size(80, 20)
            };
            Controls.Add(lblPollingInterval);
            Controls.Add(txtPollingInterval);
            y += lineH;

            // Порт анализатора (TCP сервер для соединения с Skyla VB1)
            Label lblAnalyzerPort = new Label
            {
                Text = "Порт анализатора (TCP):",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 20)
            };
            // Five characters are enough for the largest port, 65535. The range itself is only
            // enforced in BtnOK_Click.
            txtAnalyzerPort = new TextBox
            {
                Location = new Point(fieldX, y),
                Size = new Size(80, 20),
                MaxLength = 5
            };
            Controls.Add(lblAnalyzerPort);
            Controls.Add(txtAnalyzerPort);
            y += lineH;

            // Код оборудования (Equipment_id для отправки на сервер)
            Label lblEquipmentId = new Label
            {
                Text = "Код оборудования:",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 20)
            };
            // The maximum length is capped here while typing. The allowed characters are enforced
            // by the TextChanged handler, and the minimum length only on save.
            txtEquipmentId = new TextBox
            {
                Location = new Point(fieldX, y),
                Size = new Size(fieldWidth, 20),
                MaxLength = SkylaVb1EquipmentIdLimits.MaxLength
            };
            // The handler is attached before LoadSettings runs, so it also sees the programmatic
            // load.
            txtEquipmentId.TextChanged += TxtEquipmentId_TextChanged;
            Controls.Add(lblEquipmentId);
            Controls.Add(txtEquipmentId);
            
            // Подсказка под полем
            Label lblEquipmentIdHint = new Label
            {
                Text = SkylaVb1EquipmentIdLimits.HintText,
                Location = new Point(fieldX, y + 22),
                Size = new Size(fieldWidth, 20),
                ForeColor = Color.Gray,
                Font = new Font(Font.FontFamily, 8)
            };
            Controls.Add(lblEquipmentIdHint);
            y += lineH + 15;

            // Хранение логов (дней)
            Label lblRetention = new Label
            {
                Text = "Хранение логов (дни):",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 20)
            };
            // Three digits cover the accepted range of 0 to 365 days.
            txtLogRetentionDays = new TextBox
            {
                Location = new Point(fieldX, y),
                Size = new Size(80, 20),
                MaxLength = 3
            };
            Controls.Add(lblRetention);
            Controls.Add(txtLogRetentionDays);
            y += lineH;

            // Уведомления (GET /api/notifications/next)
            chkNotificationsEnabled = new CheckBox
            {
                Text = "Получать уведомления от сервера",
                Location = new Point(20, y),
                Size = new Size(520, 22),
                AutoSize = false
            };
            Controls.Add(chkNotificationsEnabled);
            // The checkbox row uses a shorter 28-pixel step so that the interval field below reads
            // as belonging to it.
            y += 28;

            Label lblNotificationsPollingInterval = new Label
            {
                Text = "Интервал опроса уведомл. (сек):",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 20)
            };
            // Four digits allow the upper bound 3600. Values below the minimum can still be typed
            // and are caught on save.
            txtNotificationsPollingInterval = new TextBox
            {
                Location = new Point(fieldX, y),
                Size = new Size(80, 20),
                MaxLength = 4
            };
            // This range text is a literal and does not follow the MIN/MAX notification constants
            // it describes.
            Label lblNotificationsRange = new Label
            {
                Text = "(15-3600)",
                Location = new Point(fieldX + 90, y),
                Size = new Size(200, 20),
                ForeColor = Color.Gray,
                Font = new Font(Font.FontFamily, 8)
            };
            Controls.Add(lblNotificationsPollingInterval);
            Controls.Add(txtNotificationsPollingInterval);
            Controls.Add(lblNotificationsRange);
            y += lineH;

            // Проверка адаптера (TCP)
            btnTestConnection = new Button
            {
                Text = "Проверить адаптер (TCP)",
                Location = new Point(fieldX, y),
                Size = new Size(160, 24)
            };
            btnTestConnection.Click += BtnTestConnection_Click;
            Controls.Add(btnTestConnection);
            y += 35;

            // Статус проверки адаптера
            lblConnectionStatus = new Label
            {
                Text = "Адаптер: не проверено",
                Location = new Point(20, y),
                Size = new Size(560, 20),
                ForeColor = Color.Gray
            };
            Controls.Add(lblConnectionStatus);
            y += 30;

            // Кнопка проверки подключения к серверу (REST API)
            btnTestServerConnection = new Button
            {
                Text = "Проверить соединение с сервером (REST)",
                Location = new Point(fieldX, y),
                Size = new Size(260, 24)
            };
            btnTestServerConnection.Click += BtnTestServerConnection_Click;
            Controls.Add(btnTestServerConnection);
            y += 35;

            // Статус проверки REST API
            lblServerConnectionStatus = new Label
            {
                Text = "Сервер: не проверено",
                Location = new Point(20, y),
                Size = new Size(560, 20),
                ForeColor = Color.Gray
            };
            Controls.Add(lblServerConnectionStatus);
            y += 35;

            // Кнопки OK и Отмена: растягиваем по тексту, чтобы не обрезало «Сохранить и продолжить»
            int buttonH = 30;
            int minWidthOk = 90;
            if (_isFirstRun)
            {
                // The button is widened to the measured caption width plus 20 pixels of padding.
                // For example, a caption measuring 150 pixels gives a 170-pixel button, while
                // anything under 70 keeps the 90-pixel minimum.
                var textSize = TextRenderer.MeasureText("Сохранить и продолжить", Font);
                minWidthOk = Math.Max(minWidthOk, textSize.Width + 20);
            }
            int btnOkW = minWidthOk;
            int btnCancelW = 90;
            int buttonsTop = y;

            // The x position of 400 is only provisional. Both buttons are right-aligned after the
            // form height is fixed.
            btnOK = new Button
            {
                Text = _isFirstRun ? "Сохранить и продолжить" : "Сохранить",
                Location = new Point(400, buttonsTop),
                Size = new Size(btnOkW, buttonH)
            };
            // btnOK has no DialogResult, so it never closes the dialog by itself. Only the success
            // path in BtnOK_Click does.
            btnOK.Click += BtnOK_Click;
            Controls.Add(btnOK);

            btnCancel = new Button
            {
                Text = _isFirstRun ? "Выход" : "Отмена",
                Location = new Point(500, buttonsTop),
                Size = new Size(btnCancelW, buttonH),
                DialogResult = _isFirstRun ? DialogResult.None : DialogResult.Cancel
            };
            // Application.Exit ends the message loops instead of returning to the caller with a
            // result, so an unconfigured start never proceeds.
            if (_isFirstRun) btnCancel.Click += (s, e) => Application.Exit();
            Controls.Add(btnCancel);

            // Enter runs the same validation as clicking Save.
            AcceptButton = btnOK;
            // Escape only dismisses the dialog outside first-run mode, because only then is
            // CancelButton assigned.
            if (!_isFirstRun) CancelButton = btnCancel;

            // Размер формы и выравнивание кнопок по правому краю
            int clientH = btnCancel.Bottom + 24;
            if (ClientSize.Height < clientH) ClientSize = new Size(ClientSize.Width, clientH);
            int margin = 20;
            int spacing = 10;
            // Cancel is placed 20 pixels from the right edge and OK 10 pixels to its left. For
            // example, with a client width of 584 and both buttons 90 wide, Cancel starts at 474
            // and OK at 374.
            btnCancel.Left = ClientSize.Width - margin - btnCancel.Width;
            btnOK.Left = btnCancel.Left - spacing - btnOK.Width;
        }

        private void LoadSettings()
        {
            // Zero or negative stored values count as unset and show the default port instead.
            txtAdapterPort.Text = _config.AdapterPort > 0 ? _config.AdapterPort.ToString() : SkylaVb1Constants.DEFAULT_ADAPTER_PORT.ToString();
            // Only a null URL is replaced with the default. An empty stored string stays empty,
            // which on save means "no server".
            txtServerBaseUrl.Text = _config.ServerBaseUrl ?? SkylaVb1Constants.DEFAULT_SERVER_BASE_URL;
            txtPollingInterval.Text = _config.PollingIntervalSeconds > 0 ? _config.PollingIntervalSeconds.ToString() : SkylaVb1Constants.DEFAULT_POLLING_INTERVAL_SECONDS.ToString();
            txtAnalyzerPort.Text = _config.AnalyzerPort > 0 ? _config.AnalyzerPort.ToString() : SkylaVb1Constants.DEFAULT_ANALYZER_PORT.ToString();
            txtEquipmentId.Text = _config.EquipmentId ?? string.Empty;
            // Retention is shown unchanged, including 0, which BtnOK_Click accepts.
            txtLogRetentionDays.Text = _config.LogRetentionDays.ToString();
            if (chkNotificationsEnabled != null) chkNotificationsEnabled.Checked = _config.NotificationsEnabled;
            // An out-of-range stored interval is shown as the default, so the field always opens
            // with an acceptable value.
            var npi = _config.NotificationsPollingIntervalSeconds;
            if (npi < SkylaVb1Constants.MIN_NOTIFICATIONS_POLLING_INTERVAL_SECONDS || npi > SkylaVb1Constants.MAX_NOTIFICATIONS_POLLING_INTERVAL_SECONDS)
                npi = SkylaVb1Constants.DEFAULT_NOTIFICATIONS_POLLING_INTERVAL_SECONDS;
            if (txtNotificationsPollingInterval != null) txtNotificationsPollingInterval.Text = npi.ToString();
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            // All problems are collected first so one message box reports every bad field. Nothing
            // in _config changes unless this list ends up empty.
            var errors = new List<string>();

            // Валидация порта адаптера (обязателен)
            int adapterPort;
            // The short-circuit order means adapterPort is only compared after a successful parse.
            // Empty text, non-numbers, 0 and values above 65535 all produce the same message.
            if (string.IsNullOrWhiteSpace(txtAdapterPort.Text) || !int.TryParse(txtAdapterPort.Text.Trim(), out adapterPort) || adapterPort <= 0 || adapterPort > 65535)
                errors.Add("Порт адаптера: число от 1 до 65535");

            // Валидация порта анализатора (TCP для подключения к Skyla VB1)
            int analyzerPort;
            if (string.IsNullOrWhiteSpace(txtAnalyzerPort.Text) || !int.TryParse(txtAnalyzerPort.Text.Trim(), out analyzerPort) || analyzerPort <= 0 || analyzerPort > 65535)
                errors.Add("Порт анализатора: число от 1 до 65535");

            // Валидация Equipment ID (обязателен, 5-128 символов, только буквы, цифры, дефис, подчёркивание)
            if (string.IsNullOrWhiteSpace(txtEquipmentId.Text))
                errors.Add("Код оборудования");
            else
            {
                // Length is checked before characters so the user sees the length rule first. For
                // an in-range length, IsValidEquipmentId in effect only checks the characters.
                var equipmentId = txtEquipmentId.Text.Trim();
                if (equipmentId.Length < SkylaVb1EquipmentIdLimits.MinLength || equipmentId.Length > SkylaVb1EquipmentIdLimits.MaxLength)
                {
                    errors.Add($"Код оборудования (должен быть от {SkylaVb1EquipmentIdLimits.MinLength} до {SkylaVb1EquipmentIdLimits.MaxLength} символов)");
                }
                else if (!IsValidEquipmentId(equipmentId))
                {
                    errors.Add("Код оборудования (разрешены только A-Z, a-z, 0-9, -, _)");
                }
            }

            // Валидация хранения логов
            int retentionDays;
            // Zero days is accepted, and negative numbers or more than 365 are rejected.
            if (string.IsNullOrWhiteSpace(txtLogRetentionDays.Text) || 
                !int.TryParse(txtLogRetentionDays.Text.Trim(), out retentionDays) || 
                retentionDays < 0 || retentionDays > 365)
                errors.Add("Хранение логов: число от 0 до 365");

            // Валидация сервера только если URL заполнен
            if (!string.IsNullOrWhiteSpace(txtServerBaseUrl.Text))
            {
                // Any absolute URI whose scheme begins with "http" passes, so both http and https
                // are accepted.
                if (!Uri.TryCreate(txtServerBaseUrl.Text.Trim(), UriKind.Absolute, out Uri uri) || 
                    !uri.Scheme.StartsWith("http"))
                    errors.Add("URL сервера должен быть валидным HTTP/HTTPS адресом");
                else
                {
                    int interval;
                    // The message text gives 5 and 300 as literals, while the check uses the
                    // MIN/MAX polling constants.
                    if (!int.TryParse(txtPollingInterval.Text.Trim(), out interval) || interval < SkylaVb1Constants.MIN_POLLING_INTERVAL_SECONDS || interval > SkylaVb1Constants.MAX_POLLING_INTERVAL_SECONDS)
                        errors.Add("Интервал опроса: число от 5 до 300 секунд");
                }
            }

            // Уведомления: при включении требуем заполненный URL сервера и корректный интервал опроса
            if (chkNotificationsEnabled != null && chkNotificationsEnabled.Checked)
            {
                if (string.IsNullOrWhiteSpace(txtServerBaseUrl.Text))
                    errors.Add("Для уведомлений укажите URL сервера (REST)");
                else
                {
                    // When the text is null, TryParse fails and the error is reported. No Trim is
                    // needed because int.TryParse's default style accepts surrounding whitespace.
                    var npiStr = txtNotificationsPollingInterval?.Text;
                    if (!(int.TryParse(npiStr, out int npi)) || npi < SkylaVb1Constants.MIN_NOTIFICATIONS_POLLING_INTERVAL_SECONDS || npi > SkylaVb1Constants.MAX_NOTIFICATIONS_POLLING_INTERVAL_SECONDS)
                        errors.Add($"Интервал опроса уведомлений: от {SkylaVb1Constants.MIN_NOTIFICATIONS_POLLING_INTERVAL_SECONDS} до {SkylaVb1Constants.MAX_NOTIFICATIONS_POLLING_INTERVAL_SECONDS} секунд");
                }
            }

            if (errors.Count > 0)
            {
                // При ошибке диалог не закрываем
                MessageBox.Show("Исправьте поля:\n- " + string.Join("\n- ", errors), "Ошибка валидации", 
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                // int.Parse succeeds here because the same text already passed TryParse and the
                // range checks above.
                _config.AdapterPort = int.Parse(txtAdapterPort.Text.Trim());
                // A blank field is stored as null rather than an empty string.
                _config.ServerBaseUrl = string.IsNullOrWhiteSpace(txtServerBaseUrl.Text) 
                    ? null 
                    : txtServerBaseUrl.Text.Trim();
                // Host адаптера — хост из URL сервера
                _config.AdapterHost = ExtractHostFromUrl(_config.ServerBaseUrl);

                int pollingInterval;
                // The interval is checked again because it was not checked when the URL was blank.
                // In that case any unparsable or out-of-range text is replaced by the default
                // instead of rejected.
                _config.PollingIntervalSeconds = int.TryParse(txtPollingInterval.Text.Trim(), out pollingInterval) 
                    && pollingInterval >= SkylaVb1Constants.MIN_POLLING_INTERVAL_SECONDS
                    && pollingInterval <= SkylaVb1Constants.MAX_POLLING_INTERVAL_SECONDS
                    ? pollingInterval 
                    : SkylaVb1Constants.DEFAULT_POLLING_INTERVAL_SECONDS;

                _config.AnalyzerPort = int.Parse(txtAnalyzerPort.Text.Trim());
                _config.EquipmentId = txtEquipmentId.Text.Trim();
                _config.LogRetentionDays = int.Parse(txtLogRetentionDays.Text.Trim());
                // This fixed identifier is overwritten on every save, whatever was stored before.
                _config.SendingApplication = "Local adapter SkylaVB1";
                _config.NotificationsEnabled = chkNotificationsEnabled != null && chkNotificationsEnabled.Checked;
                int np;
                // When notifications are off, the interval text was never checked, so invalid
                // input is stored as the default rather than reported.
                _config.NotificationsPollingIntervalSeconds = int.TryParse(txtNotificationsPollingInterval?.Text?.Trim(), out np) && np >= SkylaVb1Constants.MIN_NOTIFICATIONS_POLLING_INTERVAL_SECONDS && np <= SkylaVb1Constants.MAX_NOTIFICATIONS_POLLING_INTERVAL_SECONDS
                    ? np
                    : SkylaVb1Constants.DEFAULT_NOTIFICATIONS_POLLING_INTERVAL_SECONDS;

                DialogResult = DialogResult.OK;
                Close();
            }
        }

        /// <summary>
        /// Returns the instance edited by BtnOK_Click, which is either the caller's object or the
        /// one created for a null argument. If the dialog was cancelled, it is returned unchanged.
        /// </summary>
        public SkylaVb1Configuration GetConfiguration()
        {
            return _config;
        }

        /// <summary>
        /// Runs on every change, including LoadSettings and this handler's own assignment to Text.
        /// On that second run nothing is left to remove, so the handler does not loop.
        /// </summary>
        private void TxtEquipmentId_TextChanged(object sender, EventArgs e)
        {
            var txt = sender as TextBox;
            if (txt == null) return;

            // Разрешаем только символы: [A-Z] [a-z] [0-9] - _
            var cursorPos = txt.SelectionStart;
            var original = txt.Text;
            var filtered = new System.Text.StringBuilder();

            foreach (char c in original)
            {
                if (IsValidEquipmentIdChar(c))
                    filtered.Append(c);
            }

            if (filtered.ToString() != original)
            {
                txt.Text = filtered.ToString();
                // Восстанавливаем позицию курсора
                txt.SelectionStart = Math.Min(cursorPos, filtered.Length);
            }

            // Визуальная обратная связь
            if (string.IsNullOrEmpty(filtered.ToString()))
            {
                txt.BackColor = Color.White;
            }
            else if (filtered.Length >= SkylaVb1EquipmentIdLimits.MinLength && 
                     filtered.Length <= SkylaVb1EquipmentIdLimits.MaxLength)
            {
                txt.BackColor = Color.LightGreen; // Valid
            }
            else
            {
                txt.BackColor = Color.LightYellow; // Invalid length
            }
        }

        /// <summary>
        /// Only ASCII letters, digits, hyphen and underscore are allowed. Cyrillic or accented
        /// letters are rejected even though char.IsLetterOrDigit would accept them.
        /// </summary>
        private bool IsValidEquipmentIdChar(char c)
        {
            return (c >= 'A' && c <= 'Z') ||
                   (c >= 'a' && c <= 'z') ||
                   (c >= '0' && c <= '9') ||
                   c == '-' || c == '_';
        }

        /// <summary>
        /// BtnOK_Click calls this with already-trimmed text. An empty or null string and any
        /// out-of-range length return false before the characters are examined.
        /// </summary>
        private bool IsValidEquipmentId(string id)
        {
            if (string.IsNullOrEmpty(id) || 
                id.Length < SkylaVb1EquipmentIdLimits.MinLength || 
                id.Length > SkylaVb1EquipmentIdLimits.MaxLength)
                return false;

            foreach (char c in id)
            {
                if (!IsValidEquipmentIdChar(c))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns an empty string, never null, for blank, relative or unparsable URLs. Callers
        /// test the result with IsNullOrWhiteSpace.
        /// </summary>
        private static string ExtractHostFromUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return string.Empty;

            Uri uri;
            return Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri) ? uri.Host : string.Empty;
        }

        /// <summary>
        /// Tests the host taken from the URL field as currently typed and the adapter port field,
        /// without touching the saved configuration.
        /// </summary>
        private async void BtnTestConnection_Click(object sender, EventArgs e)
        {
            // Валидация
            string adapterHost = ExtractHostFromUrl(txtServerBaseUrl.Text);
            // An unparsable or relative URL gives an empty host and is reported here with the same
            // message as a missing one.
            if (string.IsNullOrWhiteSpace(adapterHost) || string.IsNullOrWhiteSpace(txtAdapterPort.Text))
            {
                MessageBox.Show("Укажите URL сервера и порт адаптера", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            int port;
            if (!int.TryParse(txtAdapterPort.Text.Trim(), out port) || port <= 0 || port > 65535)
            {
                MessageBox.Show("Порт должен быть числом от 1 до 65535", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Disabling the button prevents a second test from starting while this one awaits.
            btnTestConnection.Enabled = false;
            lblConnectionStatus.Text = "Проверка соединения...";
            lblConnectionStatus.ForeColor = Color.DarkOrange;
            Cursor = Cursors.WaitCursor;

            try
            {
                // Адаптер на хосте из URL сервера
                using (var tcpClient = new System.Net.Sockets.TcpClient())
                {
                    var connectTask = tcpClient.ConnectAsync(adapterHost, port);
                    // The connection attempt races a 5-second delay. On timeout the pending
                    // connect is not awaited, and the using block disposes the TcpClient.
                    var timeoutTask = System.Threading.Tasks.Task.Delay(5000);

                    var completed = await System.Threading.Tasks.Task.WhenAny(connectTask, timeoutTask);
                    if (completed == connectTask)
                    {
                        // Awaiting the finished task rethrows its failure, so a refused or
                        // unresolvable connection reaches the catch and is not reported as
                        // success.
                        await connectTask; // Re-throw если ошибка
                        lblConnectionStatus.Text = $"✓ Соединение с {adapterHost}:{port} установлено";
                        lblConnectionStatus.ForeColor = Color.Green;
                    }
                    else
                    {
                        lblConnectionStatus.Text = "✗ Таймаут подключения (5 сек)";
                        lblConnectionStatus.ForeColor = Color.Red;
                    }
                }
            }
            catch (Exception ex)
            {
                lblConnectionStatus.Text = $"✗ Ошибка: {ex.Message}";
                lblConnectionStatus.ForeColor = Color.Red;
            }
            finally
            {
                // The button and cursor are restored after success, timeout or exception alike.
                btnTestConnection.Enabled = true;
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Checks the REST server with the unsaved URL and equipment code. The code only has to be
        /// non-blank here, because its format is checked only on save.
        /// </summary>
        private async void BtnTestServerConnection_Click(object sender, EventArgs e)
        {
            // Валидация
            if (string.IsNullOrWhiteSpace(txtServerBaseUrl.Text) || string.IsNullOrWhiteSpace(txtEquipmentId.Text))
            {
                MessageBox.Show("Заполните URL сервера и код оборудования для проверки REST API", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Валидация URL
            if (!Uri.TryCreate(txtServerBaseUrl.Text.Trim(), UriKind.Absolute, out Uri uri) || !uri.Scheme.StartsWith("http"))
            {
                MessageBox.Show("URL сервера должен быть валидным HTTP/HTTPS адресом", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            btnTestServerConnection.Enabled = false;
            lblServerConnectionStatus.Text = "Проверка соединения с сервером...";
            lblServerConnectionStatus.ForeColor = Color.DarkOrange;
            Cursor = Cursors.WaitCursor;

            try
            {
                // Создаём временный конфиг с текущими значениями
                var testConfig = new SkylaVb1Configuration
                {
                    ServerBaseUrl = txtServerBaseUrl.Text.Trim(),
                    EquipmentId = txtEquipmentId.Text.Trim(),
                    TimeoutMs = 5000 // 5 секунд таймаут
                };

                // Создаём временный клиент для проверки
                using (var client = new ServerApiClient(testConfig))
                {
                    // Success needs both IsSuccess and a 2xx status. Any other combination, such
                    // as a status of 0 or a 2xx with IsSuccess false, falls through to the last
                    // branch and is shown as a server error.
                    var response = await client.TestConnectionAsync();
                    
                    if (response.IsSuccess && response.StatusCode >= 200 && response.StatusCode < 300)
                    {
                        // 200–299 — сервер и эндпоинт доступны
                        lblServerConnectionStatus.Text = "✓ Соединение с сервером установлено";
                        lblServerConnectionStatus.ForeColor = Color.Green;
                    }
                    else if (response.StatusCode >= 400 && response.StatusCode < 500)
                    {
                        // 4xx (400, 404, 405 и т.д.) — сервер доступен, но эндпоинт не поддерживается/не существует
                        string errorMessage = !string.IsNullOrEmpty(response.Message) ? response.Message : $"Ошибка {response.StatusCode}";
                        lblServerConnectionStatus.Text = $"✗ {errorMessage}";
                        lblServerConnectionStatus.ForeColor = Color.Red;
                    }
                    else
                    {
                        // 5xx (500, 503 и т.д.) - ошибки на стороне сервера
                        string errorMessage = !string.IsNullOrEmpty(response.Message) ? response.Message : $"Ошибка сервера (код {response.StatusCode})";
                        lblServerConnectionStatus.Text = $"✗ {errorMessage}";
                        lblServerConnectionStatus.ForeColor = Color.Red;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from building the client or sending the request are shown in the
                // status label, not thrown from this async void handler.
                lblServerConnectionStatus.Text = $"✗ Ошибка: {ex.Message}";
                lblServerConnectionStatus.ForeColor = Color.Red;
            }
            finally
            {
                btnTestServerConnection.Enabled = true;
                Cursor = Cursors.Default;
            }
        }
    }
}
