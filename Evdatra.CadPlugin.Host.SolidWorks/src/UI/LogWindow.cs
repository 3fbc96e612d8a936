/*
 * Shows the add-in log in one reusable window. ShowWindow creates the form on first use or after
 * it was disposed, and otherwise brings the existing one forward. The form loads the current log
 * text from AddinLogger, then appends new lines from the MessageLogged event, passing them to the
 * UI thread when needed. It unsubscribes on close so the logger no longer calls into a closed
 * form.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Evdatra.CadPlugin.Host.SolidWorks.Infrastructure;

namespace Evdatra.CadPlugin.Host.SolidWorks.UI
{
    public static class LogWindow
    {
        private static LogWindowForm _form;
        public static void ShowWindow()
        {
            // Closing a form shown with Show disposes it, so a disposed instance is replaced
            // rather than reused.
            if (_form == null || _form.IsDisposed) _form = new LogWindowForm();
            _form.Show();
            _form.BringToFront();
            _form.Focus();
        }
    }

    public class LogWindowForm : Form
    {
        private IContainer components;
        private FlowLayoutPanel panelTop;
        private Button btnClear;
        private Button btnOpenFile;
        private TextBox txtLog;

        public LogWindowForm()
        {
            InitializeComponent();
            txtLog.Text = AddinLogger.ReadAllSafe();
            ScrollToEnd();
            AddinLogger.MessageLogged += OnMessageLogged;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            AddinLogger.MessageLogged -= OnMessageLogged;
            base.OnFormClosed(e);
        }

        private void btnClear_Click(object sender, EventArgs e)
        {
            // Clears only the on-screen text; the log file on disk is unchanged.
            txtLog.Clear();
        }

        private void btnOpenFile_Click(object sender, EventArgs e)
        {
            // Any failure to start Notepad is silently ignored.
            try { Process.Start("notepad.exe", AddinLogger.LogFilePath); }
            catch { }
        }

        private void OnMessageLogged(string line)
        {
            // Events can still arrive after the form is torn down, so disposed text boxes are
            // skipped.
            if (txtLog.IsDisposed) return;
            if (txtLog.InvokeRequired)
            {
                txtLog.BeginInvoke(new Action(() => AppendLine(line)));
                return;
            }
            AppendLine(line);
        }

        private void AppendLine(string line)
        {
            // Bounds the box: past 500,000 characters only the last 300,000 are kept. For example,
            // 500,001 characters drops the first 200,001.
            if (txtLog.TextLength > 500000)
            {
                txtLog.Text = txtLog.Text.Substring(txtLog.TextLength - 300000);
            }
            txtLog.AppendText(line + Environment.NewLine);
            ScrollToEnd();
        }

        private void ScrollToEnd()
        {
            txtLog.SelectionStart = txtLog.TextLength;
            txtLog.ScrollToCaret();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.panelTop = new FlowLayoutPanel();
            this.btnClear = new Button();
            this.btnOpenFile = new Button();
            this.txtLog = new TextBox();

            this.panelTop.SuspendLayout();
            this.SuspendLayout();

            this.panelTop.Controls.Add(this.btnClear);
            this.panelTop.Controls.Add(this.btnOpenFile);
            this.panelTop.Dock = DockStyle.Top;
            this.panelTop.Location = new Point(0, 0);
            this.panelTop.Name = "panelTop";
            this.panelTop.Padding = new Padding(8);
            this.panelTop.Size = new Size(964, 44);
            this.panelTop.TabIndex = 0;
            this.panelTop.WrapContents = false;

            this.btnClear.Location = new Point(11, 11);
            this.btnClear.Name = "btnClear";
            this.btnClear.Size = new Size(100, 24);
            this.btnClear.TabIndex = 0;
            this.btnClear.Text = "Очистить";
            this.btnClear.UseVisualStyleBackColor = true;
            this.btnClear.Click += new EventHandler(this.btnClear_Click);

            this.btnOpenFile.Location = new Point(117, 11);
            this.btnOpenFile.Name = "btnOpenFile";
            this.btnOpenFile.Size = new Size(110, 24);
            this.btnOpenFile.TabIndex = 1;
            this.btnOpenFile.Text = "Открыть файл";
            this.btnOpenFile.UseVisualStyleBackColor = true;
            this.btnOpenFile.Click += new EventHandler(this.btnOpenFile_Click);

            this.txtLog.Dock = DockStyle.Fill;
            this.txtLog.Font = new Font("Consolas", 9F);
            this.txtLog.Location = new Point(0, 44);
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ReadOnly = true;
            this.txtLog.ScrollBars = ScrollBars.Both;
            this.txtLog.Size = new Size(964, 557);
            this.txtLog.TabIndex = 1;
            this.txtLog.WordWrap = false;

            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(964, 601);
            this.Controls.Add(this.txtLog);
            this.Controls.Add(this.panelTop);
            this.Name = "LogWindowForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "evdatra-cad-plugin - Sync Debug Log";
            this.panelTop.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
