/*
 * Shows jobs as a paged, filterable and sortable grid with bulk actions, and adds, edits, runs,
 * duplicates, enables, disables and deletes them through the injected repository, list service and
 * scheduler. Filter, sort and paging state live in fields; each change goes through
 * OnFilterChanged or straight to LoadCurrentPage, which builds one JobsListQuery, refills the grid
 * and then updates the pager, empty state and bulk bar. Most cells are drawn by hand from the
 * JobsListRow kept in each row's Tag, and a one-second timer repaints or reloads as the
 * scheduler's JobProgress map changes. Selection is kept by job id, apart from the grid's own
 * selection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;
using DraneRia.Core.Services;
using DraneRia.UI.Controls;
using DraneRia.UI.Rendering;
using DraneRia.UI.Theme;

namespace DraneRia.UI.Forms
{
    public sealed class JobsListView : UserControl
    {
        /// <summary>
        /// Height of every grid row; the hand-drawn cells place text at fixed offsets (top + 9, top
        /// + 28, and bottom − 6 for the progress bar) that only fit inside a row about this tall.
        /// </summary>
        private const int RowHeight = 56;
        /// <summary>
        /// Width of the Actions column, also used as the hit-test width in OnCellMouseClick, so the
        /// painted buttons and their clickable areas only line up while both use this one value.
        /// </summary>
        private const int ActionsColWidth = 78;
        /// <summary>
        /// Height given to _root's third row while at least one job is selected; UpdateBulkBar sets
        /// that row back to 0 when the selection is empty.
        /// </summary>
        private const int BulkBarHeight = 48;

        // _root must be tall enough to always fit the title row, controls row,
        // the footer row AND some grid height. The outer scroll panel shows a
        // scrollbar instead of shrinking _root below this floor.
        private const int RootMinHeight = 600;

        /// <summary>
        /// The connection testers and the cleanup service are only passed on to JobAddEditDialog;
        /// _appSettingsRepository is also used here to read and store the chosen page size under
        /// "JobListPageSize".
        /// </summary>
        private readonly IJobRepository _jobRepository;
        private readonly IJobsListService _jobsListService;
        private readonly IAppSettingsRepository _appSettingsRepository;
        private readonly JobSchedulerService _jobSchedulerService;
        private readonly IDatabaseConnectionTester _databaseConnectionTester;
        private readonly INetworkFolderConnectionTester _networkFolderConnectionTester;
        private readonly IFtpConnectionTester _ftpConnectionTester;
        private readonly LegacyBackupFileCleanupService _legacyBackupFileCleanupService;
        private readonly CurrentUserSession _currentUserSession;
        private readonly LocalizationService _localizationService;

        private readonly TableLayoutPanel _root;
        /// <summary>
        /// Fields marked null! are assigned inside BuildTitleRow, BuildBulkBar and
        /// BuildEncryptionReminderBanner rather than in the constructor body, and are usable only
        /// after those builders have run.
        /// </summary>
        private Label _metaLabel = null!;
        private Button _executeAllButton = null!;
        private Button _newJobButton = null!;
        private readonly TextBox _searchBox;
        /// <summary>
        /// A WinForms timer, so its Tick runs on the UI thread and may touch controls directly.
        /// </summary>
        private readonly Timer _searchDebounceTimer;
        /// <summary>
        /// One button per status filter, filled by BuildSegmentedControl; RefreshCountsAndMeta and
        /// StyleSegmentedControl index all four keys, so each filter value must have an entry here.
        /// </summary>
        private readonly Dictionary<JobsListStatusFilter, Button> _segmentButtons = new Dictionary<JobsListStatusFilter, Button>();
        private readonly FlowLayoutPanel _segmentedControl;
        private readonly ComboBox _typeCombo;
        private readonly ComboBox _pageSizeCombo;
        private readonly Panel _bulkBarPanel;
        private readonly Label _bulkSelectionLabel;
        private Button _bulkExecuteButton = null!;
        private Button _bulkDisableButton = null!;
        private Button _bulkDuplicateButton = null!;
        private Button _bulkDeleteButton = null!;
        private Panel _encryptionReminderBannerPanel = null!;
        private Label _encryptionReminderTextLabel = null!;
        /// <summary>
        /// Set by the banner's close label and never cleared, so the reminder stays hidden for the
        /// rest of this view's lifetime even while jobs still qualify for it.
        /// </summary>
        private bool _encryptionReminderDismissedThisSession;
        private readonly DataGridView _grid;
        private readonly TableLayoutPanel _emptyStatePanel;
        private readonly Label _emptyStateTitleLabel;
        private readonly Label _emptyStateSubtitleLabel;
        private readonly Button _emptyStateNewJobButton;
        private readonly LinkLabel _emptyStateClearFiltersLink;
        private readonly Label _showingLabel;
        private readonly Button _previousButton;
        private readonly Button _nextButton;
        /// <summary>
        /// Ticks once per second on the UI thread and drives OnProgressPollTick.
        /// </summary>
        private readonly Timer _progressPollTimer;
        /// <summary>
        /// Grows by one on each poll tick; PaintThinProgressBar reduces it modulo the bar's travel
        /// distance to place the indeterminate sweep.
        /// </summary>
        private int _progressAnimationTick;
        /// <summary>
        /// Job ids that had progress entries on the previous poll; OnProgressPollTick compares them
        /// with the current keys to spot a run that has ended.
        /// </summary>
        private HashSet<int> _previouslyTrackedJobIds = new HashSet<int>();
        private JobsListStatusFilter _statusFilter = JobsListStatusFilter.All;
        private string? _typeFilter;
        private JobsListSortColumn _sortColumn = JobsListSortColumn.NextRun;
        private bool _sortDescending;
        /// <summary>
        /// One-based page number; LoadCurrentPage replaces it with the page number the service
        /// returns.
        /// </summary>
        private int _currentPage = 1;
        /// <summary>
        /// Number of rows matching the current filters from the last GetPage call; UpdateEmptyState
        /// uses 0 here to show the no-match message.
        /// </summary>
        private int _currentPageTotalCount;
        /// <summary>
        /// Selected jobs keyed by id, with the job's inactive flag at the moment of selection as
        /// the value. Entries survive page changes, so bulk actions can include jobs not on the
        /// visible page; filter changes and finished bulk actions clear it.
        /// </summary>
        private readonly Dictionary<int, bool> _selected = new Dictionary<int, bool>();
        /// <summary>
        /// Ids of the rows now in the grid, in display order; used to work out the header checkbox
        /// state and whether the whole page is already selected.
        /// </summary>
        private readonly List<int> _currentPageJobIds = new List<int>();

        /// <summary>
        /// Raised after each add, edit, run, enable or disable, duplicate or delete made from this
        /// view, once the list has been reloaded.
        /// </summary>
        public event EventHandler? JobsChanged;

        /// <summary>
        /// Builds the layout, then applies rights and loads the first page. The order matters: the
        /// filter controls must exist before BuildFilterBar places them, _bulkSelectionLabel before
        /// BuildBulkBar, every button before ApplyRights, and the grid before LoadJobs fills it.
        /// </summary>
        public JobsListView(
            IJobRepository jobRepository,
            IJobsListService jobsListService,
            IAppSettingsRepository appSettingsRepository,
            JobSchedulerService jobSchedulerService,
            IDatabaseConnectionTester databaseConnectionTester,
            INetworkFolderConnectionTester networkFolderConnectionTester,
            IFtpConnectionTester ftpConnectionTester,
            LegacyBackupFileCleanupService legacyBackupFileCleanupService,
            CurrentUserSession currentUserSession,
            LocalizationService localizationService)
        {
            _jobRepository = jobRepository;
            _jobsListService = jobsListService;
            _appSettingsRepository = appSettingsRepository;
            _jobSchedulerService = jobSchedulerService;
            _databaseConnectionTester = databaseConnectionTester;
            _networkFolderConnectionTester = networkFolderConnectionTester;
            _ftpConnectionTester = ftpConnectionTester;
            _legacyBackupFileCleanupService = legacyBackupFileCleanupService;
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
            // Rows in order: title, filter bar, bulk strip (starts at 0), auto-sized encryption
            // banner, grid host taking all remaining height, footer. UpdateBulkBar addresses the
            // bulk strip as RowStyles[2], so this order must stay as added.
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 86));
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));

            _root.Controls.Add(BuildTitleRow(), 0, 0);

            _searchDebounceTimer = new Timer { Interval = 250 };
            // The timer stops itself so one pause in typing gives exactly one OnFilterChanged.
            _searchDebounceTimer.Tick += (_, _) => { _searchDebounceTimer.Stop(); OnFilterChanged(); };

            _searchBox = new TextBox { Font = AppFonts.Regular(9.5f), Width = 300 };
            _searchBox.SetPlaceholderText("Search job title, type, source or destination");
            // Each keystroke restarts the timer, so typing three letters quickly gives a single
            // reload 250 ms after the last key instead of three reloads.
            _searchBox.TextChanged += (_, _) => { _searchDebounceTimer.Stop(); _searchDebounceTimer.Start(); };

            _segmentedControl = BuildSegmentedControl();

            _typeCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = AppFonts.Regular(9.5f),
                Width = 160
            };
            // The combo has no items yet, so nothing fires now; RebuildTypeDropdown fills it later
            // with this handler detached.
            _typeCombo.SelectedIndexChanged += OnTypeFilterChanged;

            _pageSizeCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = AppFonts.Regular(9.5f),
                Width = 66
            };
            // The items are boxed ints, which is why SelectedPageSize and OnPageSizeChanged
            // pattern-match SelectedItem as int.
            foreach (int size in JobListPaging.PageSizeOptions)
            {
                _pageSizeCombo.Items.Add(size);
            }
            // If the resolved size is not one of PageSizeOptions, the assignment finds no match,
            // SelectedIndex stays -1 and the first option is chosen below.
            _pageSizeCombo.SelectedItem = JobListPaging.Resolve(_appSettingsRepository.Get("JobListPageSize"));
            if (_pageSizeCombo.SelectedIndex < 0)
            {
                _pageSizeCombo.SelectedIndex = 0;
            }
            // Hooked only after the first selection, so restoring the saved size neither writes
            // the setting back nor tries to load a page before the grid exists.
            _pageSizeCombo.SelectedIndexChanged += OnPageSizeChanged;

            _root.Controls.Add(BuildFilterBar(), 0, 1);

            _bulkSelectionLabel = new Label
            {
                Font = AppFonts.Bold(9.5f),
                ForeColor = AppColors.NoticeBarText,
                AutoSize = true,
                BackColor = AppColors.TealTint
            };
            _bulkBarPanel = BuildBulkBar();
            _root.Controls.Add(_bulkBarPanel, 0, 2);
            // The banner's row is auto-sized, so when shown it takes the height of its wrapped
            // text.
            _root.Controls.Add(BuildEncryptionReminderBanner(), 0, 3);

            _grid = BuildGrid();

            // Shown only when there are no jobs at all; it shares OnAdd and the Add right with the
            // title-row New Job button.
            _emptyStateNewJobButton = MakePrimaryButton("New Job", IconPainter.DrawPlus);
            _emptyStateNewJobButton.Anchor = AnchorStyles.None;
            _emptyStateNewJobButton.Margin = new Padding(0, 14, 0, 0);
            _emptyStateNewJobButton.Click += (_, _) => OnAdd();

            _emptyStateTitleLabel = new Label
            {
                Font = AppFonts.Bold(11.5f),
                ForeColor = AppColors.Ink,
                AutoSize = true,
                Anchor = AnchorStyles.None,
                Margin = new Padding(0, 0, 0, 6)
            };
            _emptyStateSubtitleLabel = new Label
            {
                Font = AppFonts.Regular(9.5f),
                ForeColor = AppColors.Ink50,
                AutoSize = true,
                Anchor = AnchorStyles.None,
                Margin = Padding.Empty
            };
            _emptyStateClearFiltersLink = new LinkLabel
            {
                Text = "Clear filters",
                Font = AppFonts.SemiBold(9f),
                LinkColor = AppColors.Teal,
                AutoSize = true,
                Anchor = AnchorStyles.None,
                Margin = new Padding(0, 10, 0, 0),
                Visible = false
            };
            // Resets search, status and type together and reloads from page 1.
            _emptyStateClearFiltersLink.LinkClicked += (_, _) => ClearAllFilters();

            var emptyStateInner = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Anchor = AnchorStyles.None,
                BackColor = Color.White
            };
            emptyStateInner.Controls.Add(_emptyStateTitleLabel);
            emptyStateInner.Controls.Add(_emptyStateSubtitleLabel);
            emptyStateInner.Controls.Add(_emptyStateNewJobButton);
            emptyStateInner.Controls.Add(_emptyStateClearFiltersLink);

            // A 50% row above and below an auto-sized middle row keeps emptyStateInner centred
            // vertically.
            _emptyStatePanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = Color.White,
                Visible = false
            };
            _emptyStatePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            _emptyStatePanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _emptyStatePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            _emptyStatePanel.Controls.Add(emptyStateInner, 0, 1);

            // The grid and the empty-state panel both fill this host; UpdateEmptyState keeps
            // exactly one of them visible.
            var gridHost = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = AppColors.Workspace,
                Padding = new Padding(28, 0, 28, 0)
            };
            gridHost.Controls.Add(_grid);
            gridHost.Controls.Add(_emptyStatePanel);

            _root.Controls.Add(gridHost, 0, 4);

            _showingLabel = new Label
            {
                Font = AppFonts.Regular(9f),
                ForeColor = AppColors.Ink50,
                AutoSize = true,
                BackColor = AppColors.Workspace,
                Dock = DockStyle.Left
            };
            _previousButton = MakePagerButton("Previous");
            // Guarded so Previous never asks for a page below 1.
            _previousButton.Click += (_, _) => { if (_currentPage > 1) { _currentPage--; LoadCurrentPage(); } };
            _nextButton = MakePagerButton("Next");
            // No upper check here; LoadCurrentPage disables this button once the returned page
            // reaches TotalPages.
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

            var outerScroll = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = AppColors.Workspace
            };
            outerScroll.Controls.Add(_root);
            Controls.Add(outerScroll);

            // Rights are applied once here; the action handlers check them again, since grid
            // clicks and keys have no button that could be disabled.
            ApplyRights();
            LoadJobs();

            _progressPollTimer = new Timer { Interval = 1000 };
            _progressPollTimer.Tick += (_, _) => OnProgressPollTick();
            // Started after the first load, so the first tick compares against an empty tracked
            // set and cannot report a finished run.
            _progressPollTimer.Start();
            // Timers are components outside the Controls collection, so disposing the view does
            // not dispose them by itself; disposing them also stops further ticks.
            Disposed += (_, _) =>
            {
                _progressPollTimer.Dispose();
                _searchDebounceTimer.Dispose();
            };
        }

        /// <summary>
        /// Builds the title row: a heading column docked left with the localised title and
        /// _metaLabel, which RefreshCountsAndMeta fills, and the Execute All and New Job buttons
        /// docked right.
        /// </summary>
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
                Text = _localizationService.Get("Heading.JobsManagement", "Jobs Management"),
                Font = AppFonts.Bold(18f),
                ForeColor = AppColors.Ink,
                AutoSize = true,
                BackColor = AppColors.Workspace,
                Margin = new Padding(0, 0, 0, 3)
            });
            _metaLabel = new Label
            {
                Font = AppFonts.Regular(9.5f),
                ForeColor = AppColors.Ink50,
                AutoSize = true,
                BackColor = AppColors.Workspace,
                Margin = Padding.Empty
            };
            headings.Controls.Add(_metaLabel);

            var actions = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Workspace,
                Dock = DockStyle.Right
            };

            _executeAllButton = MakeSecondaryButton("Execute All", IconPainter.DrawPlay);
            _executeAllButton.Click += async (_, _) => await OnExecuteAllAsync();

            _newJobButton = MakePrimaryButton("New Job", IconPainter.DrawPlus);
            _newJobButton.Click += (_, _) => OnAdd();

            actions.Controls.Add(_executeAllButton);
            actions.Controls.Add(_newJobButton);

            row.Controls.Add(actions);
            row.Controls.Add(headings);
            return row;
        }

        /// <summary>
        /// Places the already-created search box and segmented control on the left and the type and
        /// page-size combos on the right, so the constructor must create those controls before
        /// calling this.
        /// </summary>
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
            _segmentedControl.Margin = new Padding(0, 3, 0, 0);
            leftFilters.Controls.Add(_segmentedControl);

            var rightFilters = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Workspace,
                Dock = DockStyle.Right
            };
            _typeCombo.Margin = new Padding(0, 5, 16, 0);
            rightFilters.Controls.Add(_typeCombo);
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
        /// Builds the status switcher: a padded track holding one flat button per status filter,
        /// each clipped to rounded corners. The labels set here are replaced with counts by
        /// RefreshCountsAndMeta, and StyleSegmentedControl colours the active segment.
        /// </summary>
        private FlowLayoutPanel BuildSegmentedControl()
        {
            var track = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.SegmentedControlTrack,
                Padding = new Padding(3)
            };
            // A region is a fixed shape for the current size, so the rounding is recomputed on
            // every resize, including when new count text changes the buttons' widths.
            track.Resize += (_, _) => ApplyRoundedRegion(track, 9);

            var segments = new[]
            {
                (JobsListStatusFilter.All, "All"),
                (JobsListStatusFilter.Active, "Active"),
                (JobsListStatusFilter.Inactive, "Inactive"),
                (JobsListStatusFilter.Attention, "Attention")
            };

            foreach (var (filter, label) in segments)
            {
                var button = new Button
                {
                    Text = label,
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
                button.FlatAppearance.MouseOverBackColor = AppColors.SegmentedControlHover;
                button.FlatAppearance.MouseDownBackColor = AppColors.SegmentedControlHover;
                Button capturedButton = button;
                // Each button is re-rounded on resize, since its width changes whenever
                // RefreshCountsAndMeta rewrites its text.
                button.Resize += (_, _) => ApplyRoundedRegion(capturedButton, 7);
                JobsListStatusFilter captured = filter;
                button.Click += (_, _) => SetStatusFilter(captured);

                if (filter == JobsListStatusFilter.Attention)
                {
                    // Extra left padding leaves room for the 6 px dot painted at x = 10; it is
                    // centred vertically, so a 30 px tall button puts it at y = 12.
                    button.Padding = new Padding(22, 7, 14, 7);
                    button.Paint += (_, e) =>
                    {
                        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                        using var dot = new SolidBrush(AppColors.StatusFailedText);
                        e.Graphics.FillEllipse(dot, 10, (button.Height - 6) / 2, 6, 6);
                    };
                }

                _segmentButtons[filter] = button;
                track.Controls.Add(button);
            }

            return track;
        }

        /// <summary>
        /// Clips a control to a rounded rectangle of its current size, skipping zero-sized
        /// controls. The previous Region is disposed only after the new one is assigned, so the
        /// control never holds a disposed region.
        /// </summary>
        private static void ApplyRoundedRegion(Control control, int radius)
        {
            if (control.Width <= 0 || control.Height <= 0)
            {
                return;
            }
            var old = control.Region;
            using var path = GraphicsPathHelpers.RoundedRect(new Rectangle(0, 0, control.Width, control.Height), radius);
            control.Region = new Region(path);
            old?.Dispose();
        }

        /// <summary>
        /// Builds the selection strip: 1 px rules top and bottom, a flow holding the count label
        /// and the Execute, Disable, Duplicate and Delete buttons, and a Clear selection link. It
        /// starts hidden; UpdateBulkBar shows it and gives its row a height.
        /// </summary>
        private Panel BuildBulkBar()
        {
            var panel = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = AppColors.TealTint,
                Visible = false
            };

            var bottomRule = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 1,
                BackColor = AppColors.NoticeBarBorder
            };
            var topRule = new Panel
            {
                Dock = DockStyle.Top,
                Height = 1,
                BackColor = AppColors.NoticeBarBorder
            };

            var flow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.TealTint
            };

            _bulkSelectionLabel.Margin = new Padding(0, 8, 16, 0);
            flow.Controls.Add(_bulkSelectionLabel);

            _bulkExecuteButton = MakeBulkButton("Execute", IconPainter.DrawPlay);
            _bulkExecuteButton.Click += async (_, _) => await OnBulkExecuteAsync();
            _bulkDisableButton = MakeBulkButton("Disable", null);
            // UpdateBulkBar turns this label into Enable when every selected job was inactive;
            // OnBulkToggleDisable decides the direction again from fresh data.
            _bulkDisableButton.Click += (_, _) => OnBulkToggleDisable();
            _bulkDuplicateButton = MakeBulkButton("Duplicate", null);
            _bulkDuplicateButton.Click += (_, _) => OnBulkDuplicate();
            _bulkDeleteButton = MakeBulkButton("Delete", null, destructive: true);
            _bulkDeleteButton.Click += (_, _) => OnBulkDelete();

            flow.Controls.Add(_bulkExecuteButton);
            flow.Controls.Add(_bulkDisableButton);
            flow.Controls.Add(_bulkDuplicateButton);
            flow.Controls.Add(_bulkDeleteButton);

            var clearLink = new LinkLabel
            {
                Text = "Clear selection",
                Font = AppFonts.SemiBold(9f),
                LinkColor = AppColors.SidebarPillActiveText,
                AutoSize = true
            };
            clearLink.LinkClicked += (_, _) => ClearSelection();

            panel.Controls.Add(flow);
            panel.Controls.Add(clearLink);
            panel.Controls.Add(bottomRule);
            panel.Controls.Add(topRule);

            // Vertically center the action bar within the whole strip — its height
            // is not known until the buttons are added/rendered, so this handles
            // centering dynamically instead of relying on a fixed Location.
            void CenterBulkContent()
            {
                // Example: a 48 px strip with a 32 px flow gives y = 8; in a 1000 px strip a 90 px
                // link sits at x = max(flow.Right + 16, 882), so on narrow widths it moves right
                // of the buttons instead of overlapping them.
                flow.Location = new Point(28, Math.Max(0, (panel.Height - flow.Height) / 2));
                clearLink.Location = new Point(
                    Math.Max(flow.Right + 16, panel.Width - 28 - clearLink.Width),
                    Math.Max(0, (panel.Height - clearLink.Height) / 2));
            }
            // Three triggers because a resize, a layout pass or a change in the buttons' total
            // width (such as Disable becoming Enable) can each shift the centred positions.
            panel.Resize += (_, _) => CenterBulkContent();
            panel.Layout += (_, _) => CenterBulkContent();
            flow.SizeChanged += (_, _) => CenterBulkContent();

            return panel;
        }

        /// <summary>
        /// Builds the hidden warning strip with a wrapping message label and a ✕ label that works
        /// as a close button; UpdateEncryptionReminderBanner fills the text and decides whether it
        /// shows.
        /// </summary>
        private Control BuildEncryptionReminderBanner()
        {
            _encryptionReminderBannerPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Visible = false,
                BackColor = AppColors.StatusWarningBackground,
                Margin = Padding.Empty
            };

            var content = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(28, 8, 0, 8)
            };

            // Width capped at 900 with height 0 (no limit), so the auto-sized label wraps long
            // text onto more lines instead of widening the strip.
            _encryptionReminderTextLabel = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(900, 0),
                Anchor = AnchorStyles.Left,
                Font = AppFonts.Bold(9.5f),
                ForeColor = AppColors.StatusWarningText
            };
            content.Controls.Add(_encryptionReminderTextLabel);
            _encryptionReminderBannerPanel.Controls.Add(content);

            var closeButton = new Label
            {
                Text = "✕",
                AutoSize = true,
                Cursor = Cursors.Hand,
                Font = AppFonts.Bold(10f),
                ForeColor = AppColors.StatusWarningText,
                Anchor = AnchorStyles.Right,
                Margin = new Padding(0, 8, 16, 0)
            };
            closeButton.Click += (_, _) =>
            {
                _encryptionReminderDismissedThisSession = true;
                _encryptionReminderBannerPanel.Visible = false;
            };
            _encryptionReminderBannerPanel.Controls.Add(closeButton);

            return _encryptionReminderBannerPanel;
        }

        /// <summary>
        /// Creates the read-only grid with nine named columns. Only No and Schedule get cell
        /// values; the others are drawn by OnCellPainting from the row's Tag. Column names are the
        /// keys used by painting, clicks, sorting and progress repaints, so renaming one means
        /// updating all of those string checks.
        /// </summary>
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
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 40,
                EnableHeadersVisualStyles = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                Font = AppFonts.Regular(9.5f),
                ShowCellToolTips = true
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
            // Selection colours match the normal ones, so the grid's current row is not
            // highlighted; selection shows only through the painted checkboxes.
            grid.DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.White,
                SelectionBackColor = Color.White,
                SelectionForeColor = AppColors.Ink70,
                ForeColor = AppColors.Ink70,
                Padding = new Padding(8, 0, 0, 0),
                WrapMode = DataGridViewTriState.False
            };

            var selectColumn = new DataGridViewTextBoxColumn { Name = "Select", HeaderText = string.Empty, AutoSizeMode = DataGridViewAutoSizeColumnMode.None, Width = 40, ReadOnly = true, Resizable = DataGridViewTriState.False };
            var actionsColumn = new DataGridViewTextBoxColumn { Name = "Actions", HeaderText = "Actions", AutoSizeMode = DataGridViewAutoSizeColumnMode.None, Width = ActionsColWidth, ReadOnly = true };
            var noColumn = new DataGridViewTextBoxColumn { Name = "No", HeaderText = "No", AutoSizeMode = DataGridViewAutoSizeColumnMode.None, Width = 40, ReadOnly = true, DefaultCellStyle = new DataGridViewCellStyle { ForeColor = AppColors.Ink35, Padding = new Padding(8, 0, 0, 0) } };
            // The fill columns share the width left after the three fixed ones by FillWeight (22 +
            // 10 + 21 + 9 + 12 + 11 = 85); with 842 px left, Job Title gets about 842 × 22 / 85 ≈
            // 218 px.
            var titleColumn = new DataGridViewTextBoxColumn { Name = "JobTitle", HeaderText = "Job Title", FillWeight = 22, ReadOnly = true };
            var typeColumn = new DataGridViewTextBoxColumn { Name = "Type", HeaderText = "Type", FillWeight = 10, ReadOnly = true };
            var sourceDestColumn = new DataGridViewTextBoxColumn { Name = "SourceDest", HeaderText = "Source → Destination", FillWeight = 21, ReadOnly = true };
            var scheduleColumn = new DataGridViewTextBoxColumn { Name = "Schedule", HeaderText = "Schedule", FillWeight = 9, ReadOnly = true, DefaultCellStyle = new DataGridViewCellStyle { ForeColor = AppColors.Ink70, Padding = new Padding(8, 0, 0, 0) } };
            var lastRunColumn = new DataGridViewTextBoxColumn { Name = "LastRun", HeaderText = "Last Run", FillWeight = 12, ReadOnly = true };
            var nextRunColumn = new DataGridViewTextBoxColumn { Name = "NextRun", HeaderText = "Next Run", FillWeight = 11, ReadOnly = true };

            grid.Columns.AddRange(new DataGridViewColumn[]
            {
                selectColumn, actionsColumn, noColumn, titleColumn, typeColumn,
                sourceDestColumn, scheduleColumn, lastRunColumn, nextRunColumn
            });

            grid.CellPainting += OnCellPainting;
            // Mono's DataGridView reads the clicked row again after this event, so the action, which
            // reloads the rows, runs once the click has finished.
            grid.CellMouseClick += (s, e) => BeginInvoke(new Action(() => OnCellMouseClick(s, e)));
            grid.ColumnHeaderMouseClick += OnColumnHeaderMouseClick;
            grid.KeyDown += OnGridKeyDown;

            GridTheme.Apply(grid);
            return grid;
        }

        /// <summary>
        /// Filled teal button; the three leading spaces with right-aligned text leave a gap on the
        /// left where AttachLeadingGlyph paints the icon.
        /// </summary>
        private static Button MakePrimaryButton(string text, Action<Graphics, Rectangle, Color> glyph)
        {
            var button = new Button
            {
                Text = "   " + text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                BackColor = AppColors.Teal,
                ForeColor = Color.White,
                Font = AppFonts.Bold(9.5f),
                Padding = new Padding(16, 8, 16, 8),
                Margin = new Padding(8, 0, 0, 0),
                TextAlign = ContentAlignment.MiddleRight,
                Cursor = Cursors.Hand,
                FlatAppearance =
                {
                    BorderSize = 0,
                    MouseOverBackColor = AppColors.TealDark,
                    MouseDownBackColor = AppColors.TealPressed
                }
            };
            AttachLeadingGlyph(button, glyph, Color.White);
            return button;
        }

        private static Button MakeSecondaryButton(string text, Action<Graphics, Rectangle, Color> glyph)
        {
            var button = new Button
            {
                Text = "   " + text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = AppColors.Ink,
                Font = AppFonts.SemiBold(9.5f),
                Padding = new Padding(14, 6, 14, 6),
                Margin = new Padding(8, 0, 0, 0),
                TextAlign = ContentAlignment.MiddleRight,
                Cursor = Cursors.Hand,
                FlatAppearance =
                {
                    BorderSize = 1,
                    BorderColor = AppColors.SecondaryButtonBorder,
                    MouseOverBackColor = AppColors.RowHover,
                    MouseDownBackColor = AppColors.Border
                }
            };
            AttachLeadingGlyph(button, glyph, AppColors.Ink70);
            return button;
        }

        /// <summary>
        /// Bordered text-only button for Previous and Next; no glyph is attached.
        /// </summary>
        private static Button MakePagerButton(string text)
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
                FlatAppearance =
                {
                    BorderSize = 1,
                    BorderColor = AppColors.SecondaryButtonBorder,
                    MouseOverBackColor = AppColors.RowHover,
                    MouseDownBackColor = AppColors.Border
                }
            };
        }

        /// <summary>
        /// Bordered button fixed at 32 px high for the bulk strip. With no glyph the text gets no
        /// leading spaces and AttachLeadingGlyph adds nothing; destructive buttons use the
        /// failed-status colours for text, glyph and hover.
        /// </summary>
        private static Button MakeBulkButton(string text, Action<Graphics, Rectangle, Color>? glyph, bool destructive = false)
        {
            var button = new Button
            {
                Text = glyph is null ? text : "   " + text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = destructive ? AppColors.StatusFailedText : AppColors.Ink,
                Font = AppFonts.SemiBold(9f),
                Padding = new Padding(12, 0, 12, 0),
                Margin = new Padding(0, 0, 8, 0),
                MinimumSize = new Size(0, 32),
                MaximumSize = new Size(0, 32),
                TextAlign = ContentAlignment.MiddleRight,
                Cursor = Cursors.Hand,
                FlatAppearance =
                {
                    BorderSize = 1,
                    BorderColor = AppColors.SecondaryButtonBorder,
                    MouseOverBackColor = destructive ? AppColors.StatusFailedBackground : AppColors.RowHover,
                    MouseDownBackColor = AppColors.Border
                }
            };
            AttachLeadingGlyph(button, glyph, destructive ? AppColors.StatusFailedText : AppColors.Ink70);
            return button;
        }

        /// <summary>
        /// Paints a 13 px icon at Padding.Left − 2, centred vertically, on every repaint; a primary
        /// button with left padding 16 and height 36 gets its glyph at (14, 11). A disabled button
        /// draws it in Ink35 so the icon greys out with the text.
        /// </summary>
        private static void AttachLeadingGlyph(Button button, Action<Graphics, Rectangle, Color>? glyph, Color glyphColor)
        {
            if (glyph is null)
            {
                return;
            }
            button.Paint += (_, e) =>
            {
                const int size = 13;
                var glyphRect = new Rectangle(button.Padding.Left - 2, (button.Height - size) / 2, size, size);
                var color = button.Enabled ? glyphColor : AppColors.Ink35;
                glyph(e.Graphics, glyphRect, color);
            };
        }

        /// <summary>
        /// Full refresh. RebuildTypeDropdown runs first so a type filter whose type has vanished is
        /// reset to null before the counts and the page query read _typeFilter.
        /// </summary>
        public void LoadJobs()
        {
            RebuildTypeDropdown();
            RefreshCountsAndMeta();
            UpdateEncryptionReminderBanner();
            LoadCurrentPage();
        }

        /// <summary>
        /// Shared path for search, status, type and clear-filter changes: dropping the selection
        /// keeps bulk actions from reaching jobs the new filter hides, the page returns to 1, and
        /// the segment counts are recomputed for the new search and type.
        /// </summary>
        private void OnFilterChanged()
        {
            ClearSelectionInternal();
            _currentPage = 1;
            RefreshCountsAndMeta();
            LoadCurrentPage();
        }

        /// <summary>
        /// Clicking the segment that is already active does nothing; otherwise OnFilterChanged
        /// reaches RefreshCountsAndMeta, which restyles the segments for the new filter.
        /// </summary>
        private void SetStatusFilter(JobsListStatusFilter filter)
        {
            if (_statusFilter == filter)
            {
                return;
            }
            _statusFilter = filter;
            OnFilterChanged();
        }

        private void OnTypeFilterChanged(object? sender, EventArgs e)
        {
            // Index 0 is the "All types" entry and, like -1, means no type filter.
            _typeFilter = _typeCombo.SelectedIndex <= 0 ? null : _typeCombo.SelectedItem?.ToString();
            OnFilterChanged();
        }

        /// <summary>
        /// Stores the new size as a string setting and reloads from page 1; unlike a filter change
        /// it keeps the selection and the counts.
        /// </summary>
        private void OnPageSizeChanged(object? sender, EventArgs e)
        {
            if (_pageSizeCombo.SelectedItem is int size)
            {
                _appSettingsRepository.Set("JobListPageSize", size.ToString());
            }
            _currentPage = 1;
            LoadCurrentPage();
        }

        /// <summary>
        /// A click on the Select header toggles the page's selection; a click on a sortable header
        /// sorts. The sorted column flips direction, another column starts ascending, Actions and
        /// No are ignored, the page number is kept, and the invalidate redraws the caret.
        /// </summary>
        private void OnColumnHeaderMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.ColumnIndex < 0)
            {
                return;
            }
            string columnName = _grid.Columns[e.ColumnIndex].Name;
            if (columnName == "Select")
            {
                ToggleSelectAllOnPage();
            }
            else if (TryMapSortColumn(columnName, out JobsListSortColumn clickedColumn))
            {
                if (_sortColumn == clickedColumn)
                {
                    _sortDescending = !_sortDescending;
                }
                else
                {
                    _sortColumn = clickedColumn;
                    _sortDescending = false;
                }
                LoadCurrentPage();
                _grid.Invalidate();
            }
        }

        /// <summary>
        /// Maps a column name to a sort key, with SourceDest sorting by Source. For any other name
        /// the out value is NextRun but the result is false, so callers must check the return value
        /// before using the key.
        /// </summary>
        private static bool TryMapSortColumn(string columnName, out JobsListSortColumn column)
        {
            column = columnName switch
            {
                "JobTitle" => JobsListSortColumn.JobTitle,
                "Type" => JobsListSortColumn.JobType,
                "SourceDest" => JobsListSortColumn.Source,
                "Schedule" => JobsListSortColumn.Schedule,
                "LastRun" => JobsListSortColumn.LastRun,
                "NextRun" => JobsListSortColumn.NextRun,
                _ => JobsListSortColumn.NextRun
            };
            return columnName is "JobTitle" or "Type" or "SourceDest" or "Schedule" or "LastRun" or "NextRun";
        }

        /// <summary>
        /// Setting Text raises TextChanged, which starts the debounce timer; stopping it right
        /// after keeps a second reload from firing 250 ms later. The status is set directly, and
        /// OnFilterChanged then restyles the segments.
        /// </summary>
        private void ClearAllFilters()
        {
            _searchBox.Text = string.Empty;
            _searchDebounceTimer.Stop();
            _statusFilter = JobsListStatusFilter.All;
            _typeFilter = null;
            if (_typeCombo.Items.Count > 0)
            {
                _typeCombo.SelectedIndex = 0;
            }
            OnFilterChanged();
        }

        /// <summary>
        /// Falls back to JobListPaging.DefaultPageSize when no int item is selected.
        /// </summary>
        private int SelectedPageSize => _pageSizeCombo.SelectedItem is int size ? size : JobListPaging.DefaultPageSize;

        /// <summary>
        /// Segment counts use the current search and type but not the status, so each segment shows
        /// how many jobs it would list if chosen.
        /// </summary>
        private void RefreshCountsAndMeta()
        {
            string search = _searchBox.Text;
            JobsListCounts counts = _jobsListService.GetCounts(search, _typeFilter);
            _segmentButtons[JobsListStatusFilter.All].Text = $"All {counts.All}";
            _segmentButtons[JobsListStatusFilter.Active].Text = $"Active {counts.Active}";
            _segmentButtons[JobsListStatusFilter.Inactive].Text = $"Inactive {counts.Inactive}";
            _segmentButtons[JobsListStatusFilter.Attention].Text = $"Attention {counts.Attention}";
            StyleSegmentedControl();

            // Header meta always reflects the full unfiltered dataset, not the
            // current page or the active search.
            JobsListCounts globalCounts = _jobsListService.GetCounts(null, null);
            string nextRunRelative = DisplayFormatting.FormatNextRunRelative(_jobsListService.GetNextScheduledRun(), DateTime.Now);
            // A total of 1 reads "1 job · …"; any other total, including 0, reads "N jobs · …".
            _metaLabel.Text = $"{globalCounts.All} job{(globalCounts.All == 1 ? "" : "s")} · {globalCounts.Active} active · "
                + $"{globalCounts.Attention} need attention · next run {nextRunRelative}";
        }

        /// <summary>
        /// Gives the segment for _statusFilter a teal background with bold white text and leaves
        /// the others as plain track buttons. The active segment's hover colour equals its
        /// background, so hovering it changes nothing.
        /// </summary>
        private void StyleSegmentedControl()
        {
            foreach (var pair in _segmentButtons)
            {
                bool isActive = pair.Key == _statusFilter;
                Button button = pair.Value;
                button.BackColor = isActive ? AppColors.Teal : AppColors.SegmentedControlTrack;
                button.ForeColor = isActive ? Color.White : AppColors.Ink50;
                button.Font = isActive ? AppFonts.Bold(9f) : AppFonts.SemiBold(9f);
                button.FlatAppearance.MouseOverBackColor = isActive
                    ? AppColors.Teal
                    : AppColors.SegmentedControlHover;
            }
        }

        /// <summary>
        /// Builds one query from every filter, sort and paging field, refills the grid, then
        /// updates the pager, empty state and bulk bar. The page number the service returns
        /// replaces _currentPage, and _selected is left as it is, so selections on other pages
        /// remain.
        /// </summary>
        private void LoadCurrentPage()
        {
            var query = new JobsListQuery
            {
                Search = _searchBox.Text,
                Status = _statusFilter,
                JobType = _typeFilter,
                Sort = _sortColumn,
                SortDescending = _sortDescending,
                Page = _currentPage,
                PageSize = SelectedPageSize
            };
            JobsListPage page = _jobsListService.GetPage(query);
            _currentPage = page.Page;
            _currentPageTotalCount = page.TotalCount;

            _grid.Rows.Clear();
            _currentPageJobIds.Clear();
            foreach (JobsListRow row in page.Rows)
            {
                int gridIndex = _grid.Rows.Add();
                DataGridViewRow gridRow = _grid.Rows[gridIndex];
                // The row object is kept in Tag; painting, clicks and keys read it from there
                // rather than from cell values.
                gridRow.Tag = row;
                gridRow.Cells["No"].Value = row.RowNumber;
                gridRow.Cells["Schedule"].Value = row.ScheduleDisplay;
                gridRow.Cells["JobTitle"].ToolTipText = string.IsNullOrEmpty(row.JobDetails)
                    ? row.JobTitle
                    : row.JobTitle + "\n" + row.JobDetails;
                gridRow.Cells["SourceDest"].ToolTipText = row.Source + "\n→ " + row.Destination;
                _currentPageJobIds.Add(row.JobId);
            }

            // Example: 25 rows out of 130 matches reads "Showing 25 of 130 jobs"; a single match
            // reads "job".
            _showingLabel.Text = $"Showing {page.Rows.Count} of {page.TotalCount} job{(page.TotalCount == 1 ? "" : "s")}";
            _previousButton.Enabled = page.Page > 1;
            // Next is enabled only while the returned page is before TotalPages, which is what
            // bounds the unguarded Next handler.
            _nextButton.Enabled = page.Page < page.TotalPages;
            UpdateEmptyState();
            UpdateBulkBar();
            _grid.ClearSelection();
            _grid.Invalidate();
        }

        /// <summary>
        /// Picks one of three views: no jobs at all (create prompt with New Job), jobs that exist
        /// but none match (Clear filters link), or the grid. The first case uses unfiltered counts,
        /// so an empty filter result never shows the no-jobs message while jobs exist.
        /// </summary>
        private void UpdateEmptyState()
        {
            int overallJobCount = _jobsListService.GetCounts(null, null).All;
            if (overallJobCount == 0)
            {
                _emptyStateTitleLabel.Text = "No backup jobs yet";
                _emptyStateSubtitleLabel.Text = "Create your first job to start protecting data on a schedule.";
                _emptyStateNewJobButton.Visible = true;
                _emptyStateClearFiltersLink.Visible = false;
                _emptyStatePanel.Visible = true;
                _grid.Visible = false;
            }
            else if (_currentPageTotalCount == 0)
            {
                _emptyStateTitleLabel.Text = "No jobs match this filter";
                _emptyStateSubtitleLabel.Text = "Try a different search term or status.";
                _emptyStateNewJobButton.Visible = false;
                _emptyStateClearFiltersLink.Visible = true;
                _emptyStatePanel.Visible = true;
                _grid.Visible = false;
            }
            else
            {
                _emptyStatePanel.Visible = false;
                _grid.Visible = true;
            }
        }

        /// <summary>
        /// Reloads the type list with the change handler detached, so clearing and reselecting
        /// items does not run OnTypeFilterChanged and set off a nested reload and selection clear.
        /// </summary>
        private void RebuildTypeDropdown()
        {
            // Preserve the currently selected type across a page reload so the
            // user's filter isn't reset back to "All types" on every rebuild.
            string? previousSelection = _typeCombo.SelectedIndex <= 0 ? null : _typeCombo.SelectedItem?.ToString();

            _typeCombo.SelectedIndexChanged -= OnTypeFilterChanged;
            _typeCombo.Items.Clear();
            _typeCombo.Items.Add("All types");
            foreach (string jobType in _jobsListService.GetDistinctJobTypes())
            {
                _typeCombo.Items.Add(jobType);
            }
            // IndexOf gives -1 when the remembered type is no longer listed, such as after its
            // last job was deleted; the combo then falls back to "All types" and _typeFilter
            // becomes null.
            int restoredIndex = previousSelection is null ? 0 : _typeCombo.Items.IndexOf(previousSelection);
            _typeCombo.SelectedIndex = restoredIndex < 0 ? 0 : restoredIndex;
            _typeFilter = _typeCombo.SelectedIndex <= 0 ? null : _typeCombo.SelectedItem?.ToString();
            _typeCombo.SelectedIndexChanged += OnTypeFilterChanged;
        }

        // The reminder is checked when the list loads, never on a timer.
        private void UpdateEncryptionReminderBanner()
        {
            // A dismissal wins over any count, and a count of 0 also hides the strip; only a
            // positive count without a dismissal shows it.
            if (_encryptionReminderDismissedThisSession)
            {
                _encryptionReminderBannerPanel.Visible = false;
                return;
            }

            int count = _jobsListService.GetEncryptionReminderCount();
            if (count == 0)
            {
                _encryptionReminderBannerPanel.Visible = false;
                return;
            }

            _encryptionReminderTextLabel.Text =
                $"You have {count} encrypted job(s) without an exported recovery key backup. "
                + "Your password remains the guaranteed way to restore these elsewhere, but exporting a recovery key protects against losing access to this app's own database too. "
                + "Export now.";
            _encryptionReminderBannerPanel.Visible = true;
        }

        /// <summary>
        /// Adds the job with its current inactive flag, or removes it if already selected, then
        /// refreshes the bulk strip and repaints the checkboxes.
        /// </summary>
        private void ToggleRowSelection(JobsListRow row)
        {
            if (_selected.ContainsKey(row.JobId))
            {
                _selected.Remove(row.JobId);
            }
            else
            {
                _selected[row.JobId] = row.IsInactive;
            }
            UpdateBulkBar();
            _grid.Invalidate();
        }

        /// <summary>
        /// If every row on this page is already selected, those rows are deselected; otherwise all
        /// rows on the page are selected. Jobs selected on other pages are untouched either way,
        /// and on an empty page allSelected is false and the loop has nothing to do.
        /// </summary>
        private void ToggleSelectAllOnPage()
        {
            bool allSelected = _currentPageJobIds.Count > 0 && _currentPageJobIds.All(id => _selected.ContainsKey(id));
            foreach (DataGridViewRow gridRow in _grid.Rows)
            {
                if (gridRow.Tag is not JobsListRow row)
                {
                    continue;
                }
                if (allSelected)
                {
                    _selected.Remove(row.JobId);
                }
                else
                {
                    _selected[row.JobId] = row.IsInactive;
                }
            }
            UpdateBulkBar();
            _grid.Invalidate();
        }

        private void ClearSelection()
        {
            ClearSelectionInternal();
            UpdateBulkBar();
            _grid.Invalidate();
        }

        private void ClearSelectionInternal()
        {
            _selected.Clear();
        }

        /// <summary>
        /// Shows or hides the bulk strip and sizes its table row from the selection count, then
        /// updates the label and the Enable/Disable text.
        /// </summary>
        private void UpdateBulkBar()
        {
            int count = _selected.Count;

            // Resize _root's fixed middle row (0 = hidden, BulkBarHeight = shown).
            int desiredBarHeight = count > 0 ? BulkBarHeight : 0;
            // RowStyle.Height is a float, hence the int cast before comparing; layout is only
            // forced once the handle exists.
            if ((int)_root.RowStyles[2].Height != desiredBarHeight)
            {
                _root.RowStyles[2].Height = desiredBarHeight;
                if (_root.IsHandleCreated)
                {
                    _root.PerformLayout();
                }
            }

            _bulkBarPanel.Visible = count > 0;
            if (count == 0)
            {
                return;
            }

            _bulkSelectionLabel.Text = $"{count} job{(count == 1 ? "" : "s")} selected";

            // Reads Enable only when every selected job was inactive when picked; any mix, such as
            // two inactive and one active, reads Disable.
            bool allInactive = _selected.Values.All(inactive => inactive);
            _bulkDisableButton.Text = allInactive ? "Enable" : "Disable";
        }

        /// <summary>
        /// Draws the header row and the Select, Actions, JobTitle, Type, SourceDest, LastRun and
        /// NextRun cells from the row's JobsListRow. No and Schedule, and rows past the current
        /// count or without a JobsListRow tag, keep default painting because Handled stays false.
        /// </summary>
        private void OnCellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.Graphics is null || e.CellStyle is null)
            {
                return;
            }

            string columnName = e.ColumnIndex >= 0 ? _grid.Columns[e.ColumnIndex].Name : string.Empty;

            if (e.RowIndex == -1)
            {
                PaintHeaderCell(e, columnName);
                return;
            }

            if (e.RowIndex >= _grid.Rows.Count || _grid.Rows[e.RowIndex].Tag is not JobsListRow row)
            {
                return;
            }

            switch (columnName)
            {
                case "Select":
                    e.PaintBackground(e.CellBounds, true);
                    Rectangle box = CenteredSquare(e.CellBounds, 16);
                    PaintCheckBox(e.Graphics!, box, _selected.ContainsKey(row.JobId), false);
                    e.Handled = true;
                    break;

                case "Actions":
                    e.PaintBackground(e.CellBounds, true);
                    PaintActionsCell(e.Graphics!, e.CellBounds, row);
                    e.Handled = true;
                    break;

                case "JobTitle":
                    e.PaintBackground(e.CellBounds, true);
                    PaintJobTitleCell(e.Graphics!, e.CellBounds, row);
                    e.Handled = true;
                    break;

                case "Type":
                    e.PaintBackground(e.CellBounds, true);
                    BadgePainter.Paint(e.Graphics!, e.CellBounds, row.JobType, AppColors.StatusRunningBackground, AppColors.StatusRunningText, e.CellStyle.Font);
                    e.Handled = true;
                    break;

                case "SourceDest":
                    e.PaintBackground(e.CellBounds, true);
                    PaintTwoLineCell(e.Graphics!, e.CellBounds, row.Source, AppColors.Ink70, "→ " + row.Destination, AppColors.Ink50);
                    e.Handled = true;
                    break;

                case "LastRun":
                    e.PaintBackground(e.CellBounds, true);
                    PaintLastRunCell(e.Graphics!, e.CellBounds, row, e.CellStyle.Font);
                    e.Handled = true;
                    break;

                case "NextRun":
                    e.PaintBackground(e.CellBounds, true);
                    PaintNextRunCell(e.Graphics!, e.CellBounds, row);
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// The Select header shows a checked box when every row on the page is selected, a dash
        /// when only some are, and an empty box otherwise. The sorted column gets an 8 px caret 16
        /// px from its right edge; other headers paint by default.
        /// </summary>
        private void PaintHeaderCell(DataGridViewCellPaintingEventArgs e, string column)
        {
            if (column == "Select")
            {
                e.PaintBackground(e.CellBounds, true);
                bool allSelected = _currentPageJobIds.Count > 0 && _currentPageJobIds.All(id => _selected.ContainsKey(id));
                bool someSelected = _currentPageJobIds.Any(id => _selected.ContainsKey(id));
                Rectangle box = CenteredSquare(e.CellBounds, 16);
                PaintCheckBox(e.Graphics!, box, allSelected, someSelected && !allSelected);
                e.Handled = true;
                return;
            }

            if (TryMapSortColumn(column, out JobsListSortColumn mapped) && mapped == _sortColumn)
            {
                // Paint the stock header content first, then overlay the sort caret
                e.Paint(e.ClipBounds, DataGridViewPaintParts.All & ~DataGridViewPaintParts.Focus);
                var caretRect = new Rectangle(e.CellBounds.Right - 16, e.CellBounds.Top + (e.CellBounds.Height - 8) / 2, 8, 8);
                PaintCaret(e.Graphics!, caretRect, _sortDescending);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Example: a 40 × 56 cell at (0, 0) with size 16 gives a box at (12, 20).
        /// </summary>
        private static Rectangle CenteredSquare(Rectangle bounds, int size)
        {
            return new Rectangle(
                bounds.Left + (bounds.Width - size) / 2,
                bounds.Top + (bounds.Height - size) / 2,
                size,
                size);
        }

        /// <summary>
        /// Checked and indeterminate share the teal rounded fill; checked adds a tick and
        /// indeterminate a white bar inset 4 px on each side. Unchecked draws only the outline.
        /// </summary>
        private static void PaintCheckBox(Graphics g, Rectangle box, bool isChecked, bool isIndeterminate)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = GraphicsPathHelpers.RoundedRect(box, 3);
            if (isChecked || isIndeterminate)
            {
                using var fill = new SolidBrush(AppColors.Teal);
                g.FillPath(fill, path);
                if (isChecked)
                {
                    IconPainter.DrawCheck(g, box, Color.White);
                }
                else
                {
                    using var dash = new Pen(Color.White, 2f);
                    g.DrawLine(dash, box.Left + 4, box.Top + box.Height / 2, box.Right - 4, box.Top + box.Height / 2);
                }
            }
            else
            {
                using var border = new Pen(AppColors.StateDotInactive, 1f);
                g.DrawPath(border, path);
            }
        }

        /// <summary>
        /// With down set the triangle points down, marking a descending sort; otherwise it points
        /// up.
        /// </summary>
        private static void PaintCaret(Graphics g, Rectangle b, bool down)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var brush = new SolidBrush(AppColors.Ink35);
            var points = down
                ? new[] { new PointF(b.Left, b.Top), new PointF(b.Right, b.Top), new PointF(b.Left + b.Width / 2f, b.Bottom) }
                : new[] { new PointF(b.Left + b.Width / 2f, b.Top), new PointF(b.Right, b.Bottom), new PointF(b.Left, b.Bottom) };
            g.FillPolygon(brush, points);
        }

        /// <summary>
        /// Two 28 px squares, 4 px from the cell's left and 5 px apart, centred vertically. Used
        /// with real cell bounds for painting and with a cell-relative origin for hit-testing; a 56
        /// px row gives (4, 14) and (37, 14), so a click at (20, 30) hits the execute button.
        /// </summary>
        private Rectangle[] ActionButtonRects(Rectangle cellBounds)
        {
            const int size = 28;
            const int gap = 5;
            int top = cellBounds.Top + (cellBounds.Height - size) / 2;
            int left = cellBounds.Left + 4;
            return new[]
            {
                new Rectangle(left, top, size, size),
                new Rectangle(left + size + gap, top, size, size)
            };
        }

        /// <summary>
        /// A job with a JobProgress entry shows a grey stop glyph in the first slot; otherwise a
        /// play glyph, dimmed when the job is inactive. The second slot is always the edit pencil.
        /// </summary>
        private void PaintActionsCell(Graphics g, Rectangle cellBounds, JobsListRow row)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle[] rects = ActionButtonRects(cellBounds);

            bool isRunning = _jobSchedulerService.JobProgress.ContainsKey(row.JobId);
            bool executeEnabled = !row.IsInactive && !isRunning;

            DrawIconButton(g, rects[0], glyphBounds =>
            {
                if (isRunning)
                {
                    IconPainter.DrawStop(g, glyphBounds, AppColors.Ink35);
                }
                else
                {
                    IconPainter.DrawPlay(g, glyphBounds, executeEnabled ? AppColors.Ink50 : AppColors.StateDotInactive);
                }
            });
            DrawIconButton(g, rects[1], glyphBounds => IconPainter.DrawPencil(g, glyphBounds, AppColors.Ink50));
        }

        /// <summary>
        /// Draws a white rounded box and hands the glyph a rectangle inset 7 px, so a 28 px button
        /// leaves a 14 px glyph area.
        /// </summary>
        private static void DrawIconButton(Graphics g, Rectangle rect, Action<Rectangle> drawGlyph)
        {
            using var path = GraphicsPathHelpers.RoundedRect(rect, 4);
            using var border = new Pen(AppColors.RowActionButtonBorder, 1f);
            using var fill = new SolidBrush(Color.White);
            g.FillPath(fill, path);
            g.DrawPath(border, path);
            const int pad = 7;
            drawGlyph(new Rectangle(rect.Left + pad, rect.Top + pad, rect.Width - pad * 2, rect.Height - pad * 2));
        }

        /// <summary>
        /// Draws the bold title with an ellipsis, a status dot right after the title's measured
        /// width, an optional details line, and a thin progress bar along the bottom while the job
        /// has a progress entry.
        /// </summary>
        private void PaintJobTitleCell(Graphics g, Rectangle cell, JobsListRow row)
        {
            const int dotSize = 7;
            const int hPad = 8;
            int contentLeft = cell.Left + hPad;
            int contentWidth = cell.Width - hPad * 2;

            using var titleFont = AppFonts.Bold(9.5f);
            int titleWidth = TextRenderer.MeasureText(g, row.JobTitle, titleFont).Width;
            // The dot follows the text but stays inside the cell: with 202 px of content the title
            // may use 187 px, so a 250 px title is cut and the dot sits at contentLeft + 193. The
            // floor of 20 keeps very narrow cells usable.
            int maxTitleWidth = Math.Max(20, contentWidth - dotSize - 8);
            int drawnTitleWidth = Math.Min(titleWidth, maxTitleWidth);

            var titleRect = new Rectangle(contentLeft, cell.Top + 9, maxTitleWidth, 18);
            TextRenderer.DrawText(g, row.JobTitle, titleFont, titleRect, AppColors.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

            using var dot = new SolidBrush(row.IsInactive ? AppColors.StateDotInactive : AppColors.StatusSuccessText);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.FillEllipse(dot, contentLeft + drawnTitleWidth + 6, cell.Top + 13, dotSize, dotSize);

            if (!string.IsNullOrEmpty(row.JobDetails))
            {
                using var detailsFont = AppFonts.Regular(8f);
                var detailsRect = new Rectangle(contentLeft, cell.Top + 28, contentWidth, 15);
                TextRenderer.DrawText(g, row.JobDetails, detailsFont, detailsRect, AppColors.Ink50, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }

            // Live progress for a job currently executing. Indeterminate (-1)
            // jobs animate a short bar sweeping across.
            if (_jobSchedulerService.JobProgress.TryGetValue(row.JobId, out int percent))
            {
                var barRect = new Rectangle(contentLeft, cell.Bottom - 6, contentWidth, 3);
                PaintThinProgressBar(g, barRect, percent);
            }
        }

        /// <summary>
        /// A negative percent draws a sweeping segment a third of the bar wide (at least 12 px)
        /// that moves one pixel per poll tick and wraps after bar width + segment width; a 180 px
        /// bar has a 60 px segment and a 240-tick cycle, so tick 100 starts it 40 px in. Otherwise
        /// the fill is percent of the width capped at 100, e.g. 45% of 200 px is 90 px.
        /// </summary>
        private void PaintThinProgressBar(Graphics g, Rectangle bar, int percent)
        {
            using (var track = new SolidBrush(AppColors.StatusRunningBackground))
            {
                g.FillRectangle(track, bar);
            }

            using var fill = new SolidBrush(AppColors.Teal);
            if (percent < 0)
            {
                int segmentWidth = Math.Max(bar.Width / 3, 12);
                int travel = bar.Width + segmentWidth;
                int offset = (_progressAnimationTick % travel) - segmentWidth;
                g.FillRectangle(fill, new Rectangle(bar.Left + Math.Max(0, offset), bar.Top, Math.Min(segmentWidth, bar.Width), bar.Height));
                return;
            }

            int fillWidth = (int)(bar.Width * Math.Min(percent, 100) / 100.0);
            g.FillRectangle(fill, new Rectangle(bar.Left, bar.Top, fillWidth, bar.Height));
        }

        /// <summary>
        /// Draws two ellipsised lines at top + 9 and top + 28, the second in a smaller font.
        /// </summary>
        private static void PaintTwoLineCell(Graphics g, Rectangle cell, string line1, Color color1, string? line2, Color color2)
        {
            const int hPad = 8;
            int contentLeft = cell.Left + hPad;
            int contentWidth = cell.Width - hPad * 2;

            using (var font1 = AppFonts.Regular(9.5f))
            using (var font2 = AppFonts.Regular(8f))
            {
                var r1 = new Rectangle(contentLeft, cell.Top + 9, contentWidth, 16);
                TextRenderer.DrawText(g, line1, font1, r1, color1, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                var r2 = new Rectangle(contentLeft, cell.Top + 28, contentWidth, 15);
                TextRenderer.DrawText(g, line2, font2, r2, color2, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
        }

        /// <summary>
        /// A live run overrides the stored result and shows Running without the time line.
        /// Otherwise LastRunResult picks the badge, and null or any unrecognised value shows Never
        /// run in inactive colours. The time line appears only when LastRun has a value.
        /// </summary>
        private void PaintLastRunCell(Graphics g, Rectangle cell, JobsListRow row, Font font)
        {
            bool isRunning = _jobSchedulerService.JobProgress.ContainsKey(row.JobId);
            string statusText;
            Color badgeBackground;
            Color badgeForeground;
            if (isRunning)
            {
                statusText = "Running";
                badgeBackground = AppColors.StatusRunningBackground;
                badgeForeground = AppColors.StatusRunningText;
            }
            else
            {
                string result = row.LastRunResult ?? "Never run";
                (statusText, badgeBackground, badgeForeground) = result switch
                {
                    "Success" => ("Success", AppColors.StatusSuccessBackground, AppColors.StatusSuccessText),
                    "Failed" => ("Failed", AppColors.StatusFailedBackground, AppColors.StatusFailedText),
                    "Warning" => ("Warning", AppColors.StatusWarningBackground, AppColors.StatusWarningText),
                    "Running" => ("Running", AppColors.StatusRunningBackground, AppColors.StatusRunningText),
                    _ => ("Never run", AppColors.StatusInactiveBackground, AppColors.StatusInactiveText)
                };
            }

            var badgeRect = new Rectangle(cell.Left, cell.Top + 4, cell.Width, 22);
            BadgePainter.Paint(g, badgeRect, statusText, badgeBackground, badgeForeground, font);

            if (row.LastRun is DateTime lastRun && !isRunning)
            {
                using var timeFont = AppFonts.Regular(8f);
                var timeRect = new Rectangle(cell.Left + 8, cell.Top + 30, cell.Width - 16, 14);
                TextRenderer.DrawText(g, lastRun.ToString("d MMM HH:mm"), timeFont, timeRect, AppColors.Ink50, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
        }

        private void PaintNextRunCell(Graphics g, Rectangle cell, JobsListRow row)
        {
            const int hPad = 8;
            int contentLeft = cell.Left + hPad;
            int contentWidth = cell.Width - hPad * 2;
            using (var font1 = AppFonts.Regular(9.5f))
            using (var font2 = AppFonts.Regular(8f))
            {

                if (row.IsInactive)
                {
                    // Inactive jobs are paused, not "due" - show a long dash (—)
                    // and the word "paused" rather than a relative time.
                    var dashRect = new Rectangle(contentLeft, cell.Top + 9, contentWidth, 16);
                    TextRenderer.DrawText(g, "—", font1, dashRect, AppColors.Ink50, TextFormatFlags.NoPrefix);
                    var pausedRect = new Rectangle(contentLeft, cell.Top + 28, contentWidth, 15);
                    TextRenderer.DrawText(g, "paused", font2, pausedRect, AppColors.Ink50, TextFormatFlags.NoPrefix);
                    return;
                }

                // Active jobs show the absolute next run, or a dash when none is set, and below it
                // the relative text from FormatRelativeUntil when that is not empty.
                string absolute = row.NextRunOn?.ToString("d MMM HH:mm") ?? "—";
                var r1 = new Rectangle(contentLeft, cell.Top + 9, contentWidth, 16);
                TextRenderer.DrawText(g, absolute, font1, r1, AppColors.Ink70, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

                string relative = DisplayFormatting.FormatRelativeUntil(row.NextRunOn, DateTime.Now);
                if (!string.IsNullOrEmpty(relative))
                {
                    var r2 = new Rectangle(contentLeft, cell.Top + 28, contentWidth, 15);
                    TextRenderer.DrawText(g, relative, font2, r2, AppColors.Ink50, TextFormatFlags.NoPrefix);
                }
            }
        }

        /// <summary>
        /// Runs after the click has finished, so the row index is checked again against the current
        /// rows. Select toggles selection; in Actions the first button runs the job after
        /// confirmation and the second edits, while clicks around them do nothing; any other cell
        /// opens the edit dialog.
        /// </summary>
        private void OnCellMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= _grid.Rows.Count || _grid.Rows[e.RowIndex].Tag is not JobsListRow row)
            {
                return;
            }

            string columnName = _grid.Columns[e.ColumnIndex].Name;
            if (columnName == "Select")
            {
                ToggleRowSelection(row);
                return;
            }
            if (columnName == "Actions")
            {
                // e.Location is relative to the cell, so the button rectangles are built from a
                // cell-sized rectangle at (0, 0).
                Rectangle[] rects = ActionButtonRects(new Rectangle(0, 0, ActionsColWidth, _grid.Rows[e.RowIndex].Height));
                if (rects[0].Contains(e.Location))
                {
                    if (!CanExecute)
                    {
                        ShowInfo("You don't have permission to execute jobs.");
                    }
                    else if (!row.IsInactive && !_jobSchedulerService.JobProgress.ContainsKey(row.JobId))
                    {
                        // Inactive or already running jobs are ignored without a message; the task
                        // is discarded, and ExecuteJobsAsync shows its own prompt and result.
                        _ = ExecuteJobsAsync(new[] { row.JobId }, confirm: true);
                    }
                }
                else if (rects[1].Contains(e.Location))
                {
                    OpenEditDialogFor(row.JobId);
                }
                return;
            }

            OpenEditDialogFor(row.JobId);
        }

        /// <summary>
        /// Ctrl+A toggles the page selection in place of the grid's own select-all; Space toggles
        /// the current row and Enter opens it. Marking the keys handled and suppressed keeps the
        /// grid from acting on them as well, such as moving down a row on Enter.
        /// </summary>
        private void OnGridKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.A)
            {
                ToggleSelectAllOnPage();
                e.Handled = e.SuppressKeyPress = true;
                return;
            }
            if (_grid.CurrentRow?.Tag is not JobsListRow row)
            {
                return;
            }
            if (e.KeyCode == Keys.Space)
            {
                ToggleRowSelection(row);
                e.Handled = e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Return)
            {
                OpenEditDialogFor(row.JobId);
                e.Handled = e.SuppressKeyPress = true;
            }
        }

        /// <summary>
        /// Only an id leaving JobProgress counts as a change and triggers a full reload; a newly
        /// started job only adds an entry and is caught by the repaint below. Example: {3, 7}
        /// followed by {7} reloads, while {7} followed by {7, 9} only repaints.
        /// </summary>
        private void OnProgressPollTick()
        {
            _progressAnimationTick++;
            var currentlyTracked = new HashSet<int>(_jobSchedulerService.JobProgress.Keys);
            bool trackedSetChanged = _previouslyTrackedJobIds.Any(id => !currentlyTracked.Contains(id));
            _previouslyTrackedJobIds = currentlyTracked;

            if (trackedSetChanged)
            {
                // A running job just finished, so the Last Run badge/time and the
                // Actions toolbar must refresh.
                RefreshCountsAndMeta();
                LoadCurrentPage();
                return;
            }

            // While any job runs, only the three columns that show live state are repainted each
            // second, which also moves the indeterminate sweep.
            if (currentlyTracked.Count > 0)
            {
                _grid.InvalidateColumn(_grid.Columns["JobTitle"].Index);
                _grid.InvalidateColumn(_grid.Columns["LastRun"].Index);
                _grid.InvalidateColumn(_grid.Columns["Actions"].Index);
            }
        }

        /// <summary>
        /// Each property asks the session on every access, so handlers get the session's current
        /// answer.
        /// </summary>
        private bool CanAdd => _currentUserSession.HasRight("Jobs", "Add");
        private bool CanEdit => _currentUserSession.HasRight("Jobs", "Edit");
        private bool CanDelete => _currentUserSession.HasRight("Jobs", "Delete");
        private bool CanExecute => _currentUserSession.HasRight("Jobs", "Execute Manually");

        /// <summary>
        /// Enables buttons from the session's rights; the bulk buttons keep these values, and
        /// SetInteractionEnabled recomputes the two title buttons when re-enabling.
        /// </summary>
        private void ApplyRights()
        {
            _newJobButton.Enabled = CanAdd;
            _executeAllButton.Enabled = CanExecute;
            _emptyStateNewJobButton.Enabled = CanAdd;
            _bulkExecuteButton.Enabled = CanExecute;
            _bulkDisableButton.Enabled = CanEdit;
            _bulkDuplicateButton.Enabled = CanAdd;
            _bulkDeleteButton.Enabled = CanDelete;
        }

        /// <summary>
        /// Opens the dialog with no job; only an OK result reloads the list and raises JobsChanged.
        /// </summary>
        private void OnAdd()
        {
            if (!CanAdd)
            {
                ShowInfo("You don't have permission to add jobs.");
                return;
            }
            using JobAddEditDialog dialog = NewJobDialog(job: null);
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                LoadJobs();
                JobsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Loads the job fresh by id so the dialog edits current data; a job deleted in the
        /// meantime is ignored without a message.
        /// </summary>
        private void OpenEditDialogFor(int jobId)
        {
            if (!CanEdit)
            {
                ShowInfo("You don't have permission to edit jobs.");
                return;
            }
            Job? job = _jobRepository.GetById(jobId);
            if (job is null)
            {
                return;
            }
            using JobAddEditDialog dialog = NewJobDialog(job);
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                LoadJobs();
                JobsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Receives null from OnAdd and the loaded job from OpenEditDialogFor; the other arguments
        /// are the dialog's own dependencies.
        /// </summary>
        private JobAddEditDialog NewJobDialog(Job? job)
        {
            return new JobAddEditDialog(_jobRepository, _appSettingsRepository, _databaseConnectionTester, _networkFolderConnectionTester, _ftpConnectionTester, _legacyBackupFileCleanupService, job, _localizationService);
        }

        /// <summary>
        /// Ignores the list's filters and selection: reads Active jobs in pages of 100 from page 1
        /// to TotalPages, confirms with the first page's TotalCount, and runs them through
        /// RunJobsAsync without the existence and inactive pass of ExecuteJobsAsync.
        /// </summary>
        private async Task OnExecuteAllAsync()
        {
            if (!CanExecute)
            {
                ShowInfo("You don't have permission to execute jobs.");
                return;
            }

            // Pull every active job's ID (not just this page's) — "run all active
            // jobs" means all of them, not the currently visible page.
            var pageOne = _jobsListService.GetPage(new JobsListQuery { Status = JobsListStatusFilter.Active, PageSize = 100, Page = 1 });
            var activeIds = new List<int>();
            int totalActive = pageOne.TotalCount;
            for (int page = 1; page <= pageOne.TotalPages; page++)
            {
                var pageData = _jobsListService.GetPage(new JobsListQuery { Status = JobsListStatusFilter.Active, PageSize = 100, Page = page });
                activeIds.AddRange(pageData.Rows.Select(r => r.JobId));
            }

            if (activeIds.Count == 0)
            {
                ShowInfo("There are no active jobs to execute.");
                return;
            }

            if (MessageBox.Show(this, $"Run all {totalActive} active job(s) now?", "Confirm Execute All",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            await RunJobsAsync(activeIds);
        }

        /// <summary>
        /// Runs every selected id, including those picked on other pages; ExecuteJobsAsync checks
        /// each one against the repository again.
        /// </summary>
        private async Task OnBulkExecuteAsync()
        {
            if (!CanExecute)
            {
                ShowInfo("You don't have permission to execute jobs.");
                return;
            }
            await ExecuteJobsAsync(_selected.Keys.ToArray(), confirm: true);
        }

        /// <summary>
        /// Reloads each id and keeps only jobs that still exist and are not inactive, judged on
        /// fresh data rather than on the flag stored in _selected. Example: three ids where one was
        /// deleted and one disabled leave one job and the single-job prompt.
        /// </summary>
        private async Task ExecuteJobsAsync(int[] jobIds, bool confirm)
        {
            var eligibleIds = jobIds
                .Select(id => _jobRepository.GetById(id))
                .Where(j => j is not null && !j!.IsInactive)
                .Select(j => j!.JobId)
                .ToList();

            if (eligibleIds.Count == 0)
            {
                ShowInfo("None of the selected job(s) can be run (they are disabled or no longer exist).");
                return;
            }

            if (confirm && MessageBox.Show(this, eligibleIds.Count == 1 ? "Run the selected job now?" : $"Run {eligibleIds.Count} selected job(s) now?",
                "Confirm Execute", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            await RunJobsAsync(eligibleIds);
        }

        /// <summary>
        /// Runs the jobs one after another, each awaited before the next, with the grid, bulk strip
        /// and title buttons disabled; ids whose job has gone are skipped. Then the selection is
        /// cleared, the list reloaded, JobsChanged raised and a summary shown, and the finally
        /// block re-enables the controls even if a run throws.
        /// </summary>
        private async Task RunJobsAsync(IReadOnlyList<int> jobIds)
        {
            SetInteractionEnabled(false);
            try
            {
                int succeeded = 0;
                foreach (int jobId in jobIds)
                {
                    Job? job = _jobRepository.GetById(jobId);
                    if (job is null)
                    {
                        continue;
                    }
                    JobExecutionOutcome outcome = await _jobSchedulerService.ExecuteJobAsync(job, isManualRun: true);
                    if (outcome.Success)
                    {
                        succeeded++;
                    }
                }

                ClearSelectionInternal();
                LoadJobs();
                JobsChanged?.Invoke(this, EventArgs.Empty);
                // Example: five ids with four successes report "Executed 5 job(s): 4 succeeded, 1
                // failed."
                ShowInfo(jobIds.Count == 1
                    ? (succeeded == 1 ? "The job completed successfully." : "The job failed. See the Last Run column.")
                    : $"Executed {jobIds.Count} job(s): {succeeded} succeeded, {jobIds.Count - succeeded} failed. See the Last Run column.");
            }
            finally
            {
                SetInteractionEnabled(true);
            }
        }

        /// <summary>
        /// The direction comes from the reloaded jobs: if any is active, all become inactive; only
        /// when all are inactive do they all become active. Two active and one inactive leave all
        /// three inactive. IsInactive and the Status text are written together for each job.
        /// </summary>
        private void OnBulkToggleDisable()
        {
            if (!CanEdit)
            {
                ShowInfo("You don't have permission to enable/disable jobs.");
                return;
            }
            var jobs = _selected.Keys
                .Select(id => _jobRepository.GetById(id))
                .Where(j => j is not null)
                .Select(j => j!)
                .ToList();
            if (jobs.Count == 0)
            {
                return;
            }

            bool anyActive = jobs.Any(j => !j.IsInactive);
            foreach (Job job in jobs)
            {
                job.IsInactive = anyActive;
                job.Status = anyActive ? "Inactive" : "Active";
                _jobRepository.Update(job);
            }

            ClearSelectionInternal();
            LoadJobs();
            JobsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Copies each selected job that still exists under a new title and adds it; the count in
        /// the message leaves out jobs that were gone.
        /// </summary>
        private void OnBulkDuplicate()
        {
            if (!CanAdd)
            {
                ShowInfo("You don't have permission to add jobs.");
                return;
            }
            int duplicated = 0;
            foreach (int jobId in _selected.Keys.ToArray())
            {
                Job? original = _jobRepository.GetById(jobId);
                if (original is null)
                {
                    continue;
                }
                Job copy = original.CloneForDuplicate();
                copy.JobTitle = MakeUniqueDuplicateTitle(original.JobTitle);
                _jobRepository.Add(copy);
                duplicated++;
            }

            ClearSelectionInternal();
            LoadJobs();
            JobsChanged?.Invoke(this, EventArgs.Empty);
            ShowInfo(duplicated == 1 ? "Job duplicated." : $"Duplicated {duplicated} job(s).");
        }

        /// <summary>
        /// Tries "Title (Copy)", then "Title (Copy 2)" through "(Copy 999)", and finally a GUID
        /// suffix in N format (32 hex digits), each cut to JobValidator.MaxJobTitleLength. With
        /// "Nightly (Copy)" taken and "Nightly (Copy 2)" free, the result is "Nightly (Copy 2)".
        /// </summary>
        private string MakeUniqueDuplicateTitle(string originalTitle)
        {
            static string Trim(string s) => s.Length <= JobValidator.MaxJobTitleLength
                ? s
                : s.Substring(0, JobValidator.MaxJobTitleLength);

            string baseTitle = originalTitle + " (Copy)";
            if (_jobRepository.GetByTitle(baseTitle) is null)
            {
                return Trim(baseTitle);
            }
            for (int i = 2; i < 1000; i++)
            {
                string candidate = $"{originalTitle} (Copy {i})";
                if (_jobRepository.GetByTitle(Trim(candidate)) is null)
                {
                    return Trim(candidate);
                }
            }
            return Trim($"{originalTitle} (Copy {Guid.NewGuid():N})");
        }

        /// <summary>
        /// Confirms with a preview of at most 15 titles, so 20 selected jobs list 15 plus "…and 5
        /// more", then deletes them one by one. Cancelling keeps the selection.
        /// </summary>
        private void OnBulkDelete()
        {
            if (!CanDelete)
            {
                ShowInfo("You don't have permission to delete jobs.");
                return;
            }
            var jobs = _selected.Keys
                .Select(id => _jobRepository.GetById(id))
                .Where(j => j is not null)
                .Select(j => j!)
                .ToList();
            if (jobs.Count == 0)
            {
                return;
            }

            string preview = string.Join("\n", jobs.Take(15).Select(j => "  • " + j.JobTitle));
            if (jobs.Count > 15)
            {
                preview += $"\n  • …and {jobs.Count - 15} more";
            }

            if (MessageBox.Show(this, $"Delete {jobs.Count} job(s)? This cannot be undone.\n\n{preview}",
                "Confirm Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }

            foreach (Job job in jobs)
            {
                _jobRepository.Delete(job.JobId);
            }

            ClearSelectionInternal();
            LoadJobs();
            JobsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Disabling the bulk panel also disables its buttons, and re-enabling restores the state
        /// ApplyRights gave them, since a child is only usable while its parent is enabled. The
        /// title buttons are recomputed from rights, so re-enabling never unlocks an action the
        /// user lacks.
        /// </summary>
        private void SetInteractionEnabled(bool enabled)
        {
            _executeAllButton.Enabled = enabled && CanExecute;
            _newJobButton.Enabled = enabled && CanAdd;
            _bulkBarPanel.Enabled = enabled;
            _grid.Enabled = enabled;
        }

        /// <summary>
        /// Shows a modal OK message with no owner window; used for permission refusals, empty-run
        /// notices and result summaries.
        /// </summary>
        private static void ShowInfo(string message)
        {
            MessageBox.Show(message, "DORRAREL", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
