/*
 * Builds a fixed-size About box in the constructor that shows the plugin assembly's version, three
 * clickable links and the path of the loaded DLL. GetInformationalVersion supplies the version
 * text. Each link is made by CreateLink and opens its address through OpenUrl, which shows a
 * warning box when the address cannot be opened. A copy button puts the version and DLL path on
 * the clipboard. The single OK button is both accept and cancel button, so Enter and Esc both
 * close the dialog with an OK result.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Evdatra.CadPlugin.Host.SolidWorks.UI
{
    public sealed class AboutDialog : Form
    {
        /// <summary>
        /// Used as both the visible text and the target of its link; the other two addresses sit
        /// behind fixed captions instead.
        /// </summary>
        private const string SiteUrl = "https://plugin-vendor.example";
        private const string ReleaseManifestUrl = "https://plugin-vendor.example/releases/cad-plugin-solidworks/stable/manifest.json";
        private const string ManualDownloadUrl = "https://plugin-vendor.example/releases/cad-plugin-solidworks/stable/cad-plugin-solidworks.msi";

        public AboutDialog()
        {
            // Taken from this type rather than from the running process, so the version and path
            // describe the plugin DLL even when it is loaded into a host application.
            Assembly assembly = typeof(AboutDialog).Assembly;
            string version = GetInformationalVersion(assembly);
            // Location is empty for assemblies loaded from bytes; the null-coalesce keeps null out
            // of the text box and the clipboard text.
            string assemblyPath = assembly.Location ?? string.Empty;

            Text = "О программе";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            // The controls below use absolute pixel positions laid out for this 460x300 client
            // area, so resizing the form means moving them by hand.
            ClientSize = new Size(460, 300);
            Font = new Font("Segoe UI", 9F);

            // The bold font is derived from the form Font assigned just above, so this label must
            // be created after that assignment.
            Label title = new Label
            {
                AutoSize = false,
                Font = new Font(Font, FontStyle.Bold),
                Location = new Point(16, 16),
                Size = new Size(420, 24),
                Text = "EVDATRA CAD Plugin для SolidWorks"
            };

            Label versionLabel = new Label
            {
                AutoSize = false,
                Location = new Point(16, 48),
                Size = new Size(420, 22),
                Text = "Версия: " + version
            };

            Label siteTitle = new Label
            {
                AutoSize = false,
                Location = new Point(16, 82),
                Size = new Size(95, 22),
                Text = "Сайт:"
            };
            // Left-hand captions start at x 16 and are 95 wide, so every link starts at x 112,
            // just past them.
            LinkLabel siteLink = CreateLink(SiteUrl, SiteUrl, new Point(112, 82), new Size(320, 22));

            Label installerTitle = new Label
            {
                AutoSize = false,
                Location = new Point(16, 112),
                Size = new Size(95, 22),
                Text = "Установщик:"
            };
            LinkLabel installerLink = CreateLink("скачать MSI", ManualDownloadUrl, new Point(112, 112), new Size(320, 22));

            Label releaseTitle = new Label
            {
                AutoSize = false,
                Location = new Point(16, 142),
                Size = new Size(95, 22),
                Text = "Обновления:"
            };
            LinkLabel releaseLink = CreateLink("release manifest", ReleaseManifestUrl, new Point(112, 142), new Size(320, 22));

            Label assemblyTitle = new Label
            {
                AutoSize = false,
                Location = new Point(16, 178),
                Size = new Size(420, 18),
                Text = "Загруженная DLL:"
            };

            TextBox pathBox = new TextBox
            {
                Location = new Point(16, 200),
                ReadOnly = true,
                Size = new Size(420, 23),
                Text = assemblyPath
            };

            Button copyButton = new Button
            {
                Location = new Point(250, 242),
                Size = new Size(88, 28),
                Text = "Копировать",
                UseVisualStyleBackColor = true
            };
            // Captures version and assemblyPath from the constructor. The text always starts with
            // a fixed prefix, so it is never empty, which Clipboard.SetText would reject.
            copyButton.Click += delegate
            {
                Clipboard.SetText("EVDATRA CAD Plugin " + version + Environment.NewLine + assemblyPath);
            };

            Button okButton = new Button
            {
                DialogResult = DialogResult.OK,
                Location = new Point(348, 242),
                Size = new Size(88, 28),
                Text = "OK",
                UseVisualStyleBackColor = true
            };

            Controls.Add(title);
            Controls.Add(versionLabel);
            Controls.Add(siteTitle);
            Controls.Add(siteLink);
            Controls.Add(installerTitle);
            Controls.Add(installerLink);
            Controls.Add(releaseTitle);
            Controls.Add(releaseLink);
            Controls.Add(assemblyTitle);
            Controls.Add(pathBox);
            Controls.Add(copyButton);
            Controls.Add(okButton);
            // With one button in both roles there is no cancel result: Enter, Esc and OK all end
            // with DialogResult.OK.
            AcceptButton = okButton;
            CancelButton = okButton;
        }

        private static string GetInformationalVersion(Assembly assembly)
        {
            AssemblyInformationalVersionAttribute attribute =
                assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            // A present but blank attribute counts as missing, so whitespace falls through to the
            // numeric version.
            string value = attribute == null ? string.Empty : attribute.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            Version version = assembly.GetName().Version;
            return version == null ? "неизвестно" : version.ToString();
        }

        /// <summary>
        /// The url is stored in Tag as well, but the click handler uses the captured url parameter,
        /// so changing Tag later does not change where the link goes.
        /// </summary>
        private static LinkLabel CreateLink(string text, string url, Point location, Size size)
        {
            LinkLabel link = new LinkLabel
            {
                AutoSize = false,
                Location = location,
                Size = size,
                Text = text,
                Tag = url
            };
            link.LinkClicked += delegate
            {
                OpenUrl(url);
            };
            return link;
        }

        private static void OpenUrl(string url)
        {
            try
            {
                // Shell execute hands the address to the shell, which opens it in the registered
                // handler; without it Process.Start would try to run the string as a program.
                ProcessStartInfo psi = new ProcessStartInfo(url);
                psi.UseShellExecute = true;
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                // Any failure to open the link is reported here with the address and exception
                // message instead of propagating out of the click handler.
                MessageBox.Show(
                    "Не удалось открыть ссылку:" + Environment.NewLine + url + Environment.NewLine + Environment.NewLine +
                    ex.Message,
                    "О программе",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
    }
}
