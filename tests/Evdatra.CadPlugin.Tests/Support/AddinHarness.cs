using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Evdatra.CadPlugin.Core.Contracts;
using Evdatra.CadPlugin.Core.Infrastructure.Auth;
using Evdatra.CadPlugin.Core.Infrastructure.Settings;
using Evdatra.CadPlugin.Host.SolidWorks.Addin;
using Evdatra.CadPlugin.Host.SolidWorks.UI;
using SolidWorks.StandIn;

namespace Evdatra.CadPlugin.Tests.Support
{
    /// <summary>
    /// The add-in hosted in the SolidWorks stand-in, driven as a user drives it. Use only inside
    /// UiThread.Run, in a class of the "EVDATRA server" collection:
    ///   using (var h = new AddinHarness(server, s => s.ProjectCode = "")) — writes settings (fixture server,
    ///     temp workspace, AutoCheckUpdates off, UpdateManifestUrl = ManifestUrl), connects, waits for the pane.
    ///   h.App / h.Addin / h.Pane / h.Settings / h.SaveSettings(s => ...) / h.Status (the pane's status lines).
    ///   h.Answer&lt;EvdatraLoginForm&gt;(f => DialogResult.OK) queues a one-shot answer for the next modal form of
    ///     that type (None: the answer closed it itself); message boxes are answered by MessageAnswer (OK) and
    ///     their texts kept in h.Messages; other modal forms are cancelled after 60 s and listed as "unanswered ...".
    ///   h.Login() (pane's login button, designer/designer123), h.Click("syncButton"), h.Find&lt;ListView&gt;("projectList"),
    ///   h.WaitFor(() => cond, "what") pumps messages and idle (throws on timeout), h.CopySamples(), h.Open(path).
    ///   AddinHarness.Await(() => server.CreateAssemblyAsync(cad)) for async calls in a body (the UI thread's
    ///     WinForms context would deadlock a plain GetResult on code that awaits without ConfigureAwait(false)).
    ///   Dispose disconnects the add-in, closes forms and drops the stored session.
    /// </summary>
    public sealed class AddinHarness : IDisposable
    {
        public const string PluginName = "evdatra-cad-plugin";
        private readonly List<KeyValuePair<Type, Func<Form, DialogResult>>> _answers = new List<KeyValuePair<Type, Func<Form, DialogResult>>>();
        private readonly Dictionary<Form, DateTime> _waiting = new Dictionary<Form, DateTime>();
        private readonly HashSet<Form> _answered = new HashSet<Form>();
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 100 };
        private readonly PluginSettingsStore _store = new PluginSettingsStore(PluginName);
        private Exception _answerFailure;

        public AddinHarness(EvdatraServerFixture server, Action<PluginSettings> configure = null)
        {
            Server = server;
            PluginSettings settings = server.NewSettings();
            settings.AutoCheckUpdates = false;
            settings.UpdateManifestUrl = ManifestUrl;
            configure?.Invoke(settings);
            _store.Save(settings);
            _timer.Tick += delegate { AnswerDialogs(); };
            _timer.Start();
            App = new SolidWorksApplication { DefaultSaveFolder = TestEnvironment.NewFolder() };
            Addin = new SolidWorksUnifiedAddin();
            if (!App.ConnectAddin(Addin))
            {
                throw new InvalidOperationException("ConnectToSW returned false.");
            }

            WaitFor(() => Pane != null, "the task pane");
        }

        public EvdatraServerFixture Server { get; }
        public SolidWorksApplication App { get; }
        public SolidWorksUnifiedAddin Addin { get; }
        public List<string> Messages { get; } = new List<string>();
        public Func<string, DialogResult> MessageAnswer { get; set; } = text => DialogResult.OK;
        public string ManifestUrl => Server.BaseUrl + "/releases/evdatra-cad-plugin-solidworks/stable/manifest.json";
        public PluginSettings Settings => _store.Load();
        public PluginHomeForm Pane => App.TaskPanes.Select(p => p.Control).OfType<PluginHomeForm>().LastOrDefault(f => !f.IsDisposed);
        public string Status => Find<Control>("statusPanel").AccessibleDescription ?? string.Empty;

        public void SaveSettings(Action<PluginSettings> change)
        {
            PluginSettings settings = _store.Load();
            change(settings);
            _store.Save(settings);
        }

        public void Answer<TForm>(Func<TForm, DialogResult> answer) where TForm : Form
        {
            _answers.Add(new KeyValuePair<Type, Func<Form, DialogResult>>(typeof(TForm), f => answer((TForm)f)));
        }

