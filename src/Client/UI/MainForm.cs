/*
 * Builds the support client's main window and connects it to a ClientSessionController. The
 * constructor lays out fixed-position cards, creates the controller and three WinForms timers, and
 * subscribes to controller events; the controller is started only once the form is first shown.
 * Every controller event handler goes through RunUi, which moves the work onto the UI thread when
 * needed. During an active session, a clock timer refreshes the elapsed time and a clipboard timer
 * polls for new local text to send. Remote clipboard text is written locally and remembered so it
 * is not sent back. Closing the form stops the timers and disposes the controller and the chat
 * window.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using LorviNex.Client.Config;
using LorviNex.Client.Network;
using LorviNex.Shared;

namespace LorviNex.Client.UI
{
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Supplies the initial customer name and the server URL used by the settings dialog and by
        /// elevation.
        /// </summary>
        private readonly ClientSettings _settings;
        private readonly ClientSessionController _controller;
        /// <summary>
        /// Restarted on every keystroke in the name box, so the controller receives the name only
        /// after 500 ms without typing.
        /// </summary>
        private readonly System.Windows.Forms.Timer _nameDebounceTimer;
        private readonly System.Windows.Forms.Timer _sessionClockTimer;
        private readonly System.Windows.Forms.Timer _clipboardTimer;

        private readonly Label _lblStatusDot;
        private readonly Label _lblStatusText;
        private readonly Label _lblClientId;
        private readonly Label _lblPassword;
        private readonly TextBox _txtCustomerName;
        private readonly Button _btnElevate;
        private readonly Label _lblElevatedBadge;
        private readonly Panel _pnlActiveSession;
        private readonly Label _lblSessionInfo;
        private readonly Button _btnChatFiles;
        private readonly Button _btnDisconnect;
        private readonly Label _lblServerUrl;

        /// <summary>
        /// Set to local wall-clock time when SessionStarted fires; the clock timer subtracts it
        /// from DateTime.Now, so changing the system clock shifts the shown duration.
        /// </summary>
        private DateTime _sessionStartedLocal;
        /// <summary>
        /// Created lazily by EnsureChatWindow and recreated whenever the previous instance has been
        /// disposed, for example after the user closed it.
        /// </summary>
        private ChatAndFilesForm _chatForm;
        /// <summary>
        /// Non-null only while a consent dialog is on screen, so the SessionEnded handler can close
        /// it.
        /// </summary>
        private ConsentDialog _activeConsentDialog;
        /// <summary>
        /// Last text seen on, or written to, the clipboard. The poll sends only text that differs
        /// from it, so remote text written locally is not echoed back.
        /// </summary>
        private string _lastClipboardText = string.Empty;

        public MainForm(ClientSettings settings, string initialPassword)
        {
            _settings = settings;
            _controller = new ClientSessionController(settings, initialPassword);

            Text = "LorviNex - Uzaktan Teknik Destek";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(456, 560);
            BackColor = Color.FromArgb(241, 245, 249);
            Font = new Font("Segoe UI", 9.5f);
            // Lets OnKeyDown see Ctrl+Shift+S even when a child control such as the name box has
            // focus.
            KeyPreview = true;

            // --- HEADER ---
            var pnlHeader = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Color.FromArgb(15, 41, 74) };
            var lblLogo = new Label { Text = "LorviNex", ForeColor = Color.White, Font = new Font("Segoe UI", 17, FontStyle.Bold), Location = new Point(20, 12), AutoSize = true };
            var lblSub = new Label { Text = "Lorrafen Yazılım Uzaktan Destek İstemcisi · v1.0.0", ForeColor = Color.FromArgb(186, 210, 238), Font = new Font("Segoe UI", 8.5f), Location = new Point(22, 46), AutoSize = true };
            pnlHeader.Controls.AddRange(new Control[] { lblLogo, lblSub });

            // --- STATUS BAR ---
            var pnlStatusCard = new Panel { Location = new Point(20, 90), Size = new Size(416, 36), BackColor = Color.White };
            pnlStatusCard.Paint += DrawCardBorder;
            _lblStatusDot = new Label { Text = "●", ForeColor = Color.FromArgb(234, 179, 8), Font = new Font("Segoe UI", 12f, FontStyle.Bold), Location = new Point(12, 6), AutoSize = true };
            _lblStatusText = new Label { Text = "Sunucuya bağlanılıyor...", ForeColor = Color.FromArgb(51, 65, 85), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Location = new Point(32, 8), Size = new Size(372, 20) };
            pnlStatusCard.Controls.AddRange(new Control[] { _lblStatusDot, _lblStatusText });

            // --- ACCESS CARD ---
            var pnlAccessCard = new Panel { Location = new Point(20, 138), Size = new Size(416, 178), BackColor = Color.White };
            pnlAccessCard.Paint += DrawCardBorder;

            var lblIdTitle = new Label { Text = "DESTEK ID'NİZ (Destek uzmanına bu numarayı söyleyin)", ForeColor = Color.FromArgb(100, 116, 139), Font = new Font("Segoe UI", 8, FontStyle.Bold), Location = new Point(16, 14), AutoSize = true };
            // Shows the controller's ID at construction; the ClientIdConfirmed handler replaces it
            // later.
            _lblClientId = new Label { Text = ProtocolConstants.FormatClientId(_controller.CurrentClientId), ForeColor = Color.FromArgb(15, 41, 74), Font = new Font("Segoe UI", 26, FontStyle.Bold), Location = new Point(12, 34), Size = new Size(280, 48) };
            var btnCopyId = CreateSecondaryButton("Kopyala", new Point(310, 42), new Size(90, 32));
            // Copies the raw ID, while the label and the combined copy use the formatted form.
            btnCopyId.Click += (s, e) => CopyToClipboardSafe(_controller.CurrentClientId, "Destek ID kopyalandı.");

            var pnlSeparator = new Panel { Location = new Point(16, 92), Size = new Size(384, 1), BackColor = Color.FromArgb(226, 232, 240) };

            var lblPwTitle = new Label { Text = "GEÇİCİ ŞİFRE", ForeColor = Color.FromArgb(100, 116, 139), Font = new Font("Segoe UI", 8, FontStyle.Bold), Location = new Point(16, 104), AutoSize = true };
            _lblPassword = new Label { Text = _controller.CurrentPassword, ForeColor = Color.FromArgb(3, 105, 161), Font = new Font("Segoe UI", 22, FontStyle.Bold), Location = new Point(14, 122), Size = new Size(140, 42) };
            var btnRegenPw = CreateSecondaryButton("↻ Yenile", new Point(170, 128), new Size(88, 32));
            // RegeneratePassword returns the new password, which becomes the label text directly.
            btnRegenPw.Click += (s, e) => _lblPassword.Text = _controller.RegeneratePassword();
            var btnCopyAll = CreatePrimaryButton("ID + Şifre Kopyala", new Point(266, 128), new Size(134, 32));
            btnCopyAll.Click += (s, e) =>
            {
                string combo = $"LorviNex ID: {ProtocolConstants.FormatClientId(_controller.CurrentClientId)} | Şifre: {_controller.CurrentPassword}";
                CopyToClipboardSafe(combo, "ID ve şifre panoya kopyalandı.");
            };

            pnlAccessCard.Controls.AddRange(new Control[] { lblIdTitle, _lblClientId, btnCopyId, pnlSeparator, lblPwTitle, _lblPassword, btnRegenPw, btnCopyAll });

            // --- SETTINGS & ELEVATION ---
            var pnlSettingsCard = new Panel { Location = new Point(20, 328), Size = new Size(416, 118), BackColor = Color.White };
            pnlSettingsCard.Paint += DrawCardBorder;

            var lblCustName = new Label { Text = "Firma / Adınız (İsteğe bağlı)", ForeColor = Color.FromArgb(71, 85, 105), Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), Location = new Point(16, 12), AutoSize = true };
            _txtCustomerName = new TextBox { Text = _settings.CustomerName ?? string.Empty, Location = new Point(16, 33), Size = new Size(384, 26), Font = new Font("Segoe UI", 10f) };

            // Elevation controls are shown or hidden once here from IsElevated. The button and
            // hint are visible only when not elevated, and the badge only when elevated.
            _btnElevate = new Button { Text = "🛡  Yönetici Moduna Geç (UAC)", Location = new Point(16, 70), Size = new Size(230, 34), BackColor = Color.FromArgb(254, 243, 199), ForeColor = Color.FromArgb(146, 64, 14), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Cursor = Cursors.Hand, Visible = !_controller.IsElevated };
            _btnElevate.FlatAppearance.BorderColor = Color.FromArgb(245, 158, 11);
            // Shares TriggerUacElevationAsync with the operator-initiated ElevationRequested path.
            _btnElevate.Click += async (s, e) => await TriggerUacElevationAsync();

            var lblElevHint = new Label { Text = "Kurulum/yetki pencereleri için\ntek tıkla yükseltebilirsiniz.", Location = new Point(254, 71), Size = new Size(150, 34), ForeColor = Color.FromArgb(100, 116, 139), Font = new Font("Segoe UI", 7.75f), Visible = !_controller.IsElevated };

            _lblElevatedBadge = new Label { Text = "✓  Yönetici Modu Aktif (UAC pencereleri destekleniyor)", Location = new Point(16, 74), Size = new Size(384, 28), BackColor = Color.FromArgb(220, 252, 231), ForeColor = Color.FromArgb(22, 101, 52), Font = new Font("Segoe UI", 9f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Visible = _controller.IsElevated };

            pnlSettingsCard.Controls.AddRange(new Control[] { lblCustName, _txtCustomerName, _btnElevate, lblElevHint, _lblElevatedBadge });

            // --- ACTIVE SESSION CARD ---
            _pnlActiveSession = new Panel
            {
                Location = new Point(20, 456),
                Size = new Size(416, 62),
                BackColor = Color.FromArgb(220, 252, 231),
                Visible = false
            };
            _pnlActiveSession.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(34, 197, 94)))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, _pnlActiveSession.Width - 1, _pnlActiveSession.Height - 1);
                }
            };

            _lblSessionInfo = new Label { Text = "Bağlı Uzman: -", Location = new Point(12, 8), Size = new Size(392, 18), ForeColor = Color.FromArgb(20, 83, 45), Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            _btnChatFiles = CreatePrimaryButton("💬 Sohbet && Dosya", new Point(12, 29), new Size(188, 26));
            _btnChatFiles.Click += (s, e) => ShowChatWindow();

            _btnDisconnect = new Button { Text = "✕  Bağlantıyı Kes", Location = new Point(212, 29), Size = new Size(192, 26), BackColor = Color.FromArgb(220, 38, 38), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Cursor = Cursors.Hand };
            _btnDisconnect.FlatAppearance.BorderSize = 0;
            // Only asks the controller to disconnect; the session panel is hidden by the
            // SessionEnded handler, not here.
            _btnDisconnect.Click += async (s, e) => await _controller.DisconnectActiveSessionAsync("Müşteri bağlantıyı sonlandırdı.");

            _pnlActiveSession.Controls.AddRange(new Control[] { _lblSessionInfo, _btnChatFiles, _btnDisconnect });

            // --- FOOTER ---
            var pnlFooter = new Panel { Dock = DockStyle.Bottom, Height = 34, BackColor = Color.FromArgb(226, 232, 240) };
            _lblServerUrl = new Label { Text = "Lorrafen Yazılım Uzaktan Teknik Destek · Güvenli Bağlantı", Location = new Point(14, 9), Size = new Size(428, 18), ForeColor = Color.FromArgb(71, 85, 105), Font = new Font("Segoe UI", 8.25f) };
            pnlFooter.Controls.Add(_lblServerUrl);

            Controls.AddRange(new Control[] { pnlHeader, pnlStatusCard, pnlAccessCard, pnlSettingsCard, _pnlActiveSession, pnlFooter });

            // --- TIMERS & EVENTS ---
            _nameDebounceTimer = new System.Windows.Forms.Timer { Interval = 500 };
            // Stopping first makes each debounce fire once; the text is read at tick time, so the
            // latest value is sent.
            _nameDebounceTimer.Tick += (s, e) => { _nameDebounceTimer.Stop(); _controller.UpdateCustomerName(_txtCustomerName.Text); };
            // Restarting resets the 500 ms window. Typing five characters 100 ms apart therefore
            // produces a single update, 500 ms after the last character.
            _txtCustomerName.TextChanged += (s, e) => { _nameDebounceTimer.Stop(); _nameDebounceTimer.Start(); };

            _sessionClockTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            _sessionClockTimer.Tick += (s, e) =>
            {
                // Ticks outside a session change nothing; the timer is also stopped by
                // SessionEnded.
                if (_controller.IsInActiveSession)
                {
                    var elapsed = DateTime.Now - _sessionStartedLocal;
                    // Hours come from TotalHours, so durations past a day keep counting instead of
                    // wrapping. For 1 h 2 min 5 s, (int)1.03 gives "01" and mm\:ss gives "02:05",
                    // shown as 01:02:05. The escaped colon is required inside a TimeSpan format.
                    _lblSessionInfo.Text = $"Bağlı Uzman: {_controller.ConnectedOperatorName}   ·   {(int)elapsed.TotalHours:00}:{elapsed:mm\\:ss}";
                }
            };

            _clipboardTimer = new System.Windows.Forms.Timer { Interval = 900 };
            // Runs on the UI thread; the async lambda yields at the await, so further ticks can
            // run while a send is in progress.
            _clipboardTimer.Tick += async (s, e) =>
            {
                if (!_controller.IsInActiveSession) return;
                try
                {
                    // Clipboard calls throw when another process holds the clipboard. The empty
                    // catch drops that tick, and the next tick retries.
                    if (Clipboard.ContainsText())
                    {
                        string cur = Clipboard.GetText();
                        if (!string.IsNullOrEmpty(cur) && cur != _lastClipboardText)
                        {
                            // Updated before the await, so a tick that runs while the send is
                            // pending sees the same text and does not send it again.
                            _lastClipboardText = cur;
                            await _controller.SendClipboardTextAsync(cur);
                        }
                    }
                }
                catch { }
            };

            // Handlers are attached before Start runs on Shown, so events raised as the controller
            // starts reach the form.
            WireControllerEvents();

            // Starting on Shown ensures the window handle exists for RunUi's BeginInvoke.
            Shown += (s, e) => _controller.Start();
        }

        private void WireControllerEvents()
        {
            // The dot colour is chosen in priority order: green when a session is active, blue
            // when connected, amber otherwise. IsInActiveSession is read when the UI work runs,
            // not when the event was raised.
            _controller.StatusChanged += (text, connected) =>
            {
                RunUi(() =>
                {
                    _lblStatusText.Text = text;
                    if (_controller.IsInActiveSession)
                    {
                        _lblStatusDot.ForeColor = Color.FromArgb(22, 163, 74);
                    }
                    else if (connected)
                    {
                        _lblStatusDot.ForeColor = Color.FromArgb(37, 99, 235);
                    }
                    else
                    {
                        _lblStatusDot.ForeColor = Color.FromArgb(234, 179, 8);
                    }
                });
            };

            _controller.ClientIdConfirmed += (id) =>
            {
                RunUi(() => _lblClientId.Text = ProtocolConstants.FormatClientId(id));
            };

            _controller.ConsentRequested += (consent) =>
            {
                // The async action runs as a fire-and-forget lambda, and ShowDialog blocks it in a
                // modal loop until the user answers or the dialog is closed.
                RunUi(async () =>
                {
                    // Restores and activates the window so the consent dialog is not hidden behind
                    // other windows.
                    if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                    Activate();

                    using (var dlg = new ConsentDialog(consent))
                    {
                        _activeConsentDialog = dlg;
                        // Only OK counts as permission. Any other result, including a close forced
                        // by the SessionEnded handler, is sent as a refusal.
                        var r = dlg.ShowDialog(this);
                        _activeConsentDialog = null;

                        bool allow = r == DialogResult.OK;
                        // The reason is empty when allowing and carries a refusal note otherwise.
                        await _controller.SendConsentDecisionAsync(consent.SessionId, allow, allow ? "" : "Müşteri reddetti.");
                    }
                });
            };

            _controller.SessionStarted += (est) =>
            {
                RunUi(() =>
                {
                    _sessionStartedLocal = DateTime.Now;
                    // Starts at 00:00:00; the clock timer updates it every second from
                    // _sessionStartedLocal.
                    _lblSessionInfo.Text = $"Bağlı Uzman: {est.OperatorDisplayName}   ·   00:00:00";
                    _pnlActiveSession.Visible = true;
                    _sessionClockTimer.Start();

                    try
                    {
                        // Seeds the comparison value with whatever is already on the clipboard, so
                        // text copied before the session is not sent on the first poll.
                        _lastClipboardText = Clipboard.ContainsText() ? Clipboard.GetText() : string.Empty;
                    }
                    catch { _lastClipboardText = string.Empty; }
                    _clipboardTimer.Start();
                });
            };

            _controller.SessionEnded += (reason) =>
            {
                RunUi(() =>
                {
                    // A consent prompt still open when the session ends is closed; its result then
                    // counts as a refusal.
                    if (_activeConsentDialog != null && !_activeConsentDialog.IsDisposed)
                    {
                        try { _activeConsentDialog.Close(); } catch { }
                    }

                    _sessionClockTimer.Stop();
                    _clipboardTimer.Stop();
                    _pnlActiveSession.Visible = false;

                    // The chat window is left open and receives a note with the reason, so the
                    // conversation stays readable.
                    if (_chatForm != null && !_chatForm.IsDisposed)
                    {
                        _chatForm.AppendSystemNote("Oturum sonlandı: " + reason);
                    }
                });
            };

            _controller.RemoteClipboardReceived += (text) =>
            {
                RunUi(() =>
                {
                    try
                    {
                        // Recorded before writing, so the next poll sees identical text and does
                        // not send it back; null becomes empty.
                        _lastClipboardText = text ?? string.Empty;
                        // Clipboard.SetText throws on null or empty text, so only non-empty text
                        // is written.
                        if (!string.IsNullOrEmpty(text))
                        {
                            Clipboard.SetText(text);
                        }
                    }
                    catch { }
                });
            };

            _controller.ChatReceived += (msg) =>
            {
                RunUi(() =>
                {
                    // Every incoming chat message creates or shows the chat window and brings it
                    // to the front before the message is appended.
                    ShowChatWindow();
                    _chatForm.AppendMessage(msg.SenderName, msg.Text, false);
                });
            };

            _controller.FileTransferProgress += (id, fileName, done, total, isUpload) =>
            {
                RunUi(() =>
                {
                    // Progress shows the window if it is hidden but does not bring it to the
                    // front, unlike incoming chat.
                    EnsureChatWindow();
                    if (!_chatForm.Visible) _chatForm.Show(this);
                    _chatForm.UpdateTransferProgress(fileName, done, total, isUpload);
                });
            };

            _controller.FileTransferFinished += (id, fileName, success, info) =>
            {
                RunUi(() =>
                {
                    // A finished transfer only ensures the window exists; it is not shown if
                    // hidden.
                    EnsureChatWindow();
                    _chatForm.UpdateTransferFinished(fileName, success, info);
                });
            };

            _controller.ElevationRequested += (message) =>
            {
                RunUi(async () =>
                {
                    // Requests that arrive while already elevated are ignored without a prompt.
                    if (_controller.IsElevated) return;
                    string msg = string.IsNullOrWhiteSpace(message)
                        ? "Destek uzmanı yönetici izinleri (UAC) gerektiriyor. LorviNex'i Yönetici Modunda yeniden başlatmak istiyor musunuz?"
                        : message;

                    var answer = MessageBox.Show(this, msg, "Yönetici Modu İsteği (UAC)",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (answer == DialogResult.Yes)
                    {
                        await TriggerUacElevationAsync();
                    }
                });
            };
        }

        /// <summary>
        /// Notifies the controller first, then asks ClientSettings to restart with admin rights,
        /// passing the current password and server URL. On success, the controller is stopped and
        /// the application exits. If the UAC prompt is declined or the start fails, an info box is
        /// shown and this instance keeps running.
        /// </summary>
        private async Task TriggerUacElevationAsync()
        {
            await _controller.NotifyElevatingAsync();
            if (ClientSettings.RestartAsAdmin(_controller.CurrentPassword, _settings.ServerUrl))
            {
                _controller.Stop();
                Application.Exit();
            }
            else
            {
                MessageBox.Show(this, "Yönetici izni iptal edildi veya başlatılamadı.", "LorviNex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Reuses the existing chat window unless it is missing or disposed. Used by paths that
        /// must not force the window to the front.
        /// </summary>
        private void EnsureChatWindow()
        {
            if (_chatForm == null || _chatForm.IsDisposed)
            {
                _chatForm = new ChatAndFilesForm(_controller);
            }
        }

        private void ShowChatWindow()
        {
            EnsureChatWindow();
            if (!_chatForm.Visible) _chatForm.Show(this);
            _chatForm.BringToFront();
        }

        /// <summary>
        /// Ctrl+Shift+S opens the server address dialog. SuppressKeyPress keeps the keystroke from
        /// reaching the focused control.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Control && e.Shift && e.KeyCode == Keys.S)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                OpenServerSettingsDialog();
            }
        }

        private void OpenServerSettingsDialog()
        {
            // The dialog is built on demand and disposed by the using block when it closes.
            using (var frm = new Form
            {
                Text = "Sunucu Adresi Ayarı (Teknisyen)",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false,
                ClientSize = new Size(420, 175),
                BackColor = Color.White,
                Font = new Font("Segoe UI", 9.5f)
            })
            {
                var lbl = new Label
                {
                    Text = "LorviNex Relay Sunucu Adresi\n(Varsayılan gömülü adres için boş bırakıp kaydedebilirsiniz)",
                    Location = new Point(16, 14),
                    Size = new Size(388, 38),
                    ForeColor = Color.FromArgb(51, 65, 85),
                    Font = new Font("Segoe UI", 8.5f)
                };
                var txt = new TextBox { Text = _settings.ServerUrl, Location = new Point(16, 58), Size = new Size(388, 26), Font = new Font("Segoe UI", 10f) };
                var btnSave = CreatePrimaryButton("Kaydet ve Bağlan", new Point(192, 116), new Size(124, 34));
                // Buttons with a DialogResult close the modal dialog. AcceptButton and
                // CancelButton map Enter and Esc to them.
                btnSave.DialogResult = DialogResult.OK;
                var btnCancel = CreateSecondaryButton("İptal", new Point(324, 116), new Size(80, 34));
                btnCancel.DialogResult = DialogResult.Cancel;

                frm.AcceptButton = btnSave;
                frm.CancelButton = btnCancel;
                frm.Controls.AddRange(new Control[] { lbl, txt, btnSave, btnCancel });

                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    // The address is trimmed; an empty entry is passed through as an empty string,
                    // which the label describes as selecting the default address.
                    _controller.UpdateServerUrl(txt.Text.Trim());
                }
            }
        }

        /// <summary>
        /// Copies text and shows a tick-prefixed toast in the status label for 1.8 s. The earlier
        /// text is restored only if the label still shows a toast, so a status update arriving
        /// meanwhile is kept. If the clipboard call throws, nothing is shown.
        /// </summary>
        private void CopyToClipboardSafe(string text, string toast)
        {
            try
            {
                Clipboard.SetText(text);
                string old = _lblStatusText.Text;
                _lblStatusText.Text = $"✓ {toast}";
                // A new timer is made for each copy and disposes itself on its first tick.
                var t = new System.Windows.Forms.Timer { Interval = 1800 };
                t.Tick += (s, e) =>
                {
                    t.Stop();
                    t.Dispose();
                    // IsDisposed guards against a tick that fires after the form has been torn
                    // down.
                    if (!IsDisposed && _lblStatusText.Text.StartsWith("✓ "))
                    {
                        _lblStatusText.Text = old;
                    }
                };
                t.Start();
            }
            catch { }
        }

        /// <summary>
        /// Shared Paint handler for the white cards. Width - 1 and Height - 1 are used because
        /// DrawRectangle covers one pixel beyond the given size.
        /// </summary>
        private static void DrawCardBorder(object sender, PaintEventArgs e)
        {
            var p = (Control)sender;
            using (var pen = new Pen(Color.FromArgb(203, 213, 225)))
            {
                e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1);
            }
        }

        /// <summary>
        /// Dark filled button style shared by the primary actions, with no border.
        /// </summary>
        private static Button CreatePrimaryButton(string text, Point loc, Size size)
        {
            return new Button
            {
                Text = text,
                Location = loc,
                Size = size,
                BackColor = Color.FromArgb(15, 41, 74),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderSize = 0 }
            };
        }

        /// <summary>
        /// White outlined button style shared by the secondary actions.
        /// </summary>
        private static Button CreateSecondaryButton(string text, Point loc, Size size)
        {
            return new Button
            {
                Text = text,
                Location = loc,
                Size = size,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(15, 41, 74),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderColor = Color.FromArgb(203, 213, 225) }
            };
        }

        /// <summary>
        /// Runs UI work on the form's thread. Calls from the UI thread execute inline and
        /// synchronously. Calls from other threads are posted with BeginInvoke, so the raising
        /// thread does not wait. Work is dropped once the form is disposing, and exceptions from
        /// posting are swallowed.
        /// </summary>
        private void RunUi(Action action)
        {
            if (IsDisposed || Disposing) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(action); } catch { }
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// Timers are stopped before the controller is disposed, so no tick reaches a disposed
        /// controller. The chat window is disposed explicitly because it is shown with this form as
        /// owner but is not a child control.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            _nameDebounceTimer.Stop();
            _sessionClockTimer.Stop();
            _clipboardTimer.Stop();
            _controller.Dispose();
            if (_chatForm != null && !_chatForm.IsDisposed) _chatForm.Dispose();
            base.OnFormClosing(e);
        }
    }
}
