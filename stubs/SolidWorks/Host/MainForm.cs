// Stand-in for SolidWorks: the host program. Usage: mono SLDWORKS.exe --addin <add-in dll> [documents]
// It loads the add-in and calls ConnectToSW, raises idle notifications every 500 ms, shows the add-in's
// commands as buttons and its task pane on the right, the open documents, the active assembly's
// components (a click selects one) and the status-bar progress, and calls
// DisconnectFromSW when the window closes.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorks.StandIn.Host;

public sealed class MainForm : Form
{
    private readonly SolidWorksApplication _app = new SolidWorksApplication();
    private readonly FlowLayoutPanel _commandBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
    private readonly ListBox _documents = new ListBox { Dock = DockStyle.Top, Height = 260, IntegralHeight = false };
    private readonly ListBox _components = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
    private readonly Panel _pane = new Panel { Dock = DockStyle.Right, Width = 420, BorderStyle = BorderStyle.FixedSingle };
    private readonly ToolStripStatusLabel _status = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ToolStripProgressBar _progress = new ToolStripProgressBar { Visible = false };
    /// <summary>
    /// This timer is the only source of idle notifications in this stub: RaiseIdle runs every 500
    /// ms while the window is open, even when the host is busy. SolidWorks instead raises
    /// OnIdleNotify when it becomes idle.
    /// </summary>
    private readonly Timer _idle = new Timer { Interval = 500 };
    private readonly List<string> _componentNames = new List<string>();
    private readonly Dictionary<Button, StandInCommandItem> _buttons = new Dictionary<Button, StandInCommandItem>();
    private bool _refreshPending;
    private bool _refreshing;

    [STAThread]
    public static void Main(string[] args)
    {
        int addin = Array.IndexOf(args, "--addin");
        Application.Run(new MainForm(addin >= 0 && addin + 1 < args.Length ? args[addin + 1] : null,
            args.Where((a, i) => addin < 0 || (i != addin && i != addin + 1)).ToArray()));
    }

    public MainForm(string addinPath, string[] files)
    {
        Text = "SolidWorks (stand-in)";
        Size = new Size(1360, 860);
        _app.DefaultSaveFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        var tools = new ToolStrip();
        tools.Items.Add("Новая деталь", null, (s, e) => Run(() => _app.NewPart()));
        tools.Items.Add("Новая сборка", null, (s, e) => Run(() => _app.NewAssembly()));
        tools.Items.Add("Открыть...", null, (s, e) => Run(OpenFile));
        tools.Items.Add("Сохранить", null, (s, e) => Run(() => Save(false)));
        tools.Items.Add("Сохранить как...", null, (s, e) => Run(() => Save(true)));
        tools.Items.Add("Закрыть", null, (s, e) => Run(() => _app.CloseDoc(Active?.PathName.Length > 0 ? Active.PathName : Active?.Title)));
        var left = new Panel { Dock = DockStyle.Fill };
        left.Controls.AddRange(new Control[] { _components, new Label { Text = "Компоненты", Dock = DockStyle.Top }, _documents, new Label { Text = "Документы", Dock = DockStyle.Top } });
        _documents.SelectedIndexChanged += (s, e) => Run(() =>
        {
            int errors = 0;
            if (!_refreshing && _documents.SelectedItem is StandInDocument doc && doc != Active)
            {
                _app.ActivateDoc3(doc.PathName.Length > 0 ? doc.PathName : doc.Title, false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref errors);
            }
        });
        _components.SelectedIndexChanged += (s, e) => Run(() =>
        {
            if (!_refreshing && _components.SelectedIndex >= 0)
            {
                _app.SelectComponent(_componentNames[_components.SelectedIndex]);
            }
        });
        var statusStrip = new StatusStrip();
        statusStrip.Items.AddRange(new ToolStripItem[] { _status, _progress });
        Controls.AddRange(new Control[] { left, _pane, _commandBar, tools, statusStrip });
        _app.StateChanged += (s, e) => ScheduleRefresh();
        _idle.Tick += (s, e) => OnIdle();
        Shown += (s, e) =>
        {
            if (addinPath != null)
            {
                Run(() => _app.LoadAddin(addinPath));
            }

            foreach (string file in files)
            {
                Run(() => Open(file));
            }

            _idle.Start();
            RefreshUi();
        };
        FormClosed += (s, e) =>
        {
            _idle.Stop();
            Run(_app.DisconnectAddin);
        };
    }

    private StandInDocument Active => _app.ActiveDoc as StandInDocument;

    private void OnIdle()
    {
        Run(_app.RaiseIdle);
        foreach (KeyValuePair<Button, StandInCommandItem> pair in _buttons)
        {
            try
            {
                pair.Key.Enabled = _app.IsCommandEnabled(pair.Value);
            }
            catch (Exception)
            {
                pair.Key.Enabled = false;
            }
        }
    }

    private void Open(string file)
    {
        int errors = 0;
        int warnings = 0;
        if (_app.OpenDoc6(file, (int)SolidWorksApplication.TypeOf(file), (int)swOpenDocOptions_e.swOpenDocOptions_Silent, string.Empty, ref errors, ref warnings) == null)
        {
            throw new IOException("Не удалось открыть " + file + " (errors=" + errors + ")");
        }
    }

