/*
 * Drives three pane actions through the add-in harness on the UI thread: the settings dialog, the
 * log window and the about link. Each test opens a harness against the shared server fixture and,
 * where a dialog will appear, queues its answer first. It then clicks the control and checks the
 * messages, saved settings, status text or dialog labels that result.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Evdatra.CadPlugin.Host.SolidWorks.Addin;
using Evdatra.CadPlugin.Host.SolidWorks.Infrastructure;
using Evdatra.CadPlugin.Host.SolidWorks.UI;
using Evdatra.CadPlugin.Tests.Support;
using Xunit;

namespace Evdatra.CadPlugin.Tests.Addin
{
    [Collection(EvdatraServerCollection.Name)]
    public class PaneDialogTests
    {
        private readonly EvdatraServerFixture _server;

        public PaneDialogTests(EvdatraServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void SettingsDialogSavesTheEditedSettings() => UiThread.Run(() =>
        {
            using (var h = new AddinHarness(_server))
            {
                string workspace = TestEnvironment.NewFolder();
                // The handler fills the dialog's controls by name, searching nested containers,
                // and returns OK as a user accepting the dialog would.
                h.Answer<SettingsDialogForm>(f =>
                {
                    f.Controls.Find("txtProjectCode", true)[0].Text = "PRS-01";
                    f.Controls.Find("txtWorkspaceRoot", true)[0].Text = workspace;
                    ((CheckBox)f.Controls.Find("chkIncludeHidden", true)[0]).Checked = true;
                    ((NumericUpDown)f.Controls.Find("numMaxDepth", true)[0]).Value = 3;
                    return DialogResult.OK;
                });
                h.Click("settingsButton");

                Assert.Equal(new[] { "Настройки сохранены." }, h.Messages);
                Assert.Equal("PRS-01", h.Settings.ProjectCode);
                Assert.Equal(workspace, h.Settings.WorkspaceRoot);
                Assert.True(h.Settings.IncludeHidden);
                Assert.Equal(3, h.Settings.MaxDepth);
                // The API base URL was not edited, so after saving it must still point at the
                // fixture's server.
                Assert.Equal(_server.BaseUrl, h.Settings.ApiBaseUrl);
                Assert.Contains(workspace, h.Status);
            }
        });

        [Fact]
        public void LogWindowShowsTheLogAndFollowsNewLines() => UiThread.Run(() =>
        {
            using (var h = new AddinHarness(_server))
            {
                h.Click("showLogButton");
                // The log window is looked up among the open forms; Single fails if the button
                // opened none or more than one.
                TextBox text = (TextBox)Application.OpenForms.OfType<LogWindowForm>().Single().Controls.Find("txtLog", true)[0];
                Assert.Contains("Task pane initialized.", text.Text);

                string marker = "log window line " + Guid.NewGuid();
                AddinLogger.Log(marker);
                // The new line must appear at the end of the window that is already open, showing
                // that the window follows the log without being reopened.
                Assert.EndsWith(marker + Environment.NewLine, text.Text);
            }
        });

        [Fact]
        public void AboutLinkShowsVersionAndLoadedDll() => UiThread.Run(() =>
        {
            using (var h = new AddinHarness(_server))
            {
                string shown = null;
                h.Answer<AboutDialog>(f =>
                {
                    // Joins the text of the dialog's top-level controls into one string so the
                    // checks below can search it.
                    shown = string.Join("\n", f.Controls.Cast<Control>().Select(c => c.Text));
                    return DialogResult.OK;
                });

                // A LinkLabel has no public click, so the click is raised as the control raises it.
                LinkLabel link = h.Find<LinkLabel>("aboutLink");
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });

                Assert.Contains("Версия: ", shown);
                // The about text must name the file the add-in assembly was loaded from.
                Assert.Contains(typeof(SolidWorksUnifiedAddin).Assembly.Location, shown);
            }
        });
    }
}
