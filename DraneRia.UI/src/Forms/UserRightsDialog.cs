/*
 * Builds a modal dialog that lists every screen and option pair from UserRightsCatalog as a grid
 * row with a Granted checkbox. A pair starts ticked when the repository holds it as granted for
 * this one user. The constructor lays out the intro text, the grid and the button bar, then calls
 * LoadRights once the three columns exist. Select All and Select None rewrite every Granted cell.
 * Save reads all rows back into UserRight records, hands the full list to SaveForUser and closes
 * with OK, while Cancel closes without writing anything.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;
using DraneRia.Core.Services;
using DraneRia.UI.Rendering;
using DraneRia.UI.Theme;

namespace DraneRia.UI.Forms
{
    /// <summary>
    /// Access Rights of one user: a checklist of every screen/option in UserRightsCatalog, ticked
    /// from the user's stored rights and saved back as the user's whole rights set.
    /// </summary>
    public sealed class UserRightsDialog : DorrarelDialog
    {
        /// <summary>
        /// The repository is read once when the dialog opens and written once on Save; _user
        /// supplies the UserId for both calls and the name shown in the title.
        /// </summary>
        private readonly IUserRightsRepository _userRightsRepository;
        private readonly User _user;
        /// <summary>
        /// Holds one row per catalog pair with columns Granted, Screen and Option; SetAllGranted
        /// and OnSaveClicked use these column names as cell keys.
        /// </summary>
        private readonly DataGridView _grid;

        public UserRightsDialog(IUserRightsRepository userRightsRepository, User user, LocalizationService localizationService)
        {
            _userRightsRepository = userRightsRepository;
            _user = user;

            Text = "Access Rights — " + user.Username;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(520, 690);
            BackColor = Color.White;
            Font = AppFonts.Regular(9.5f);

            // The built-in admin sentence is added only when UserAdminGuard recognises this user;
            // the checklist is built and saved the same way either way.
            var introLabel = new Label
            {
                Text = $"Tick the screens and actions '{user.Username}' may use. A screen appears once any of its options is ticked. "
                     + "Changes apply the next time this user signs in."
                     + (UserAdminGuard.IsBuiltInAdmin(user) ? " The built-in admin account always has every right." : string.Empty),
                Dock = DockStyle.Top,
                Height = 62,
                Padding = new Padding(16, 12, 16, 0),
                ForeColor = AppColors.MutedText,
                Font = AppFonts.Regular(9f)
            };

            var buttonFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 52,
                Padding = new Padding(16, 10, 16, 8),
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false
            };
            var saveButton = new Button
            {
                Text = localizationService.Get("Btn.Save", "Save"),
                AutoSize = true,
                FlatStyle = FlatStyle.Flat,
                BackColor = AppColors.Teal,
                ForeColor = Color.White,
                Font = AppFonts.Bold(9.5f)
            };
            saveButton.FlatAppearance.BorderSize = 0;
            ButtonTheme.ApplyHover(saveButton);
            // Save has no DialogResult of its own, so the dialog stays open until OnSaveClicked
            // has written the rights and set OK itself.
            saveButton.Click += (_, _) => OnSaveClicked();
            // Setting DialogResult on Cancel closes the modal dialog with Cancel, so SaveForUser
            // is never called.
            var cancelButton = new Button
            {
                Text = localizationService.Get("Btn.Cancel", "Cancel"),
                AutoSize = true,
                FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.Cancel
            };
            var selectAllButton = new Button { Text = "Select All", AutoSize = true, FlatStyle = FlatStyle.Flat };
            var selectNoneButton = new Button { Text = "Select None", AutoSize = true, FlatStyle = FlatStyle.Flat };
            // These only change the grid; nothing is stored until Save is clicked.
            selectAllButton.Click += (_, _) => SetAllGranted(true);
            selectNoneButton.Click += (_, _) => SetAllGranted(false);
            // Right-to-left flow: Save rightmost, then Cancel, Select None and Select All.
            buttonFlow.Controls.Add(saveButton);
            buttonFlow.Controls.Add(cancelButton);
            buttonFlow.Controls.Add(selectNoneButton);
            buttonFlow.Controls.Add(selectAllButton);
            // Enter triggers Save and Escape triggers Cancel.
            AcceptButton = saveButton;
            CancelButton = cancelButton;

            _grid = new DataGridView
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
            _grid.RowTemplate.Height = 30;
            _grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.White,
                ForeColor = AppColors.MutedText,
                Font = AppFonts.Bold(8.5f),
                Alignment = DataGridViewContentAlignment.MiddleLeft,
                Padding = new Padding(6, 0, 0, 0)
            };
            _grid.DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.White,
                ForeColor = AppColors.BodyText,
                Font = AppFonts.Regular(9.2f),
                Padding = new Padding(6, 0, 0, 0)
            };
            // Only Granted is editable; Screen and Option are read-only because OnSaveClicked
            // writes them back as the key of each right.
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Granted", HeaderText = "Granted", FillWeight = 18 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Screen", HeaderText = "Screen", FillWeight = 40, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Option", HeaderText = "Option", FillWeight = 42, ReadOnly = true });
            // A checkbox edit stays pending until committed; committing on the click keeps the
            // value the user sees and the value saved the same.
            _grid.CurrentCellDirtyStateChanged += (_, _) =>
            {
                if (_grid.IsCurrentCellDirty)
                {
                    _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            };
            GridTheme.Apply(_grid);

            Controls.Add(_grid);
            Controls.Add(buttonFlow);
            Controls.Add(introLabel);
            // Docking runs from the back of the z-order; the Fill grid goes in front so it takes
            // only the space the label and buttons leave.
            _grid.BringToFront();

            // Runs last, so the three columns exist when rows are added by position.
            LoadRights();
        }

        private void LoadRights()
        {
            // A pair without a stored row, or with IsGranted false, starts unticked.
            var granted = new HashSet<(string, string)>(_userRightsRepository.GetForUser(_user.UserId)
                .Where(r => r.IsGranted)
                .Select(r => (r.ScreenName, r.OptionName)));
            // Rows follow the catalog's own order, each screen's options in turn, so one screen
            // with two options yields two consecutive rows.
            foreach (var screen in UserRightsCatalog.ScreenOptions)
            {
                foreach (string option in screen.Value)
                {
                    // The values go to Granted, Screen and Option in column order; a stored pair
                    // that is not in the catalog gets no row.
                    _grid.Rows.Add(granted.Contains((screen.Key, option)), screen.Key, option);
                }
            }
        }

        private void SetAllGranted(bool value)
        {
            foreach (DataGridViewRow row in _grid.Rows)
            {
                // Every row is written, so Save then records this value for every catalog pair.
                row.Cells["Granted"].Value = value;
            }
            // Ends any edit still open on the current cell once every value has been set.
            _grid.EndEdit();
        }

        private void OnSaveClicked()
        {
            // Commits an edit still in progress, so the cell values read below match what the user
            // sees.
            _grid.EndEdit();
            // Every catalog pair is written, ticked or not, replacing the user's whole rights set.
            var rights = _grid.Rows.Cast<DataGridViewRow>().Select(row => new UserRight
            {
                UserId = _user.UserId,
                ScreenName = (string)row.Cells["Screen"].Value,
                OptionName = (string)row.Cells["Option"].Value,
                IsGranted = row.Cells["Granted"].Value is bool isGranted && isGranted
            }).ToList();
            // The list holds one right per grid row; a Granted cell whose value is not a bool true
            // is stored with IsGranted false.
            _userRightsRepository.SaveForUser(_user.UserId, rights);
            // OK reports that rights were written; UsersListView opens this dialog without
            // checking the result.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
