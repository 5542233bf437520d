/*
 * Shows a fixed-size, topmost WinForms prompt that names the technician from an
 * IncomingConsentPacket and reports the customer's answer through DialogResult. OK comes from the
 * allow button; Cancel comes from the deny button, the Escape key or the countdown running out. A
 * one-second WinForms timer, started only once the form is shown, counts _secondsLeft down and
 * refreshes the countdown label on each tick, then closes the form as Cancel at zero. The form
 * disposes the timer itself.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LorviNex.Shared;

namespace LorviNex.Client.UI
{
    /// <summary>
    /// Asks the customer to allow a technician's connection. OK allows, Cancel refuses; the
    /// countdown refuses by itself when it reaches zero.
    /// </summary>
    public sealed class ConsentDialog : Form
    {
        private readonly System.Windows.Forms.Timer _countdownTimer;
        private readonly Label _lblCountdown;
        /// <summary>
        /// Starts at ProtocolConstants.ConsentTimeoutSeconds and is changed only by
        /// OnCountdownTick; ShowCountdown reads it for the label text.
        /// </summary>
        private int _secondsLeft = ProtocolConstants.ConsentTimeoutSeconds;

        public ConsentDialog(IncomingConsentPacket consent)
        {
            Text = "LorviNex - Bağlantı İsteği";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;
            ClientSize = new Size(420, 230);
            BackColor = Color.FromArgb(241, 245, 249);
            Font = new Font("Segoe UI", 9.5f);

            var pnlHeader = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.FromArgb(15, 41, 74) };
            pnlHeader.Controls.Add(new Label { Text = "Uzaktan Bağlantı İsteği", ForeColor = Color.White, Font = new Font("Segoe UI", 12f, FontStyle.Bold), Location = new Point(16, 12), AutoSize = true });

            // A null, empty or blank display name falls back to the username, and to "-" when that
            // is null too; for example, display name "" with username "ayse" shows "ayse".
            string who = string.IsNullOrWhiteSpace(consent.OperatorDisplayName) ? consent.OperatorUsername ?? "-" : consent.OperatorDisplayName!;
            var lblWho = new Label { Text = $"Destek uzmanı: {who}", ForeColor = Color.FromArgb(15, 41, 74), Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), Location = new Point(20, 62), Size = new Size(380, 22) };
            var lblUser = new Label { Text = $"Kullanıcı adı: {consent.OperatorUsername}", ForeColor = Color.FromArgb(71, 85, 105), Font = new Font("Segoe UI", 8.5f), Location = new Point(20, 86), Size = new Size(380, 18) };
            var lblInfo = new Label { Text = "Bilgisayarınıza bağlanıp ekranınızı görmek ve kontrol etmek istiyor.\nİzin veriyor musunuz?", ForeColor = Color.FromArgb(51, 65, 85), Location = new Point(20, 110), Size = new Size(380, 40) };
            _lblCountdown = new Label { ForeColor = Color.FromArgb(146, 64, 14), Font = new Font("Segoe UI", 8.5f), Location = new Point(20, 156), Size = new Size(380, 18) };

            var btnAllow = new Button { Text = "✓  İzin Ver", DialogResult = DialogResult.OK, Location = new Point(110, 184), Size = new Size(140, 34), BackColor = Color.FromArgb(22, 163, 74), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Cursor = Cursors.Hand };
            btnAllow.FlatAppearance.BorderSize = 0;
            var btnDeny = new Button { Text = "✕  Reddet", DialogResult = DialogResult.Cancel, Location = new Point(260, 184), Size = new Size(140, 34), BackColor = Color.FromArgb(220, 38, 38), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Cursor = Cursors.Hand };
            btnDeny.FlatAppearance.BorderSize = 0;
            // Makes the Escape key press the deny button, so Escape also closes the dialog with
            // Cancel.
            CancelButton = btnDeny;

            Controls.AddRange(new Control[] { pnlHeader, lblWho, lblUser, lblInfo, _lblCountdown, btnAllow, btnDeny });

            _countdownTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            _countdownTimer.Tick += (s, e) => OnCountdownTick();
            // Fills the label once before the first tick so it is not empty during the first
            // second.
            ShowCountdown();
            // The countdown starts on Shown, not in the constructor, so time spent before the
            // dialog appears is not taken from the customer.
            Shown += (s, e) => _countdownTimer.Start();
        }

        /// <summary>
        /// One second of the countdown; at zero the dialog closes as refused.
        /// </summary>
        internal void OnCountdownTick()
        {
            // The value is decremented before the check, so with a start value of 3 the ticks
            // leave 2, 1 and 0 and the third tick closes the form. A start value of zero or less
            // closes the form on the first tick.
            _secondsLeft--;
            ShowCountdown();
            if (_secondsLeft > 0) return;
            // The timer is stopped before Close so no further tick runs while the form is closing.
            _countdownTimer.Stop();
            // A timeout gives the same Cancel as the deny button, so a caller cannot tell the two
            // apart from DialogResult alone.
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void ShowCountdown() => _lblCountdown.Text = $"Yanıt verilmezse {_secondsLeft} saniye içinde otomatik olarak reddedilecek.";

        protected override void Dispose(bool disposing)
        {
            // The timer was created without a container, so base.Dispose does not know about it
            // and it has to be disposed here.
            if (disposing) _countdownTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
