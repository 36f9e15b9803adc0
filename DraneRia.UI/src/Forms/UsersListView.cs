/*
 * Builds the Users and Rights page as a six-row table holding, in order: a title with a New User
 * button, three account-count cards, a filter bar, a bulk-action bar, the user grid and a pager
 * footer. Every load goes through IUsersListService: RefreshCounts fetches counts for the segment
 * buttons and cards, and LoadCurrentPage fetches one page for the current search, status, page
 * number and page size. Users ticked in the Select column are kept in _selectedUserIds across
 * pages and feed the bulk Delete. Row clicks, the painted Edit and Access Rights icons and New
 * User open UserAddEditDialog or UserRightsDialog after checking the signed-in user's rights in
 * CurrentUserSession. Saves and deletes reload the list and raise UsersChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;
using DraneRia.Core.Services;
using DraneRia.UI.Controls;
using DraneRia.UI.Rendering;
using DraneRia.UI.Theme;

namespace DraneRia.UI.Forms
{
    /// <summary>
    /// Users and Rights: lists the sign-in accounts with search, an All/Active/Inactive filter and
    /// paging; adds and edits them through UserAddEditDialog, deletes the selected ones and edits
    /// each one's access rights through UserRightsDialog. The buttons follow the signed-in user's
    /// Users rights.
    /// </summary>
    public sealed class UsersListView : UserControl
    {
        /// <summary>
        /// Grid row height; ActionButtonRects centres its 28 px icons within it, so at 48 px they
        /// sit 10 px below the cell top.
        /// </summary>
        private const int RowHeight = 48;
        /// <summary>
        /// Width of the fixed-size Actions column; OnCellMouseClick rebuilds the icon rectangles
        /// from this width, so it must match the column created in BuildGrid.
        /// </summary>
        private const int ActionsColWidth = 78;
        /// <summary>
        /// Height given to root row 3 while at least one user is selected; the row is 0 otherwise.
        /// </summary>
        private const int BulkBarHeight = 48;
        /// <summary>
        /// The five fixed rows sum to 334 px (86+124+58+0+66), so this minimum leaves the grid row
        /// at least 306 px, or 258 px while the bulk bar is open; below it the outer panel scrolls.
        /// </summary>
        private const int RootMinHeight = 640;

        private readonly IUserRepository _userRepository;
        private readonly IUsersListService _usersListService;
        private readonly IAppSettingsRepository _appSettingsRepository;
        private readonly IUserRightsRepository _userRightsRepository;
        private readonly CurrentUserSession _currentUserSession;
        private readonly LocalizationService _localizationService;

        private readonly TableLayoutPanel _root;
        /// <summary>
        /// Assigned inside BuildTitleRow, which the constructor runs before the line that sets
        /// Enabled; the other fields marked null! are likewise set by their builders before use.
        /// </summary>
        private Button _newUserButton = null!;
        private StatCard _totalCard = null!;
        private StatCard _activeCard = null!;
        private StatCard _inactiveCard = null!;
        private readonly TextBox _searchBox;
        private readonly Timer _searchDebounceTimer;
        /// <summary>
        /// One button per status filter, filled by BuildFilterBar; RefreshCounts looks up all three
        /// by key to set their text and colours.
        /// </summary>
        private readonly Dictionary<UsersListStatusFilter, Button> _segmentButtons = new Dictionary<UsersListStatusFilter, Button>();
        private readonly ComboBox _pageSizeCombo;
        private readonly Panel _bulkBarPanel;
        private Label _bulkSelectionLabel = null!;
        private Button _bulkDeleteButton = null!;
        private readonly DataGridView _grid;
        private readonly Label _emptyStateLabel;
        private readonly Label _showingLabel;
        private readonly Button _previousButton;
        private readonly Button _nextButton;
        /// <summary>
        /// Kept across reloads; the segment buttons change it only through OnFilterChanged, which
        /// also resets the page and the selection.
        /// </summary>
        private UsersListStatusFilter _statusFilter = UsersListStatusFilter.All;
        /// <summary>
        /// One-based; LoadCurrentPage overwrites it with the page the service actually returned.
        /// </summary>
        private int _currentPage = 1;
        // Selection is keyed by user id, so it survives paging; a filter change clears it.
        private readonly HashSet<int> _selectedUserIds = new HashSet<int>();

        /// <summary>
        /// Raised after a user is added, edited or deleted here, not after a rights change.
        /// </summary>
        public event EventHandler? UsersChanged;

        public UsersListView(
            IUserRepository userRepository,
            IUsersListService usersListService,
            IAppSettingsRepository appSettingsRepository,
            IUserRightsRepository userRightsRepository,
            CurrentUserSession currentUserSession,
            LocalizationService localizationService)
        {
            _userRepository = userRepository;
            _usersListService = usersListService;
            _appSettingsRepository = appSettingsRepository;
            _userRightsRepository = userRightsRepository;
            _currentUserSession = currentUserSession;
            _localizationService = localizationService;

            Dock = DockStyle.Fill;
            BackColor = AppColors.Workspace;

            _root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 6,
                BackColor = AppColors.Workspace,
                MinimumSize = new Size(0, RootMinHeight)
            };
            // Title, stat cards, filter bar, bulk bar (0 until users are selected), grid, footer.
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 86));
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 124));
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            // Starts closed; UpdateBulkBar sets this row's height.
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            // The grid row takes whatever height the fixed rows leave.
            _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));

            _root.Controls.Add(BuildTitleRow(), 0, 0);
            _root.Controls.Add(BuildStatCardsRow(), 0, 1);

            // Each keystroke restarts the 250 ms timer, so a search runs once typing pauses; the
            // Tick handler stops the timer first so it fires once per pause.
            _searchDebounceTimer = new Timer { Interval = 250 };
            _searchDebounceTimer.Tick += (_, _) => { _searchDebounceTimer.Stop(); OnFilterChanged(); };
            // Created before BuildFilterBar, which places it; the page-size combo below is made
            // early for the same reason.
            _searchBox = new TextBox { Font = AppFonts.Regular(9.5f), Width = 300 };
            _searchBox.SetPlaceholderText("Search username, full name or role");
            _searchBox.TextChanged += (_, _) => { _searchDebounceTimer.Stop(); _searchDebounceTimer.Start(); };

            _pageSizeCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = AppFonts.Regular(9.5f),
                Width = 66
            };
            foreach (int size in JobListPaging.PageSizeOptions)
            {
                _pageSizeCombo.Items.Add(size);
            }
            // The stored size is read through JobListPaging under the same key OnPageSizeChanged
            // writes; if no listed option matches, the index stays negative and the first option
            // is chosen below.
            _pageSizeCombo.SelectedItem = JobListPaging.Resolve(_appSettingsRepository.Get("JobListPageSize"));
            if (_pageSizeCombo.SelectedIndex < 0)
            {
                _pageSizeCombo.SelectedIndex = 0;
            }
            // Attached after the initial selection, so restoring the saved size writes nothing.
            _pageSizeCombo.SelectedIndexChanged += OnPageSizeChanged;
            _root.Controls.Add(BuildFilterBar(), 0, 2);

            _bulkBarPanel = BuildBulkBar();
            _root.Controls.Add(_bulkBarPanel, 0, 3);

            _grid = BuildGrid();
            _emptyStateLabel = new Label
            {
                Font = AppFonts.Regular(10f),
                ForeColor = AppColors.Ink50,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Visible = false
            };
            // The grid and the empty-state label share this host; LoadCurrentPage shows exactly
            // one of them.
            var gridHost = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = AppColors.Workspace,
                Padding = new Padding(28, 0, 28, 0)
            };
            gridHost.Controls.Add(_grid);
            gridHost.Controls.Add(_emptyStateLabel);
            _root.Controls.Add(gridHost, 0, 4);

            _showingLabel = new Label
            {
                Font = AppFonts.Regular(9f),
                ForeColor = AppColors.Ink50,
                AutoSize = true,
                BackColor = AppColors.Workspace,
                Dock = DockStyle.Left
            };
            _previousButton = MakeButton("Previous", primary: false);
            // Previous guards against going below page 1 itself; Next relies on being disabled on
            // the last page.
            _previousButton.Click += (_, _) => { if (_currentPage > 1) { _currentPage--; LoadCurrentPage(); } };
            _nextButton = MakeButton("Next", primary: false);
            _nextButton.Click += (_, _) => { _currentPage++; LoadCurrentPage(); };
            var pagerButtons = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Workspace,
                Dock = DockStyle.Right
            };
            pagerButtons.Controls.Add(_previousButton);
            pagerButtons.Controls.Add(_nextButton);
            var footer = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = AppColors.Workspace,
                Padding = new Padding(28, 10, 28, 10)
            };
            footer.Controls.Add(pagerButtons);
            footer.Controls.Add(_showingLabel);
            _root.Controls.Add(footer, 0, 5);

            // AutoScroll lets the page scroll when the view is shorter than the root's 640 px
            // minimum.
            var outerScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = AppColors.Workspace };
            outerScroll.Controls.Add(_root);
            Controls.Add(outerScroll);

            // Set only after the builders have created both buttons; the Edit and Access Rights
            // icons instead read the rights each time they are painted or clicked.
            _newUserButton.Enabled = CanAdd;
            _bulkDeleteButton.Enabled = CanDelete;
            // Runs last, once the segments, cards, grid and pager all exist.
            LoadUsers();
            // The timer is not among this view's controls, so it is disposed here together with
            // the view.
            Disposed += (_, _) => _searchDebounceTimer.Dispose();
        }

        /// <summary>
        /// Each right is read from the session on every use, so an action enabled at construction
        /// is still checked when it runs.
        /// </summary>
        private bool CanAdd => _currentUserSession.HasRight("Users", "Add");
        private bool CanEdit => _currentUserSession.HasRight("Users", "Edit");
        private bool CanDelete => _currentUserSession.HasRight("Users", "Delete");
        private bool CanEditRights => _currentUserSession.HasRight("Users", "User Rights");

        private Control BuildTitleRow()
        {
            var row = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = AppColors.Workspace,
                Padding = new Padding(28, 14, 28, 0)
            };
            var headings = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Workspace,
                Dock = DockStyle.Left
            };
            headings.Controls.Add(new Label
            {
                Text = _localizationService.Get("Heading.UsersAndRights", "Users and Rights"),
                Font = AppFonts.Bold(18f),
                ForeColor = AppColors.Ink,
                AutoSize = true,
                BackColor = AppColors.Workspace,
                Margin = new Padding(0, 0, 0, 3)
            });
            headings.Controls.Add(new Label
            {
                Text = "Accounts that sign in to Dorrarel, and the screens and actions each may use.",
                Font = AppFonts.Regular(9.5f),
                ForeColor = AppColors.Ink50,
                AutoSize = true,
                BackColor = AppColors.Workspace,
                Margin = Padding.Empty
            });

            var actions = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Workspace,
                Dock = DockStyle.Right
            };
            // Passing a glyph makes MakeButton pad the text and paint the plus icon at its left.
            _newUserButton = MakeButton("New User", primary: true, IconPainter.DrawPlus);
            _newUserButton.Click += (_, _) => OnAdd();
            actions.Controls.Add(_newUserButton);

            row.Controls.Add(actions);
            row.Controls.Add(headings);
            return row;
        }

        private Control BuildStatCardsRow()
        {
            var row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = AppColors.Workspace,
                Padding = new Padding(28, 0, 28, 12),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Percent, 33.33f),
                    new ColumnStyle(SizeType.Percent, 33.33f),
                    new ColumnStyle(SizeType.Percent, 33.34f)
                }
            };
            _totalCard = new StatCard("Total Users", "accounts") { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 7, 0) };
            _activeCard = new StatCard("Active", "can sign in") { Dock = DockStyle.Fill, Margin = new Padding(7, 0, 7, 0) };
            _inactiveCard = new StatCard("Inactive", "cannot sign in") { Dock = DockStyle.Fill, Margin = new Padding(7, 0, 0, 0) };
            row.Controls.Add(_totalCard, 0, 0);
            row.Controls.Add(_activeCard, 1, 0);
            row.Controls.Add(_inactiveCard, 2, 0);
            return row;
        }

        private Control BuildFilterBar()
        {
            var bar = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = AppColors.Workspace,
                Padding = new Padding(28, 2, 28, 10)
            };
            var leftFilters = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Workspace,
                Dock = DockStyle.Left
            };
            _searchBox.Margin = new Padding(0, 6, 22, 0);
            leftFilters.Controls.Add(_searchBox);

            var track = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.SegmentedControlTrack,
                Padding = new Padding(3),
                Margin = new Padding(0, 3, 0, 0)
            };
            // Fixed order All, Active, Inactive; the captions stay empty until RefreshCounts fills
            // in the counts.
            foreach (UsersListStatusFilter filter in new[] { UsersListStatusFilter.All, UsersListStatusFilter.Active, UsersListStatusFilter.Inactive })
            {
                var button = new Button
                {
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    FlatStyle = FlatStyle.Flat,
                    Font = AppFonts.SemiBold(9f),
                    Padding = new Padding(14, 7, 14, 7),
                    Margin = new Padding(2, 0, 2, 0),
                    Cursor = Cursors.Hand,
                    TabStop = false
                };
                button.FlatAppearance.BorderSize = 0;
                UsersListStatusFilter captured = filter;
                button.Click += (_, _) =>
                {
                    // Clicking the segment already chosen does nothing, so it neither clears the
                    // selection nor resets the page.
                    if (_statusFilter == captured) return;
                    _statusFilter = captured;
                    OnFilterChanged();
                };
                _segmentButtons[filter] = button;
                track.Controls.Add(button);
            }
            leftFilters.Controls.Add(track);

            var rightFilters = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Workspace,
                Dock = DockStyle.Right
            };
            rightFilters.Controls.Add(new Label
            {
                Text = "Show",
                Font = AppFonts.Regular(9f),
                ForeColor = AppColors.Ink35,
                AutoSize = true,
                BackColor = AppColors.Workspace,
                Margin = new Padding(0, 8, 8, 0)
            });
            _pageSizeCombo.Margin = new Padding(0, 5, 0, 0);
            rightFilters.Controls.Add(_pageSizeCombo);

            bar.Controls.Add(rightFilters);
            bar.Controls.Add(leftFilters);
            return bar;
        }

        /// <summary>
        /// The panel starts hidden; UpdateBulkBar shows it and opens its table row together.
        /// </summary>
        private Panel BuildBulkBar()
        {
            var panel = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = AppColors.TealTint,
                Padding = new Padding(28, 7, 28, 7),
                Visible = false
            };
            var flow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.TealTint,
                Dock = DockStyle.Left
            };
            _bulkSelectionLabel = new Label
            {
                Font = AppFonts.Bold(9.5f),
                ForeColor = AppColors.NoticeBarText,
                AutoSize = true,
                Margin = new Padding(0, 8, 16, 0)
            };
            flow.Controls.Add(_bulkSelectionLabel);
            _bulkDeleteButton = MakeButton("Delete", primary: false, IconPainter.DrawTrash);
            _bulkDeleteButton.ForeColor = AppColors.StatusFailedText;
            _bulkDeleteButton.Padding = new Padding(14, 2, 14, 2);
            _bulkDeleteButton.Click += (_, _) => OnBulkDelete();
            flow.Controls.Add(_bulkDeleteButton);

            var clearLink = new LinkLabel
            {
                Text = "Clear selection",
                Font = AppFonts.SemiBold(9f),
                LinkColor = AppColors.SidebarPillActiveText,
                AutoSize = true,
                Dock = DockStyle.Right,
                Padding = new Padding(0, 8, 0, 0)
            };
            // Only the current page reloads, which rewrites the Select cells from the now empty
            // set and closes the bar through UpdateBulkBar.
            clearLink.LinkClicked += (_, _) => { _selectedUserIds.Clear(); LoadCurrentPage(); };

            panel.Controls.Add(flow);
            panel.Controls.Add(clearLink);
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
                GridColor = AppColors.RowRule,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AllowUserToResizeColumns = false,
                AllowUserToOrderColumns = false,
                ReadOnly = true,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 40,
                EnableHeadersVisualStyles = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                Font = AppFonts.Regular(9.5f)
            };
            grid.RowTemplate.Height = RowHeight;
            grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = AppColors.Workspace,
                ForeColor = AppColors.Ink50,
                Font = AppFonts.Bold(8f),
                Alignment = DataGridViewContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0)
            };
            grid.DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.White,
                ForeColor = AppColors.Ink70,
                Font = AppFonts.Regular(9.5f),
                Padding = new Padding(8, 0, 0, 0),
                WrapMode = DataGridViewTriState.False
            };

            // The Select box and the Actions buttons are handled in CellMouseClick, so every column
            // stays read-only.
            grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Select", HeaderText = string.Empty, AutoSizeMode = DataGridViewAutoSizeColumnMode.None, Width = 40 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "No", HeaderText = "No", AutoSizeMode = DataGridViewAutoSizeColumnMode.None, Width = 50 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Username", HeaderText = "Username", FillWeight = 16 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "FullName", HeaderText = "Full Name", FillWeight = 22 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Role", HeaderText = "Role", FillWeight = 16 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status", HeaderText = "Status", FillWeight = 10 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Created", HeaderText = "Created", FillWeight = 13 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "LastLogin", HeaderText = "Last Login", FillWeight = 13 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Actions", HeaderText = "Actions", AutoSizeMode = DataGridViewAutoSizeColumnMode.None, Width = ActionsColWidth });
            grid.Columns["Username"].DefaultCellStyle.Font = AppFonts.Bold(9.5f);
            grid.Columns["No"].DefaultCellStyle.ForeColor = AppColors.Ink35;

            // Status and Actions cells are drawn in OnCellPainting; every other cell paints
            // normally.
            grid.CellPainting += OnCellPainting;
            // Mono's DataGridView reads the clicked row again after this event, so the action, which
            // reloads the rows, runs once the click has finished.
            grid.CellMouseClick += (s, e) => BeginInvoke(new Action(() => OnCellMouseClick(s, e)));
            GridTheme.Apply(grid);
            return grid;
        }

        /// <summary>
        /// Primary buttons are teal with bold white text and no border; others are white with a 1
        /// px border. With a glyph, three leading spaces and right alignment leave room for a 13 px
        /// icon painted at Padding.Left - 2 and centred vertically, e.g. at x = 12 for the
        /// secondary padding of 14.
        /// </summary>
        private static Button MakeButton(string text, bool primary, Action<Graphics, Rectangle, Color>? glyph = null)
        {
            var button = new Button
            {
                Text = glyph is null ? text : "   " + text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? AppColors.Teal : Color.White,
                ForeColor = primary ? Color.White : AppColors.Ink,
                Font = primary ? AppFonts.Bold(9.5f) : AppFonts.SemiBold(9f),
                Padding = primary ? new Padding(16, 8, 16, 8) : new Padding(14, 6, 14, 6),
                Margin = new Padding(8, 0, 0, 0),
                TextAlign = glyph is null ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleRight,
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderSize = primary ? 0 : 1;
            button.FlatAppearance.BorderColor = AppColors.SecondaryButtonBorder;
            ButtonTheme.ApplyHover(button);
            if (glyph != null)
            {
                button.Paint += (_, e) =>
                {
                    var r = new Rectangle(button.Padding.Left - 2, (button.Height - 13) / 2, 13, 13);
                    // The icon colour is read on each paint: grey while the button is disabled,
                    // the button's text colour otherwise.
                    glyph(e.Graphics, r, !button.Enabled ? AppColors.Ink35 : button.ForeColor);
                };
            }
            return button;
        }

        /// <summary>
        /// Public so the host can refresh the list; it reloads the counts and the current page
        /// without resetting the page or the selection.
        /// </summary>
        public void LoadUsers()
        {
            RefreshCounts();
            LoadCurrentPage();
        }

        private void OnFilterChanged()
        {
            // A filter change returns to page 1 and drops the selection, so Delete never touches
            // users the filter hides.
            _selectedUserIds.Clear();
            _currentPage = 1;
            // LoadUsers also runs RefreshCounts, which repaints the segment colours for the new
            // _statusFilter.
            LoadUsers();
        }

        private void OnPageSizeChanged(object? sender, EventArgs e)
        {
            // Only an int selection is saved. The page resets to 1 because the old page number no
            // longer fits the new size, and since counts do not change only the page reloads.
            if (_pageSizeCombo.SelectedItem is int size)
            {
                _appSettingsRepository.Set("JobListPageSize", size.ToString());
            }
            _currentPage = 1;
            LoadCurrentPage();
        }

        /// <summary>
        /// Falls back to JobListPaging.DefaultPageSize when the combo holds no int.
        /// </summary>
        private int SelectedPageSize => _pageSizeCombo.SelectedItem is int size ? size : JobListPaging.DefaultPageSize;

        private void RefreshCounts()
        {
            // The segments count what the search matches; the cards count every account.
            UsersListCounts counts = _usersListService.GetCounts(_searchBox.Text);
            // The captions carry the counts; the loop below colours the segment that matches
            // _statusFilter.
            _segmentButtons[UsersListStatusFilter.All].Text = $"All {counts.All}";
            _segmentButtons[UsersListStatusFilter.Active].Text = $"Active {counts.Active}";
            _segmentButtons[UsersListStatusFilter.Inactive].Text = $"Inactive {counts.Inactive}";
            foreach (var pair in _segmentButtons)
            {
                bool isActive = pair.Key == _statusFilter;
                // Hover keeps the chosen segment teal, so it does not change colour under the
                // mouse.
                pair.Value.BackColor = isActive ? AppColors.Teal : AppColors.SegmentedControlTrack;
                pair.Value.ForeColor = isActive ? Color.White : AppColors.Ink50;
                pair.Value.FlatAppearance.MouseOverBackColor = isActive ? AppColors.Teal : AppColors.SegmentedControlHover;
            }

            // The cards pass null rather than the search text, so they do not change while the
            // user types.
            UsersListCounts totals = _usersListService.GetCounts(null!);
            _totalCard.SetValue(totals.All.ToString(), AppColors.Ink);
            _activeCard.SetValue(totals.Active.ToString(), AppColors.StatusSuccessText);
            _inactiveCard.SetValue(totals.Inactive.ToString(), AppColors.Ink50);
        }

        private void LoadCurrentPage()
        {
            // The query combines all four view settings, so a change to any of them needs a new
            // call here.
            UsersListPage page = _usersListService.GetPage(new UsersListQuery
            {
                Search = _searchBox.Text,
                Status = _statusFilter,
                Page = _currentPage,
                PageSize = SelectedPageSize
            });
            // The service clamps a page past the end, so the pager follows its answer.
            _currentPage = page.Page;

            // Rows are rebuilt on every load; each Select tick comes from _selectedUserIds, so
            // ticks reappear when the user returns to a page.
            _grid.Rows.Clear();
            foreach (UsersListRow row in page.Rows)
            {
                // Values follow column order and end with an empty Actions cell that
                // OnCellPainting draws over.
                int index = _grid.Rows.Add(
                    _selectedUserIds.Contains(row.UserId),
                    row.RowNumber,
                    row.Username,
                    row.FullName,
                    row.Role,
                    row.IsActive ? "Active" : "Inactive",
                    row.CreatedDate.ToString("yyyy-MM-dd HH:mm"),
                    row.LastLoginDate?.ToString("yyyy-MM-dd HH:mm") ?? "Never",
                    string.Empty);
                // The Tag carries the row's data to painting and clicks; rows without it are
                // ignored there.
                _grid.Rows[index].Tag = row;
            }

            // Example: page 3 at 25 per page with 60 users gives from 51 and to min(75, 60) = 60,
            // shown as Showing 51–60 of 60 users.
            int from = page.TotalCount == 0 ? 0 : (page.Page - 1) * page.PageSize + 1;
            int to = Math.Min(page.Page * page.PageSize, page.TotalCount);
            _showingLabel.Text = page.TotalCount == 0
                ? "No users"
                : $"Showing {from}–{to} of {page.TotalCount} user{(page.TotalCount == 1 ? "" : "s")}";
            _previousButton.Enabled = page.Page > 1;
            // Next is disabled on the last page, so its click handler never checks the upper
            // bound.
            _nextButton.Enabled = page.Page < page.TotalPages;

            _grid.Visible = page.Rows.Count > 0;
            _emptyStateLabel.Text = "No users match this filter.";
            _emptyStateLabel.Visible = page.Rows.Count == 0;
            // Called on every load, since a cleared selection must also close the bar.
            UpdateBulkBar();
            // Removes any row highlight left after refilling; ticking is done in the Select
            // column, not by row selection.
            _grid.ClearSelection();
        }

        private void UpdateBulkBar()
        {
            int count = _selectedUserIds.Count;
            // The bar sits in an Absolute row, so the row itself is opened and closed.
            _root.RowStyles[3].Height = count > 0 ? BulkBarHeight : 0;
            _bulkBarPanel.Visible = count > 0;
            _bulkSelectionLabel.Text = $"{count} user{(count == 1 ? "" : "s")} selected";
        }

        /// <summary>Two 28 px buttons, 5 px apart: Edit (pencil) and Access Rights (lock).</summary>
        private static Rectangle[] ActionButtonRects(Rectangle cellBounds)
        {
            const int size = 28;
            // Example for a 48 px row with the cell at left 0: top is 10, the Edit box spans x
            // 4–31 and the rights box x 37–64, leaving 13 px of the 78 px column.
            int top = cellBounds.Top + (cellBounds.Height - size) / 2;
            return new[]
            {
                new Rectangle(cellBounds.Left + 4, top, size, size),
                new Rectangle(cellBounds.Left + 37, top, size, size)
            };
        }

        private void OnCellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
        {
            // Headers and rows without a UsersListRow tag keep the default painting.
            if (e.RowIndex < 0 || e.Graphics is null || e.CellStyle is null || _grid.Rows[e.RowIndex].Tag is not UsersListRow row)
            {
                return;
            }
            string column = _grid.Columns[e.ColumnIndex].Name;
            // The cell still holds Active or Inactive as text, but setting Handled keeps that text
            // from being drawn over the badge.
            if (column == "Status")
            {
                e.PaintBackground(e.CellBounds, true);
                if (row.IsActive)
                    BadgePainter.Paint(e.Graphics, e.CellBounds, "Active", AppColors.StatusSuccessBackground, AppColors.StatusSuccessText, e.CellStyle.Font);
                else
                    BadgePainter.Paint(e.Graphics, e.CellBounds, "Inactive", AppColors.StatusInactiveBackground, AppColors.StatusInactiveText, e.CellStyle.Font);
                e.Handled = true;
            }
            else if (column == "Actions")
            {
                e.PaintBackground(e.CellBounds, true);
                Rectangle[] rects = ActionButtonRects(e.CellBounds);
                DrawIconButton(e.Graphics, rects[0], CanEdit, IconPainter.DrawPencil);
                // Icons are drawn grey when the signed-in user lacks the right, but a click still
                // reaches the permission checks in the open methods.
                DrawIconButton(e.Graphics, rects[1], CanEditRights, IconPainter.DrawLock);
                e.Handled = true;
            }
        }

        private static void DrawIconButton(Graphics g, Rectangle rect, bool enabled, Action<Graphics, Rectangle, Color> glyph)
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The rounded box is filled white and then outlined; the glyph gets the box shrunk by
            // 7 px on each side, 14 by 14 for a 28 px box.
            using var path = GraphicsPathHelpers.RoundedRect(rect, 4);
            using var border = new Pen(AppColors.RowActionButtonBorder, 1f);
            using var fill = new SolidBrush(Color.White);
            g.FillPath(fill, path);
            g.DrawPath(border, path);
            glyph(g, Rectangle.Inflate(rect, -7, -7), enabled ? AppColors.Ink50 : AppColors.StateDotInactive);
        }

        private void OnCellMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
        {
            // Header clicks and rows without a tag do nothing; this runs through BeginInvoke,
            // after the click event has finished.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || _grid.Rows[e.RowIndex].Tag is not UsersListRow row)
            {
                return;
            }
            string column = _grid.Columns[e.ColumnIndex].Name;
            if (column == "Select")
            {
                // Remove returns false when the id was not selected, so one click toggles it
                // either way.
                if (!_selectedUserIds.Remove(row.UserId))
                {
                    _selectedUserIds.Add(row.UserId);
                }
                // The column is read-only, so the tick is written here from the set.
                _grid.Rows[e.RowIndex].Cells["Select"].Value = _selectedUserIds.Contains(row.UserId);
                UpdateBulkBar();
                return;
            }
            if (column == "Actions")
            {
                // The click location is relative to the cell, so the rectangles are rebuilt from
                // a cell at 0,0.
                Rectangle[] rects = ActionButtonRects(new Rectangle(0, 0, ActionsColWidth, _grid.Rows[e.RowIndex].Height));
                // A click between or beside the two boxes does nothing.
                if (rects[0].Contains(e.Location)) OpenEditDialogFor(row.UserId);
                else if (rects[1].Contains(e.Location)) OpenRightsDialogFor(row.UserId);
                return;
            }
            // A click on any other column opens the user for editing.
            OpenEditDialogFor(row.UserId);
        }

        private void OnAdd()
        {
            // Checked again here because rights are read from the session each time.
            if (!CanAdd)
            {
                ShowInfo("You don't have permission to add users.");
                return;
            }
            ShowUserDialog(null);
        }

        private void OpenEditDialogFor(int userId)
        {
            if (!CanEdit)
            {
                ShowInfo("You don't have permission to edit users.");
                return;
            }
            // The dialog edits the instance it is given, so it gets a fresh copy from the repository.
            User? user = _userRepository.GetById(userId);
            // The user may have been deleted since the page loaded; then nothing opens.
            if (user is null)
            {
                return;
            }
            ShowUserDialog(user);
        }

        /// <summary>Adds a user (null) or edits the one given; the list reloads after a save.</summary>
        private void ShowUserDialog(User? user)
        {
            using var dialog = new UserAddEditDialog(_userRepository, user!, _localizationService);
            // Only OK reloads the list and raises UsersChanged; any other result leaves the list
            // as it is.
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                LoadUsers();
                UsersChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void OpenRightsDialogFor(int userId)
        {
            if (!CanEditRights)
            {
                ShowInfo("You don't have permission to change user rights.");
                return;
            }
            User? user = _userRepository.GetById(userId);
            if (user is null)
            {
                return;
            }
            using var dialog = new UserRightsDialog(_userRightsRepository, user, _localizationService);
            // Rights are not shown in the list, so nothing reloads afterwards.
            dialog.ShowDialog(this);
        }

        private void OnBulkDelete()
        {
            if (!CanDelete)
            {
                ShowInfo("You don't have permission to delete users.");
                return;
            }
            // Ids whose user no longer exists are dropped, so the confirmation counts only users
            // still stored.
            var selected = _selectedUserIds
                .Select(id => _userRepository.GetById(id))
                .Where(u => u is not null)
                .Select(u => u!)
                .ToList();
            // editable holds the users to delete, and excludedAdmin tells whether the built-in
            // admin was among the selection and left out.
            var (editable, excludedAdmin) = UserAdminGuard.PartitionExcludingBuiltInAdmin(selected);
            string adminNote = excludedAdmin ? "\n\nThe built-in admin account is skipped: it cannot be deleted." : string.Empty;
            // With nothing left to delete, the message says why and the selection is kept.
            if (editable.Count == 0)
            {
                ShowInfo(excludedAdmin ? "The built-in admin account cannot be deleted." : "The selected users no longer exist.");
                return;
            }

            // Example: 20 deletable users list the first 15 names and end with …and 5 more.
            string preview = string.Join("\n", editable.Take(15).Select(u => "  • " + u.Username));
            if (editable.Count > 15)
            {
                preview += $"\n  • …and {editable.Count - 15} more";
            }
            if (MessageBox.Show(this, $"Delete {editable.Count} user(s)? This cannot be undone.\n\n{preview}{adminNote}",
                "Confirm Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }

            foreach (User user in editable)
            {
                // The rights go with the user: a later account can be given the same UserId, and
                // must not inherit them.
                _userRightsRepository.SaveForUser(user.UserId, Array.Empty<UserRight>());
                _userRepository.Delete(user.UserId);
            }

            // Clearing the selection before the reload lets UpdateBulkBar close the bar, and no
            // deleted id stays selected.
            _selectedUserIds.Clear();
            LoadUsers();
            UsersChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Shown without an owner window.
        /// </summary>
        private static void ShowInfo(string message)
        {
            MessageBox.Show(message, "DORRAREL", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
