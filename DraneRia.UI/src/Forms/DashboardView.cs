/*
 * Builds a WinForms dashboard that shows four statistic cards and a searchable, paged grid of
 * backup jobs, and raises events so the host can create, restore, open or run jobs. RefreshData
 * pulls the summary figures from the dashboard service and then calls ReloadJobListPage, which
 * queries one page using the current page number, page size and search text, and refills the grid.
 * A one-second poll timer reads the scheduler's in-progress map: it repaints progress bars while
 * any job is tracked and runs a full refresh when a tracked job drops out of the map. A click
 * timer tells a single click (open a job) from a double click (run a job).
 */
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;
using DraneRia.Core.Services;
using DraneRia.UI.Controls;
using DraneRia.UI.Rendering;
using DraneRia.UI.Theme;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;

namespace DraneRia.UI.Forms
{
    /// <summary>
    /// Dashboard view listing configured backup jobs and, once any
    /// job has run, the dashboard statistic cards.
    /// </summary>
    public sealed class DashboardView : UserControl
    {
        /// <summary>
        /// Collaborators supplied by the host: the dashboard service provides every figure and row
        /// shown, the scheduler provides live progress, and the settings repository persists the
        /// chosen page size.
        /// </summary>
        private readonly IDashboardService _dashboardService;
        private readonly JobSchedulerService _jobSchedulerService;
        private readonly LocalizationService _localizationService;
        private readonly IAppSettingsRepository _appSettingsRepository;

        // Job list
        private readonly Label _jobCountLabel;
        private readonly ComboBox _pageSizeCombo;
        private readonly TextBox _searchBox;
        private readonly Timer _searchDebounceTimer;
        private readonly DataGridView _jobListGrid;
        private readonly TableLayoutPanel _emptyStatePanel;
        private readonly Label _emptyStateTitleLabel;
        private readonly Label _emptyStateSubtitleLabel;
        private readonly Button _emptyStateNewJobButton;
        private readonly Label _showingLabel;
        private readonly Button _previousButton;
        private readonly Button _nextButton;
        private readonly Timer _progressPollTimer;
        /// <summary>
        /// One-based page number sent to the service; ReloadJobListPage overwrites it with the page
        /// the service reports back.
        /// </summary>
        private int _currentPage = 1;
        /// <summary>
        /// Increases by one on every poll tick and is passed to the progress painter, so the bars
        /// change between repaints even when the percentage does not.
        /// </summary>
        private int _progressAnimationTick;
        private readonly Timer _clickTimer;
        /// <summary>
        /// Job whose single click is waiting for the click timer; a double click clears it so the
        /// open is never raised.
        /// </summary>
        private int? _pendingClickJobId;
        /// <summary>
        /// Total job count from the last RefreshData, ignoring the search filter, so the empty
        /// state can tell "no jobs at all" apart from "no matches".
        /// </summary>
        private int _totalJobsAllUnfiltered;

        // Stat-card row
        private readonly StatCard _totalJobsCard;
        private readonly StatCard _successRateCard;
        private readonly StatCard _failedCard;
        private readonly StatCard _protectedDataCard;
        private readonly Label _metaLabel;
        private DateTime _lastRefreshedAt;

        /// <summary>
        /// These paddings are used both on the cards panel and in the cards row height, so changing
        /// one keeps the row tall enough for the cards.
        /// </summary>
        private const int CardsPanelTopPadding = 24;
        private const int CardsPanelBottomPadding = 16;
        /// <summary>
        /// Placeholder for missing values; the cell painter leaves cells holding it with default
        /// drawing instead of a badge.
        /// </summary>
        private const string EmDash = "—";

        /// <summary>
        /// Raised by both the header button and the empty-state button.
        /// </summary>
        public event EventHandler? NewBackupJobRequested;
        public event EventHandler? RestoreFilesRequested;
        /// <summary>
        /// Raised for a single click on a row, after the double-click window has passed without a
        /// second click.
        /// </summary>
        public event EventHandler<int>? JobOpenRequested;
        /// <summary>
        /// Raised for a double click on a row, which cancels the pending single-click open.
        /// </summary>
        public event EventHandler<int>? JobRunRequested;

