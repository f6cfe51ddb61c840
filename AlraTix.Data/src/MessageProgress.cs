using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace AlraTix.Data
{
    /// <summary>
    /// A small window that shows a message and the progress of a long operation
    /// </summary>
    public class MessageProgress : Form
    {
        private readonly Label messageLabel;
        private readonly Label statusLabel;
        private readonly ProgressBar progressBar;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="title">Window title</param>
        /// <param name="iconResourceName">Name of the icon embedded in this assembly, under AlraTix.Data</param>
        /// <param name="message">Message shown above the progress bar</param>
        public MessageProgress(string title, string iconResourceName, string message)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(420, 110);

            PictureBox icon = new PictureBox { Location = new Point(12, 12), Size = new Size(24, 24) };
            Stream iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AlraTix.Data." + iconResourceName);
            if (iconStream != null)
                icon.Image = Image.FromStream(iconStream);

            messageLabel = new Label { Location = new Point(44, 12), Size = new Size(364, 24), Text = message };
            progressBar = new ProgressBar { Location = new Point(12, 44), Size = new Size(396, 20), Minimum = 0, Maximum = 100 };
            statusLabel = new Label { Location = new Point(12, 72), Size = new Size(396, 28), AutoEllipsis = true };
            Controls.AddRange(new Control[] { icon, messageLabel, progressBar, statusLabel });
        }

        /// <summary>
        /// Moves the bar to the percent and shows the message under it
        /// </summary>
        public void ProgressCallback(double percent, string message)
        {
            progressBar.Value = (int)Math.Max(0, Math.Min(100, percent));
            statusLabel.Text = message == null ? string.Empty : message.Trim();
            Refresh();
            Application.DoEvents();
        }
    }
}
