/*
 * Shows import progress and can be updated from any thread, because UpdateProgress, MarkStopping
 * and CompleteAndClose re-post themselves through BeginInvoke when called off the UI thread. The
 * form never stops work itself. The stop button and user attempts to close the window only raise
 * CancelRequested. The owner of the work must stop it and then call CompleteAndClose, which is
 * what lets a user-initiated close go through.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Evdatra.CadPlugin.Host.SolidWorks.Domain;

namespace Evdatra.CadPlugin.Host.SolidWorks.UI
{
    public sealed class MigrationProgressForm : Form
    {
        private readonly Label _phaseLabel;
        private readonly Label _messageLabel;
        private readonly ProgressBar _progressBar;
        private readonly Button _cancelButton;
        /// <summary>
        /// Set only by CompleteAndClose; until then, user close attempts are turned into cancel
        /// requests.
        /// </summary>
        private bool _completed;

        public MigrationProgressForm()
        {
            Text = "EVDATRA import";
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(560, 170);
            MinimumSize = new Size(560, 210);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;

            _phaseLabel = new Label
            {
                Left = 16,
                Top = 16,
                Width = 528,
                Height = 22,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Font = new Font("Segoe UI", 9.0F, FontStyle.Bold),
                Text = "Подготовка"
            };
            _messageLabel = new Label
            {
                Left = 16,
                Top = 44,
                Width = 528,
                Height = 32,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                AutoEllipsis = true,
                Text = string.Empty
            };
            _progressBar = new ProgressBar
            {
                Left = 16,
                Top = 82,
                Width = 528,
                Height = 18,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Style = ProgressBarStyle.Marquee
            };
            _cancelButton = new Button
            {
                Left = 424,
                Top = 122,
                Width = 120,
                Height = 32,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                Text = "Остановить"
            };
            _cancelButton.Click += delegate { CancelRequested?.Invoke(this, EventArgs.Empty); };

            Controls.Add(_phaseLabel);
            Controls.Add(_messageLabel);
            Controls.Add(_progressBar);
            Controls.Add(_cancelButton);
        }

        public event EventHandler CancelRequested;

        public void UpdateProgress(SolidWorksMigrationProgress progress)
        {
            // A null progress value or a disposed form means the update is dropped.
            if (progress == null || IsDisposed) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => UpdateProgress(progress)));
                return;
            }

            // With a known total the phase shows a count, for example "Parts: 3 / 10". With a
            // total of 0 or less only the phase name is shown, and the bar runs as a marquee.
            _phaseLabel.Text = progress.Total > 0
                ? progress.Phase + ": " + progress.Current + " / " + progress.Total
                : progress.Phase;
            _messageLabel.Text = progress.Message ?? string.Empty;
            if (progress.Total > 0)
            {
                _progressBar.Style = ProgressBarStyle.Continuous;
                _progressBar.Minimum = 0;
                _progressBar.Maximum = Math.Max(1, progress.Total);
                // Clamping keeps ProgressBar from throwing when Current is negative or past Total;
                // 12 of 10 shows a full bar.
                _progressBar.Value = Math.Max(0, Math.Min(_progressBar.Maximum, progress.Current));
            }
            else
            {
                _progressBar.Style = ProgressBarStyle.Marquee;
            }
        }

        /// <summary>
        /// Disables the stop button and tells the user the run will stop after the current
        /// operation; it does not raise CancelRequested itself.
        /// </summary>
        public void MarkStopping()
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(MarkStopping));
                return;
            }
            _cancelButton.Enabled = false;
            _messageLabel.Text = "Останавливаем после текущей операции...";
        }

        public void CompleteAndClose()
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(CompleteAndClose));
                return;
            }
            _completed = true;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Only user closes, such as the title bar button or Alt+F4, are intercepted: they raise
        /// CancelRequested, keep the form open and switch it to the stopping state. Closes for any
        /// other reason, and every close after CompleteAndClose, pass through.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!_completed && e.CloseReason == CloseReason.UserClosing)
            {
                CancelRequested?.Invoke(this, EventArgs.Empty);
                e.Cancel = true;
                MarkStopping();
                return;
            }
            base.OnFormClosing(e);
        }
    }
}
