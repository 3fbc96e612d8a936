/*
 * Asks how to save a document that has not yet been registered: into the active project under a
 * typed name, through the standard SolidWorks save, or not at all. The caller passes a project
 * code, a document type, a default name (BuildDefaultName can produce one) and an optional parent
 * code. A blank parent code switches to manual-group mode, with a taller layout and an editable
 * designation group field. UpdateButtons runs on every edit and keeps the save button disabled
 * until the required fields are filled. After closing, the caller reads Choice and, for a save,
 * CadProductName and DesignationGroupSegment.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Evdatra.CadPlugin.Host.SolidWorks.UI
{
    public sealed class FirstSaveDialog : Form
    {
        private readonly TextBox _nameTextBox;
        private readonly TextBox _groupTextBox;
        /// <summary>
        /// True when no parent code was given. It decides form height, control offsets, whether the
        /// group controls are added, and whether a group is required to save.
        /// </summary>
        private readonly bool _requiresManualGroup;
        private readonly Button _saveToEvdatraButton;

        /// <summary>
        /// Pre-filled in the constructor with the trimmed default name and overwritten from the
        /// name box when the save button is clicked.
        /// </summary>
        public string CadProductName { get; private set; } = string.Empty;
        /// <summary>
        /// Stays empty unless the save button is clicked. In parent mode the group box is never
        /// shown and stays empty, so this is always empty there.
        /// </summary>
        public string DesignationGroupSegment { get; private set; } = string.Empty;

        public FirstSaveDialog(string projectCode, string documentType, string defaultName, string parentCode = null)
        {
            // Whitespace-only parent codes count as missing, the same as null.
            _requiresManualGroup = string.IsNullOrWhiteSpace(parentCode);
            Text = "Первое сохранение в EVDATRA";
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // Manual mode needs 32 more pixels for the group row; nameTop and linkTop below shift
            // in step with this height.
            ClientSize = new Size(540, _requiresManualGroup ? 336 : 304);

            var instruction = new Label
            {
                AutoSize = false,
                Left = 16,
                Top = 14,
                Width = 508,
                Height = 42,
                Text = "Новый документ еще не зарегистрирован в EVDATRA. Укажите наименование, чтобы сохранить его в активный проект.",
                Font = new Font(Font, FontStyle.Bold)
            };

            var projectLabel = new Label
            {
                AutoSize = false,
                Left = 16,
                Top = 62,
                Width = 508,
                Height = 22,
                Text = "Проект: " + (string.IsNullOrWhiteSpace(projectCode) ? "(не выбран)" : projectCode)
            };

            var typeLabel = new Label
            {
                AutoSize = false,
                Left = 16,
                Top = 86,
                Width = 508,
                Height = 22,
                Text = "Тип документа: " + FormatDocumentType(documentType)
            };
            // parentCode.Trim() runs only in the non-manual branch, where parentCode is known to
            // be non-blank, so it cannot be null there.
            var parentLabel = new Label
            {
                AutoSize = false,
                Left = 16,
                Top = 112,
                Width = 508,
                Height = _requiresManualGroup ? 34 : 22,
                Text = _requiresManualGroup
                    ? "Родительская сборка не найдена. Укажите группу обозначений вручную."
                    : "Родительская сборка: " + parentCode.Trim()
            };

            int nameTop = _requiresManualGroup ? 152 : 142;
            var nameLabel = new Label
            {
                AutoSize = false,
                Left = 16,
                Top = nameTop,
                Width = 508,
                Height = 18,
                Text = "Наименование"
            };

            _nameTextBox = new TextBox
            {
                Left = 16,
                Top = nameTop + 20,
                Width = 508,
                Text = defaultName ?? string.Empty
            };
            _nameTextBox.TextChanged += delegate { UpdateButtons(); };

            int groupTop = nameTop + 54;
            var groupLabel = new Label
            {
                AutoSize = false,
                Left = 16,
                Top = groupTop,
                Width = 508,
                Height = 18,
                Text = "Группа обозначений"
            };
            // Created in both modes because UpdateButtons and the save handler read it
            // unconditionally; it is added to Controls only in manual mode.
            _groupTextBox = new TextBox
            {
                Left = 16,
                Top = groupTop + 20,
                Width = 120,
                Text = string.Empty,
                Enabled = _requiresManualGroup
            };
            _groupTextBox.TextChanged += delegate { UpdateButtons(); };
            var groupHint = new Label
            {
                AutoSize = false,
                Left = 146,
                Top = groupTop + 23,
                Width = 378,
                Height = 18,
                Text = _requiresManualGroup ? "например 1100" : "будет взята из родительской сборки"
            };

            int linkTop = _requiresManualGroup ? 258 : 224;
            var standardSaveLink = new LinkLabel
            {
                AutoSize = false,
                Left = 16,
                Top = linkTop,
                Width = 330,
                Height = 22,
                Text = "Открыть стандартное сохранение SolidWorks"
            };
            // Closes with DialogResult.OK just like the save button, so callers must check Choice
            // rather than the dialog result to tell them apart. CadProductName keeps its
            // pre-filled value.
            standardSaveLink.LinkClicked += delegate
            {
                Choice = FirstSaveChoice.StandardSolidWorksSave;
                DialogResult = DialogResult.OK;
                Close();
            };

            // DialogResult None keeps the button from closing the form by itself. The click
            // handler sets the result only after copying the fields, so the properties are filled
            // before ShowDialog returns.
            _saveToEvdatraButton = new Button
            {
                Left = 264,
                Top = linkTop + 36,
                Width = 120,
                Height = 28,
                Text = "Сохранить в EVDATRA",
                DialogResult = DialogResult.None
            };
            _saveToEvdatraButton.Click += delegate
            {
                CadProductName = _nameTextBox.Text.Trim();
                DesignationGroupSegment = NormalizeGroupSegment(_groupTextBox.Text);
                Choice = FirstSaveChoice.SaveToEvdatra;
                DialogResult = DialogResult.OK;
                Close();
            };

            var cancelButton = new Button
            {
                Left = 404,
                Top = linkTop + 36,
                Width = 120,
                Height = 28,
                Text = "Отмена",
                DialogResult = DialogResult.Cancel
            };

            Controls.AddRange(new Control[] { instruction, projectLabel, typeLabel, parentLabel, nameLabel, _nameTextBox, standardSaveLink, _saveToEvdatraButton, cancelButton });
            if (_requiresManualGroup)
            {
                Controls.AddRange(new Control[] { groupLabel, _groupTextBox, groupHint });
            }
            AcceptButton = _saveToEvdatraButton;
            CancelButton = cancelButton;

            // Choice starts as Cancel, so Esc, the cancel button or the title bar report Cancel.
            // UpdateButtons is called directly because the initial Text was set before the
            // TextChanged handlers were attached.
            CadProductName = _nameTextBox.Text.Trim();
            Choice = FirstSaveChoice.Cancel;
            UpdateButtons();
        }

        public FirstSaveChoice Choice { get; private set; }

        /// <summary>
        /// For example, in parent mode a name "Bracket" enables saving whatever the group box
        /// holds. In manual mode, name "Bracket" with group "abc" normalizes the group to empty and
        /// keeps the button disabled.
        /// </summary>
        private void UpdateButtons()
        {
            bool hasName = !string.IsNullOrWhiteSpace(_nameTextBox.Text);
            bool hasGroup = !_requiresManualGroup || !string.IsNullOrWhiteSpace(NormalizeGroupSegment(_groupTextBox.Text));
            _saveToEvdatraButton.Enabled = hasName && hasGroup;
        }

        /// <summary>
        /// Maps the three known type keys, ignoring case, to localized labels. Other non-blank
        /// values are shown unchanged, and null or blank gets a generic label.
        /// </summary>
        private static string FormatDocumentType(string documentType)
        {
            if (string.Equals(documentType, "assembly", StringComparison.OrdinalIgnoreCase)) return "сборка";
            if (string.Equals(documentType, "part", StringComparison.OrdinalIgnoreCase)) return "деталь";
            if (string.Equals(documentType, "drawing", StringComparison.OrdinalIgnoreCase)) return "чертеж";
            return string.IsNullOrWhiteSpace(documentType) ? "CAD-документ" : documentType;
        }

        /// <summary>
        /// Accepts a full dotted designation or a bare group. "ABC.001.1100.05" has an all-digit
        /// third part and yields "1100". "gr 11-00" has fewer than three parts, so all its digits
        /// are kept: "1100". "ABC.001.11a0" fails the digit check and falls back to "001110".
        /// </summary>
        private static string NormalizeGroupSegment(string value)
        {
            string trimmed = (value ?? string.Empty).Trim();
            string[] parts = trimmed.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 3 && parts[2].All(char.IsDigit))
            {
                return parts[2].Trim();
            }
            return new string(trimmed.Where(char.IsDigit).ToArray()).Trim();
        }

        /// <summary>
        /// Uses the requested file name without folder or extension, then the document title, then
        /// a fixed placeholder. For example, "Work\Bracket.SLDPRT" gives "Bracket".
        /// </summary>
        public static string BuildDefaultName(string requestedFileName, string documentTitle)
        {
            string name = string.IsNullOrWhiteSpace(requestedFileName)
                ? documentTitle
                : System.IO.Path.GetFileNameWithoutExtension(requestedFileName);
            if (string.IsNullOrWhiteSpace(name)) name = "Новый CAD-документ";
            return name.Trim();
        }
    }
}
