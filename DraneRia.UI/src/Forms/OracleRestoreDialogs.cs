/*
 * Two modal dialogs for a restore flow: one asks the user to pick one schema from a list, the
 * other asks for a yes-or-no confirmation. Each builds its fixed-size controls in a private
 * constructor, so callers can only reach it through its static helper. That helper creates the
 * dialog, shows it modally, turns the dialog result into a return value and disposes the dialog.
 */
using DraneRia.UI.Theme;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DraneRia.UI.Forms
{
    internal sealed class OracleSchemaPickerDialog : DorrarelDialog
    {
        private readonly ComboBox _schemaCombo;

        private OracleSchemaPickerDialog(IReadOnlyList<string> detectedSchemas)
        {
            Text = "Select Source Schema";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false; ShowIcon = false;
            ClientSize = new Size(480, 200);
            BackColor = Color.White;
            Font = AppFonts.Regular(9.5f);

            var lblPrompt = new Label { Text = $"This backup contains {detectedSchemas.Count} schemas. Choose which one to restore as the source:", AutoSize = false, Size = new Size(432, 40), Location = new Point(24, 20), ForeColor = AppColors.BodyText };
            Controls.Add(lblPrompt);

            _schemaCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(24, 68), Size = new Size(300, 28) };
            // AddRange takes object[], hence the cast; the items stay strings, so PickSchema can
            // later read SelectedItem back with "as string".
            _schemaCombo.Items.AddRange(detectedSchemas.Cast<object>().ToArray());
            // Preselecting the first entry lets Continue return a schema without the user opening
            // the list; with an empty list nothing is selected, so Continue returns null.
            if (_schemaCombo.Items.Count > 0) _schemaCombo.SelectedIndex = 0;
            Controls.Add(_schemaCombo);

            // With RightToLeft flow the first control added, Continue, sits at the right edge and
            // Cancel lands to its left.
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Location = new Point(24, 148), Size = new Size(432, 40) };

            var btnContinue = new Button { Text = "Continue", AutoSize = true, Padding = new Padding(18, 7, 18, 7), FlatStyle = FlatStyle.Flat, BackColor = AppColors.StatusSuccessText, ForeColor = Color.White };
            btnContinue.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };

            var btnCancel = new Button { Text = "Cancel", AutoSize = true, Padding = new Padding(18, 7, 18, 7), FlatStyle = FlatStyle.Flat, Margin = new Padding(8, 0, 0, 0) };
            btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

            buttons.Controls.Add(btnContinue);
            buttons.Controls.Add(btnCancel);
            Controls.Add(buttons);
            // Escape then clicks Cancel, which sets the same result as the Cancel button.
            CancelButton = btnCancel;
        }

        public static string? PickSchema(IWin32Window? owner, IReadOnlyList<string> detectedSchemas)
        {
            using var dlg = new OracleSchemaPickerDialog(detectedSchemas);
            // The combo can still be read after ShowDialog returns because the using declaration
            // disposes the dialog only when the method exits; Cancel, Escape or the window's close
            // box all give null.
            return dlg.ShowDialog(owner) == DialogResult.OK ? dlg._schemaCombo.SelectedItem as string : null;
        }
    }

    internal sealed class RestoreConfirmationDialog : DorrarelDialog
    {
        private RestoreConfirmationDialog(string title, string message)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false; ShowIcon = false;
            ClientSize = new Size(480, 240);
            BackColor = Color.White;
            Font = AppFonts.Regular(9.5f);

            // AutoSize is off, so a long message wraps inside this 432x160 box and any text past
            // its height is cut off.
            var lblMessage = new Label { Text = message, AutoSize = false, Size = new Size(432, 160), Location = new Point(24, 20), ForeColor = AppColors.BodyText };
            Controls.Add(lblMessage);

            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Location = new Point(24, 188), Size = new Size(432, 40) };

            // This button is coloured with the failed-status colour, where Continue in the schema
            // picker uses the success colour.
            var btnRestore = new Button { Text = "Restore", AutoSize = true, Padding = new Padding(18, 7, 18, 7), FlatStyle = FlatStyle.Flat, BackColor = AppColors.StatusFailedText, ForeColor = Color.White };
            btnRestore.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };

            var btnCancel = new Button { Text = "Cancel", AutoSize = true, Padding = new Padding(18, 7, 18, 7), FlatStyle = FlatStyle.Flat, Margin = new Padding(8, 0, 0, 0) };
            btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

            buttons.Controls.Add(btnRestore);
            buttons.Controls.Add(btnCancel);
            Controls.Add(buttons);
            CancelButton = btnCancel;
        }

        public static bool Confirm(IWin32Window? owner, string title, string message)
        {
            using var dlg = new RestoreConfirmationDialog(title, message);
            // Only a Restore click gives true; Cancel, Escape or closing the window gives false.
            return dlg.ShowDialog(owner) == DialogResult.OK;
        }
    }
}
