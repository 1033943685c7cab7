/*
 * Builds the downloader's fixed-size window in code and keeps it in step with the background work.
 * Program.Install runs on a background thread that starts when the window is shown, or, in quiet
 * mode, when it would be shown. The setters marshal their changes onto the UI thread. Progress
 * arrives through ProgressDispatcher's event and is clamped to the bar's range. The getters let
 * other threads read the labels, and isUserCloseApplication decides whether closing asks the user
 * first.
 */
using CommonProgressing;
using Downloader.CommonProgressing;
using log4net;
using System;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Downloader
{
    /// <summary>
    /// The downloader's window: status, progress, download speed and time left. In interface
    /// (view-only) mode it only mirrors another instance; otherwise it starts Program.Install
    /// once it is shown. In quiet mode it is never shown.
    /// </summary>
    public class MainForm : Form
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// When true, neither path that would start the installation does anything, so the window
        /// only shows values set on it.
        /// </summary>
        private readonly bool interfaceMode;
        private readonly Label statusLabel;
        private readonly ProgressBar progressBar;
        private readonly Label downloadSpeedLabel;
        private readonly Label timeRemainingLabel;

        /// <summary>
        /// While true, closing the window asks first; set it to false before closing from code.
        /// </summary>
        public volatile bool isUserCloseApplication = true;

        public ProgressStatus ProgressStatus { get; set; } = ProgressStatus.Initializing;

        public MainForm(bool interfaceMode)
        {
            this.interfaceMode = interfaceMode;

            Text = Program.ProductName;
            ClientSize = new Size(420, 105);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            statusLabel = new Label { Location = new Point(12, 12), Size = new Size(396, 20), Text = "Preparing..." };
            progressBar = new ProgressBar { Location = new Point(12, 38), Size = new Size(396, 23) };
            downloadSpeedLabel = new Label { Location = new Point(12, 72), Size = new Size(196, 20), Visible = false };
            timeRemainingLabel = new Label { Location = new Point(212, 72), Size = new Size(196, 20), TextAlign = ContentAlignment.TopRight };
            Controls.AddRange(new Control[] { statusLabel, progressBar, downloadSpeedLabel, timeRemainingLabel });

            // The dispatcher is a static singleton, so this subscription is removed in
            // OnFormClosed. Otherwise the dispatcher would keep the closed form alive and keep
            // calling into it.
            ProgressDispatcher.Instance.ProgressChanged += OnProgressChanged;

            // Made here, so that calls from other threads are marshaled from the start.
            CreateHandle();
        }

        /// <summary>
        /// Its signature fits Application.ThreadException. It logs the error, reports it to the
        /// statistics servers and, unless in quiet mode, shows the message and stack trace.
        /// </summary>
        public static void UIThreadException(object sender, ThreadExceptionEventArgs e)
        {
            log.Error("UI thread exception.", e.Exception);

            ActionStatus.SendStatus(Status.GeneralError);
            ActionStatus.SendException(e.Exception);

            if(!Program.isQuietMode)
            {
                MessageBox.Show($@"Exception: {e.Exception.Message}. At: {e.Exception.StackTrace}.", "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public void SetStatusLabelText(string text)
        {
            OnUiThread(() => statusLabel.Text = text);
        }

        public void SetDownloadSpeedText(string text)
        {
            OnUiThread(() => downloadSpeedLabel.Text = text);
        }

        public void SetDownloadSpeedTextVisibility(bool visible)
        {
            OnUiThread(() => downloadSpeedLabel.Visible = visible);
        }

        public void SetTimeRemainingText(string text)
        {
            OnUiThread(() => timeRemainingLabel.Text = text);
        }

        public string GetStatusText()
        {
            return ReadOnUiThread(() => statusLabel.Text);
        }

        public string GetDownloadSpeedText()
        {
            return ReadOnUiThread(() => downloadSpeedLabel.Text);
        }

        public string GetTimeRemainingText()
        {
            return ReadOnUiThread(() => timeRemainingLabel.Text);
        }

        /// <summary>
        /// Closes the window from any thread.
        /// </summary>
        public new void Close()
        {
            // This hides Form.Close with new, so a call made through a Form reference runs the
            // base method directly without marshaling.
            OnUiThread(() => base.Close());
        }

        protected override void SetVisibleCore(bool value)
        {
            // In quiet mode the window never becomes visible, so OnShown never fires; the
            // installation starts here instead when the form is asked to show.
            if(value && Program.isQuietMode)
            {
                StartInstallation();
            }

            base.SetVisibleCore(value && !Program.isQuietMode);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            StartInstallation();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The question is asked only while isUserCloseApplication is true, and answering No
            // cancels the close. The base call follows so that FormClosing handlers see the final
            // Cancel value.
            if(isUserCloseApplication && MessageBox.Show(this, "The installation is not finished. Do you want to quit?", Program.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
            {
                e.Cancel = true;
            }

            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            ProgressDispatcher.Instance.ProgressChanged -= OnProgressChanged;
            base.OnFormClosed(e);
        }

        private void StartInstallation()
        {
            if(!interfaceMode)
            {
                // IsBackground lets the process exit when the window closes, even while
                // Program.Install is still running.
                new Thread(Program.Install) { IsBackground = true }.Start();
            }
        }

        private void OnProgressChanged(object sender, ProgressEventArgs e)
        {
            // Values outside the bar's range are clamped instead of throwing; with the default
            // range of 0 to 100, 150 shows as 100 and -5 shows as 0.
            OnUiThread(() => progressBar.Value = Math.Max(progressBar.Minimum, Math.Min(progressBar.Maximum, e.Value)));
        }

        private void OnUiThread(Action action)
        {
            // On the UI thread the action runs at once. From another thread it is queued with
            // BeginInvoke and not waited for, and it is dropped once the form is disposed.
            if(!InvokeRequired)
            {
                action();
            }
            else if(!IsDisposed)
            {
                BeginInvoke(action);
            }
        }

        private string ReadOnUiThread(Func<string> read)
        {
            // Invoke blocks the calling thread until the UI thread has run the delegate, so a
            // getter called from a thread the UI thread is waiting on would never return.
            return InvokeRequired ? (string)Invoke(read) : read();
        }
    }
}