        public T Find<T>(string name) where T : Control
        {
            return Pane?.Controls.Find(name, true).OfType<T>().FirstOrDefault() ?? throw new InvalidOperationException("No " + typeof(T).Name + " " + name + " in the pane.");
        }

        public void Click(string buttonName)
        {
            Button button = Find<Button>(buttonName);
            if (!button.Enabled)
            {
                throw new InvalidOperationException(buttonName + " is disabled. Status: " + Status);
            }

            button.PerformClick();
        }

        /// <summary>
        /// Logs in through the pane's login button, answering the login dialog.
        /// </summary>
        public void Login(string login = "designer", string password = "designer123")
        {
            Answer<EvdatraLoginForm>(f =>
            {
                f.Login = login;
                f.Controls.OfType<TextBox>().Single(t => t.UseSystemPasswordChar).Text = password;
                return DialogResult.OK;
            });
            Click("loginButton");
        }

        public void WaitFor(Func<bool> condition, string what, int seconds = 30)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            DateTime idle = DateTime.MinValue;
            while (!condition())
            {
                if (_answerFailure != null)
                {
                    throw new InvalidOperationException("A dialog answer failed.", _answerFailure);
                }

                if (DateTime.UtcNow > end)
                {
                    throw new TimeoutException("Timed out waiting for " + what + ". Messages: " + string.Join(" | ", Messages) + " Status: " + (Pane == null ? "no pane" : Status));
                }

                Application.DoEvents();
                if (DateTime.UtcNow - idle > TimeSpan.FromMilliseconds(250))
                {
                    idle = DateTime.UtcNow;
                    App.RaiseIdle();
                }

                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Copies stubs/SolidWorks/samples into a new temporary folder and returns it.
        /// </summary>
        public static string CopySamples()
        {
            string source = Path.Combine(TestEnvironment.RepoRoot, "stubs", "SolidWorks", "samples");
            string target = TestEnvironment.NewFolder();
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(target, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }

            return target;
        }

        public static T Await<T>(Func<Task<T>> call)
        {
            return Task.Run(call).GetAwaiter().GetResult();
        }

        public StandInDocument Open(string path)
        {
            int errors = 0;
            int warnings = 0;
            return (StandInDocument)App.OpenDoc6(path, 0, 0, string.Empty, ref errors, ref warnings) ?? throw new FileNotFoundException("OpenDoc6 error " + errors, path);
        }

        public void Dispose()
        {
            _timer.Stop();
            App.DisconnectAddin();
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
            {
                form.Close();
            }

            _timer.Dispose();
            new AuthSessionStore(PluginName).Clear();
            Application.DoEvents();
        }

        /// <summary>
        /// Answers each modal form once: a message box (a form of WinForms itself) is copied with
        /// Ctrl+C, as a user copies one, and answered with MessageAnswer; other forms by the first
        /// queued answer of their type.
        /// </summary>
        private void AnswerDialogs()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && _answered.Add(f)).ToArray())
            {
                try
                {
                    if (form.GetType().Assembly == typeof(Form).Assembly)
                    {
                        Clipboard.Clear();
                        Message copy = Message.Create(form.Handle, 0x100, (IntPtr)(int)(Keys.Control | Keys.C), IntPtr.Zero);
                        form.PreProcessMessage(ref copy);
                        string[] parts = Clipboard.GetText().Replace("\r", string.Empty).Split(new[] { "---------------------------\n" }, StringSplitOptions.None);
                        string text = parts.Length > 3 ? parts[2].TrimEnd('\n') : form.Text;
                        Messages.Add(text);
                        form.DialogResult = MessageAnswer(text);
                        continue;
                    }

                    int index = _answers.FindIndex(a => a.Key.IsInstanceOfType(form));
                    if (index >= 0)
                    {
                        Func<Form, DialogResult> answer = _answers[index].Value;
                        _answers.RemoveAt(index);
                        DialogResult result = answer(form);
                        if (result != DialogResult.None)
                        {
                            form.DialogResult = result;
                        }
                    }
                    else if (!_waiting.ContainsKey(form))
                    {
                        _waiting[form] = DateTime.UtcNow;
                        _answered.Remove(form);
                    }
                    else if (DateTime.UtcNow - _waiting[form] <= TimeSpan.FromSeconds(60))
                    {
                        _answered.Remove(form);
                    }
                    else
                    {
                        Messages.Add("unanswered " + form.GetType().Name + ": " + form.Text);
                        form.DialogResult = DialogResult.Cancel;
                    }
                }
                catch (Exception ex)
                {
                    _answerFailure = ex;
                    form.DialogResult = DialogResult.Cancel;
                }
            }
        }
    }
}