        public DashboardView(
            IDashboardService dashboardService,
            JobSchedulerService jobSchedulerService,
            LocalizationService localizationService,
            IAppSettingsRepository appSettingsRepository)
        {
            _dashboardService = dashboardService;
            _jobSchedulerService = jobSchedulerService;
            _localizationService = localizationService;
            _appSettingsRepository = appSettingsRepository;

            // Fills the parent, and the whole layout sits inside an auto-scrolling host added at
            // the end of the constructor.
            Dock = DockStyle.Fill;
            BackColor = AppColors.Workspace;

            // ===== Header Panel =====
            var headerPanel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Workspace,
                Dock = DockStyle.Left,
                Margin = Padding.Empty
            };
            // Header text comes from localization with an English fallback; the buttons and card
            // captions below use fixed text.
            var headerLabel = new Label
            {
                Text = _localizationService.Get("Sidebar.Dashboard", "Dashboard"),
                Font = AppFonts.Bold(18f),
                ForeColor = AppColors.Ink,
                AutoSize = true,
                BackColor = AppColors.Workspace,
                Margin = new Padding(0, 0, 0, 3)
            };
            headerPanel.Controls.Add(headerLabel);
            _metaLabel = new Label
            {
                Font = AppFonts.Regular(9.5f),
                ForeColor = AppColors.Ink50,
                AutoSize = true,
                BackColor = AppColors.Workspace,
                Margin = Padding.Empty
            };
            headerPanel.Controls.Add(_metaLabel);

            var quickActionsPanel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Workspace,
                Dock = DockStyle.Right
            };
            // Both quick actions only raise events; creating or restoring is left to whoever
            // subscribes.
            var restoreFilesButton = MakeSecondaryButton("Restore Files");
            restoreFilesButton.Click += (_, _) => RestoreFilesRequested?.Invoke(this, EventArgs.Empty);
            var newBackupJobButton = MakePrimaryButton("New Backup Job");
            newBackupJobButton.Click += (_, _) => NewBackupJobRequested?.Invoke(this, EventArgs.Empty);
            quickActionsPanel.Controls.Add(restoreFilesButton);
            quickActionsPanel.Controls.Add(newBackupJobButton);

