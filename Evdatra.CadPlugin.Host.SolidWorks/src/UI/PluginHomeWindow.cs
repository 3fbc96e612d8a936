/*
 * Supplies the UI for the plugin's home window: the data it shows, the callbacks it runs, and the
 * dialogs it opens. A PluginHomeSnapshot describes state, and PluginCatalogItem describes one
 * catalog or project entry. PluginHomeContext bundles the snapshot getter with the action
 * delegates. PluginHomeWindow keeps one home form alive and re-binds it to each new context.
 * ProjectSelectionForm lets the user pick a project tile. SettingsDialog runs SettingsDialogForm,
 * which copies a PluginSettings object into hand-built controls, validates the project code on
 * close, and writes the edited values back into that same object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Evdatra.CadPlugin.Core.Contracts;

namespace Evdatra.CadPlugin.Host.SolidWorks.UI
{
    /// <summary>
    /// Plain data bag that the host fills and the home form reads through
    /// PluginHomeContext.GetSnapshot; it has no behaviour or validation of its own.
    /// </summary>
    public sealed class PluginHomeSnapshot
    {
        public bool IsAuthorized { get; set; }
        public string AuthLabel { get; set; } = string.Empty;
        public int? ActiveProductId { get; set; }
        public int? ActiveVariantId { get; set; }
        public string ActiveWorkspaceContext { get; set; } = string.Empty;
        public string ProductIdentity { get; set; } = string.Empty;
        public string LastSyncSummary { get; set; } = string.Empty;
        public string LastLockStatus { get; set; } = string.Empty;
        public string LastMigrationSummary { get; set; } = string.Empty;
        public string UpdateStatus { get; set; } = string.Empty;
        public int LocalCacheFiles { get; set; }
        public long LocalCacheBytes { get; set; }
        public string LocalCachePath { get; set; } = string.Empty;
        public bool ServerActionsEnabled { get; set; }
        public string ServerInfo { get; set; } = string.Empty;
        /// <summary>
        /// The array properties start as empty arrays, so readers can enumerate them without a null
        /// check unless a caller assigns null.
        /// </summary>
        public string[] ServerAssemblies { get; set; } = new string[0];
        public PluginCatalogItem[] CatalogItems { get; set; } = new PluginCatalogItem[0];
        public PluginCatalogItem[] ProjectItems { get; set; } = new PluginCatalogItem[0];
        public PluginCatalogItem ActiveProject { get; set; }
        public bool UpdateReadyToInstall { get; set; }
    }

    /// <summary>
    /// One entry in the catalog or project list. ItemType is compared against the literal
    /// "project"; any other value, including the default "assembly", takes the assembly branches of
    /// DisplayTitle and DisplaySubtitle.
    /// </summary>
    public sealed class PluginCatalogItem
    {
        public string Key { get; set; } = string.Empty;
        public string ItemType { get; set; } = "assembly";
        public int ProductId { get; set; }
        public string ProjectCode { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public string VariantTitle { get; set; } = string.Empty;
        public string VariantCode { get; set; } = string.Empty;
        public int? VariantId { get; set; }
        public string ProjectTitle { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public int Placements { get; set; }
        public string Material { get; set; } = string.Empty;
        public string Size { get; set; } = string.Empty;
        public int? PreviewFileId { get; set; }
        public long? PreviewUpdatedAt { get; set; }
        public int PreviewRevision { get; set; }
        public int Files { get; set; }
        public long ByteSize { get; set; }
        public int RootProducts { get; set; }
        public bool IsLocal { get; set; }

        public bool IsProjectRoot { get; set; }
        public int? RootProductId { get; set; }
        public int? RootVariantId { get; set; }
        public int? ParentProductId { get; set; }
        public int? ParentVariantId { get; set; }
        public int Depth { get; set; }

        public string PreviewPath { get; set; } = string.Empty;
        public string PreviewDownloadUrl { get; set; } = string.Empty;
        public string PreviewChecksumSha256 { get; set; } = string.Empty;
        public bool HasModelFile { get; set; }
        public bool DisplayInCatalog { get; set; } = true;

        /// <summary>
        /// Falls back from ProductName to ProjectTitle to a generated label. For example, with both
        /// names blank and ProductId 42, an assembly shows "Сборка 42" and a project with code P1
        /// shows "Проект P1".
        /// </summary>
        public string DisplayTitle
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(ProductName))
                    return ProductName;

                if (!string.IsNullOrWhiteSpace(ProjectTitle))
                    return ProjectTitle;

                return ItemType == "project"
                    ? "Проект " + ProjectCode
                    : "Сборка " + ProductId.ToString();
            }
        }

        public string DisplaySubtitle
        {
            get
            {
                // Project example: ProjectCode "P1", Files 3 and VariantTitle "A" give "P1 · 3
                // файлов · root: A"; with a blank VariantTitle the root part is dropped.
                if (ItemType == "project")
                {
                    string rootLabel = string.IsNullOrWhiteSpace(VariantTitle)
                        ? string.Empty
                        : " · root: " + VariantTitle;

                    return ProjectCode + " · " + Files.ToString() + " файлов" + rootLabel;
                }

                string variantText = string.IsNullOrWhiteSpace(VariantTitle) ? "Default" : VariantTitle;
                string variantCode = string.IsNullOrWhiteSpace(VariantCode) ? string.Empty : " · " + VariantCode;
                // A quantity of zero or less is omitted. Invariant culture with the "0.###" format
                // keeps a dot separator and trims trailing zeros, so 2.50 becomes " · x2.5" and 3
                // becomes " · x3".
                string qtyText = Quantity > 0 ? " · x" + Quantity.ToString("0.###", CultureInfo.InvariantCulture) : string.Empty;

                string structureRole;

                if (IsProjectRoot)
                {
                    structureRole = "root";
                }
                else
                {
                    structureRole = "уровень " + Depth.ToString();
                }

                // Assembly example: Depth 2, not root, VariantCode "V1", Quantity 3, blank
                // VariantTitle and 4 files give "уровень 2 · V1 · x3 · Default · 4 файлов".
                return structureRole +
                    variantCode + qtyText +
                    " · " + variantText +
                    " · " + Files.ToString() + " файлов";
            }
        }
    }

    /// <summary>
    /// Immutable bundle of host callbacks handed to the home form. The constructor stores each
    /// delegate as given, without null checks, so a null action stays null until something invokes
    /// it.
    /// </summary>
    public sealed class PluginHomeContext
    {
        public PluginHomeContext(
            Func<PluginHomeSnapshot> getSnapshot,
            Func<bool> loginAction,
            Action logoutAction,
            Func<int> syncAction,
            Func<int> migrateAssemblyAction,
            Func<int> repairIdentityAction,
            Func<int> packageAssemblyAction,
            Func<int> checkoutAction,
            Func<int> checkinAction,
            Func<int> releaseAction,
            Func<int> showLockStatusAction,
            Func<int> openFolderAction,
            Func<int> refreshCatalogAction,
            Func<int> selectProjectAction,
            Func<PluginCatalogItem, int> openCatalogItemAction,
            Func<int> settingsAction,
            Func<int> showLogAction)
        {
            GetSnapshot = getSnapshot;
            LoginAction = loginAction;
            LogoutAction = logoutAction;
            SyncAction = syncAction;
            MigrateAssemblyAction = migrateAssemblyAction;
            RepairIdentityAction = repairIdentityAction;
            PackageAssemblyAction = packageAssemblyAction;
            CheckoutAction = checkoutAction;
            CheckinAction = checkinAction;
            ReleaseAction = releaseAction;
            ShowLockStatusAction = showLockStatusAction;
            OpenFolderAction = openFolderAction;
            RefreshCatalogAction = refreshCatalogAction;
            SelectProjectAction = selectProjectAction;
            OpenCatalogItemAction = openCatalogItemAction;
            SettingsAction = settingsAction;
            ShowLogAction = showLogAction;
        }

        public Func<PluginHomeSnapshot> GetSnapshot { get; }
        public Func<bool> LoginAction { get; }
        public Action LogoutAction { get; }
        public Func<int> SyncAction { get; }
        public Func<int> MigrateAssemblyAction { get; }
        public Func<int> RepairIdentityAction { get; }
        public Func<int> PackageAssemblyAction { get; }
        public Func<int> CheckoutAction { get; }
        public Func<int> CheckinAction { get; }
        public Func<int> ReleaseAction { get; }
        public Func<int> ShowLockStatusAction { get; }
        public Func<int> OpenFolderAction { get; }
        public Func<int> RefreshCatalogAction { get; }
        public Func<int> SelectProjectAction { get; }
        public Func<PluginCatalogItem, int> OpenCatalogItemAction { get; }
        public Func<int> SettingsAction { get; }
        public Func<int> ShowLogAction { get; }
    }

    /// <summary>
    /// Keeps at most one live home form per process and reuses it across calls to Show.
    /// </summary>
    public static class PluginHomeWindow
    {
        /// <summary>
        /// Holds the last created form; after the user closes it, IsDisposed lets Show detect that
        /// a fresh one is needed.
        /// </summary>
        private static PluginHomeForm _form;

        public static void Show(PluginHomeContext context)
        {
            if (_form == null || _form.IsDisposed)
            {
                _form = new PluginHomeForm(context);
            }
            else
            {
                // A still-open form is kept and re-bound to the new context instead of being
                // recreated.
                _form.AttachContext(context);
            }

            _form.Show();
            _form.BringToFront();
            _form.Focus();
        }
    }

    /// <summary>
    /// Modal picker that shows projects as image tiles. The chosen item is exposed through
    /// SelectedProject once the dialog ends with OK.
    /// </summary>
    public sealed class ProjectSelectionForm : Form
    {
        private readonly ListView _projects;
        private readonly ImageList _images;
        private readonly Button _okButton;
        private readonly Button _cancelButton;

        public ProjectSelectionForm(PluginCatalogItem[] projects, string activeProjectCode)
        {
            Text = "Выбор проекта EVDATRA";
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(560, 420);

            _images = new ImageList
            {
                ColorDepth = ColorDepth.Depth32Bit,
                ImageSize = new Size(72, 72)
            };
            // The "placeholder" key is returned by EnsureImage whenever a preview cannot be used,
            // so it must be registered before any items are added.
            _images.Images.Add("placeholder", CreatePlaceholderImage());

            _projects = new ListView
            {
                Dock = DockStyle.Top,
                Height = 360,
                LargeImageList = _images,
                View = View.Tile,
                TileSize = new Size(500, 86),
                FullRowSelect = true,
                HideSelection = false,
                MultiSelect = false
            };
            // Double-click, the OK button and Enter (through AcceptButton) all run
            // AcceptSelection, so every way of confirming applies the same check.
            _projects.DoubleClick += (sender, args) => AcceptSelection();

            // A null list is treated as empty. Tiles are sorted by DisplayTitle ignoring case, and
            // each item keeps its PluginCatalogItem in Tag for AcceptSelection to read back.
            foreach (PluginCatalogItem project in (projects ?? new PluginCatalogItem[0]).OrderBy(p => p.DisplayTitle, StringComparer.OrdinalIgnoreCase))
            {
                ListViewItem item = new ListViewItem(
                    project.DisplayTitle,
                    EnsureImage(project))
                {
                    Tag = project,
                    Name = project.Key
                };
                item.SubItems.Add(project.DisplaySubtitle);
                _projects.Items.Add(item);

                // Preselects the tile whose ProjectCode matches the active code, ignoring case. A
                // blank active code selects nothing.
                if (!string.IsNullOrWhiteSpace(activeProjectCode)
                    && string.Equals(project.ProjectCode, activeProjectCode, StringComparison.OrdinalIgnoreCase))
                {
                    item.Selected = true;
                }
            }

            // This button has no DialogResult, so clicking it does not close the form by itself;
            // closing happens only if AcceptSelection finds a valid selection.
            _okButton = new Button
            {
                Text = "Выбрать",
                Left = 352,
                Top = 376,
                Width = 90,
                Height = 28,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            _okButton.Click += (sender, args) => AcceptSelection();

            // Cancel closes the dialog through its DialogResult, and SelectedProject is left
            // unset.
            _cancelButton = new Button
            {
                Text = "Отмена",
                Left = 452,
                Top = 376,
                Width = 90,
                Height = 28,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                DialogResult = DialogResult.Cancel
            };

            Controls.Add(_projects);
            Controls.Add(_okButton);
            Controls.Add(_cancelButton);

            AcceptButton = _okButton;
            CancelButton = _cancelButton;
        }

        public PluginCatalogItem SelectedProject { get; private set; }

        /// <summary>
        /// Does nothing when no tile is selected. Otherwise it reads the selected tile's Tag and
        /// closes with OK only if the Tag is a PluginCatalogItem.
        /// </summary>
        private void AcceptSelection()
        {
            if (_projects.SelectedItems.Count == 0)
                return;

            SelectedProject = _projects.SelectedItems[0].Tag as PluginCatalogItem;
            // DialogResult.None keeps the modal dialog open when the Tag is not a catalog item.
            DialogResult = SelectedProject == null ? DialogResult.None : DialogResult.OK;
            if (DialogResult == DialogResult.OK)
                Close();
        }

        /// <summary>
        /// Returns the ImageList key for an item's preview. It falls back to "placeholder" for a
        /// null item, a blank or missing PreviewPath, or any error while loading the image.
        /// </summary>
        private string EnsureImage(PluginCatalogItem item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.PreviewPath) || !File.Exists(item.PreviewPath))
                return "placeholder";

            // Images are cached under item.Key, so items that share a key reuse the first image
            // loaded for it.
            string key = item.Key;
            if (_images.Images.ContainsKey(key))
                return key;

            try
            {
                // The file is scaled to the 72x72 list size and copied into a new Bitmap before
                // the using blocks dispose the loaded image, so the stored image does not depend
                // on the disposed file image.
                using (Image image = Image.FromFile(item.PreviewPath))
                using (Bitmap resized = new Bitmap(image, _images.ImageSize))
                {
                    _images.Images.Add(key, new Bitmap(resized));
                }

                return key;
            }
            catch
            {
                return "placeholder";
            }
        }

        /// <summary>
        /// Draws a 72x72 "3D" tile matching the ImageList size. The caller owns the returned
        /// bitmap.
        /// </summary>
        private static Image CreatePlaceholderImage()
        {
            Bitmap image = new Bitmap(72, 72);
            using (Graphics graphics = Graphics.FromImage(image))
            using (SolidBrush background = new SolidBrush(Color.FromArgb(238, 242, 246)))
            using (Pen border = new Pen(Color.FromArgb(160, 174, 190)))
            using (SolidBrush textBrush = new SolidBrush(Color.FromArgb(88, 112, 135)))
            using (Font font = new Font("Segoe UI", 16, FontStyle.Bold))
            {
                graphics.Clear(Color.Transparent);
                // The rectangle is drawn at 0..71 so the one-pixel border stays inside the
                // 72-pixel bitmap.
                graphics.FillRectangle(background, 0, 0, 71, 71);
                graphics.DrawRectangle(border, 0, 0, 71, 71);
                graphics.DrawString("3D", font, textBrush, 18, 22);
            }

            return image;
        }
    }

    /// <summary>
    /// Runs the settings form modally and reports whether the user saved.
    /// </summary>
    public static class SettingsDialog
    {
        public static bool TryEdit(PluginSettings current, out PluginSettings updated)
        {
            // A null current value is replaced by default settings, so on cancel the caller
            // receives a fresh default object, not null.
            PluginSettings source = current ?? new PluginSettings();

            using (SettingsDialogForm dialog = new SettingsDialogForm())
            {
                dialog.LoadFrom(source);
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    updated = source;
                    return false;
                }

                // SaveTo writes into the same instance passed to LoadFrom, so when current is
                // non-null, updated is that same object and the caller's settings are changed in
                // place.
                updated = dialog.SaveTo();
                return true;
            }
        }
    }

    /// <summary>
    /// Settings editor with code-built controls. LoadFrom must be called before SaveTo, so that
    /// SaveTo updates the loaded instance and keeps fields this form does not show.
    /// </summary>
    public class SettingsDialogForm : Form
    {
        /// <summary>
        /// Reference to the object passed to LoadFrom, which SaveTo mutates and returns.
        /// </summary>
        private PluginSettings currentSettings;

        // Строковая копия имени профиля из вошедшего состояния (только для UI).
        private string settingsLastUsername = string.Empty;

        public SettingsDialogForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Copies settings into the controls, replacing null strings with empty text and
        /// normalizing values that the controls cannot hold directly.
        /// </summary>
        public void LoadFrom(PluginSettings settings)
        {
            PluginSettings value = settings ?? new PluginSettings();
            currentSettings = value;
            settingsLastUsername = value.LastUsername ?? string.Empty;

            txtApiBaseUrl.Text = value.ApiBaseUrl ?? string.Empty;
            txtWorkspaceRoot.Text = value.WorkspaceRoot ?? string.Empty;
            txtProjectCode.Text = value.ProjectCode ?? string.Empty;

            // Any mode other than "strict", compared ignoring case, shows as "quick"; for example
            // "STRICT" becomes "strict" and null becomes "quick".
            cmbCheckMode.SelectedItem = string.Equals(
                value.LocalCheckMode,
                "strict",
                StringComparison.OrdinalIgnoreCase)
                ? "strict"
                : "quick";

            chkTrackChanges.Checked = value.EnableModelChangeTracking;
            chkIncludeHidden.Checked = value.IncludeHidden;
            chkIncludeSuppressed.Checked = value.IncludeSuppressed;

            // Clamped to the control's 0..1000 range, because setting NumericUpDown.Value outside
            // Minimum and Maximum throws; 1500 shows as 1000 and -3 as 0.
            numMaxDepth.Value = Math.Max(0, Math.Min(1000, value.MaxDepth));

            // The shown URL may be a replacement value. Because SaveTo writes the box back, saving
            // stores that replacement.
            txtUpdateManifest.Text = NormalizeUpdateManifestUrlForDisplay(value.UpdateManifestUrl);
            chkAutoUpdate.Checked = value.AutoCheckUpdates;
        }

        /// <summary>
        /// Trims the text fields and writes every control's value into currentSettings, or into a
        /// new object if LoadFrom was never called.
        /// </summary>
        public PluginSettings SaveTo()
        {
            PluginSettings updated = currentSettings ?? new PluginSettings();
            updated.ApiBaseUrl = (txtApiBaseUrl.Text ?? string.Empty).Trim();
            updated.WorkspaceRoot = (txtWorkspaceRoot.Text ?? string.Empty).Trim();
            updated.ProjectCode = (txtProjectCode.Text ?? string.Empty).Trim();
            // SelectedItem is null when nothing is selected, and "quick" is then stored.
            updated.LocalCheckMode = cmbCheckMode.SelectedItem as string ?? "quick";

            // Имя пользователя здесь не редактируется. Подтягиваем уже существующее значение,
            // чтобы SaveTo() не затирал его пустотой.
            updated.LastUsername = settingsLastUsername;

            updated.EnableModelChangeTracking = chkTrackChanges.Checked;
            updated.IncludeHidden = chkIncludeHidden.Checked;
            updated.IncludeSuppressed = chkIncludeSuppressed.Checked;
            // The control is limited to 0..1000 with no decimal places, so the conversion to int
            // cannot overflow.
            updated.MaxDepth = decimal.ToInt32(numMaxDepth.Value);
            updated.UpdateManifestUrl = (txtUpdateManifest.Text ?? string.Empty).Trim();
            updated.AutoCheckUpdates = chkAutoUpdate.Checked;

            return updated;
        }

        /// <summary>
        /// A blank value, the LegacyApiUpdateManifestPath value, or the listed fixed URL (each
        /// compared ignoring case) is shown as DefaultUpdateManifestUrl; anything else is shown
        /// trimmed.
        /// </summary>
        private static string NormalizeUpdateManifestUrlForDisplay(string value)
        {
            string text = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(text)
                || string.Equals(text, PluginSettings.LegacyApiUpdateManifestPath, StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "https://legacy-api.example/api/releases/evdatra-cad-plugin-solidworks/manifest?channel=stable", StringComparison.OrdinalIgnoreCase))
            {
                return PluginSettings.DefaultUpdateManifestUrl;
            }
            return text;
        }

        /// <summary>
        /// Makes sure a check mode is selected once the form is visible, so SaveTo reads a concrete
        /// mode.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            if (cmbCheckMode.SelectedIndex < 0)
                cmbCheckMode.SelectedItem = "quick";
        }

        /// <summary>
        /// When closing with OK, a blank project code blocks the close: a warning is shown and
        /// focus moves to the field. Cancel closes without this check.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (DialogResult == DialogResult.OK && string.IsNullOrWhiteSpace(txtProjectCode.Text))
            {
                MessageBox.Show(
                    "Укажите CAD projectCode. Технический проект general больше не используется.",
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                e.Cancel = true;
                txtProjectCode.Focus();
                return;
            }

            base.OnFormClosing(e);
        }

        // ============================================================
        // Designer-free layout (без SettingsDialogForm.Designer.cs).
        // ============================================================
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Label lblApiBaseUrl;
        private System.Windows.Forms.TextBox txtApiBaseUrl;

        private System.Windows.Forms.Label lblWorkspaceRoot;
        private System.Windows.Forms.TextBox txtWorkspaceRoot;

        private System.Windows.Forms.Label lblProjectCode;
        private System.Windows.Forms.TextBox txtProjectCode;

        private System.Windows.Forms.Label lblCheckMode;
        private System.Windows.Forms.ComboBox cmbCheckMode;

        private System.Windows.Forms.CheckBox chkTrackChanges;
        private System.Windows.Forms.CheckBox chkIncludeHidden;
        private System.Windows.Forms.CheckBox chkIncludeSuppressed;

        private System.Windows.Forms.Label lblMaxDepth;
        private System.Windows.Forms.NumericUpDown numMaxDepth;

        private System.Windows.Forms.Label lblUpdateManifest;
        private System.Windows.Forms.TextBox txtUpdateManifest;
        private System.Windows.Forms.CheckBox chkAutoUpdate;

        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.Button btnCancel;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout in code. numMaxDepth's Maximum of 1000 must match the clamp in
        /// LoadFrom. btnOk sets DialogResult.OK, which sends its click through the OnFormClosing
        /// validation.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lblApiBaseUrl = new System.Windows.Forms.Label();
            this.txtApiBaseUrl = new System.Windows.Forms.TextBox();
            this.lblWorkspaceRoot = new System.Windows.Forms.Label();
            this.txtWorkspaceRoot = new System.Windows.Forms.TextBox();
            this.lblProjectCode = new System.Windows.Forms.Label();
            this.txtProjectCode = new System.Windows.Forms.TextBox();
            this.lblCheckMode = new System.Windows.Forms.Label();
            this.cmbCheckMode = new System.Windows.Forms.ComboBox();
            this.chkTrackChanges = new System.Windows.Forms.CheckBox();
            this.chkIncludeHidden = new System.Windows.Forms.CheckBox();
            this.chkIncludeSuppressed = new System.Windows.Forms.CheckBox();
            this.lblMaxDepth = new System.Windows.Forms.Label();
            this.numMaxDepth = new System.Windows.Forms.NumericUpDown();
            this.lblUpdateManifest = new System.Windows.Forms.Label();
            this.txtUpdateManifest = new System.Windows.Forms.TextBox();
            this.chkAutoUpdate = new System.Windows.Forms.CheckBox();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.numMaxDepth)).BeginInit();
            this.SuspendLayout();

            // API BASE URL
            this.lblApiBaseUrl.AutoSize = true;
            this.lblApiBaseUrl.Location = new System.Drawing.Point(12, 12);
            this.lblApiBaseUrl.Name = "lblApiBaseUrl";
            this.lblApiBaseUrl.Size = new System.Drawing.Size(77, 13);
            this.lblApiBaseUrl.TabIndex = 0;
            this.lblApiBaseUrl.Text = "Путь к API:";

            this.txtApiBaseUrl.Location = new System.Drawing.Point(12, 30);
            this.txtApiBaseUrl.Name = "txtApiBaseUrl";
            this.txtApiBaseUrl.Size = new System.Drawing.Size(580, 20);
            this.txtApiBaseUrl.TabIndex = 1;

            // WORKSPACE ROOT
            this.lblWorkspaceRoot.AutoSize = true;
            this.lblWorkspaceRoot.Location = new System.Drawing.Point(12, 62);
            this.lblWorkspaceRoot.Name = "lblWorkspaceRoot";
            this.lblWorkspaceRoot.Size = new System.Drawing.Size(103, 13);
            this.lblWorkspaceRoot.TabIndex = 2;
            this.lblWorkspaceRoot.Text = "Папка workspace:";

            this.txtWorkspaceRoot.Location = new System.Drawing.Point(12, 80);
            this.txtWorkspaceRoot.Name = "txtWorkspaceRoot";
            this.txtWorkspaceRoot.Size = new System.Drawing.Size(580, 20);
            this.txtWorkspaceRoot.TabIndex = 3;

            // PROJECT CODE + CHECK MODE
            this.lblProjectCode.AutoSize = true;
            this.lblProjectCode.Location = new System.Drawing.Point(12, 112);
            this.lblProjectCode.Name = "lblProjectCode";
            this.lblProjectCode.Size = new System.Drawing.Size(72, 13);
            this.lblProjectCode.TabIndex = 4;
            this.lblProjectCode.Text = "Project code:";

            this.txtProjectCode.Location = new System.Drawing.Point(12, 130);
            this.txtProjectCode.Name = "txtProjectCode";
            this.txtProjectCode.Size = new System.Drawing.Size(270, 20);
            this.txtProjectCode.TabIndex = 5;

            this.lblCheckMode.AutoSize = true;
            this.lblCheckMode.Location = new System.Drawing.Point(300, 112);
            this.lblCheckMode.Name = "lblCheckMode";
            this.lblCheckMode.Size = new System.Drawing.Size(98, 13);
            this.lblCheckMode.TabIndex = 6;
            this.lblCheckMode.Text = "Проверка файлов:";

            this.cmbCheckMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbCheckMode.FormattingEnabled = true;
            this.cmbCheckMode.Items.AddRange(new object[] { "quick", "strict" });
            this.cmbCheckMode.Location = new System.Drawing.Point(300, 130);
            this.cmbCheckMode.Name = "cmbCheckMode";
            this.cmbCheckMode.Size = new System.Drawing.Size(140, 21);
            this.cmbCheckMode.TabIndex = 7;

            // CHECKBOXES
            this.chkTrackChanges.AutoSize = true;
            this.chkTrackChanges.Location = new System.Drawing.Point(12, 162);
            this.chkTrackChanges.Name = "chkTrackChanges";
            this.chkTrackChanges.Size = new System.Drawing.Size(218, 17);
            this.chkTrackChanges.TabIndex = 8;
            this.chkTrackChanges.Text = "Отслеживать изменения модели";
            this.chkTrackChanges.UseVisualStyleBackColor = true;

            this.chkIncludeHidden.AutoSize = true;
            this.chkIncludeHidden.Location = new System.Drawing.Point(12, 188);
            this.chkIncludeHidden.Name = "chkIncludeHidden";
            this.chkIncludeHidden.Size = new System.Drawing.Size(202, 17);
            this.chkIncludeHidden.TabIndex = 9;
            this.chkIncludeHidden.Text = "Включать скрытые компоненты";
            this.chkIncludeHidden.UseVisualStyleBackColor = true;

            this.chkIncludeSuppressed.AutoSize = true;
            this.chkIncludeSuppressed.Location = new System.Drawing.Point(300, 188);
            this.chkIncludeSuppressed.Name = "chkIncludeSuppressed";
            this.chkIncludeSuppressed.Size = new System.Drawing.Size(225, 17);
            this.chkIncludeSuppressed.TabIndex = 10;
            this.chkIncludeSuppressed.Text = "Включать подавленные компоненты";
            this.chkIncludeSuppressed.UseVisualStyleBackColor = true;

            // MAX DEPTH
            this.lblMaxDepth.AutoSize = true;
            this.lblMaxDepth.Location = new System.Drawing.Point(12, 218);
            this.lblMaxDepth.Name = "lblMaxDepth";
            this.lblMaxDepth.Size = new System.Drawing.Size(266, 13);
            this.lblMaxDepth.TabIndex = 11;
            this.lblMaxDepth.Text = "Макс. глубина обхода (0 = без ограничений):";

            this.numMaxDepth.Location = new System.Drawing.Point(360, 216);
            this.numMaxDepth.Maximum = new decimal(new int[] { 1000, 0, 0, 0 });
            this.numMaxDepth.Name = "numMaxDepth";
            this.numMaxDepth.Size = new System.Drawing.Size(80, 20);
            this.numMaxDepth.TabIndex = 12;

            // UPDATE MANIFEST
            this.lblUpdateManifest.AutoSize = true;
            this.lblUpdateManifest.Location = new System.Drawing.Point(12, 250);
            this.lblUpdateManifest.Name = "lblUpdateManifest";
            this.lblUpdateManifest.Size = new System.Drawing.Size(161, 13);
            this.lblUpdateManifest.TabIndex = 13;
            this.lblUpdateManifest.Text = "URL манифеста обновлений:";

            this.txtUpdateManifest.Location = new System.Drawing.Point(12, 268);
            this.txtUpdateManifest.Name = "txtUpdateManifest";
            this.txtUpdateManifest.Size = new System.Drawing.Size(580, 20);
            this.txtUpdateManifest.TabIndex = 14;

            this.chkAutoUpdate.AutoSize = true;
            this.chkAutoUpdate.Location = new System.Drawing.Point(12, 300);
            this.chkAutoUpdate.Name = "chkAutoUpdate";
            this.chkAutoUpdate.Size = new System.Drawing.Size(242, 17);
            this.chkAutoUpdate.TabIndex = 15;
            this.chkAutoUpdate.Text = "Автоматически проверять обновления";
            this.chkAutoUpdate.UseVisualStyleBackColor = true;

            // BUTTONS
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.Location = new System.Drawing.Point(420, 350);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(82, 26);
            this.btnOk.TabIndex = 16;
            this.btnOk.Text = "Сохранить";
            this.btnOk.UseVisualStyleBackColor = true;

            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(510, 350);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(82, 26);
            this.btnCancel.TabIndex = 17;
            this.btnCancel.Text = "Отмена";
            this.btnCancel.UseVisualStyleBackColor = true;

            // FORM
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(604, 391);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.chkAutoUpdate);
            this.Controls.Add(this.txtUpdateManifest);
            this.Controls.Add(this.lblUpdateManifest);
            this.Controls.Add(this.numMaxDepth);
            this.Controls.Add(this.lblMaxDepth);
            this.Controls.Add(this.chkIncludeSuppressed);
            this.Controls.Add(this.chkIncludeHidden);
            this.Controls.Add(this.chkTrackChanges);
            this.Controls.Add(this.cmbCheckMode);
            this.Controls.Add(this.lblCheckMode);
            this.Controls.Add(this.txtProjectCode);
            this.Controls.Add(this.lblProjectCode);
            this.Controls.Add(this.txtWorkspaceRoot);
            this.Controls.Add(this.lblWorkspaceRoot);
            this.Controls.Add(this.txtApiBaseUrl);
            this.Controls.Add(this.lblApiBaseUrl);
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SettingsDialogForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "evdatra-cad-plugin - Настройки";
            ((System.ComponentModel.ISupportInitialize)(this.numMaxDepth)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
