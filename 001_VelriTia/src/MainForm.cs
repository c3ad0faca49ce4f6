/*
 * Builds the signer's main window in code: a logo, a title, a status label and a tray icon that is
 * shown as soon as the form is constructed. CheckWebServerStatus reads the server state from
 * Program.VelriTiaApplication and sets the label's text and colour. It has to be called from
 * outside, since the label starts at the not-running text. Double-clicking the tray icon brings
 * the window back to the front. Dispose hides the tray icon and then disposes the container that
 * owns it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace VelriTia
{
    /// <summary>
    /// İmzalayıcının ana penceresi. Tepsi simgesini (notifyIcon) taşır ve
    /// imza sunucusunun çalışıp çalışmadığını gösterir.
    /// Pencere kapatıldığında program sona erer (Program, FormClosed olayını bağlar).
    /// </summary>
    public partial class MainForm : Form
    {
        private const string RunningText = "İmza sunucusu çalışıyor.";
        private const string NotRunningText = "İmza sunucusu çalışmıyor.";

        /// <summary>
        /// Owns notifyIcon, which is passed to it at construction, so disposing this container in
        /// Dispose also disposes the tray icon.
        /// </summary>
        private readonly IContainer components;
        private readonly PictureBox pictureLogo;
        private readonly Label labelTitle;
        private readonly Label labelStatus;

        /// <summary>Tepsi (system tray) simgesi.</summary>
        public NotifyIcon notifyIcon;

        public MainForm()
        {
            components = new Container();
            // May be null when the resource is missing or cannot be turned into an icon; the tray
            // icon then has no image and the form keeps its default icon.
            Icon trayIcon = CreateIcon(Properties.Resources.cert);

            // Layout is suspended while the controls are created and set up, and resumed at the
            // end of the constructor.
            SuspendLayout();

            pictureLogo = new PictureBox
            {
                Image = Properties.Resources.solrafenpng100px,
                SizeMode = PictureBoxSizeMode.Zoom,
                Location = new Point(12, 12),
                Size = new Size(100, 100),
            };

            labelTitle = new Label
            {
                Text = "İmzalayıcı",
                Font = new Font(Font.FontFamily, 12F, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(124, 24),
            };

            labelStatus = new Label
            {
                Text = NotRunningText,
                AutoSize = true,
                Location = new Point(124, 60),
            };

            notifyIcon = new NotifyIcon(components)
            {
                Icon = trayIcon,
                Text = "İmzalayıcı",
                BalloonTipIcon = ToolTipIcon.Info,
                BalloonTipTitle = "İmzalayıcı",
                BalloonTipText = "İmzalayıcı arka planda çalışıyor.",
                Visible = true,
            };
            notifyIcon.DoubleClick += NotifyIcon_DoubleClick;

            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(360, 124);
            Controls.Add(pictureLogo);
            Controls.Add(labelTitle);
            Controls.Add(labelStatus);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "İmzalayıcı";
            if (trayIcon != null)
                Icon = trayIcon;

            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// İmza sunucusunun çalışıp çalışmadığını etikette gösterir.
        /// </summary>
        public void CheckWebServerStatus()
        {
            // If the application object is not set yet, the server is reported as not running.
            bool running = Program.VelriTiaApplication?.IsWebServerRunning ?? false;
            labelStatus.Text = running ? RunningText : NotRunningText;
            labelStatus.ForeColor = running ? Color.DarkGreen : Color.DarkRed;
        }

        private void NotifyIcon_DoubleClick(object sender, EventArgs e)
        {
            // Show alone leaves a minimized window minimized, so the state is restored before
            // Activate brings the window to the front.
            Show();
            if (WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Normal;
            Activate();
        }

        private static Icon CreateIcon(Bitmap bitmap)
        {
            if (bitmap == null)
                return null;
            // A failed conversion gives null instead of throwing, so the constructor still
            // completes without a custom icon.
            try
            {
                return Icon.FromHandle(bitmap.GetHicon());
            }
            catch (Exception)
            {
                return null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The icon is hidden first so it leaves the tray at once, before the container
                // disposes it.
                if (notifyIcon != null)
                    notifyIcon.Visible = false;
                components?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
