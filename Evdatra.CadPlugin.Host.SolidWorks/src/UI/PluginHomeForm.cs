/*
 * Builds the EVDATRA task pane in code: a header with the auth label, an owner-painted status
 * panel, a two-column button grid and two tabs of owner-drawn lists that share one preview
 * ImageList. Everything shown comes from the attached PluginHomeContext. RenderSnapshot pulls a
 * PluginHomeSnapshot and sets the label, status lines, button states and lists from it. Button
 * clicks and list double-clicks go through RunAction, whose _busy flag blocks nested actions and
 * timer refreshes and which renders again afterwards. The status lines and each list are rebuilt
 * only when their content differs from the last render, so periodic refreshes leave layout and
 * selection alone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Evdatra.CadPlugin.Host.SolidWorks.Infrastructure;

namespace Evdatra.CadPlugin.Host.SolidWorks.UI
{
    /// <summary>
    /// Home panel of the task pane: the snapshot's status lines, one button per context action and
    /// the catalog of assemblies and projects with previews. The snapshot is read again on
    /// AttachContext, after each action and every two seconds while the form is visible.
    /// </summary>
    public sealed class PluginHomeForm : Form
    {
        private const string PluginName = "evdatra-cad-plugin";
        private const string PlaceholderKey = "placeholder";
        private const int PreviewSize = 64;
        /// <summary>
        /// The same flags serve measuring in LayoutStatus and drawing in PaintStatus, so the
        /// measured height matches the painted text.
        /// </summary>
        private const TextFormatFlags StatusFlags = TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPadding;

        private readonly Label _authLabel;
        private readonly Panel _statusPanel;
        /// <summary>
        /// The lines last rendered; RenderStatus compares the new set against them to skip
        /// redundant relayout.
        /// </summary>
        private List<KeyValuePair<string, Color>> _statusLines = new List<KeyValuePair<string, Color>>();
        /// <summary>
        /// Each button with its enable rule, in the order the buttons were added to the grid.
        /// </summary>
        private readonly List<KeyValuePair<Button, Func<PluginHomeSnapshot, bool>>> _buttons = new List<KeyValuePair<Button, Func<PluginHomeSnapshot, bool>>>();
        private readonly TabControl _tabs;
        private readonly TabPage _assemblyPage;
        private readonly TabPage _projectPage;
        private readonly ListView _assemblyList;
        private readonly ListView _projectList;
        private readonly ImageList _previews;
        private readonly Font _boldFont;
        private readonly Timer _refreshTimer;
        private PluginHomeContext _context;
        /// <summary>
        /// Joined item fields of the last list render. They start null, so the first render always
        /// builds both lists.
        /// </summary>
        private string _assemblySignature;
        private string _projectSignature;
        /// <summary>
        /// Starts null, and the snapshot's key is never null (at least an empty string), so the
        /// first render always chooses a tab.
        /// </summary>
        private string _activeProjectKey;
        /// <summary>
        /// True while an action runs; nested clicks and timer refreshes are skipped meanwhile.
        /// </summary>
        private bool _busy;

        public PluginHomeForm(PluginHomeContext context)
        {
            Text = "EVDATRA";
            ClientSize = new Size(340, 760);
            Padding = new Padding(6);
            // A bold copy of the form font, used for the title and active list rows and released
            // in Dispose.
            _boldFont = new Font(Font, FontStyle.Bold);

            var header = new Panel { Dock = DockStyle.Top, Height = 44 };
            header.Controls.Add(new Label { AutoSize = true, Location = new Point(0, 2), Font = _boldFont, Text = "EVDATRA CAD" });
            var aboutLink = new LinkLabel
            {
                Name = "aboutLink",
                AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Text = "О программе"
            };
            aboutLink.LinkClicked += delegate { ShowAbout(); };
            header.Controls.Add(aboutLink);
            // Keeps the link flush with the header's right edge at every layout pass.
            header.Layout += delegate { aboutLink.Location = new Point(header.ClientSize.Width - aboutLink.Width, 2); };
            _authLabel = new Label
            {
                AutoEllipsis = true,
                Location = new Point(0, 22),
                Size = new Size(header.Width, 18),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            header.Controls.Add(_authLabel);

            _statusPanel = new Panel { Name = "statusPanel", Dock = DockStyle.Top, Height = 40 };
            // A width change rewraps the lines, so the panel height is recomputed.
            _statusPanel.Resize += delegate { LayoutStatus(); };
            _statusPanel.Paint += (sender, e) => PaintStatus(e.Graphics);

            var grid = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, Padding = new Padding(0, 4, 0, 4) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            // Shared rule: these buttons are enabled only while the snapshot allows server
            // actions.
            Func<PluginHomeSnapshot, bool> server = s => s.ServerActionsEnabled;
            AddButton(grid, "loginButton", "Войти", s => !s.IsAuthorized, c => c.LoginAction?.Invoke());
            AddButton(grid, "logoutButton", "Выйти", s => s.IsAuthorized, c => c.LogoutAction?.Invoke());
            AddButton(grid, "selectProjectButton", "Выбрать проект", server, c => c.SelectProjectAction?.Invoke());
            AddButton(grid, "refreshCatalogButton", "Обновить каталог", server, c => c.RefreshCatalogAction?.Invoke());
            // Passes the selected item of the visible tab, or null when nothing is selected there.
            AddButton(grid, "openItemButton", "Открыть из каталога", server, c => c.OpenCatalogItemAction?.Invoke(GetSelectedItem()));
            AddButton(grid, "syncButton", "Синхронизировать", server, c => c.SyncAction?.Invoke());
            AddButton(grid, "migrateButton", "Импорт в EVDATRA", server, c => c.MigrateAssemblyAction?.Invoke());
            AddButton(grid, "repairIdentityButton", "Восстановить identity", server, c => c.RepairIdentityAction?.Invoke());
            AddButton(grid, "checkoutButton", "Check-out", server, c => c.CheckoutAction?.Invoke());
            AddButton(grid, "checkinButton", "Check-in", server, c => c.CheckinAction?.Invoke());
            AddButton(grid, "releaseButton", "Освободить lock", server, c => c.ReleaseAction?.Invoke());
            AddButton(grid, "lockStatusButton", "Статус lock", server, c => c.ShowLockStatusAction?.Invoke());
            // A null rule leaves the button enabled whatever the snapshot says.
            AddButton(grid, "packageButton", "Пакет сборки", null, c => c.PackageAssemblyAction?.Invoke());
            AddButton(grid, "openFolderButton", "Открыть папку", null, c => c.OpenFolderAction?.Invoke());
            AddButton(grid, "settingsButton", "Настройки", null, c => c.SettingsAction?.Invoke());
            AddButton(grid, "showLogButton", "Журнал", null, c => c.ShowLogAction?.Invoke());
            // Two buttons per row, rounded up: the 16 buttons give (16 + 1) / 2 = 8 rows.
            grid.RowCount = (_buttons.Count + 1) / 2;
            for (int i = 0; i < grid.RowCount; i++)
            {
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            }
            // A top-docked grid does not size itself, so its height comes from the rows: 8 × 30 +
            // 8 of padding = 248 pixels.
            grid.Height = grid.RowCount * 30 + grid.Padding.Vertical;

            _previews = new ImageList { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(PreviewSize, PreviewSize) };
            // Added first under a fixed key, so the fallback image is always present for DrawTile
            // and EnsurePreview.
            _previews.Images.Add(PlaceholderKey, CreatePlaceholder());
            _assemblyList = CreateList("assemblyList");
            _projectList = CreateList("projectList");
            _assemblyPage = new TabPage("Сборки");
            _assemblyPage.Controls.Add(_assemblyList);
            _projectPage = new TabPage("Проекты");
            _projectPage.Controls.Add(_projectList);
            _tabs = new TabControl { Dock = DockStyle.Fill };
            _tabs.TabPages.Add(_assemblyPage);
            _tabs.TabPages.Add(_projectPage);

            // Docking takes the last added control first, so the fill area goes in first and the
            // top strips follow from the bottom up.
            Controls.Add(_tabs);
            Controls.Add(grid);
            Controls.Add(_statusPanel);
            Controls.Add(header);

            // Ticks every two seconds; a tick does nothing while an action runs or the form is
            // hidden.
            _refreshTimer = new Timer { Interval = 2000 };
            _refreshTimer.Tick += delegate
            {
                if (!_busy && Visible)
                {
                    RenderSnapshot();
                }
            };
            _refreshTimer.Start();

            // Called last, so every control exists before the first render.
            AttachContext(context);
        }

        /// <summary>
        /// Swaps in a new context and shows its snapshot at once. Buttons always call the context
        /// attached at the time of the click.
        /// </summary>
        public void AttachContext(PluginHomeContext context)
        {
            _context = context;
            RenderSnapshot();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer goes first, so no tick can render during teardown.
                _refreshTimer.Dispose();
            }

            base.Dispose(disposing);
            if (disposing)
            {
                // Released after base.Dispose has disposed the child controls that use the image
                // list and font.
                _previews.Dispose();
                _boldFont.Dispose();
            }
        }

        /// <summary>
        /// A button without a rule is always enabled; one with a rule follows it for each snapshot.
        /// A context member left null makes the click do nothing.
        /// </summary>
        private void AddButton(TableLayoutPanel grid, string name, string text, Func<PluginHomeSnapshot, bool> rule, Action<PluginHomeContext> invoke)
        {
            var button = new Button { Name = name, Text = text, Dock = DockStyle.Fill, Margin = new Padding(2), UseVisualStyleBackColor = true };
            // The button name travels to RunAction for the failure log.
            button.Click += delegate { RunAction(name, () => invoke(_context)); };
            grid.Controls.Add(button);
            // The null rule is wrapped into a predicate, so RenderSnapshot calls every rule the
            // same way.
            _buttons.Add(new KeyValuePair<Button, Func<PluginHomeSnapshot, bool>>(
                button,
                s => rule == null || rule(s)));
        }

        private ListView CreateList(string name)
        {
            var list = new ListView
            {
                Name = name,
                Dock = DockStyle.Fill,
                View = View.Details,
                HeaderStyle = ColumnHeaderStyle.None,
                SmallImageList = _previews,
                FullRowSelect = true,
                HideSelection = false,
                MultiSelect = false,
                OwnerDraw = true
            };
            list.DrawItem += (sender, e) => DrawTile(list, e);
            // Subitems are not drawn by default; DrawTile paints the whole row itself.
            list.DrawSubItem += (sender, e) => e.DrawDefault = false;
            // One row per item: the title column spans the list, the subtitle column is drawn by
            // DrawTile.
            list.Columns.Add("title");
            // Width 0 hides the subtitle column; its text is still read from the item's subitems.
            list.Columns.Add("subtitle", 0);
            // The title column spans the client width, but never less than 120 pixels.
            list.Resize += delegate { list.Columns[0].Width = Math.Max(120, list.ClientSize.Width); };
            list.DoubleClick += delegate
            {
                if (list.SelectedItems.Count > 0)
                {
                    PluginCatalogItem item = list.SelectedItems[0].Tag as PluginCatalogItem;
                    // The item is null when the row's Tag is not a PluginCatalogItem; the action
                    // receives it as is.
                    RunAction("openCatalogItem", () => _context?.OpenCatalogItemAction?.Invoke(item));
                }
            };
            return list;
        }

        /// <summary>
        /// Draws the preview with the title and the subtitle beside it across the row.
        /// </summary>
        private void DrawTile(ListView list, DrawListViewItemEventArgs e)
        {
            // The tile is at least PreviewSize + 20 = 84 pixels wide, so a very narrow list still
            // leaves room beside the preview.
            Rectangle bounds = new Rectangle(e.Bounds.Left, e.Bounds.Top, Math.Max(PreviewSize + 20, list.ClientSize.Width), e.Bounds.Height);
            bool selected = e.Item.Selected;
            using (var back = new SolidBrush(selected ? SystemColors.Highlight : list.BackColor))
            {
                e.Graphics.FillRectangle(back, bounds);
            }

            // The indexer gives null for an unknown key, and the placeholder is drawn instead.
            Image image = _previews.Images[e.Item.ImageKey] ?? _previews.Images[PlaceholderKey];
            e.Graphics.DrawImage(image, bounds.Left + 2, bounds.Top + 4, PreviewSize, PreviewSize);
            // Text starts 8 pixels right of the preview. For a 300-pixel list it is 300 - 64 - 10
            // = 226 wide, and never under 10.
            var textBounds = new Rectangle(bounds.Left + PreviewSize + 8, bounds.Top + 6, Math.Max(10, bounds.Width - PreviewSize - 10), bounds.Height - 8);
            Color textColor = selected ? SystemColors.HighlightText : list.ForeColor;
            TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis;
            Font titleFont = e.Item.Font ?? list.Font;
            // The title gets at most half the text height and the subtitle the rest. With a text
            // height of 64, the title gets at most 32.
            int titleHeight = Math.Min(textBounds.Height / 2, TextRenderer.MeasureText(e.Item.Text, titleFont, textBounds.Size, flags).Height);
            TextRenderer.DrawText(e.Graphics, e.Item.Text, titleFont, new Rectangle(textBounds.Left, textBounds.Top, textBounds.Width, titleHeight), textColor, flags);
            TextRenderer.DrawText(
                e.Graphics,
                e.Item.SubItems.Count > 1 ? e.Item.SubItems[1].Text : string.Empty,
                list.Font,
                new Rectangle(textBounds.Left, textBounds.Top + titleHeight + 2, textBounds.Width, textBounds.Height - titleHeight - 2),
                selected ? SystemColors.HighlightText : SystemColors.GrayText,
                flags);
        }

        private PluginCatalogItem GetSelectedItem()
        {
            // The visible tab decides which list's selection counts.
            ListView list = _tabs.SelectedTab == _projectPage ? _projectList : _assemblyList;
            return list.SelectedItems.Count == 0 ? null : list.SelectedItems[0].Tag as PluginCatalogItem;
        }

        /// <summary>
        /// Runs one action at a time. An exception the action lets through is logged and shown;
        /// the snapshot is read again afterwards in any case.
        /// </summary>
        private void RunAction(string name, Action action)
        {
            // A click while an action runs, or before a context is attached, is dropped without a
            // message.
            if (_busy || _context == null)
            {
                return;
            }

            _busy = true;
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // The full exception goes to the log; the user sees only its message.
                AddinLogger.Log("PluginHomeForm action " + name + " failed: " + ex);
                MessageBox.Show("Не удалось выполнить действие: " + ex.Message, PluginName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _busy = false;
            }

            // Runs after _busy is cleared, whether the action succeeded or threw.
            RenderSnapshot();
        }

        private void ShowAbout()
        {
            using (var dialog = new AboutDialog())
            {
                dialog.ShowDialog(this);
            }
        }

        private void RenderSnapshot()
        {
            // Without a context or a GetSnapshot delegate there is nothing to show; a disposed
            // form is skipped as well.
            if (IsDisposed || _context?.GetSnapshot == null)
            {
                return;
            }

            PluginHomeSnapshot snapshot;
            try
            {
                // A null snapshot is replaced by a fresh PluginHomeSnapshot, so the rest of the
                // method always has an object.
                snapshot = _context.GetSnapshot() ?? new PluginHomeSnapshot();
            }
            catch (Exception ex)
            {
                // On failure the previous display stays as it was, and only the message is logged.
                AddinLogger.Log("PluginHomeForm snapshot failed: " + ex.Message);
                return;
            }

            _authLabel.Text = snapshot.AuthLabel;
            _authLabel.ForeColor = snapshot.IsAuthorized ? Color.DarkGreen : Color.DarkRed;
            RenderStatus(snapshot);
            foreach (KeyValuePair<Button, Func<PluginHomeSnapshot, bool>> pair in _buttons)
            {
                pair.Key.Enabled = pair.Value(snapshot);
            }

            // Null entries are dropped from both lists; assemblies are also limited to those
            // marked DisplayInCatalog.
            PluginCatalogItem[] assemblies = snapshot.CatalogItems.Where(i => i != null && i.DisplayInCatalog).ToArray();
            PluginCatalogItem[] projects = snapshot.ProjectItems.Where(i => i != null).ToArray();
            string activeKey = snapshot.ActiveProject?.Key ?? string.Empty;
            // An assembly is active when its product matches. When the snapshot has no active
            // variant, every variant of that product counts as active.
            RenderList(_assemblyList, assemblies, ref _assemblySignature, i => i.ProductId == snapshot.ActiveProductId && (snapshot.ActiveVariantId == null || i.VariantId == snapshot.ActiveVariantId));
            RenderList(_projectList, projects, ref _projectSignature, i => i.Key == activeKey);
            _assemblyPage.Text = "Сборки (" + assemblies.Length + ")";
            _projectPage.Text = "Проекты (" + projects.Length + ")";

            // The tab follows the active project only when it changes, so a user's own tab choice
            // stays until then.
            if (_activeProjectKey != activeKey)
            {
                _activeProjectKey = activeKey;
                // With no active project and at least one project listed, the Projects tab opens
                // so one can be picked; otherwise the Assemblies tab opens.
                _tabs.SelectedTab = snapshot.ActiveProject == null && projects.Length > 0 ? _projectPage : _assemblyPage;
            }
        }

        private void RenderStatus(PluginHomeSnapshot s)
        {
            // Up to ten lines, each with its own color; blank ones are dropped below.
            var lines = new List<KeyValuePair<string, Color>>
            {
                new KeyValuePair<string, Color>(s.ServerInfo, s.ServerActionsEnabled ? SystemColors.ControlText : Color.DarkRed),
                new KeyValuePair<string, Color>(
                    s.ActiveProject == null ? "Проект: не выбран" : "Проект: " + s.ActiveProject.ProjectCode + " · " + s.ActiveProject.DisplayTitle,
                    SystemColors.ControlText),
                new KeyValuePair<string, Color>(s.ActiveWorkspaceContext, Color.Navy),
                new KeyValuePair<string, Color>(s.ProductIdentity, SystemColors.GrayText),
                new KeyValuePair<string, Color>(s.LastLockStatus, SystemColors.ControlText),
                new KeyValuePair<string, Color>(s.LastSyncSummary, SystemColors.GrayText),
                new KeyValuePair<string, Color>(string.Join(Environment.NewLine, s.ServerAssemblies ?? new string[0]), SystemColors.GrayText),
                new KeyValuePair<string, Color>(s.LastMigrationSummary, SystemColors.GrayText),
                new KeyValuePair<string, Color>(s.UpdateStatus, s.UpdateReadyToInstall ? Color.DarkGreen : SystemColors.ControlText),
                new KeyValuePair<string, Color>(
                    "Workspace: " + s.LocalCacheFiles + " файлов, " + (s.LocalCacheBytes / 1024.0 / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " МБ · " + s.LocalCachePath,
                    SystemColors.GrayText)
            }.Where(l => !string.IsNullOrWhiteSpace(l.Key)).ToList();

            // Compared element by element on text and color; identical lines cause no relayout or
            // repaint.
            if (!lines.SequenceEqual(_statusLines))
            {
                _statusLines = lines;
                // The lines are painted, so they are also given as text for accessibility tools.
                _statusPanel.AccessibleDescription = string.Join(Environment.NewLine, lines.Select(l => l.Key));
                LayoutStatus();
                _statusPanel.Invalidate();
            }
        }

        /// <summary>
        /// Fits the panel height to the status lines wrapped to its width; PaintStatus draws them
        /// with the same measure.
        /// </summary>
        private void LayoutStatus()
        {
            // A measure-only pass, with no graphics, plus a 4-pixel margin.
            int height = PaintStatus(null) + 4;
            // A height change raises Resize, which calls this method again. The second pass
            // measures the same height and stops here.
            if (_statusPanel.Height != height)
            {
                _statusPanel.Height = height;
            }
        }

        /// <summary>
        /// Draws the lines one under another when graphics is given and returns their total height.
        /// </summary>
        private int PaintStatus(Graphics graphics)
        {
            // A floor of 60 pixels keeps the wrap width sane before the panel is laid out.
            int width = Math.Max(60, _statusPanel.ClientSize.Width);
            int top = 0;
            foreach (KeyValuePair<string, Color> line in _statusLines)
            {
                // Unbounded height lets a line wrap over as many rows as it needs.
                int height = TextRenderer.MeasureText(line.Key, Font, new Size(width, int.MaxValue), StatusFlags).Height;
                if (graphics != null)
                {
                    TextRenderer.DrawText(graphics, line.Key, Font, new Rectangle(0, top, width, height), line.Value, StatusFlags);
                }

                // Each line is followed by a 3-pixel gap, the last one too. Two lines of 15 pixels
                // give 36, and the panel becomes 40.
                top += height + 3;
            }

            return top;
        }

        /// <summary>
        /// Rebuilds the list only when what it shows has changed, keeping the selection by Key.
        /// Active entries are bold, local ones are marked in the second line.
        /// </summary>
        private void RenderList(ListView list, PluginCatalogItem[] items, ref string signature, Func<PluginCatalogItem, bool> isActive)
        {
            // The signature covers every shown field plus the active flag, so a change of active
            // item also rebuilds the list.
            string next = string.Join("\n", items.Select(i =>
                i.Key + "|" + i.DisplayTitle + "|" + i.DisplaySubtitle + "|" + i.PreviewPath + "|" + i.IsLocal + "|" + isActive(i)));
            if (next == signature)
            {
                return;
            }

            signature = next;
            // The selection is remembered by item Key, which is stored as the row's Name.
            string selectedKey = list.SelectedItems.Count == 0 ? null : list.SelectedItems[0].Name;
            list.BeginUpdate();
            list.Items.Clear();
            foreach (PluginCatalogItem item in items)
            {
                var row = new ListViewItem(item.DisplayTitle, EnsurePreview(item)) { Name = item.Key, Tag = item };
                // Local items get a marker in front of the subtitle.
                row.SubItems.Add((item.IsLocal ? "локально · " : string.Empty) + item.DisplaySubtitle);
                if (isActive(item))
                {
                    row.Font = _boldFont;
                }

                list.Items.Add(row);
                // Reselects the row whose Key matches the remembered one; when no key matches, the
                // list ends up with no selection.
                row.Selected = selectedKey != null && item.Key == selectedKey;
            }

            list.EndUpdate();
        }

        /// <summary>
        /// Returns the image key for the item's preview file, loaded once per path and write time.
        /// A missing file or one that is not an image gives the placeholder.
        /// </summary>
        private string EnsurePreview(PluginCatalogItem item)
        {
            string path = item.PreviewPath;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return PlaceholderKey;
            }

            // The key includes the file's write time. An overwritten preview gets a new key and is
            // loaded again; an unchanged one is found in the image list.
            string key = path + "|" + File.GetLastWriteTimeUtc(path).Ticks.ToString(CultureInfo.InvariantCulture);
            if (_previews.Images.ContainsKey(key))
            {
                return key;
            }

            try
            {
                // Read through memory so the file is not kept open by the image.
                using (var stream = new MemoryStream(File.ReadAllBytes(path)))
                using (Image image = Image.FromStream(stream))
                {
                    var bitmap = new Bitmap(PreviewSize, PreviewSize);
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                    {
                        // Fits the image inside the square while keeping its aspect ratio. A
                        // 128×64 image gets scale 0.5, becomes 64×32 and is centered 16 pixels
                        // down.
                        float scale = Math.Min((float)PreviewSize / image.Width, (float)PreviewSize / image.Height);
                        // At least one pixel, so a very thin image still draws.
                        int w = Math.Max(1, (int)(image.Width * scale));
                        int h = Math.Max(1, (int)(image.Height * scale));
                        // White fills the area the scaled image leaves uncovered.
                        graphics.Clear(Color.White);
                        graphics.DrawImage(image, (PreviewSize - w) / 2, (PreviewSize - h) / 2, w, h);
                    }

                    _previews.Images.Add(key, bitmap);
                }

                return key;
            }
            catch (Exception ex)
            {
                // Nothing is cached on failure, so the next list rebuild tries the file again.
                AddinLogger.Log("Catalog preview not shown: " + path + " error=" + ex.Message);
                return PlaceholderKey;
            }
        }

        /// <summary>
        /// Drawn once, in the constructor, and stored under PlaceholderKey.
        /// </summary>
        private static Image CreatePlaceholder()
        {
            var image = new Bitmap(PreviewSize, PreviewSize);
            using (Graphics graphics = Graphics.FromImage(image))
            using (var border = new Pen(Color.FromArgb(160, 174, 190)))
            using (var textBrush = new SolidBrush(Color.FromArgb(88, 112, 135)))
            using (var font = new Font("Segoe UI", 14, FontStyle.Bold))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                graphics.Clear(Color.FromArgb(238, 242, 246));
                graphics.DrawRectangle(border, 0, 0, PreviewSize - 1, PreviewSize - 1);
                graphics.DrawString("3D", font, textBrush, new RectangleF(0, 0, PreviewSize, PreviewSize), format);
            }

            return image;
        }
    }
}
