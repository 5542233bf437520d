/*
 * Shows the support chat window with a file-sending toolbar, driven by a ClientSessionController
 * that it receives but does not dispose. User actions flow outward: typed text is echoed locally
 * and then passed to the controller, and a picked file path goes to the controller's
 * SendFileAsync. Incoming events flow inward through the public Append and Update methods. Those
 * methods may be called from any thread and re-post themselves onto the UI thread with
 * BeginInvoke.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading.Tasks;
using LorviNex.Client.Network;

namespace LorviNex.Client.UI
{
    public sealed class ChatAndFilesForm : Form
    {
        private readonly ClientSessionController _controller;

        private readonly RichTextBox _rtbChat;
        private readonly TextBox _txtMsg;
        private readonly Button _btnSend;
        private readonly Button _btnSendFile;
        private readonly Button _btnOpenFolder;
        private readonly Label _lblTransfer;
        private readonly ProgressBar _pbTransfer;

        public ChatAndFilesForm(ClientSessionController controller)
        {
            _controller = controller;
            Text = "LorviNex - Sohbet & Dosya Transferi";
            Size = new Size(420, 480);
            MinimumSize = new Size(360, 400);
            StartPosition = FormStartPosition.Manual;
            
            // Places the window 20 pixels inside the bottom-right corner of the primary screen's
            // working area, which excludes the taskbar; Width and Height are the 420x480 set
            // above.
            var workArea = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(workArea.Right - Width - 20, workArea.Bottom - Height - 20);

            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.5f);

            // Header
            var pnlHeader = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Color.FromArgb(15, 41, 74), Padding = new Padding(12, 8, 12, 8) };
            var lblHeaderInfo = new Label { Text = "Destek Sohbeti ve Dosya Aktarımı", ForeColor = Color.White, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            pnlHeader.Controls.Add(lblHeaderInfo);

            // Transfer Toolbar
            var pnlToolbar = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Color.FromArgb(248, 250, 252), Padding = new Padding(10, 8, 10, 8) };

            _btnSendFile = new Button { Text = "📁 Dosya Gönder", Location = new Point(10, 8), Size = new Size(140, 30), BackColor = Color.FromArgb(37, 99, 235), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            _btnSendFile.FlatAppearance.BorderSize = 0;
            _btnSendFile.Click += async (s, e) => await PickAndSendFileAsync();

            _btnOpenFolder = new Button { Text = "📂 Gelen Dosyalar", Location = new Point(158, 8), Size = new Size(140, 30), BackColor = Color.White, ForeColor = Color.FromArgb(15, 41, 74), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            _btnOpenFolder.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            // CreateDirectory does nothing if the folder exists; calling it first means Explorer
            // is given an existing folder even before any file has arrived.
            _btnOpenFolder.Click += (s, e) => {
                Directory.CreateDirectory(_controller.ReceivedFilesFolder);
                Process.Start("explorer.exe", _controller.ReceivedFilesFolder);
            };

            _lblTransfer = new Label { Text = "Dosya aktarımı yok.", Location = new Point(10, 42), Size = new Size(380, 18), ForeColor = Color.FromArgb(71, 85, 105), Font = new Font("Segoe UI", 8.5f) };
            _pbTransfer = new ProgressBar { Location = new Point(10, 62), Size = new Size(380, 8), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Visible = false };

            pnlToolbar.Controls.AddRange(new Control[] { _btnSendFile, _btnOpenFolder, _lblTransfer, _pbTransfer });

            // Input Panel (Bottom)
            var pnlInput = new Panel { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(10, 8, 10, 10), BackColor = Color.FromArgb(241, 245, 249) };
            _btnSend = new Button { Text = "Gönder", Dock = DockStyle.Right, Width = 84, BackColor = Color.FromArgb(15, 41, 74), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Cursor = Cursors.Hand };
            _btnSend.FlatAppearance.BorderSize = 0;
            _btnSend.Click += async (s, e) => await SendChatAsync();
            
            var pnlInputSpacer = new Panel { Dock = DockStyle.Right, Width = 8 };
            _txtMsg = new TextBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10f) };
            // Enter without Shift sends the message. SuppressKeyPress keeps the key from reaching
            // the single-line box, which avoids its default beep.
            _txtMsg.KeyDown += async (s, e) => {
                if (e.KeyCode == Keys.Enter && !e.Shift) {
                    e.SuppressKeyPress = true;
                    await SendChatAsync();
                }
            };

            // Docked controls are laid out from the last added to the first. The Send button
            // therefore takes the right edge, the spacer sits left of it, and the text box fills
            // the rest.
            pnlInput.Controls.Add(_txtMsg);
            pnlInput.Controls.Add(pnlInputSpacer);
            pnlInput.Controls.Add(_btnSend);

            // Chat History
            _rtbChat = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.White, Font = new Font("Segoe UI", 9.5f), Padding = new Padding(8) };

            // The same reverse order applies here: the header claims the top first, then the input
            // panel takes the bottom, then the toolbar sits below the header. The chat box, added
            // first, fills what remains.
            Controls.Add(_rtbChat);
            Controls.Add(pnlToolbar);
            Controls.Add(pnlInput);
            Controls.Add(pnlHeader);

            // Only a close by the user becomes Hide, so the same instance can be shown again.
            // Closes for other reasons, such as application exit or Windows shutdown, are not
            // cancelled.
            FormClosing += (s, e) => {
                if (e.CloseReason == CloseReason.UserClosing) {
                    e.Cancel = true;
                    Hide();
                }
            };
        }

        public void AppendMessage(string sender, string text, bool isOwn)
        {
            // Calls after disposal are dropped. Calls from a worker thread are queued to the UI
            // thread with the same arguments and return without waiting.
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => AppendMessage(sender, text, isOwn)));
                return;
            }

            // The time shown is the local clock when the line is displayed, not a time carried
            // with the message.
            string time = DateTime.Now.ToString("HH:mm");

            // Moving the caret to the end before setting colour and font makes that formatting
            // apply to the text appended next; own and others' headers get different colours.
            _rtbChat.SelectionStart = _rtbChat.TextLength;
            _rtbChat.SelectionColor = isOwn ? Color.FromArgb(22, 101, 52) : Color.FromArgb(30, 64, 175);
            _rtbChat.SelectionFont = new Font("Segoe UI", 9f, FontStyle.Bold);
            _rtbChat.AppendText($"[{time}] {sender}: ");

            _rtbChat.SelectionColor = Color.FromArgb(15, 23, 42);
            _rtbChat.SelectionFont = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            _rtbChat.AppendText(text + Environment.NewLine);

            _rtbChat.ScrollToCaret();
        }

        public void AppendSystemNote(string note)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => AppendSystemNote(note)));
                return;
            }

            _rtbChat.SelectionStart = _rtbChat.TextLength;
            _rtbChat.SelectionColor = Color.FromArgb(100, 116, 139);
            _rtbChat.SelectionFont = new Font("Segoe UI", 8.5f, FontStyle.Italic);
            _rtbChat.AppendText($"• {note}" + Environment.NewLine);

            _rtbChat.ScrollToCaret();
        }

        public void UpdateTransferProgress(string fileName, long done, long total, bool isUpload)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => UpdateTransferProgress(fileName, done, total, isUpload)));
                return;
            }

            // Percent uses integer division clamped to 100: 32768 of 65536 bytes gives 50, and a
            // total of 0 shows 100 instead of dividing by zero.
            int pct = total > 0 ? (int)Math.Min(100, (done * 100) / total) : 100;
            _pbTransfer.Visible = true;
            _pbTransfer.Value = pct;
            _lblTransfer.Text = $"{(isUpload ? "Gönderiliyor: " : "Alınıyor: ")}{fileName} (%{pct})";
        }

        public void UpdateTransferFinished(string fileName, bool success, string info)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => UpdateTransferFinished(fileName, success, info)));
                return;
            }

            // Hides the bar, shows a tick or cross line in the toolbar, and also logs the result
            // with its info text in the chat history.
            _pbTransfer.Visible = false;
            _lblTransfer.Text = success ? $"✓ {fileName} tamamlandı." : $"✕ {fileName}: {info}";
            AppendSystemNote((success ? "Dosya tamamlandı: " : "Dosya hatası: ") + fileName + " — " + info);
        }

        private async Task SendChatAsync()
        {
            // Whitespace-only input is ignored. The box is cleared and the line is echoed as the
            // user's own before the controller call, so the echo appears whether or not the send
            // later succeeds.
            string text = _txtMsg.Text.Trim();
            if (string.IsNullOrEmpty(text)) return;
            _txtMsg.Clear();
            AppendMessage("Siz", text, true);
            await _controller.SendChatMessageAsync(text);
        }

        private async Task PickAndSendFileAsync()
        {
            using var ofd = new OpenFileDialog
            {
                Title = "Destek ekibine gönderilecek dosyayı seçin",
            };

            // Cancelling the dialog sends nothing. Exceptions from the controller are shown in a
            // warning box and do not escape the async click handler.
            if (ofd.ShowDialog(this) != DialogResult.OK) return;

            try
            {
                await _controller.SendFileAsync(ofd.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Dosya Gönderilemedi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
