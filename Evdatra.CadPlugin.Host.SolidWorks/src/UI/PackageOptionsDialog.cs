/*
 * Collects the settings for building an assembly package: an output folder and five on/off
 * choices. Callers use TryEdit, which shows the dialog modally and returns the
 * SolidWorksPackageOptions built by ValidateOutputRoot on OK, or null options and false otherwise.
 * The create button closes with OK by default. ValidateOutputRoot cancels that close when the
 * folder is blank, so a dialog that ends with OK always carries built options.
 */
using System;
using System.Windows.Forms;
using Evdatra.CadPlugin.Host.SolidWorks.Domain;

namespace Evdatra.CadPlugin.Host.SolidWorks.UI
{
    public sealed class PackageOptionsDialog : Form
    {
        private readonly TextBox _txtOutputRoot;
        private readonly CheckBox _chkIncludeDrawings;
        private readonly CheckBox _chkIncludeToolbox;
        private readonly CheckBox _chkIncludeSuppressed;
        private readonly CheckBox _chkFlatten;
        private readonly CheckBox _chkOpenFolder;

        /// <summary>
        /// Private, so TryEdit is the only way to show the dialog and it always disposes it.
        /// </summary>
        private PackageOptionsDialog(string defaultOutputRoot)
        {
            Text = "Пакет сборки";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new System.Drawing.Size(620, 265);

            var lblFolder = new Label
            {
                AutoSize = true,
                Location = new System.Drawing.Point(12, 15),
                Text = "Папка пакета:"
            };
            _txtOutputRoot = new TextBox
            {
                Location = new System.Drawing.Point(12, 34),
                Size = new System.Drawing.Size(515, 23),
                Text = defaultOutputRoot ?? string.Empty
            };
            var btnBrowse = new Button
            {
                Location = new System.Drawing.Point(535, 33),
                Size = new System.Drawing.Size(72, 25),
                Text = "..."
            };
            btnBrowse.Click += delegate { BrowseOutputRoot(); };

            // Defaults: drawings, Toolbox components and opening the folder are on; suppressed
            // components and flattening are off.
            _chkIncludeDrawings = new CheckBox
            {
                AutoSize = true,
                Checked = true,
                Location = new System.Drawing.Point(15, 78),
                Text = "Добавить связанные чертежи"
            };
            _chkIncludeToolbox = new CheckBox
            {
                AutoSize = true,
                Checked = true,
                Location = new System.Drawing.Point(15, 105),
                Text = "Добавить Toolbox и библиотечные компоненты"
            };
            _chkIncludeSuppressed = new CheckBox
            {
                AutoSize = true,
                Checked = false,
                Location = new System.Drawing.Point(15, 132),
                Text = "Добавить подавленные компоненты"
            };
            _chkFlatten = new CheckBox
            {
                AutoSize = true,
                Checked = false,
                Location = new System.Drawing.Point(15, 159),
                Text = "Сложить все файлы в одну папку"
            };
            _chkOpenFolder = new CheckBox
            {
                AutoSize = true,
                Checked = true,
                Location = new System.Drawing.Point(15, 186),
                Text = "Открыть папку после создания"
            };

            var btnOk = new Button
            {
                DialogResult = DialogResult.OK,
                Location = new System.Drawing.Point(431, 224),
                Size = new System.Drawing.Size(84, 28),
                Text = "Создать"
            };
            // The button's DialogResult is applied to the form before Click handlers run, so
            // ValidateOutputRoot can reset it to None to keep the form open. Enter reaches the
            // same handler through AcceptButton.
            btnOk.Click += delegate { ValidateOutputRoot(); };
            var btnCancel = new Button
            {
                DialogResult = DialogResult.Cancel,
                Location = new System.Drawing.Point(523, 224),
                Size = new System.Drawing.Size(84, 28),
                Text = "Отмена"
            };

            Controls.Add(lblFolder);
            Controls.Add(_txtOutputRoot);
            Controls.Add(btnBrowse);
            Controls.Add(_chkIncludeDrawings);
            Controls.Add(_chkIncludeToolbox);
            Controls.Add(_chkIncludeSuppressed);
            Controls.Add(_chkFlatten);
            Controls.Add(_chkOpenFolder);
            Controls.Add(btnOk);
            Controls.Add(btnCancel);
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }

        public SolidWorksPackageOptions Options { get; private set; }

        public static bool TryEdit(
            string defaultOutputRoot,
            IWin32Window owner,
            out SolidWorksPackageOptions options)
        {
            using (var dialog = new PackageOptionsDialog(defaultOutputRoot))
            {
                if (dialog.ShowDialog(owner) == DialogResult.OK)
                {
                    // Options is read inside the using block, before the dialog is disposed.
                    options = dialog.Options;
                    return true;
                }
            }

            // Reached on the cancel button, Esc or the title bar close, all of which end without
            // OK.
            options = null;
            return false;
        }

        private void BrowseOutputRoot()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Выберите папку, в которую SolidWorks сформирует пакет сборки";
                // Starts the browser at the typed path; the text box changes only when the user
                // confirms a folder.
                dialog.SelectedPath = _txtOutputRoot.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _txtOutputRoot.Text = dialog.SelectedPath;
                }
            }
        }

        private void ValidateOutputRoot()
        {
            // Only blankness is checked after trimming; whether the folder exists is not checked
            // here, so any non-blank text becomes OutputRoot.
            string path = (_txtOutputRoot.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(path))
            {
                DialogResult = DialogResult.None;
                MessageBox.Show(this, "Укажите папку пакета.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Rebuilt on each successful click from the checkbox states at that moment.
            Options = new SolidWorksPackageOptions
            {
                OutputRoot = path,
                IncludeDrawings = _chkIncludeDrawings.Checked,
                IncludeToolboxComponents = _chkIncludeToolbox.Checked,
                IncludeSuppressed = _chkIncludeSuppressed.Checked,
                FlattenToSingleFolder = _chkFlatten.Checked,
                OpenFolderAfterCreate = _chkOpenFolder.Checked
            };
        }
    }
}
