/*
 * Prompts for credentials with a modal login form prefilled with the current login. On cancel it
 * returns the current login and an empty password. On OK it returns the trimmed login and the raw
 * password.
 */
using System;
using System.Windows.Forms;

namespace Evdatra.CadPlugin.Host.SolidWorks.UI
{
    public static class EvdatraLoginDialog
    {
        public static bool TryPrompt(string currentLogin, out string login, out string password)
        {
            using (EvdatraLoginForm dlg = new EvdatraLoginForm())
            {
                // Preselect current login.
                dlg.Login = currentLogin ?? string.Empty;

                if (dlg.ShowDialog() != DialogResult.OK)
                {
                    login = currentLogin ?? string.Empty;
                    password = string.Empty;
                    return false;
                }

                login = (dlg.Login ?? string.Empty).Trim();
                password = dlg.Password ?? string.Empty;

                // The result is true only if both the trimmed login and the password contain
                // non-whitespace text.
                return !string.IsNullOrWhiteSpace(login)
                    && !string.IsNullOrWhiteSpace(password);
            }
        }
    }
}