    private void OpenFile()
    {
        using (var dialog = new OpenFileDialog { Filter = "SolidWorks|*.sldprt;*.sldasm;*.slddrw;*.SLDPRT;*.SLDASM;*.SLDDRW|Все файлы|*.*" })
        {
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                Open(dialog.FileName);
            }
        }
    }

    // A titled document saves in place; otherwise the user picks a file and Save As runs.
    private void Save(bool saveAs)
    {
        StandInDocument doc = Active;
        int errors = 0;
        int warnings = 0;
        if (doc != null && !saveAs && doc.PathName.Length > 0)
        {
            doc.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref errors, ref warnings);
        }
        else if (doc != null)
        {
            string ext = new[] { "", ".SLDPRT", ".SLDASM", ".SLDDRW" }[(int)doc.DocumentType];
            using (var dialog = new SaveFileDialog { FileName = Path.GetFileNameWithoutExtension(doc.Title) + ext, Filter = "SolidWorks|*" + ext })
            {
                dialog.InitialDirectory = doc.PathName.Length > 0 ? Path.GetDirectoryName(doc.PathName) : _app.DefaultSaveFolder;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // As SolidWorks does, a name typed without the document's extension gets it.
                string name = dialog.FileName.EndsWith(ext, StringComparison.OrdinalIgnoreCase) ? dialog.FileName : dialog.FileName + ext;
                doc.Extension.SaveAs(name, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, ref errors, ref warnings);
            }
        }

        _status.Text = doc == null ? string.Empty : errors == 0 ? "Сохранено: " + doc.PathName : "Не сохранено (errors=" + errors + ")";
    }

    private void ScheduleRefresh()
    {
        if (!_refreshPending && IsHandleCreated && !IsDisposed)
        {
            _refreshPending = true;
            BeginInvoke(new Action(RefreshUi));
        }
    }

    private void RefreshUi()
    {
        _refreshPending = false;
        _refreshing = true;
        try
        {
            StandInDocument active = Active;
            StandInDocument[] visible = _app.Documents.Where(d => d.Visible).ToArray();
            if (!visible.SequenceEqual(_documents.Items.Cast<StandInDocument>()))
            {
                _documents.Items.Clear();
                _documents.Items.AddRange(visible);
            }

            _documents.SelectedItem = active;
            _components.Items.Clear();
            _componentNames.Clear();
            foreach (StandInComponent c in ((active as StandInAssembly)?.GetComponents(false) as object[] ?? new object[0]).Cast<StandInComponent>())
            {
                _componentNames.Add(c.Name2);
                _components.Items.Add(new string(' ', 2 * c.Name2.Count(ch => ch == '/')) + c.Name2 + " (" + c.ReferencedConfiguration + ")"
                    + (c.IsSuppressed() ? " [погашен]" : string.Empty) + (c.IsHidden(false) ? " [скрыт]" : string.Empty));
            }

            _components.SelectedIndex = _componentNames.IndexOf((active?.Selection.FirstOrDefault() as StandInComponent)?.Name2);
            Text = "SolidWorks (stand-in)" + (active == null ? string.Empty : " - " + (active.PathName.Length > 0 ? active.PathName : active.Title));
            RefreshCommands();
            Control pane = _app.TaskPanes.LastOrDefault(p => p.Control != null && !p.Control.IsDisposed)?.Control;
            if (pane != null && pane.Parent != _pane)
            {
                _pane.Controls.Clear();
                pane.Parent = _pane;
                pane.Dock = DockStyle.Fill;
                pane.Visible = true;
            }

            StandInProgressBar bar = _app.ProgressBar;
            _progress.Visible = bar.Running;
            _progress.Maximum = Math.Max(1, bar.Upper - bar.Lower);
            _progress.Value = Math.Max(0, Math.Min(_progress.Maximum, bar.Position - bar.Lower));
            _status.Text = bar.Title.Length > 0 ? bar.Title : "Готово";
        }
        catch (Exception ex)
        {
            // A document changed by a background call while it was drawn; the next change redraws.
            Console.Error.WriteLine("SolidWorks stand-in host: refresh failed: " + ex.Message);
        }
        finally
        {
            _refreshing = false;
        }
    }

    private void RefreshCommands()
    {
        StandInCommandItem[] items = _app.Commands.ActiveItems;
        if (items.SequenceEqual(_buttons.Values))
        {
            return;
        }

        _commandBar.Controls.Clear();
        _buttons.Clear();
        _commandBar.Controls.Add(new Label { Text = (_app.Commands.Tabs.FirstOrDefault()?.Name ?? "Команды") + ":", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
        foreach (StandInCommandItem item in items)
        {
            var button = new Button { Text = item.Name, AutoSize = true };
            button.Click += (s, e) => Run(() => _app.InvokeCommand(item.Callback));
            _buttons[button] = item;
            _commandBar.Controls.Add(button);
        }
    }

    // Host actions never bring the window down: a failure is shown and written to stderr.
    private void Run(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("SolidWorks stand-in host: " + ex);
            MessageBox.Show(this, ex.Message, "SolidWorks (stand-in)", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
