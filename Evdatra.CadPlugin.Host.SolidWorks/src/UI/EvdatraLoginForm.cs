/*
 * Builds, in code, a fixed-size modal dialog with a login box, a password box and OK/Cancel
 * buttons. The caller may preset Login, shows the form with ShowDialog and reads Login and
 * Password back when the result is OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Evdatra.CadPlugin.Host.SolidWorks.UI
{
    /// <summary>
    /// Login and password prompt for the EVDATRA server. The password is masked.
    /// </summary>
    public sealed class EvdatraLoginForm : Form
    {
        private readonly TextBox _txtLogin;
        private readonly TextBox _txtPassword;

        public EvdatraLoginForm()
        {
            Text = "Вход в EVDATRA";
            StartPosition = FormStartPosition.CenterScreen;
            // The fixed border, together with the disabled maximize and minimize boxes, keeps the
            // dialog at 360×150.
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(360, 150);

            var lblLogin = new Label { AutoSize = true, Location = new Point(12, 18), Text = "Логин:" };
            _txtLogin = new TextBox { Location = new Point(100, 15), Size = new Size(245, 23) };
            var lblPassword = new Label { AutoSize = true, Location = new Point(12, 55), Text = "Пароль:" };
            _txtPassword = new TextBox { Location = new Point(100, 52), Size = new Size(245, 23), UseSystemPasswordChar = true };
            // With DialogResult set, a click closes the modal form with OK and needs no Click
            // handler.
            var btnOk = new Button
            {
                DialogResult = DialogResult.OK,
                Location = new Point(169, 105),
                Size = new Size(84, 28),
                Text = "Войти"
            };
            var btnCancel = new Button
            {
                DialogResult = DialogResult.Cancel,
                Location = new Point(261, 105),
                Size = new Size(84, 28),
                Text = "Отмена"
            };

            Controls.Add(lblLogin);
            Controls.Add(_txtLogin);
            Controls.Add(lblPassword);
            Controls.Add(_txtPassword);
            Controls.Add(btnOk);
            Controls.Add(btnCancel);
            // Enter presses Войти and Esc presses Отмена.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            // A preset login moves the focus straight to the password.
            Shown += delegate { (_txtLogin.TextLength > 0 ? _txtPassword : _txtLogin).Focus(); };
        }

        public string Login
        {
            get { return _txtLogin.Text; }
            // Null becomes an empty string, so the focus check on Shown sees a zero length.
            set { _txtLogin.Text = value ?? string.Empty; }
        }

        /// <summary>
        /// Read-only: the password is never prefilled, only read back.
        /// </summary>
        public string Password
        {
            get { return _txtPassword.Text; }
        }
    }
}