            var headerBar = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = AppColors.Workspace,
                Padding = new Padding(32, 14, 32, 0)
            };
            // The actions dock right and the title block docks left, so they sit at opposite ends
            // of the bar.
            headerBar.Controls.Add(quickActionsPanel);
            headerBar.Controls.Add(headerPanel);

            // ===== Stat Cards =====
            var cardsPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
                Padding = new Padding(32, CardsPanelTopPadding, 32, CardsPanelBottomPadding),
                BackColor = AppColors.Workspace,
            };
            // A single full-height row with four 25% columns gives the cards equal widths; the
            // outer cards have margin only on their inner side, so the gaps stay even.
            cardsPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            for (var i = 0; i < 4; i++)
            {
                cardsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            }
            _totalJobsCard = new StatCard("Total Jobs", "configured") { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 8, 0) };
            _successRateCard = new StatCard("Success Rate", "last 24h") { Dock = DockStyle.Fill, Margin = new Padding(8, 0, 8, 0) };
            // The Failed and Protected Data subtitles start empty and are filled by RefreshData.
            _failedCard = new StatCard("Failed", string.Empty) { Dock = DockStyle.Fill, Margin = new Padding(8, 0, 8, 0) };
            _protectedDataCard = new StatCard("Protected Data", string.Empty) { Dock = DockStyle.Fill, Margin = new Padding(8, 0, 0, 0) };
            cardsPanel.Controls.Add(_totalJobsCard, 0, 0);
            cardsPanel.Controls.Add(_successRateCard, 1, 0);
            cardsPanel.Controls.Add(_failedCard, 2, 0);
            cardsPanel.Controls.Add(_protectedDataCard, 3, 0);

            // ===== Job List Grid =====
            _jobCountLabel = new Label
            {
                Font = AppFonts.Regular(9.5f),
                ForeColor = AppColors.Ink35,
                AutoSize = true,
                BackColor = AppColors.Workspace,
                Margin = new Padding(9, 2, 0, 0)
            };
            var jobListHeading = new Label
            {
                Text = _localizationService.Get("Heading.JobList", "Job List"),
                Font = AppFonts.Bold(11.5f),
                ForeColor = AppColors.Ink,
                AutoSize = true,
                BackColor = AppColors.Workspace,
                Margin = Padding.Empty
            };
            var pageSizeLabel = new Label
            {
                Text = "Show",
                Font = AppFonts.Regular(9f),
                ForeColor = AppColors.Ink35,
                AutoSize = true,
                BackColor = AppColors.Workspace,
                Margin = new Padding(16, 3, 6, 0)
            };
            // DropDownList lets the user pick only the listed sizes, never type one.
            _pageSizeCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = AppFonts.Regular(9.5f),
                Width = 62,
                Margin = new Padding(0, 0, 0, 0)
            };
            foreach (var option in JobListPaging.PageSizeOptions)
            {
                _pageSizeCombo.Items.Add(option);
            }
            // Resolves the stored setting to a page size; if the result is not among the items,
            // SelectedIndex stays -1 and the first option is used instead.
            _pageSizeCombo.SelectedItem = JobListPaging.Resolve(_appSettingsRepository.Get("JobListPageSize"));
            if (_pageSizeCombo.SelectedIndex < 0)
            {
                _pageSizeCombo.SelectedIndex = 0;
            }
            // Subscribed only after the initial selection, so setting the default neither writes
            // the setting back nor reloads before the grid and search box exist.
            _pageSizeCombo.SelectedIndexChanged += OnPageSizeChanged;

            var jobListTitlePanel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Workspace,
                Dock = DockStyle.Left
            };
            jobListTitlePanel.Controls.Add(jobListHeading);
            jobListTitlePanel.Controls.Add(_jobCountLabel);
            jobListTitlePanel.Controls.Add(pageSizeLabel);
            jobListTitlePanel.Controls.Add(_pageSizeCombo);

            // Debounce for search: each keystroke restarts the timer, and only 250 ms of quiet
            // triggers a reload. Typing three letters quickly therefore causes one query, not
            // three.
            _searchDebounceTimer = new Timer { Interval = 250 };
            _searchDebounceTimer.Tick += (_, _) =>
            {
                _searchDebounceTimer.Stop();
                // A new search always starts from page 1, because the old page number may not
                // exist in the filtered result.
                _currentPage = 1;
                ReloadJobListPage();
            };
            _searchBox = new TextBox { Font = AppFonts.Regular(9.5f), Width = 220, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            _searchBox.SetPlaceholderText("Search jobs");
            _searchBox.TextChanged += (_, _) =>
            {
                _searchDebounceTimer.Stop();
                _searchDebounceTimer.Start();
            };
            // The search box is placed by hand at the right edge of a fixed-width panel, 232 - 220
            // = 12 px from its left side and 4 px down.
            var searchPanel = new Panel { Dock = DockStyle.Right, Width = 232, BackColor = AppColors.Workspace };
            searchPanel.Controls.Add(_searchBox);
            _searchBox.Location = new Point(searchPanel.Width - _searchBox.Width, 4);

            var headerBand = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = AppColors.Workspace,
                Padding = new Padding(32, 0, 32, 8)
            };
            headerBand.Controls.Add(searchPanel);
            headerBand.Controls.Add(jobListTitlePanel);

            // The grid and the empty-state panel both fill the same wrapper; UpdateEmptyState
            // shows exactly one of them at a time.
            _jobListGrid = BuildJobListGrid();

            _emptyStateNewJobButton = MakePrimaryButton("New Backup Job");
            _emptyStateNewJobButton.Anchor = AnchorStyles.None;
            _emptyStateNewJobButton.Margin = new Padding(0, 14, 0, 0);
            // Same event as the header button, so both entry points behave the same.
            _emptyStateNewJobButton.Click += (_, _) => NewBackupJobRequested?.Invoke(this, EventArgs.Empty);
            _emptyStateTitleLabel = new Label
            {
                Font = AppFonts.Bold(11.5f),
                ForeColor = AppColors.Ink,
                AutoSize = true,
                Anchor = AnchorStyles.None,
                Margin = new Padding(0, 0, 0, 6),
                TextAlign = ContentAlignment.MiddleCenter
            };
            _emptyStateSubtitleLabel = new Label
            {
                Font = AppFonts.Regular(9.5f),
                ForeColor = AppColors.Ink50,
                AutoSize = true,
                Anchor = AnchorStyles.None,
                Margin = Padding.Empty,
                TextAlign = ContentAlignment.MiddleCenter
            };
            var emptyStateContent = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Anchor = AnchorStyles.None,
                BackColor = Color.White
            };
            emptyStateContent.Controls.Add(_emptyStateTitleLabel);
            emptyStateContent.Controls.Add(_emptyStateSubtitleLabel);
            emptyStateContent.Controls.Add(_emptyStateNewJobButton);
            // Two 50% rows around an auto-sized middle row center the message block vertically;
            // the block's anchor of None centers it horizontally.
            _emptyStatePanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = Color.White,
                Visible = false
            };
            _emptyStatePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            _emptyStatePanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _emptyStatePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            _emptyStatePanel.Controls.Add(emptyStateContent, 0, 1);

            var tablePanelWrap = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = AppColors.Workspace,
                Padding = new Padding(32, 0, 32, 0)
            };
            tablePanelWrap.Controls.Add(_jobListGrid);
            tablePanelWrap.Controls.Add(_emptyStatePanel);

            // ===== Pagination controls =====
            _showingLabel = new Label
            {
                Font = AppFonts.Regular(9f),
                ForeColor = AppColors.Ink35,
                AutoSize = true,
                BackColor = AppColors.Workspace,
                Dock = DockStyle.Left,
                Margin = Padding.Empty
            };
            _previousButton = MakeSecondaryButton("Previous");
            _previousButton.Click += (_, _) =>
            {
                // Guarded so the page never goes below 1, although the button is also disabled on
                // the first page.
                if (_currentPage > 1)
                {
                    _currentPage--;
                    ReloadJobListPage();
                }
            };
            _nextButton = MakeSecondaryButton("Next");
            _nextButton.Click += (_, _) =>
            {
                // No upper check here; ReloadJobListPage disables Next on the last page, and the
                // page the service returns replaces this value.
                _currentPage++;
                ReloadJobListPage();
            };
            var paginationControls = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Workspace,
                Dock = DockStyle.Right
            };
            paginationControls.Controls.Add(_previousButton);
            paginationControls.Controls.Add(_nextButton);

            var paginationBar = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = AppColors.Workspace,
                Padding = new Padding(32, 13, 32, 13)
            };
            paginationBar.Controls.Add(paginationControls);
            paginationBar.Controls.Add(_showingLabel);

            // Runs before the cards are measured, so each card already holds its value and
            // subtitle when its height is read.
            RefreshData();

            // Size the stat cards' area to fit the tallest card.
            var cardHeight = new[]
            {
                _totalJobsCard.GetPreferredCardHeight(),
                _successRateCard.GetPreferredCardHeight(),
                _failedCard.GetPreferredCardHeight(),
                _protectedDataCard.GetPreferredCardHeight()
            }.Max();
            // For example, a tallest card of 100 px gives 100 + 24 + 16 = 140 px for the cards
            // row.
            var cardsRowHeight = cardHeight + CardsPanelTopPadding + CardsPanelBottomPadding;

            // ===== Layout Container =====
            var layoutContainer = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                BackColor = AppColors.Workspace,
                MinimumSize = new Size(0, 84 + cardsRowHeight + 46 + 220 + 60)
            };
            layoutContainer.RowStyles.Add(new RowStyle(SizeType.Absolute, 84f));
            layoutContainer.RowStyles.Add(new RowStyle(SizeType.Absolute, cardsRowHeight));
            layoutContainer.RowStyles.Add(new RowStyle(SizeType.Absolute, 46f));
            // Only the grid row is percent-sized, so it takes all the height left after the fixed
            // header, cards, band and pagination rows.
            layoutContainer.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layoutContainer.RowStyles.Add(new RowStyle(SizeType.Absolute, 60f));
            layoutContainer.Controls.Add(headerBar, 0, 0);
            layoutContainer.Controls.Add(cardsPanel, 0, 1);
            layoutContainer.Controls.Add(headerBand, 0, 2);
            layoutContainer.Controls.Add(tablePanelWrap, 0, 3);
            layoutContainer.Controls.Add(paginationBar, 0, 4);

            var scrollHost = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = AppColors.Workspace
            };
            scrollHost.Controls.Add(layoutContainer);
            Controls.Add(scrollHost);

            // Polls once a second for the whole life of the view; it is stopped only by disposal.
            _progressPollTimer = new Timer { Interval = 1000 };
            _progressPollTimer.Tick += (_, _) => OnProgressPollTick();
            _progressPollTimer.Start();

            // Waits past the system double-click time, with at least 250 ms. With a 500 ms system
            // setting the interval is 550 ms; with 150 ms it is 250 ms.
            _clickTimer = new Timer { Interval = Math.Max(250, SystemInformation.DoubleClickTime + 50) };
            _clickTimer.Tick += (_, _) =>
            {
                _clickTimer.Stop();
                // The pending id is cleared before the event is raised, so one click opens a job
                // at most once.
                var pending = _pendingClickJobId;
                _pendingClickJobId = null;
                if (pending is int jobId)
                {
                    JobOpenRequested?.Invoke(this, jobId);
                }
            };

            // The three timers are not in the control tree, so they are disposed here when the
            // view is.
            Disposed += (_, _) =>
            {
                _progressPollTimer.Dispose();
                _searchDebounceTimer.Dispose();
                _clickTimer.Dispose();
            };
        }

        private static Button MakePrimaryButton(string text)
        {
            var button = new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                BackColor = AppColors.Teal,
                ForeColor = Color.White,
                Font = AppFonts.Bold(9.5f),
                Padding = new Padding(16, 8, 16, 8),
                Margin = new Padding(8, 0, 0, 0),
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderSize = 0 }
            };
            // Hover colors for the primary button come from the theme helper, using teal as the
            // base color; the secondary button sets its hover and press colors through
            // FlatAppearance instead.
            ButtonTheme.ApplyHover(button, AppColors.Teal);
            return button;
        }

        private static Button MakeSecondaryButton(string text)
        {
            return new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = AppColors.Ink,
                Font = AppFonts.SemiBold(9f),
                Padding = new Padding(14, 6, 14, 6),
                Margin = new Padding(8, 0, 0, 0),
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderSize = 1, BorderColor = AppColors.SecondaryButtonBorder, MouseOverBackColor = AppColors.RowHover, MouseDownBackColor = AppColors.Border }
            };
        }

        /// <summary>
        /// Called each second by the poll timer. It compares the set of job ids the scheduler
        /// reports as in progress with the set from the previous tick.
        /// </summary>
        private void OnProgressPollTick()
        {
            _progressAnimationTick++;

            var currentlyTracked = new HashSet<int>(_jobSchedulerService.JobProgress.Keys);
            // Only a job that disappears from the progress map counts; a newly started job does
            // not. For example, {3, 7} last tick and {7} now makes this true.
            var trackingEnded = _previouslyTrackedJobIds.Any(id => !currentlyTracked.Contains(id));
            _previouslyTrackedJobIds = currentlyTracked;

            // A finished job changes its last run, status and the summary figures, so the whole
            // dashboard is reloaded, and the grid repaints as part of that reload.
            if (trackingEnded)
            {
                RefreshData();
                return;
            }

            // While jobs are running, repainting the grid redraws their progress bars with the new
            // percentage and animation tick; when nothing is tracked, no repaint is needed.
            if (currentlyTracked.Count > 0)
            {
                _jobListGrid.Invalidate();
            }
        }

        /// <summary>
        /// Starts empty, so the first tick cannot report an ended job.
        /// </summary>
        private HashSet<int> _previouslyTrackedJobIds = [];

        private void OnPageSizeChanged(object? sender, EventArgs e)
        {
            // Persists the new size as text under the same key that the constructor reads.
            if (_pageSizeCombo.SelectedItem is int size)
            {
                _appSettingsRepository.Set("JobListPageSize", size.ToString());
            }
            // Back to page 1, because the old page number may fall beyond the end once the page
            // size changes.
            _currentPage = 1;
            ReloadJobListPage();
        }

        /// <summary>
        /// Builds a read-only, single-row-select grid. The column names are matched by the cell
        /// painter, and the column order must match the positional values passed to Rows.Add in
        /// ReloadJobListPage.
        /// </summary>
        private DataGridView BuildJobListGrid()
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
                AllowUserToOrderColumns = false,
                ReadOnly = true,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 36,
                EnableHeadersVisualStyles = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                Font = AppFonts.Regular(9.5f),
                Cursor = Cursors.Hand,
                RowTemplate = { Height = 40 }
            };

            grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = AppColors.Workspace,
                ForeColor = AppColors.MutedText,
                Font = AppFonts.Bold(8.5f),
                Alignment = DataGridViewContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0)
            };
            grid.DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.White,
                SelectionBackColor = AppColors.RowHover,
                SelectionForeColor = AppColors.BodyText,
                ForeColor = AppColors.BodyText,
                Padding = new Padding(8, 0, 0, 0)
            };

            // The fill weights add up to 100, so each one reads as the column's percentage of the
            // grid width.
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "JobName", HeaderText = "Job Name", FillWeight = 16, DefaultCellStyle = new DataGridViewCellStyle { Font = AppFonts.Bold(9.5f), Padding = new Padding(8, 0, 0, 0) } });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Type", HeaderText = "Type", FillWeight = 8 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Source", HeaderText = "Source", FillWeight = 15 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Schedule", HeaderText = "Schedule", FillWeight = 12 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "LastRun", HeaderText = "Last Run", FillWeight = 12 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Duration", HeaderText = "Duration", FillWeight = 8 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Size", HeaderText = "Size", FillWeight = 8 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status", HeaderText = "Status", FillWeight = 9 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "NextRun", HeaderText = "Next Run", FillWeight = 12 });

            // Single and double clicks are routed through the click timer, so one gesture raises
            // either an open or a run, never both.
            grid.CellPainting += OnJobListCellPainting;
            grid.CellClick += OnGridCellClick;
            grid.CellDoubleClick += OnGridCellDoubleClick;
            GridTheme.Apply(grid);
            return grid;
        }

        private void OnGridCellClick(object? sender, DataGridViewCellEventArgs e)
        {
            // Header clicks have RowIndex -1, and rows without an int Tag carry no job id, so both
            // are ignored.
            if (e.RowIndex < 0 || _jobListGrid.Rows[e.RowIndex].Tag is not int jobId)
            {
                return;
            }
            _pendingClickJobId = jobId;
            // Restarting the timer makes the wait count from the latest click, and a click on
            // another row replaces the pending job.
            _clickTimer.Stop();
            _clickTimer.Start();
        }

        private void OnGridCellDoubleClick(object? sender, DataGridViewCellEventArgs e)
        {
            // The first click of a double click already armed the timer; stopping it and clearing
            // the id here prevents that click from also opening the job.
            _clickTimer.Stop();
            _pendingClickJobId = null;
            if (e.RowIndex < 0 || _jobListGrid.Rows[e.RowIndex].Tag is not int jobId)
            {
                return;
            }

            JobRunRequested?.Invoke(this, jobId);
        }

        /// <summary>
        /// Custom-draws only the Type and Status cells. All other cells, header cells and empty or
        /// dash-valued cells keep default painting because Handled is not set for them.
        /// </summary>
        private void OnJobListCellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.Graphics is null || e.CellStyle is null || sender is not DataGridView grid)
            {
                return;
            }

            var columnName = grid.Columns[e.ColumnIndex].Name;
            if (columnName != "Type" && columnName != "Status")
            {
                return;
            }

            // A Status cell whose job appears in the scheduler's progress map shows a progress bar
            // at that percentage instead of its stored status text.
            if (columnName == "Status" && grid.Rows[e.RowIndex].Tag is int trackedJobId &&
                _jobSchedulerService.JobProgress.TryGetValue(trackedJobId, out var percent))
            {
                e.PaintBackground(e.ClipBounds, true);
                ProgressBarPainter.Paint(
                    e.Graphics,
                    e.CellBounds,
                    percent,
                    _progressAnimationTick,
                    AppColors.StatusRunningBackground,
                    AppColors.StatusRunningText,
                    AppColors.BodyText,
                    AppColors.StatusRunningFillText,
                    e.CellStyle.Font!);
                // Setting Handled stops the grid from drawing the cell's text over the custom
                // painting.
                e.Handled = true;
                return;
            }

            var text = e.Value?.ToString() ?? string.Empty;
            // Empty cells and dash placeholders get no badge, so missing values show as plain
            // text.
            if (string.IsNullOrEmpty(text) || text == EmDash)
            {
                return;
            }

            e.PaintBackground(e.ClipBounds, true);

            Color background;
            Color foreground;
            if (columnName == "Status")
            {
                (background, foreground) = GetStatusBadgeColors(text);
            }
            else
            {
                // Type badges share one color pair whatever the type text is; only Status picks
                // colors by value.
                background = AppColors.ActiveSidebarItemBackground;
                foreground = AppColors.PrimaryAccent;
            }

            BadgePainter.Paint(e.Graphics, e.CellBounds, text, background, foreground, e.CellStyle.Font!);
            e.Handled = true;
        }

        /// <summary>
        /// Maps the exact status text to a badge color pair; any other text, including differently
        /// cased text, gets the inactive colors.
        /// </summary>
        private static (Color Background, Color Foreground) GetStatusBadgeColors(string status)
        {
            return status switch
            {
                "Success" => (AppColors.StatusSuccessBackground, AppColors.StatusSuccessText),
                "Failed" => (AppColors.StatusFailedBackground, AppColors.StatusFailedText),
                "Warning" => (AppColors.StatusWarningBackground, AppColors.StatusWarningText),
                "Running" => (AppColors.StatusRunningBackground, AppColors.StatusRunningText),
                _ => (AppColors.StatusInactiveBackground, AppColors.StatusInactiveText),
            };
        }

        /// <summary>
        /// Reloads the summary figures, the stat cards and the header line, then reloads the
        /// current job-list page with its search and page size unchanged. The host can call it, and
        /// the poll timer calls it when a tracked job ends.
        /// </summary>
        public void RefreshData()
        {
            _lastRefreshedAt = DateTime.Now;

            var summary = _dashboardService.GetSummary();
            var protectedData = _dashboardService.GetProtectedDataSummary();

            // Saved for UpdateEmptyState; searches and page changes reuse it until the next
            // RefreshData.
            _totalJobsAllUnfiltered = summary.TotalJobs;

            // Stat row
            _totalJobsCard.SetValue(summary.TotalJobs.ToString(), AppColors.Ink);
            // Math.Round defaults to rounding half to even, so 87.6 shows as 88% and 92.5 shows as
            // 92%.
            _successRateCard.SetValue($"{Math.Round(summary.SuccessRatePercent)}%", AppColors.Teal);
            // The failed count turns to the failure color only when it is above zero.
            _failedCard.SetValue(summary.FailedJobsCount.ToString(), summary.FailedJobsCount == 0 ? AppColors.Ink : AppColors.StatusFailedText);
            _failedCard.SetSubtitle($"{Math.Round(summary.FailedJobsPercentOfTotal)}% of jobs");
            _protectedDataCard.SetValue(DisplayFormatting.FormatSizeHuman(protectedData.TotalBytes), AppColors.Ink);
            // Pluralizes the target count: 1 gives "across 1 target", while 0 or 3 give "targets".
            _protectedDataCard.SetSubtitle($"across {protectedData.DistinctTargets} target{(protectedData.DistinctTargets == 1 ? "" : "s")}");
            // Both the refresh time and the reference time for the relative next-run text use the
            // local clock.
            _metaLabel.Text = $"Last refreshed {_lastRefreshedAt:d MMM yyyy, HH:mm} · next scheduled run " + DisplayFormatting.FormatNextRunRelative(summary.NextScheduledRun, DateTime.Now);

            // Job list + pagination
            ReloadJobListPage();
        }

        /// <summary>
        /// Queries one page with the current page, page size and search text, rebuilds the grid
        /// rows, then updates the counts, the paging buttons and the empty state.
        /// </summary>
        private void ReloadJobListPage()
        {
            // Falls back to the paging default if the combo holds no int selection.
            var pageSize = _pageSizeCombo.SelectedItem is int size ? size : JobListPaging.DefaultPageSize;
            var result = _dashboardService.GetJobListPage(new DashboardJobListQuery
            {
                Page = _currentPage,
                PageSize = pageSize,
                Search = _searchBox.Text
            });
            // Keeps the view's page number in step with the page the service actually returned, so
            // the later Previous and Next state is based on that page.
            _currentPage = result.Page;

            // The click handler is detached while rows are rebuilt and reattached afterwards, so
            // exactly one subscription remains.
            _jobListGrid.CellClick -= OnGridCellClick;
            _jobListGrid.Rows.Clear();
            foreach (var row in result.Rows)
            {
                // Values are positional and must follow the column order from BuildJobListGrid.
                // Missing dates, texts and results become the dash, which the painter skips.
                var rowIndex = _jobListGrid.Rows.Add(
                    row.JobTitle,
                    row.JobTypeBadge,
                    Dash(row.Source),
                    Dash(row.ScheduleDisplay),
                    row.LastRun?.ToString("yyyy-MM-dd HH:mm") ?? "—",
                    Dash(row.DurationDisplay),
                    Dash(row.SizeDisplay),
                    Dash(row.LastRunResult ?? string.Empty),
                    row.NextRunOn?.ToString("yyyy-MM-dd HH:mm") ?? "—");
                // The job id rides on the row's Tag; the click, double-click and progress code all
                // read it from there.
                _jobListGrid.Rows[rowIndex].Tag = row.JobId;
            }
            // Clears the selection the grid may apply after a rebuild, so no row looks selected
            // until the user clicks one.
            _jobListGrid.ClearSelection();
            _jobListGrid.CellClick += OnGridCellClick;

            _jobCountLabel.Text = $"{result.TotalCount} job{(result.TotalCount == 1 ? "" : "s")}";
            // For example, page 2 of 23 jobs with page size 10 shows "Showing 10 of 23 jobs"; the
            // count is the rows on this page, not a range.
            _showingLabel.Text = $"Showing {result.Rows.Count} of {result.TotalCount} job{(result.TotalCount == 1 ? "" : "s")}";
            _previousButton.Enabled = result.Page > 1;
            // Both buttons follow the page the service returned: Previous from page 2 onward, Next
            // only before the last page.
            _nextButton.Enabled = result.Page < result.TotalPages;

            UpdateEmptyState(result.TotalCount);
        }

        /// <summary>
        /// Chooses between the grid and one of two messages. A total of zero jobs offers the create
        /// button; matching nothing while jobs exist hides that button.
        /// </summary>
        private void UpdateEmptyState(int filteredTotal)
        {
            // Checked first, so a search over an empty job list still shows the "no jobs yet"
            // message.
            if (_totalJobsAllUnfiltered == 0)
            {
                _emptyStateTitleLabel.Text = "No backup jobs yet";
                _emptyStateSubtitleLabel.Text = "Create your first job to start protecting data on a schedule.";
                _emptyStateNewJobButton.Visible = true;
                _emptyStatePanel.Visible = true;
                _jobListGrid.Visible = false;
            }
            else if (filteredTotal == 0)
            {
                _emptyStateTitleLabel.Text = "No jobs match your search";
                _emptyStateSubtitleLabel.Text = "Try a different name or source.";
                _emptyStateNewJobButton.Visible = false;
                _emptyStatePanel.Visible = true;
                _jobListGrid.Visible = false;
            }
            else
            {
                _emptyStatePanel.Visible = false;
                _jobListGrid.Visible = true;
            }
        }

        /// <summary>
        /// Turns null or empty text into the dash placeholder; every other value passes through
        /// unchanged.
        /// </summary>
        private static string Dash(string value) => string.IsNullOrEmpty(value) ? EmDash : value;
    }
}
