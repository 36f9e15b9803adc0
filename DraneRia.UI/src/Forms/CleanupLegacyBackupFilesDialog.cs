/*
 * Shows the legacy-format backup files of one job in a checkbox grid and deletes only the ones the
 * user ticks and then confirms. The constructor builds the layout and then calls LoadFiles, which
 * asks the cleanup service for the files and stores each file's LegacyBackupFileInfo in its row's
 * Tag. UpdateSummary runs after every change to the tick column and recomputes the count, the
 * total size and which buttons are enabled. Deleting gathers the ticked rows, asks for
 * confirmation, passes their full paths to the service, reloads the grid and reports any failures.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DraneRia.Core.Models;
using DraneRia.Core.Services;
using DraneRia.Core.Services.BackupProviders;
using DraneRia.UI.Rendering;
using DraneRia.UI.Theme;

namespace DraneRia.UI.Forms
{
    public sealed class CleanupLegacyBackupFilesDialog : DorrarelDialog
    {
        /// <summary>
        /// Supplies the title and folder for the intro text and the deletion mode for the
        /// confirmation, and is passed to every service call.
        /// </summary>
        private readonly Job _job;
        private readonly LegacyBackupFileCleanupService _cleanupService;
        /// <summary>
        /// Each row's Tag holds its LegacyBackupFileInfo, so sizes and paths are read from there
        /// rather than parsed back from the displayed text.
        /// </summary>
        private DataGridView _grid;
        private Label _summaryLabel;
        private Button _deleteButton;
        private Button _selectAllButton;
        private Button _selectNoneButton;

        public CleanupLegacyBackupFilesDialog(Job job, LegacyBackupFileCleanupService cleanupService)
        {
            _job = job;
            _cleanupService = cleanupService;

            Text = "Clean Up Legacy Backup Files";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(760, 480);
            BackColor = Color.White;

            var introLabel = new Label
            {
                Text = "Old-format backup files found for '" + job.JobTitle + "' in '" + job.DestinationFolder + "'. "
                     + "These were never automatically deleted because their ownership can't be verified safely — "
                     + "review and select the ones you want removed.",
                Dock = DockStyle.Top,
                Height = 50,
                Padding = new Padding(16, 12, 16, 0),
                ForeColor = AppColors.MutedText,
                Font = AppFonts.Regular(9f)
            };
            Controls.Add(introLabel);

            var buttonPanel = BuildButtonPanel();
            // The button panel is added before the summary label, so it docks first and sits at
            // the very bottom, with the summary label docked just above it.
            Controls.Add(buttonPanel);

            _summaryLabel = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 28,
                Padding = new Padding(16, 4, 16, 0),
                ForeColor = AppColors.MutedText
            };
            Controls.Add(_summaryLabel);

            _grid = BuildGrid();
            Controls.Add(_grid);
            // Moving the Fill-docked grid to the front of the z-order makes it lay out last, so it
            // takes only the space left between the top label and the bottom controls instead of
            // being overlapped by them.
            _grid.BringToFront();

            // This must run last because UpdateSummary uses the grid, the summary label and all
            // three buttons, which are only assigned above.
            LoadFiles();
        }

        private Panel BuildButtonPanel()
        {
            var panel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 52,
                Padding = new Padding(16, 8, 16, 8)
            };
            var buttonFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false
            };
            var closeButton = new Button
            {
                Text = "Close",
                AutoSize = true,
                FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.OK
            };
            // It starts disabled, and UpdateSummary enables it once at least one row is ticked.
            _deleteButton = new Button
            {
                Text = "Delete Selected",
                AutoSize = true,
                FlatStyle = FlatStyle.Flat,
                ForeColor = AppColors.PrimaryAccent,
                Enabled = false
            };
            _deleteButton.FlatAppearance.BorderColor = AppColors.PrimaryAccent;
            _deleteButton.Click += (_, _) => OnDeleteSelectedClicked();

            _selectAllButton = new Button { Text = "Select All", AutoSize = true, FlatStyle = FlatStyle.Flat };
            _selectNoneButton = new Button { Text = "Select None", AutoSize = true, FlatStyle = FlatStyle.Flat };
            _selectAllButton.Click += (_, _) => SetAllChecked(true);
            _selectNoneButton.Click += (_, _) => SetAllChecked(false);

            // With RightToLeft flow the first control added is the rightmost, so from left to
            // right the buttons read Select All, Select None, Delete Selected, Close.
            buttonFlow.Controls.Add(closeButton);
            buttonFlow.Controls.Add(_deleteButton);
            buttonFlow.Controls.Add(_selectNoneButton);
            buttonFlow.Controls.Add(_selectAllButton);
            panel.Controls.Add(buttonFlow);
            return panel;
        }

        private DataGridView BuildGrid()
        {
            var grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                GridColor = AppColors.BorderDivider,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AllowUserToOrderColumns = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 32,
                EnableHeadersVisualStyles = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                Font = AppFonts.Regular(9.2f)
            };
            grid.RowTemplate.Height = 32;
            grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.White,
                ForeColor = AppColors.MutedText,
                Font = AppFonts.Bold(8.5f),
                Alignment = DataGridViewContentAlignment.MiddleLeft,
                Padding = new Padding(6, 0, 0, 0)
            };
            grid.DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.White,
                SelectionBackColor = Color.White,
                SelectionForeColor = AppColors.BodyText,
                ForeColor = AppColors.BodyText,
                Padding = new Padding(6, 0, 0, 0)
            };
            // The tick column must stay at index 0, because the change handler, SetAllChecked and
            // GetSelectedRows all refer to it as column 0.
            grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Selected", HeaderText = string.Empty, FillWeight = 8 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "FileName", HeaderText = "File Name", FillWeight = 45, ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Size", HeaderText = "Size", FillWeight = 15, ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "LastModified", HeaderText = "Last Modified", FillWeight = 20, ReadOnly = true });

            grid.CellValueChanged += (_, e) =>
            {
                if (e.ColumnIndex == 0)
                {
                    UpdateSummary();
                }
            };
            // A checkbox cell raises CellValueChanged only after its edit is committed. Committing
            // as soon as the cell turns dirty updates the summary on the click itself, not when
            // focus leaves the cell.
            grid.CurrentCellDirtyStateChanged += (_, _) =>
            {
                if (grid.IsCurrentCellDirty)
                {
                    grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            };

            GridTheme.Apply(grid);
            return grid;
        }

        private void LoadFiles()
        {
            // Clearing first keeps rows from being duplicated when LoadFiles runs again after a
            // delete.
            _grid.Rows.Clear();
            var files = _cleanupService.GetLegacyFiles(_job);
            foreach (var file in files)
            {
                // The values follow the column order, and every row starts unticked.
                int rowIndex = _grid.Rows.Add(new object[] { false, file.FileName, DisplayFormatting.FormatSize(file.SizeBytes), file.LastWriteTime.ToString("yyyy-MM-dd HH:mm") });
                _grid.Rows[rowIndex].Tag = file;
            }
            UpdateSummary();
        }

        private void SetAllChecked(bool value)
        {
            foreach (DataGridViewRow row in _grid.Rows)
            {
                row.Cells[0].Value = value;
            }
            // Ends any cell edit still in progress so the grid shows the values just set before
            // the summary reads them.
            _grid.EndEdit();
            UpdateSummary();
        }

        private void UpdateSummary()
        {
            // Example: with three rows where two are ticked at 1000 and 2000 bytes, the label
            // reads "2 of 3 file(s) selected (" plus FormatSize(3000) plus ")". With no ticks, the
            // sum is 0.
            int totalCount = _grid.Rows.Count;
            var selectedRows = GetSelectedRows();
            long selectedSize = selectedRows.Sum(row => ((LegacyBackupFileInfo)row.Tag).SizeBytes);
            // An empty grid replaces the count line with a "none found" message.
            _summaryLabel.Text = totalCount == 0
                ? "No legacy-format files found for this job."
                : $"{selectedRows.Count} of {totalCount} file(s) selected ({DisplayFormatting.FormatSize(selectedSize)}).";
            _deleteButton.Enabled = selectedRows.Count > 0;
            // Both selection buttons are disabled when there are no rows.
            _selectAllButton.Enabled = totalCount > 0;
            _selectNoneButton.Enabled = totalCount > 0;
        }

        /// <summary>
        /// The type pattern makes a null or non-bool cell value count as not selected.
        /// </summary>
        private List<DataGridViewRow> GetSelectedRows()
        {
            return _grid.Rows.Cast<DataGridViewRow>()
                .Where(row => row.Cells[0].Value is bool confirmed && confirmed)
                .ToList();
        }

        private void OnDeleteSelectedClicked()
        {
            var selectedRows = GetSelectedRows();
            // Returns early as a guard, although the button is normally disabled in this state.
            if (selectedRows.Count == 0)
            {
                return;
            }
            // Button2 makes "No" the default, so pressing Enter does not delete anything. The last
            // sentence of the message changes when the job's mode is "RecycleBin".
            var result = MessageBox.Show(this,
                $"Delete {selectedRows.Count} selected legacy backup file(s) using this job's '{_job.RetentionDeletionMode}' "
                + "deletion mode? This cannot be undone from within the app"
                + (_job.RetentionDeletionMode == "RecycleBin" ? " (though the Recycle Bin can still restore them)." : "."),
                "Confirm Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (result != DialogResult.Yes)
            {
                return;
            }

            // The paths are read from the row Tags here, before LoadFiles clears the rows below.
            var pathsToDelete = selectedRows.Select(row => ((LegacyBackupFileInfo)row.Tag).FullPath).ToList();
            // The result reports the deleted file names and a separate Failures list, and both
            // counts are shown below.
            var cleanupResult = _cleanupService.DeleteSelected(_job, pathsToDelete);

            // Reload to reflect the new contents of the destination folder.
            LoadFiles();

            // Example: three removed and one failed gives "Removed 3 file(s). 1 file(s) could not
            // be removed:" followed by a blank line and each failure on its own line. The grid has
            // already been reloaded by this point.
            string summary = cleanupResult.Failures.Count == 0
                ? $"Removed {cleanupResult.DeletedFileNames.Count} file(s)."
                : $"Removed {cleanupResult.DeletedFileNames.Count} file(s). "
                  + $"{cleanupResult.Failures.Count} file(s) could not be removed:\n\n"
                  + string.Join("\n", cleanupResult.Failures);
            // The icon becomes a warning whenever at least one file failed.
            MessageBox.Show(this, summary, "Clean Up Legacy Backup Files", MessageBoxButtons.OK,
                cleanupResult.Failures.Count == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
    }
}
