/*
 * Shows the folders and databases that the list service reports as not covered by any backup job,
 * split into two tabs, searchable and paged, with per-row and bulk actions to create a job or
 * dismiss a suggestion. The constructor builds a six-row layout and then calls RefreshSuggestions,
 * which clears the selection, reloads tab counts and summary cards, and fetches the current page.
 * Grid rows carry only their DiscoveryListRow in Tag: every data cell is drawn in OnCellPainting,
 * and clicks on the drawn buttons are hit-tested against the same rectangles used to paint them.
 * Selected items live in a dictionary keyed by item id that survives paging. Creating a job or
 * dismissing ends with RefreshSuggestions and a scheduler count refresh, and Analyze Now runs the
 * scheduler asynchronously behind a progress bar.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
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
    public sealed class IntelliDiscoveryView : UserControl
    {
        /// <summary>
        /// Services passed in from outside: the view reads through the list service, writes dismiss
        /// and job-created marks through the item repository, and hands the job repository, testers
        /// and cleanup service unchanged to each job dialog it opens.
        /// </summary>
        private readonly IJobRepository _jobRepository;
        private readonly IDiscoveredItemRepository _discoveredItemRepository;
        private readonly IDiscoveredItemListService _discoveredItemListService;
        private readonly IntelliDiscoveryScheduler _intelliDiscoveryScheduler;
        private readonly IAppSettingsRepository _appSettingsRepository;
        private readonly IDatabaseConnectionTester _databaseConnectionTester;
        private readonly INetworkFolderConnectionTester _networkFolderConnectionTester;
        private readonly IFtpConnectionTester _ftpConnectionTester;
        private readonly LegacyBackupFileCleanupService _legacyBackupFileCleanupService;
        private readonly CurrentUserSession _currentUserSession;
        private readonly LocalizationService _localizationService;

        /// <summary>
        /// The six-row table holding the whole view; row 3 is the bulk bar, whose height
        /// UpdateBulkBar switches between 0 and BulkBarHeight.
        /// </summary>
        private readonly TableLayoutPanel _root;
        /// <summary>
        /// These null-forgiven fields are assigned inside BuildHeaderRow, BuildStatCardsRow and
        /// BuildBulkBar, all called from the constructor before anything reads them.
        /// </summary>
        private StatCard _foldersNotBackedUpCard = null!;
        private StatCard _databasesNotBackedUpCard = null!;
        private StatCard _totalSuggestionsCard = null!;
        private Button _analyzeNowButton = null!;
        private Button _clearDismissedButton = null!;
        private Label _lastAnalyzedLabel = null!;
        private ProgressBar _analyzeProgressBar = null!;
        /// <summary>
        /// True while Analyze Now is awaiting the scheduler; ApplyRights reads it to keep both
        /// header buttons disabled until the run ends.
        /// </summary>
        private bool _analysisRunning;

        private readonly TextBox _searchBox;
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread and may touch controls directly.
        /// </summary>
        private readonly Timer _searchDebounceTimer;
        private readonly Dictionary<DiscoveryListTab, Button> _tabButtons = new Dictionary<DiscoveryListTab, Button>();
        private readonly FlowLayoutPanel _tabControl;
        private readonly ComboBox _pageSizeCombo;
        private readonly Panel _bulkBarPanel;
        private readonly Label _bulkSelectionLabel;
        private Button _bulkCreateJobsButton = null!;
        private Button _bulkDismissButton = null!;
        private readonly DataGridView _grid;
        private readonly TableLayoutPanel _emptyStatePanel;
        private readonly Label _emptyStateTitleLabel;
        private readonly Label _emptyStateSubtitleLabel;
        private readonly LinkLabel _emptyStateClearSearchLink;
        private readonly Label _showingLabel;
        private readonly Button _previousButton;
        private readonly Button _nextButton;

        /// <summary>
        /// Query state for the list: the active tab, the 1-based page, and the filtered total of
        /// the last loaded page, which UpdateEmptyState compares with zero.
        /// </summary>
        private DiscoveryListTab _currentTab = DiscoveryListTab.Folders;
        private int _currentPage = 1;
        private int _currentPageTotalCount;
        /// <summary>
        /// Holds the unfiltered counts from GetSummary; UpdateEmptyState uses it to tell an empty
        /// source apart from a search that matched nothing.
        /// </summary>
        private DiscoverySummary _summary = new DiscoverySummary();
        /// <summary>
        /// Selection keyed by ItemId. Paging and page-size changes keep it, so a bulk action can
        /// cover rows from several pages; refreshes, tab switches and search changes clear it.
        /// </summary>
        private readonly Dictionary<int, DiscoveryListRow> _selected = new Dictionary<int, DiscoveryListRow>();
        /// <summary>
        /// Ids of the rows on the page now shown; the header checkbox and select-all compare these
        /// against _selected.
        /// </summary>
        private readonly List<int> _currentPageItemIds = new List<int>();

        /// <summary>
        /// The name cell layout fits this height: bold text at top+7, badge from top+3 to top+27,
        /// and the grey line from top+27 to top+42.
        /// </summary>
        private const int RowHeight = 52;
        /// <summary>
        /// Width of the checkbox column; the grid also uses it as the column header height.
        /// </summary>
        private const int SelectColWidth = 38;
        /// <summary>
        /// Width of the Actions column. The click hit test builds its button rectangles from this
        /// value instead of the cell bounds, so it must equal the column's real width, which the
        /// Fixed helper makes non-resizable.
        /// </summary>
        private const int ActionsColWidth = 164;
        private const int BulkBarHeight = 48;
        /// <summary>
        /// The five absolute rows sum to 74+122+56+0+62 = 314 pixels, so this minimum leaves the
        /// fill row at least 156 pixels, or 108 while the 48-pixel bulk bar is open.
        /// </summary>
        private const int RootMinHeight = 470;
        /// <summary>
        /// Bulk create asks for confirmation when at least this many items are workable;
        /// OnBulkCreateJobs has already returned on zero workable items, so with 1 the prompt
        /// appears every time.
        /// </summary>
        private const int BulkCreateJobsPromptThreshold = 1;
        /// <summary>
        /// Placeholder for empty cells; PaintPlainText recognizes this exact string and draws it in
        /// the lighter Ink35 colour.
        /// </summary>
        private const string Blank = "—";

        public IntelliDiscoveryView(
            IJobRepository jobRepository,
            IDiscoveredItemRepository discoveredItemRepository,
            IDiscoveredItemListService discoveredItemListService,
            IntelliDiscoveryScheduler intelliDiscoveryScheduler,
            IAppSettingsRepository appSettingsRepository,
            IDatabaseConnectionTester databaseConnectionTester,
            INetworkFolderConnectionTester networkFolderConnectionTester,
            IFtpConnectionTester ftpConnectionTester,
            LegacyBackupFileCleanupService legacyBackupFileCleanupService,
            CurrentUserSession currentUserSession,
            LocalizationService localizationService)
        {
            _jobRepository = jobRepository;
            _discoveredItemRepository = discoveredItemRepository;
            _discoveredItemListService = discoveredItemListService;
            _intelliDiscoveryScheduler = intelliDiscoveryScheduler;
            _appSettingsRepository = appSettingsRepository;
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
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 74F));  // header
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 122F)); // stat cards
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 56F));  // tabs + search row
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 0F));   // bulk bar (zero height / hidden until selection exists)
            _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));  // table border + empty state
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62F));  // showing + pager

            // Header and stat-card rows are built first because they assign the button, label and
            // card fields that ApplyRights and RefreshCountsAndMeta use at the end of the
            // constructor.
            _root.Controls.Add(BuildHeaderRow(), 0, 0);
            _root.Controls.Add(BuildStatCardsRow(), 0, 1);

            _searchDebounceTimer = new Timer { Interval = 250 };
            // Tick stops the timer before reloading, so it fires once per pause instead of every
            // 250 ms while idle.
            _searchDebounceTimer.Tick += delegate
            {
                _searchDebounceTimer.Stop();
                OnFilterChanged();
            };

            _searchBox = new TextBox
            {
                Font = AppFonts.Regular(9.5F),
                BorderStyle = BorderStyle.None,
                BackColor = Color.White
            };
            _searchBox.SetPlaceholderText(SearchPlaceholderFor(_currentTab));
            // Each keystroke restarts the 250 ms countdown, so only a pause in typing reloads:
            // typing five characters quickly runs one query, not five.
            _searchBox.TextChanged += delegate
            {
                _searchDebounceTimer.Stop();
                _searchDebounceTimer.Start();
            };

            // The tab control, search box and page-size combo must exist before BuildToolbarRow
            // places them; BuildSearchField also wires _searchBox into its panel.
            _tabControl = BuildTabControl();

            _pageSizeCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = AppFonts.Regular(9.5F),
                Width = 66
            };
            foreach (int size in JobListPaging.PageSizeOptions)
            {
                _pageSizeCombo.Items.Add(size);
            }
            // SelectedItem matches by value against the boxed ints added above; a resolved size
            // that is not among the options leaves SelectedIndex at -1, so the first option is
            // chosen instead.
            _pageSizeCombo.SelectedItem = JobListPaging.Resolve(_appSettingsRepository.Get("JobListPageSize"));
            if (_pageSizeCombo.SelectedIndex < 0)
            {
                _pageSizeCombo.SelectedIndex = 0;
            }
            // Attached only after the initial selection, so setting it does not save the setting
            // or call LoadCurrentPage while _grid is still unassigned.
            _pageSizeCombo.SelectedIndexChanged += OnPageSizeChanged;

            _root.Controls.Add(BuildToolbarRow(), 0, 2);

            // Created before BuildBulkBar, which places it in the bar's flow and sets its margin.
            _bulkSelectionLabel = new Label
            {
                Font = AppFonts.Bold(9.5F),
                ForeColor = AppColors.NoticeBarText,
                AutoSize = true,
                BackColor = AppColors.TealTint
            };
            _bulkBarPanel = BuildBulkBar();
            _root.Controls.Add(_bulkBarPanel, 0, 3);

            _grid = BuildGrid();

            _emptyStateTitleLabel = new Label
            {
                Font = AppFonts.Bold(11.5F),
                ForeColor = AppColors.Ink,
                AutoSize = true,
                Anchor = AnchorStyles.None,
                Margin = new Padding(0, 0, 0, 6)
            };
            _emptyStateSubtitleLabel = new Label
            {
                Font = AppFonts.Regular(9.5F),
                ForeColor = AppColors.Ink50,
                AutoSize = true,
                Anchor = AnchorStyles.None,
                Margin = Padding.Empty
            };
            _emptyStateClearSearchLink = new LinkLabel
            {
                Text = "Clear search",
                Font = AppFonts.SemiBold(9F),
                LinkColor = AppColors.Teal,
                AutoSize = true,
                Anchor = AnchorStyles.None,
                Margin = new Padding(0, 10, 0, 0),
                Visible = false
            };
            // The link only shows in the no-match empty state, where it empties the search and
            // reloads at once.
            _emptyStateClearSearchLink.LinkClicked += delegate { ClearSearch(); };

            FlowLayoutPanel stack = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Anchor = AnchorStyles.None,
                BackColor = Color.White
            };
            stack.Controls.Add(_emptyStateTitleLabel);
            stack.Controls.Add(_emptyStateSubtitleLabel);
            stack.Controls.Add(_emptyStateClearSearchLink);

            // Centres the title stack vertically between two 50% rows around an auto-size row.
            _emptyStatePanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = Color.White,
                Visible = false
            };
            _emptyStatePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            _emptyStatePanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _emptyStatePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            _emptyStatePanel.Controls.Add(stack, 0, 1);

            Panel tableWrapper = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = AppColors.Workspace,
                Padding = new Padding(28, 0, 28, 0)
            };
            tableWrapper.Controls.Add(_grid);
            // The grid and the empty-state panel both fill the same wrapper; UpdateEmptyState
            // makes exactly one of them visible.
            tableWrapper.Controls.Add(_emptyStatePanel);

            _root.Controls.Add(tableWrapper, 0, 4);

            _showingLabel = new Label
            {
                Font = AppFonts.Regular(9F),
                ForeColor = AppColors.Ink50,
                AutoSize = true,
                BackColor = AppColors.Workspace,
                Dock = DockStyle.Left
            };

            _previousButton = MakePagerButton("Previous");
            // Previous only steps back from pages above 1. Next increments freely; it is disabled
            // on the last page, and LoadCurrentPage replaces _currentPage with the page number the
            // service returns.
            _previousButton.Click += delegate { if (_currentPage > 1) { _currentPage -= 1; LoadCurrentPage(); } };
            _nextButton = MakePagerButton("Next");
            _nextButton.Click += delegate { _currentPage += 1; LoadCurrentPage(); };

            FlowLayoutPanel pager = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Workspace,
                Dock = DockStyle.Right
            };
            pager.Controls.Add(_previousButton);
            pager.Controls.Add(_nextButton);

            Panel footerRow = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = AppColors.Workspace,
                Padding = new Padding(28, 10, 28, 10)
            };
            footerRow.Controls.Add(pager);
            footerRow.Controls.Add(_showingLabel);

            _root.Controls.Add(footerRow, 0, 5);

            // The layout sits in an auto-scrolling panel, so a view shorter than RootMinHeight
            // scrolls instead of squeezing the rows.
            Panel scrollHost = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = AppColors.Workspace
            };
            scrollHost.Controls.Add(_root);
            Controls.Add(scrollHost);

            // Runs last, after every control these methods touch exists; RefreshSuggestions fills
            // the tabs, cards and first page.
            ApplyRights();
            RefreshLastAnalyzedLabel();
            RefreshSuggestions();

            // The timer is a component outside the Controls tree, so it is disposed here together
            // with the view.
            Disposed += delegate
            {
                _searchDebounceTimer.Dispose();
            };
        }

        // ---------------- layout ----------------

        private Control BuildHeaderRow()
        {
            // Title block on the left. On the right: the last-analyzed label, a hidden progress
            // bar that replaces it during analysis, Clear dismissed, and Analyze Now.
            Panel outer = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = AppColors.Workspace,
                Padding = new Padding(28, 14, 28, 0)
            };

            FlowLayoutPanel titleStack = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Workspace,
                Dock = DockStyle.Left
            };
            titleStack.Controls.Add(new Label
            {
                Text = _localizationService.Get("Sidebar.IntelliDiscovery", "Intelli Data Discovery"),
                Font = AppFonts.Bold(18F),
                ForeColor = AppColors.Ink,
                AutoSize = true,
                BackColor = AppColors.Workspace,
                Margin = new Padding(0, 0, 0, 3)
            });
            titleStack.Controls.Add(new Label
            {
                Text = "Finds folders and databases on this machine that look important but aren't covered by any backup job.",
                Font = AppFonts.Regular(9.5F),
                ForeColor = AppColors.Ink50,
                AutoSize = true,
                BackColor = AppColors.Workspace,
                Margin = Padding.Empty
            });

            FlowLayoutPanel actionRow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Workspace,
                Dock = DockStyle.Right
            };
            _lastAnalyzedLabel = new Label
            {
                AutoSize = true,
                ForeColor = AppColors.Ink35,
                Font = AppFonts.Regular(9F),
                Margin = new Padding(0, 12, 14, 0)
            };
            actionRow.Controls.Add(_lastAnalyzedLabel);

            _analyzeProgressBar = new ProgressBar
            {
                Width = 200,
                Height = 22,
                Visible = false,
                Margin = new Padding(0, 8, 14, 0),
                Style = ProgressBarStyle.Continuous
            };
            actionRow.Controls.Add(_analyzeProgressBar);

            _clearDismissedButton = MakeGhostButton("Clear dismissed");
            _clearDismissedButton.Margin = new Padding(0, 4, 10, 0);
            _clearDismissedButton.Click += delegate { OnClearDismissedClicked(); };
            actionRow.Controls.Add(_clearDismissedButton);

            _analyzeNowButton = MakePrimaryButton("Analyze Now", IconPainter.DrawSearch);
            _analyzeNowButton.Margin = new Padding(0, 4, 0, 0);
            // Awaiting keeps the UI thread free during analysis; exceptions that
            // OnAnalyzeNowClickedAsync does not catch surface from this handler.
            _analyzeNowButton.Click += async delegate { await OnAnalyzeNowClickedAsync(); };
            actionRow.Controls.Add(_analyzeNowButton);

            outer.Controls.Add(actionRow);
            outer.Controls.Add(titleStack);
            return outer;
        }

        private Control BuildStatCardsRow()
        {
            // Three equal-width cards. RefreshCountsAndMeta replaces their values and subtitles,
            // so these start strings only show until the first refresh, which the constructor runs
            // immediately.
            TableLayoutPanel row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = AppColors.Workspace,
                Padding = new Padding(28, 0, 28, 12),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Percent, 33.33F),
                    new ColumnStyle(SizeType.Percent, 33.33F),
                    new ColumnStyle(SizeType.Percent, 33.34F)
                }
            };
            _foldersNotBackedUpCard = new StatCard("Folders not backed up", "0.0 GB total")
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 7, 0)
            };
            _databasesNotBackedUpCard = new StatCard("Databases not backed up", "0 instances")
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(7, 0, 7, 0)
            };
            _totalSuggestionsCard = new StatCard("Total suggestions", "active, unacted-on")
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(7, 0, 0, 0),
                Accent = true
            };
            row.Controls.Add(_foldersNotBackedUpCard, 0, 0);
            row.Controls.Add(_databasesNotBackedUpCard, 1, 0);
            row.Controls.Add(_totalSuggestionsCard, 2, 0);
            return row;
        }

        private Control BuildToolbarRow()
        {
            // Tabs on the left; search field, the "Show" caption and the page-size combo on the
            // right.
            Panel row = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = AppColors.Workspace,
                Padding = new Padding(28, 2, 28, 10)
            };

            FlowLayoutPanel leftGroup = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Workspace,
                Dock = DockStyle.Left
            };
            _tabControl.Margin = new Padding(0, 6, 0, 0);
            leftGroup.Controls.Add(_tabControl);

            FlowLayoutPanel rightGroup = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Workspace,
                Dock = DockStyle.Right
            };
            Panel searchField = BuildSearchField();
            searchField.Margin = new Padding(0, 4, 16, 0);
            rightGroup.Controls.Add(searchField);
            rightGroup.Controls.Add(new Label
            {
                Text = "Show",
                Font = AppFonts.Regular(9F),
                ForeColor = AppColors.Ink35,
                AutoSize = true,
                BackColor = AppColors.Workspace,
                Margin = new Padding(0, 9, 8, 0)
            });
            _pageSizeCombo.Margin = new Padding(0, 6, 0, 0);
            rightGroup.Controls.Add(_pageSizeCombo);

            row.Controls.Add(rightGroup);
            row.Controls.Add(leftGroup);
            return row;
        }

        private Panel BuildSearchField()
        {
            // The text box sits borderless inside a painted panel that draws a 1-pixel border,
            // teal while the box has focus, and a magnifier at x=11. The box starts at x=32 and is
            // 280-32-10 = 238 pixels wide.
            Panel box = new Panel
            {
                Width = 280,
                Height = 32,
                BackColor = Color.White
            };
            box.Paint += delegate(object sender, PaintEventArgs e)
            {
                e.Graphics.Clear(Color.White);
                using (Pen border = new Pen(_searchBox.Focused ? AppColors.Teal : AppColors.BorderInput))
                {
                    e.Graphics.DrawRectangle(border, 0, 0, box.Width - 1, box.Height - 1);
                    IconPainter.DrawSearch(e.Graphics, new Rectangle(11, (box.Height - 13) / 2, 13, 13), AppColors.Ink35);
                }
            };

            _searchBox.Location = new Point(32, (box.Height - _searchBox.PreferredHeight) / 2);
            _searchBox.Width = box.Width - 32 - 10;
            _searchBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Focus changes repaint the panel so the border colour follows focus.
            _searchBox.Enter += delegate { box.Invalidate(); };
            _searchBox.Leave += delegate { box.Invalidate(); };

            box.Controls.Add(_searchBox);
            return box;
        }

        private FlowLayoutPanel BuildTabControl()
        {
            // Segmented control: a rounded track holding one button per tab. Buttons are stored in
            // _tabButtons so RefreshCountsAndMeta can rewrite their captions and StyleTabs can
            // colour the active one.
            FlowLayoutPanel track = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.SegmentedControlTrack,
                Padding = new Padding(3)
            };
            // A region is fixed in pixels, so the rounded shape is rebuilt whenever the size
            // changes.
            track.Resize += delegate { ApplyRoundedRegion(track, 9); };

            foreach ((DiscoveryListTab tab, string label) in new[]
            {
                (DiscoveryListTab.Folders, "Folders"),
                (DiscoveryListTab.Databases, "Databases")
            })
            {
                DiscoveryListTab captured = tab;
                Button button = new Button
                {
                    Text = label,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    FlatStyle = FlatStyle.Flat,
                    Font = AppFonts.SemiBold(9F),
                    Padding = new Padding(14, 7, 14, 7),
                    Margin = new Padding(2, 0, 2, 0),
                    Cursor = Cursors.Hand,
                    TabStop = false
                };
                button.FlatAppearance.BorderSize = 0;

                Button capturedButton = button;
                button.Resize += delegate { ApplyRoundedRegion(capturedButton, 7); };

                // Each button's handler switches to its own tab; SetTab ignores a click on the tab
                // already active.
                button.Click += delegate { SetTab(captured); };
                _tabButtons[tab] = button;
                track.Controls.Add(button);
            }
            return track;
        }

        private static void ApplyRoundedRegion(Control control, int radius)
        {
            // Returns early for a control with no area, as during initial layout. The old region
            // is disposed only after the new one is assigned.
            if (control.Width <= 0 || control.Height <= 0)
            {
                return;
            }
            Region? old = control.Region;
            using (GraphicsPath path = GraphicsPathHelpers.RoundedRect(new Rectangle(0, 0, control.Width, control.Height), radius))
            {
                control.Region = new Region(path);
                old?.Dispose();
            }
        }

        private Panel BuildBulkBar()
        {
            // Hidden until something is selected; UpdateBulkBar shows it and sets the height of
            // its table row.
            Panel panel = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = AppColors.TealTint,
                Visible = false
            };
            Panel bottomRule = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = AppColors.NoticeBarBorder };
            Panel topRule = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = AppColors.NoticeBarBorder };

            FlowLayoutPanel flow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.TealTint
            };
            _bulkSelectionLabel.Margin = new Padding(0, 8, 16, 0);
            flow.Controls.Add(_bulkSelectionLabel);

            // Both bulk buttons use the non-destructive style; UpdateBulkBar sets their Enabled
            // state.
            _bulkCreateJobsButton = MakeBulkButton("Create jobs", false);
            _bulkCreateJobsButton.Click += delegate { OnBulkCreateJobs(); };
            _bulkDismissButton = MakeBulkButton("Dismiss", false);
            _bulkDismissButton.Click += delegate { OnBulkDismiss(); };
            flow.Controls.Add(_bulkCreateJobsButton);
            flow.Controls.Add(_bulkDismissButton);

            LinkLabel clearLink = new LinkLabel
            {
                Text = "Clear selection",
                Font = AppFonts.SemiBold(9F),
                LinkColor = AppColors.SidebarPillActiveText,
                AutoSize = true
            };
            clearLink.LinkClicked += delegate { ClearSelection(); };

            panel.Controls.Add(flow);
            panel.Controls.Add(clearLink);
            panel.Controls.Add(bottomRule);
            panel.Controls.Add(topRule);

            // The flow and link are placed by hand, not docked: flow at x=28, link right-aligned
            // 28 pixels from the edge but never closer than 16 pixels to the flow, both centred
            // vertically. In a 900-pixel bar a 90-pixel link sits at x=782 unless the flow reaches
            // past 766.
            Action reposition = delegate
            {
                flow.Location = new Point(28, Math.Max(0, (panel.Height - flow.Height) / 2));
                clearLink.Location = new Point(
                    Math.Max(flow.Right + 16, panel.Width - 28 - clearLink.Width),
                    Math.Max(0, (panel.Height - clearLink.Height) / 2));
            };
            // Re-run on resize, layout and flow size changes, since a new selection label text
            // changes the flow width.
            panel.Resize += delegate { reposition(); };
            panel.Layout += delegate { reposition(); };
            flow.SizeChanged += delegate { reposition(); };

            return panel;
        }

        private DataGridView BuildGrid()
        {
            // Local helper for fixed-width, read-only, non-resizable columns. Under
            // AutoSizeColumnsMode.Fill only Name absorbs the width; the fixed columns add up to
            // 38+68+74+92+92+88+164 = 616 pixels.
            DataGridViewTextBoxColumn Fixed(string name, string header, int width) => new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = header,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                Width = width,
                ReadOnly = true,
                Resizable = DataGridViewTriState.False
            };

            DataGridView view = new DataGridView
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
                ColumnHeadersHeight = SelectColWidth,
                EnableHeadersVisualStyles = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                Font = AppFonts.Regular(9.5F),
                ShowCellToolTips = true,
                RowTemplate = { Height = RowHeight }
            };

            view.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = AppColors.Workspace,
                ForeColor = AppColors.Ink50,
                Font = AppFonts.Bold(8F),
                Alignment = DataGridViewContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0)
            };
            // Selection colours equal the normal ones, so the grid's own full-row selection does
            // not tint any row; LoadCurrentPage also clears that selection.
            view.DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.White,
                SelectionBackColor = Color.White,
                SelectionForeColor = AppColors.Ink70,
                ForeColor = AppColors.Ink70,
                Alignment = DataGridViewContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0),
                WrapMode = DataGridViewTriState.False
            };

            // Columns are looked up by Name throughout. SetTab retitles Name and Metric per tab,
            // and the cells hold no values because OnCellPainting draws everything from the row
            // Tag.
            view.Columns.Add(Fixed("Select", string.Empty, SelectColWidth));
            view.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Name",
                HeaderText = "Folder",
                FillWeight = 100F,
                ReadOnly = true
            });
            view.Columns.Add(Fixed("Metric", "Files", 68));
            view.Columns.Add(Fixed("Size", "Size", 74));
            view.Columns.Add(Fixed("Updated", "Last Updated", 92));
            view.Columns.Add(Fixed("Activity", "Activity", 92));
            view.Columns.Add(Fixed("Detected", "Detected", 88));
            view.Columns.Add(Fixed("Actions", "Actions", ActionsColWidth));

            view.CellPainting += OnCellPainting;
            view.CellMouseClick += OnCellMouseClick;
            view.ColumnHeaderMouseClick += OnColumnHeaderMouseClick;
            view.KeyDown += OnGridKeyDown;

            GridTheme.Apply(view);
            return view;
        }

        private static Button MakePrimaryButton(string text, Action<Graphics, Rectangle, Color>? glyph)
        {
            // The three leading spaces leave room for the glyph, painted at x = Padding.Left - 2 =
            // 14 and vertically centred, with the text aligned right.
            Button button = new Button
            {
                Text = "   " + text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                BackColor = AppColors.Teal,
                ForeColor = Color.White,
                Font = AppFonts.Bold(9.5F),
                Padding = new Padding(16, 8, 16, 8),
                TextAlign = ContentAlignment.MiddleRight,
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = AppColors.TealDark;
            button.FlatAppearance.MouseDownBackColor = AppColors.TealPressed;
            if (glyph is not null)
            {
                button.Paint += delegate(object? sender, PaintEventArgs e)
                {
                    const int size = 13;
                    Rectangle glyphRect = new Rectangle(
                        button.Padding.Left - 2,
                        (button.Height - size) / 2,
                        size, size);
                    // The glyph dims to Ink35 while the button is disabled, such as during
                    // analysis.
                    glyph(e.Graphics, glyphRect, button.Enabled ? Color.White : AppColors.Ink35);
                };
            }
            return button;
        }

        private static Button MakeGhostButton(string text)
        {
            // Secondary button: white fill with a 1-pixel border, used for Clear dismissed.
            return new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = AppColors.Ink,
                Font = AppFonts.SemiBold(9F),
                Padding = new Padding(14, 8, 14, 8),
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

        private static Button MakePagerButton(string text)
        {
            // Same look as the ghost button with less vertical padding and an 8-pixel left margin
            // between pager buttons.
            return new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = AppColors.Ink,
                Font = AppFonts.SemiBold(9F),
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

        private static Button MakeBulkButton(string text, bool destructive)
        {
            // Equal minimum and maximum heights fix the height at 32 while the width still
            // autosizes; destructive switches text and hover to the failed-status colours.
            return new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = destructive ? AppColors.StatusFailedText : AppColors.Ink,
                Font = AppFonts.SemiBold(9F),
                Padding = new Padding(12, 0, 12, 0),
                Margin = new Padding(0, 0, 8, 0),
                MinimumSize = new Size(0, 32),
                MaximumSize = new Size(0, 32),
                Cursor = Cursors.Hand,
                FlatAppearance =
                {
                    BorderSize = 1,
                    BorderColor = AppColors.BulkButtonBorder,
                    MouseOverBackColor = destructive ? AppColors.StatusFailedBackground : AppColors.RowHover,
                    MouseDownBackColor = AppColors.Border
                }
            };
        }

        // ---------------- refresh + loading ----------------

        public void RefreshSuggestions()
        {
            // Full reload after data changes: drops the selection, rereads the last-analyzed
            // setting, tab counts and summary cards, then loads the current page. Counts come
            // first so UpdateEmptyState sees the new summary; the page number is kept, and
            // LoadCurrentPage takes whatever page the service returns.
            _selected.Clear();
            RefreshLastAnalyzedLabel();
            RefreshCountsAndMeta();
            LoadCurrentPage();
        }

        private int SelectedPageSize
        {
            get
            {
                // Falls back to JobListPaging.DefaultPageSize when nothing is selected.
                if (_pageSizeCombo.SelectedItem is int size)
                {
                    return size;
                }
                return JobListPaging.DefaultPageSize;
            }
        }

        private static string SearchPlaceholderFor(DiscoveryListTab tab)
        {
            // Placeholder text follows the tab; SetTab updates it on every switch.
            return tab == DiscoveryListTab.Folders ? "Search folder path" : "Search database or instance";
        }

        private void SetTab(DiscoveryListTab tab)
        {
            // Returns early so clicking the active tab neither reloads nor clears the selection.
            if (_currentTab == tab)
            {
                return;
            }
            _currentTab = tab;
            // Search text is kept across tabs; OnFilterChanged reruns it against the new tab with
            // page 1 and an empty selection.
            _grid.Columns["Name"]!.HeaderText = tab == DiscoveryListTab.Folders ? "Folder" : "Database";
            _grid.Columns["Metric"]!.HeaderText = tab == DiscoveryListTab.Folders ? "Files" : "Tables";
            _searchBox.SetPlaceholderText(SearchPlaceholderFor(tab));
            OnFilterChanged();
        }

        private void OnFilterChanged()
        {
            // A new filter changes which items exist, so selection and page reset before counts
            // and rows reload.
            _selected.Clear();
            _currentPage = 1;
            RefreshCountsAndMeta();
            LoadCurrentPage();
        }

        private void OnPageSizeChanged(object? sender, EventArgs e)
        {
            // The chosen size is saved under JobListPageSize. The page resets to 1, but selection
            // and counts stay, since only the slicing changed.
            if (_pageSizeCombo.SelectedItem is int size)
            {
                _appSettingsRepository.Set("JobListPageSize", size.ToString());
            }
            _currentPage = 1;
            LoadCurrentPage();
        }

        private void ClearSearch()
        {
            // Setting Text raises TextChanged and starts the debounce timer; stopping it right
            // away avoids a second reload after the immediate one.
            _searchBox.Text = string.Empty;
            _searchDebounceTimer.Stop();
            OnFilterChanged();
        }

        private void OnColumnHeaderMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
        {
            // Clicks on other headers do nothing; only the checkbox header toggles the page
            // selection.
            if (e.ColumnIndex >= 0 && _grid.Columns[e.ColumnIndex].Name == "Select")
            {
                ToggleSelectAllOnPage();
            }
        }

        private void RefreshCountsAndMeta()
        {
            // Tab captions use counts filtered by the search text, while GetSummary takes no
            // arguments and fills the cards with unfiltered totals. StyleTabs runs here so tab
            // colours follow _currentTab after SetTab.
            DiscoveryListTabCounts counts = _discoveredItemListService.GetTabCounts(_searchBox.Text);
            _tabButtons[DiscoveryListTab.Folders].Text = $"Folders {counts.Folders}";
            _tabButtons[DiscoveryListTab.Databases].Text = $"Databases {counts.Databases}";
            StyleTabs();

            _summary = _discoveredItemListService.GetSummary();
            _foldersNotBackedUpCard.SetValue(_summary.FolderCount.ToString(), AppColors.Ink);
            _foldersNotBackedUpCard.SetSubtitle(
                DisplayFormatting.FormatSize(_summary.FolderTotalSizeBytes) + " total");
            _databasesNotBackedUpCard.SetValue(_summary.DatabaseCount.ToString(), AppColors.Ink);
            _databasesNotBackedUpCard.SetSubtitle(
                $"{_summary.DatabaseInstanceCount} instance{(_summary.DatabaseInstanceCount == 1 ? "" : "s")}");
            _totalSuggestionsCard.SetValue(_summary.TotalCount.ToString(), AppColors.NoticeBarText);
        }

        private void StyleTabs()
        {
            // The active button is teal with bold white text, and its hover colour equals its
            // fill, so hovering it changes nothing.
            foreach (KeyValuePair<DiscoveryListTab, Button> kvp in _tabButtons)
            {
                bool active = kvp.Key == _currentTab;
                Button button = kvp.Value;
                button.BackColor = active ? AppColors.Teal : AppColors.SegmentedControlTrack;
                button.ForeColor = active ? Color.White : AppColors.Ink50;
                button.Font = active ? AppFonts.Bold(9F) : AppFonts.SemiBold(9F);
                button.FlatAppearance.MouseOverBackColor = active ? AppColors.Teal : AppColors.SegmentedControlHover;
            }
        }

        private void LoadCurrentPage()
        {
            // Uses the live search box text, so a reload from paging or refresh applies whatever
            // is typed now.
            DiscoveryListQuery query = new DiscoveryListQuery
            {
                Tab = _currentTab,
                Search = _searchBox.Text,
                Page = _currentPage,
                PageSize = SelectedPageSize
            };
            DiscoveryListPage page = _discoveredItemListService.GetPage(query);
            // The service's Page replaces _currentPage, so the pager and label follow the page it
            // actually served.
            _currentPage = page.Page;
            _currentPageTotalCount = page.TotalCount;

            // Rows get no cell values, only their DiscoveryListRow in Tag; painting and click
            // handling read the Tag.
            _grid.Rows.Clear();
            _currentPageItemIds.Clear();
            foreach (DiscoveryListRow row in page.Rows)
            {
                int rowIndex = _grid.Rows.Add();
                _grid.Rows[rowIndex].Tag = row;
                _currentPageItemIds.Add(row.ItemId);
            }

            string typeWord = _currentTab == DiscoveryListTab.Folders ? "folder" : "database";
            // For example 10 rows of a 37-item total reads "Showing 10 of 37 folders"; a total of
            // 1 drops the plural s.
            _showingLabel.Text = $"Showing {page.Rows.Count} of {page.TotalCount} {typeWord}{(page.TotalCount == 1 ? "" : "s")}";
            _previousButton.Enabled = page.Page > 1;
            // With TotalPages of 1 or 0, Next is disabled; Previous is disabled on page 1.
            _nextButton.Enabled = page.Page < page.TotalPages;

            UpdateEmptyState();
            UpdateBulkBar();
            // This only drops the grid's own current-row highlight; the checkbox selection in
            // _selected is separate and untouched.
            _grid.ClearSelection();
            _grid.Invalidate();
        }

        private void UpdateEmptyState()
        {
            // Two empty cases. In the first, the unfiltered summary has no suggestions of this
            // tab's type. In the second, suggestions exist but the search matched none, and the
            // panel offers Clear search. Otherwise the grid is shown.
            bool sourceHasSuggestions = _currentTab == DiscoveryListTab.Folders ? _summary.FolderCount > 0 : _summary.DatabaseCount > 0;
            if (!sourceHasSuggestions)
            {
                _emptyStateTitleLabel.Text = "Nothing unprotected found";
                _emptyStateSubtitleLabel.Text = "Run Analyze Now to check this machine again.";
                _emptyStateClearSearchLink.Visible = false;
                _emptyStatePanel.Visible = true;
                _grid.Visible = false;
                return;
            }
            if (_currentPageTotalCount == 0)
            {
                _emptyStateTitleLabel.Text = _currentTab == DiscoveryListTab.Folders
                    ? "No folders match this search"
                    : "No databases match this search";
                _emptyStateSubtitleLabel.Text = "Try a different search term.";
                _emptyStateClearSearchLink.Visible = true;
                _emptyStatePanel.Visible = true;
                _grid.Visible = false;
                return;
            }
            _emptyStatePanel.Visible = false;
            _grid.Visible = true;
        }

        // ---------------- selection / bulk bar ----------------

        private void ToggleRowSelection(DiscoveryListRow row)
        {
            // Remove returns false when the id was absent, in which case the row is added; one
            // call both tests and toggles.
            if (!_selected.Remove(row.ItemId))
            {
                _selected[row.ItemId] = row;
            }
            UpdateBulkBar();
            _grid.Invalidate();
        }

        private void ToggleSelectAllOnPage()
        {
            // If every row on the page is already selected, all are deselected; otherwise all are
            // selected. An empty page counts as not all selected, and the loop then has nothing to
            // do. Rows on other pages are untouched.
            bool allSelected = _currentPageItemIds.Count > 0 && _currentPageItemIds.All(_selected.ContainsKey);
            foreach (DataGridViewRow gridRow in _grid.Rows)
            {
                if (gridRow.Tag is not DiscoveryListRow row)
                {
                    continue;
                }
                if (allSelected)
                {
                    _selected.Remove(row.ItemId);
                }
                else
                {
                    _selected[row.ItemId] = row;
                }
            }
            UpdateBulkBar();
            _grid.Invalidate();
        }

        private void ClearSelection()
        {
            // Clears the selection across all pages, not just the one shown.
            _selected.Clear();
            UpdateBulkBar();
            _grid.Invalidate();
        }

        private void UpdateBulkBar()
        {
            int count = _selected.Count;
            // The height of row 3 and the panel's visibility change together. The table is laid
            // out again only when the height actually changes and a handle exists, since the first
            // call comes from the constructor.
            int targetHeight = count > 0 ? BulkBarHeight : 0;
            if ((int)_root.RowStyles[3].Height != targetHeight)
            {
                _root.RowStyles[3].Height = targetHeight;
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

            _bulkSelectionLabel.Text = $"{count} suggestion{(count == 1 ? "" : "s")} selected";
            bool hasExecuteRight = HasExecuteRight;
            // Create jobs needs the execute right and at least one selected item that is not an
            // ODBC data source; Dismiss needs only the right.
            _bulkCreateJobsButton.Enabled = hasExecuteRight &&
                                            _selected.Values.Any(r => r.ItemType != "OdbcDataSource");
            _bulkDismissButton.Enabled = hasExecuteRight;
        }

        // ---------------- cell painting ----------------

        private void OnCellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.Graphics is null || e.CellStyle is null)
            {
                return;
            }
            // Header row: only the Select header is custom-drawn, as a checkbox that is checked
            // when all page rows are selected and shows a bar when only some are. Other headers
            // keep default painting.
            string columnName = e.ColumnIndex >= 0 ? _grid.Columns[e.ColumnIndex].Name : string.Empty;

            if (e.RowIndex == -1)
            {
                if (columnName == "Select")
                {
                    e.PaintBackground(e.CellBounds, true);
                    bool allSelected = _currentPageItemIds.Count > 0 && _currentPageItemIds.All(_selected.ContainsKey);
                    bool anyOnPage = _currentPageItemIds.Any(_selected.ContainsKey);
                    PaintCheckBox(e.Graphics, CenteredSquare(e.CellBounds, 16), allSelected, anyOnPage && !allSelected);
                    e.Handled = true;
                }
                return;
            }

            // Stale indexes and rows without a Tag are left to default painting.
            if (e.RowIndex >= _grid.Rows.Count || _grid.Rows[e.RowIndex].Tag is not DiscoveryListRow row)
            {
                return;
            }
            bool isFolder = row.ItemType == "Folder";

            // Every column is handled: each case paints the background, draws its content from the
            // Tag, and sets Handled so the grid draws nothing over it.
            switch (columnName)
            {
                case "Select":
                    e!.PaintBackground(e.CellBounds, true);
                    PaintCheckBox(e.Graphics, CenteredSquare(e.CellBounds, 16), _selected.ContainsKey(row.ItemId), false);
                    e!.Handled = true;
                    break;
                case "Name":
                    e!.PaintBackground(e.CellBounds, true);
                    PaintNameCell(e.Graphics, e.CellBounds, row);
                    e!.Handled = true;
                    break;
                case "Metric":
                    e!.PaintBackground(e.CellBounds, true);
                    // Folders show the file count, or the blank marker when it is null; database
                    // rows always show the blank marker here.
                    PaintPlainText(e.Graphics, e.CellBounds, isFolder ? row.FileCount?.ToString() ?? Blank : Blank);
                    e!.Handled = true;
                    break;
                case "Size":
                    e!.PaintBackground(e.CellBounds, true);
                    // Only folders show a size; an empty formatted string becomes the blank
                    // marker.
                    PaintPlainText(e.Graphics, e.CellBounds, isFolder ? NonEmptyOrBlank(DisplayFormatting.FormatSize(row.TotalSizeBytes)) : Blank);
                    e!.Handled = true;
                    break;
                case "Updated":
                    e!.PaintBackground(e.CellBounds, true);
                    PaintPlainText(e.Graphics, e.CellBounds, isFolder ? row.LastModifiedDate?.ToString("yyyy-MM-dd") ?? Blank : Blank);
                    e!.Handled = true;
                    break;
                case "Activity":
                    e!.PaintBackground(e.CellBounds, true);
                    // A badge is drawn only for folders whose estimate FormatFrequency recognizes;
                    // null or unknown estimates format to empty and fall back to the blank marker.
                    if (isFolder && !string.IsNullOrEmpty(FormatFrequency(row.FrequencyEstimate)))
                    {
                        (Color textColor, Color background) = FrequencyTagColors(row.FrequencyEstimate);
                        BadgePainter.Paint(e.Graphics, e.CellBounds, FormatFrequency(row.FrequencyEstimate), background, textColor, e.CellStyle.Font);
                    }
                    else
                    {
                        PaintPlainText(e.Graphics, e.CellBounds, Blank);
                    }
                    e!.Handled = true;
                    break;
                case "Detected":
                    e!.PaintBackground(e.CellBounds, true);
                    // Shown for folders and databases alike.
                    PaintPlainText(e.Graphics, e.CellBounds, row.FirstDetectedDate.ToString("yyyy-MM-dd"));
                    e!.Handled = true;
                    break;
                case "Actions":
                    e!.PaintBackground(e.CellBounds, true);
                    PaintActionsCell(e.Graphics, e.CellBounds, row);
                    e!.Handled = true;
                    break;
            }
        }

        private static string NonEmptyOrBlank(string? value)
        {
            // Turns null or empty into the blank marker, so PaintPlainText colours it as a
            // placeholder.
            return string.IsNullOrEmpty(value) ? Blank : value!;
        }

        private static Rectangle CenteredSquare(Rectangle bounds, int size)
        {
            // Centres a square in the bounds: a 38x52 cell at the origin with size 16 gives (11,
            // 18, 16, 16).
            return new Rectangle(bounds.Left + (bounds.Width - size) / 2, bounds.Top + (bounds.Height - size) / 2, size, size);
        }

        private static void PaintPlainText(Graphics g, Rectangle cell, string? text)
        {
            // Text starts 8 pixels in and stops 4 pixels before the right edge, vertically
            // centred, with an ellipsis when too long; NoPrefix keeps "&" in paths literal.
            using (Font font = AppFonts.Regular(9F))
            {
                Color color = text == Blank ? AppColors.Ink35 : AppColors.Ink70;
                TextRenderer.DrawText(
                    g,
                    text ?? string.Empty,
                    font,
                    new Rectangle(cell.Left + 8, cell.Top, cell.Width - 12, cell.Height),
                    color,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
        }

        private static void PaintCheckBox(Graphics g, Rectangle box, bool @checked, bool indeterminate)
        {
            // Checked: teal fill with a white tick. Indeterminate: teal fill with a 2-pixel white
            // bar inset 4 pixels on each side, 8 pixels long in a 16-pixel box. Neither: grey
            // outline only. Checked wins if both flags are set.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = GraphicsPathHelpers.RoundedRect(box, 3))
            {
                if (@checked || indeterminate)
                {
                    using (SolidBrush brush = new SolidBrush(AppColors.Teal))
                    {
                        g.FillPath(brush, path);
                        if (@checked)
                        {
                            IconPainter.DrawCheck(g, box, Color.White);
                        }
                        else
                        {
                            using (Pen pen = new Pen(Color.White, 2F))
                            {
                                g.DrawLine(pen, box.Left + 4, box.Top + (box.Height / 2), box.Right - 4, box.Top + (box.Height / 2));
                            }
                        }
                    }
                }
                else
                {
                    using (Pen pen = new Pen(AppColors.StateDotInactive, 1F))
                    {
                        g.DrawPath(pen, path);
                    }
                }
            }
        }

        private void PaintNameCell(Graphics g, Rectangle cell, DiscoveryListRow row)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            bool isFolder = row.ItemType == "Folder";
            // A 17-pixel icon 8 pixels in and vertically centred; text starts 9 pixels after it,
            // 34 pixels from the cell's left.
            Rectangle glyphRect = new Rectangle(cell.Left + 8, cell.Top + ((cell.Height - 17) / 2), 17, 17);
            if (isFolder)
            {
                IconPainter.DrawFolder(g, glyphRect, AppColors.Ink35);
            }
            else
            {
                EngineIconPainter(row.ItemType)(g, glyphRect, AppColors.Ink35);
            }

            int textLeft = glyphRect.Right + 9;
            int textRight = cell.Right - 8;

            string primarySourceText;
            string secondarySourceText;
            if (isFolder)
            {
                // For folders the last path segment is the bold line and its parent the grey line:
                // "/srv/data/reports" gives "reports" over "/srv/data". Trailing separators are
                // trimmed first so the name is not empty; if nothing is left, as for "/", the full
                // path is shown.
                string normalized = row.PathOrServerInstance.TrimEnd('\\', '/');
                string folderName = Path.GetFileName(normalized);
                primarySourceText = string.IsNullOrEmpty(folderName) ? row.PathOrServerInstance : folderName;
                secondarySourceText = Path.GetDirectoryName(row.PathOrServerInstance) ?? string.Empty;
            }
            else
            {
                // Database rows show the database name, or the engine label when the name is null.
                primarySourceText = row.DatabaseName ?? GetEngineLabel(row.ItemType);
                secondarySourceText = FormatDatabaseSubLine(row);
            }

            int availableTextRight = textRight;
            if (!isFolder)
            {
                using (Font badgeFont = AppFonts.SemiBold(8.5F))
                {
                    // The confidence badge ends at textRight and is measured text width plus 24
                    // wide, so the bold line has to stop 6 pixels left of it, never narrower than
                    // 20. A measured width of 40 puts the badge at textRight-64 and ends the bold
                    // text at textRight-70. The grey line sits below the badge and keeps the full
                    // width.
                    string badgeText = row.ConfidenceLevel;
                    int badgeWidth = TextRenderer.MeasureText(badgeText, badgeFont).Width + 16;
                    (Color badgeBg, Color badgeTextColor) = GetConfidenceBadgeColors(row.ConfidenceLevel);
                    Rectangle badgeRect = new Rectangle(textRight - badgeWidth - 8, cell.Top + 3, badgeWidth + 8, 24);
                    BadgePainter.Paint(g, badgeRect, badgeText, badgeBg, badgeTextColor, badgeFont);
                    availableTextRight = textRight - badgeWidth - 14;
                }
            }

            using (Font primaryFont = AppFonts.SemiBold(9.5F))
            {
                TextRenderer.DrawText(
                    g,
                    primarySourceText,
                    primaryFont,
                    new Rectangle(textLeft, cell.Top + 7, Math.Max(20, availableTextRight - textLeft), 16),
                    AppColors.Ink,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
            // Skipped when empty, as for a folder path with no parent directory.
            if (!string.IsNullOrEmpty(secondarySourceText))
            {
                using (Font secondaryFont = AppFonts.Regular(8.25F))
                {
                    TextRenderer.DrawText(
                        g,
                        secondarySourceText,
                        secondaryFont,
                        new Rectangle(textLeft, cell.Top + 27, Math.Max(20, textRight - textLeft), 15),
                        AppColors.Ink50,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                }
            }
        }

        private Rectangle[] ActionButtonRects(Rectangle cellBounds, bool includeCreateJob)
        {
            // Shared by painting and hit testing, so both agree on button positions. In a
            // 164-pixel-wide, 52-pixel-high cell at the origin, top is 12, Dismiss spans x 92-156
            // and Create Job x 8-86. Without Create Job, index 0 is Rectangle.Empty, which
            // contains no point.
            int buttonHeight = 28;
            int top = cellBounds.Top + ((cellBounds.Height - buttonHeight) / 2);
            int rightEdge = cellBounds.Right - 8;
            Rectangle dismissRect = new Rectangle(rightEdge - 64, top, 64, buttonHeight);
            Rectangle createRect = includeCreateJob ? new Rectangle(dismissRect.Left - 6 - 78, top, 78, buttonHeight) : Rectangle.Empty;
            return new[] { createRect, dismissRect };
        }

        private void PaintActionsCell(Graphics g, Rectangle cellBounds, DiscoveryListRow row)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // ODBC data sources get only Dismiss, matching the checks in OnCellMouseClick and
            // OnCreateJobClicked.
            bool showCreateJob = row.ItemType != "OdbcDataSource";
            Rectangle[] rects = ActionButtonRects(cellBounds, showCreateJob);
            if (showCreateJob)
            {
                PaintTextButton(g, rects[0], "Create Job", AppColors.SidebarPillActiveText, AppColors.BulkButtonBorder, bold: true);
            }
            PaintTextButton(g, rects[1], "Dismiss", AppColors.Ink50, AppColors.RowActionButtonBorder, bold: false);
        }

        private static void PaintTextButton(Graphics g, Rectangle rect, string text, Color textColor, Color borderColor, bool bold)
        {
            // White rounded box with a 1-pixel border and centred text; bold picks the 8pt bold
            // font, otherwise semi-bold.
            using (GraphicsPath path = GraphicsPathHelpers.RoundedRect(rect, 3))
            using (SolidBrush brush = new SolidBrush(Color.White))
            using (Pen border = new Pen(borderColor, 1F))
            {
                g.FillPath(brush, path);
                g.DrawPath(border, path);
                using (Font font = bold ? AppFonts.Bold(8F) : AppFonts.SemiBold(8F))
                {
                    TextRenderer.DrawText(g, text, font, rect, textColor,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                }
            }
        }

        // ---------------- grid interaction ----------------

        private void OnCellMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
        {
            // Header rows, stale rows and rows without a Tag are ignored here; header checkbox
            // clicks arrive through OnColumnHeaderMouseClick instead.
            if (e.RowIndex < 0 || e.RowIndex >= _grid.Rows.Count || _grid.Rows[e.RowIndex].Tag is not DiscoveryListRow row)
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
                bool showCreateJob = row.ItemType != "OdbcDataSource";
                // e.Location is relative to the clicked cell, so the rectangles are built at the
                // origin from ActionsColWidth and the row height.
                Rectangle[] rects = ActionButtonRects(new Rectangle(0, 0, ActionsColWidth, _grid.Rows[e.RowIndex].Height), showCreateJob);
                // The action is posted so the grid finishes its own click first: the action reloads
                // the rows, and Mono's DataGridView reads the clicked cell after this handler returns.
                if (showCreateJob && rects[0].Contains(e.Location))
                {
                    BeginInvoke(new Action(() => OnCreateJobClicked(row)));
                }
                else if (rects[1].Contains(e.Location))
                {
                    BeginInvoke(new Action(() => OnDismissClicked(row)));
                }
            }
        }

        private void OnGridKeyDown(object? sender, KeyEventArgs e)
        {
            // Ctrl+A toggles the page selection like the header checkbox, and Space toggles the
            // current row; SuppressKeyPress keeps the grid from also acting on the key.
            if (e.Control && e.KeyCode == Keys.A)
            {
                ToggleSelectAllOnPage();
                e.Handled = e.SuppressKeyPress = true;
                return;
            }
            if (_grid.CurrentRow?.Tag is DiscoveryListRow row && e.KeyCode == Keys.Space)
            {
                ToggleRowSelection(row);
                e.Handled = e.SuppressKeyPress = true;
            }
        }

        // ---------------- rights + analyze ----------------

        private bool HasExecuteRight => _currentUserSession.HasRight("IntelliDiscovery", "Execute");

        private void ApplyRights()
        {
            // Both header buttons need the execute right and no analysis in progress; the right is
            // read from the session on each call.
            _analyzeNowButton.Enabled = HasExecuteRight && !_analysisRunning;
            _clearDismissedButton.Enabled = HasExecuteRight && !_analysisRunning;
        }

        private async System.Threading.Tasks.Task OnAnalyzeNowClickedAsync()
        {
            // The right is checked again at click time, not only through the button's Enabled
            // state.
            if (!HasExecuteRight)
            {
                ShowInfo("You don't have permission to run Intelli Data Discovery.");
                return;
            }
            _analysisRunning = true;
            ApplyRights();
            _lastAnalyzedLabel.Visible = false;
            _analyzeProgressBar.Visible = true;
            _analyzeProgressBar.Style = ProgressBarStyle.Continuous;
            _analyzeProgressBar.Value = 0;
            // Progress<T> posts to the synchronization context captured at creation, here the UI
            // thread, so the callback may set the bar. Values are clamped because
            // ProgressBar.Value throws outside its default 0-100 range.
            Progress<int> progress = new Progress<int>(percent =>
            {
                _analyzeProgressBar.Value = Math.Min(100, Math.Max(0, percent));
            });
            try
            {
                // Only IO and access errors become a message; any other exception propagates after
                // the finally block has restored the header and reloaded.
                await _intelliDiscoveryScheduler.RunAsync(true, progress);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                ShowInfo("Analysis could not complete: " + ex.Message);
            }
            finally
            {
                // Runs on success and failure alike: clears the flag, swaps the bar back for the
                // label, re-enables the buttons and reloads, which also rereads the last-analyzed
                // setting.
                _analysisRunning = false;
                _analyzeProgressBar.Visible = false;
                _lastAnalyzedLabel.Visible = true;
                ApplyRights();
                RefreshSuggestions();
            }
        }

        private void RefreshLastAnalyzedLabel()
        {
            string value = _appSettingsRepository.Get("IntelliDiscoveryLastAnalyzedDate");
            // A missing, blank or unparsable setting reads as never; otherwise the parsed time is
            // shown to the minute.
            _lastAnalyzedLabel.Text = !string.IsNullOrWhiteSpace(value) && DateTime.TryParse(value, out DateTime stamp)
                ? $"Last analyzed: {stamp:yyyy-MM-dd HH:mm}"
                : "Last analyzed: never";
        }

        private void OnCreateJobClicked(DiscoveryListRow row)
        {
            if (!HasExecuteRight)
            {
                ShowInfo("You don't have permission to create a job from a suggestion.");
                return;
            }
            // Repeated here because the click is dispatched later through BeginInvoke; ODBC data
            // sources cannot become jobs.
            if (row.ItemType == "OdbcDataSource")
            {
                return;
            }
            using (JobAddEditDialog dialog = BuildCreateJobDialog(row))
            {
                // Only a dialog closed with OK marks the item, linking it to the new job's id,
                // then refreshes the list and the scheduler's count; cancelling leaves everything
                // unchanged.
                if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
                {
                    _discoveredItemRepository.MarkJobCreated(row.ItemId, dialog.Job.JobId);
                    RefreshSuggestions();
                    _intelliDiscoveryScheduler.RefreshNewCount();
                }
            }
        }

        private JobAddEditDialog BuildCreateJobDialog(DiscoveryListRow row)
        {
            // Folders prefill only the source folder. Other types prefill the job type, the server
            // or instance, and the database name, which may be null.
            if (row.ItemType == "Folder")
            {
                return new JobAddEditDialog(_jobRepository, _appSettingsRepository, _databaseConnectionTester,
                    _networkFolderConnectionTester, _ftpConnectionTester, _legacyBackupFileCleanupService, null,
                    _localizationService, prefillSourceFolder: row.PathOrServerInstance);
            }
            return new JobAddEditDialog(_jobRepository, _appSettingsRepository, _databaseConnectionTester,
                _networkFolderConnectionTester, _ftpConnectionTester, _legacyBackupFileCleanupService, null,
                _localizationService, prefillJobType: GetPrefillJobType(row.ItemType),
                prefillServerName: row.PathOrServerInstance, prefillDatabaseName: row.DatabaseName);
        }

        private static string GetPrefillJobType(string itemType)
        {
            // Maps an item type to the job type name the dialog prefills; unknown types fall back
            // to "Folder".
            return itemType switch
            {
                "SqlServerDatabase" => "MS SQL Server",
                "MySqlDatabase" => "MySQL",
                "PostgreSqlDatabase" => "PostgreSQL",
                "OracleDatabase" => "Oracle",
                _ => "Folder",
            };
        }

        private void OnDismissClicked(DiscoveryListRow row)
        {
            if (!HasExecuteRight)
            {
                ShowInfo("You don't have permission to dismiss a suggestion.");
                return;
            }
            // Dismissing needs a Yes first. The message shows the path or server instance so the
            // user sees which item is meant.
            string itemKindText = row.ItemType == "Folder" ? "folder" : "database finding";
            DialogResult confirm = MessageBox.Show(
                FindForm(),
                "Don't suggest this " + itemKindText + " again?\n\n" + row.PathOrServerInstance +
                "\n\nYou can bring dismissed suggestions back into consideration later via \"Clear dismissed suggestions.\"",
                "Dismiss Suggestion", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes)
            {
                return;
            }
            _discoveredItemRepository.MarkDismissed(row.ItemId);
            RefreshSuggestions();
            _intelliDiscoveryScheduler.RefreshNewCount();
        }

        private void OnBulkCreateJobs()
        {
            if (!HasExecuteRight)
            {
                ShowInfo("You don't have permission to create jobs from suggestions.");
                return;
            }
            // Covers every selected item, including those on pages not shown. For 5 selected with
            // 2 ODBC data sources, workable is 3 and skipped is 2.
            List<DiscoveryListRow> allSelected = _selected.Values.ToList();
            List<DiscoveryListRow> workable = allSelected.Where(r => r.ItemType != "OdbcDataSource").ToList();
            int skipped = allSelected.Count - workable.Count;
            if (workable.Count == 0)
            {
                ShowInfo("ODBC data sources can't be turned into a backup job — nothing to create.");
                return;
            }

            if (workable.Count >= BulkCreateJobsPromptThreshold)
            {
                string skippedNote = skipped > 0
                    ? $"\n\n{skipped} ODBC data source(s) in your selection will be skipped."
                    : string.Empty;
                DialogResult confirm = MessageBox.Show(
                    FindForm(),
                    $"Set up backup jobs for {workable.Count} selected suggestion{(workable.Count == 1 ? "" : "s")}?\n\n" +
                    "The Job setup window will open once for each — save the ones you want and cancel the rest." + skippedNote,
                    "Create Jobs", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (confirm != DialogResult.Yes)
                {
                    return;
                }
            }

            int created = 0;
            // Opens one modal dialog per workable item in turn; each OK marks that item, and a
            // cancel moves on to the next. The list is refreshed once after the loop, not per
            // item.
            foreach (DiscoveryListRow row in workable)
            {
                using (JobAddEditDialog dialog = BuildCreateJobDialog(row))
                {
                    if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
                    {
                        _discoveredItemRepository.MarkJobCreated(row.ItemId, dialog.Job.JobId);
                        created += 1;
                    }
                }
            }
            RefreshSuggestions();
            _intelliDiscoveryScheduler.RefreshNewCount();
            // The summary appears only when nothing was created or something was skipped. Saving 1
            // of 3 with 2 skipped shows "Created 1 job. 2 ODBC data source(s) were skipped.";
            // saving all of a selection with no skips shows nothing.
            if (created == 0 || skipped > 0)
            {
                string skippedNote = skipped > 0 ? $" {skipped} ODBC data source(s) were skipped." : string.Empty;
                ShowInfo($"Created {created} job{(created == 1 ? "" : "s")}.{skippedNote}");
            }
        }

        private void OnBulkDismiss()
        {
            if (!HasExecuteRight)
            {
                ShowInfo("You don't have permission to dismiss suggestions.");
                return;
            }
            // Takes rows from the selection across all pages; an empty selection returns without
            // asking.
            List<DiscoveryListRow> rows = _selected.Values.ToList();
            if (rows.Count == 0)
            {
                return;
            }
            DialogResult confirm = MessageBox.Show(
                FindForm(),
                $"Don't suggest {rows.Count} selected item{(rows.Count == 1 ? "" : "s")} again?\n\n" +
                "You can bring dismissed suggestions back into consideration later via \"Clear dismissed suggestions.\"",
                "Dismiss Suggestions", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes)
            {
                return;
            }
            // Each item is marked separately, then the list and the count are refreshed once.
            foreach (DiscoveryListRow row in rows)
            {
                _discoveredItemRepository.MarkDismissed(row.ItemId);
            }
            RefreshSuggestions();
            _intelliDiscoveryScheduler.RefreshNewCount();
        }

        private void OnClearDismissedClicked()
        {
            if (!HasExecuteRight)
            {
                ShowInfo("You don't have permission to clear dismissed suggestions.");
                return;
            }
            // ClearDismissed returns how many were cleared. The list is not reloaded here, and the
            // message says cleared items may come back after the next analysis.
            int cleared = _discoveredItemRepository.ClearDismissed();
            ShowInfo(cleared > 0
                ? $"Cleared {cleared} dismissed suggestion(s). They may reappear after the next Analyze Now if they still qualify."
                : "No dismissed suggestions to clear.");
        }

        // ---------------- static helpers ----------------

        private static (Color Background, Color TextColor) GetConfidenceBadgeColors(string confidenceLevel)
        {
            // Only High gets the success colours; Medium and any other level share the inactive
            // colours.
            return confidenceLevel switch
            {
                "High" => (AppColors.StatusSuccessBackground, AppColors.StatusSuccessText),
                "Medium" => (AppColors.StatusInactiveBackground, AppColors.StatusInactiveText),
                _ => (AppColors.StatusInactiveBackground, AppColors.StatusInactiveText),
            };
        }

        private static string GetEngineLabel(string itemType)
        {
            // Unknown types show their raw type string.
            return itemType switch
            {
                "SqlServerDatabase" => "SQL Server",
                "MySqlDatabase" => "MySQL",
                "PostgreSqlDatabase" => "PostgreSQL",
                "OracleDatabase" => "Oracle",
                "OdbcDataSource" => "ODBC",
                _ => itemType,
            };
        }

        private static Action<Graphics, Rectangle, Color> EngineIconPainter(string itemType)
        {
            // Unknown types fall back to the first engine icon in the list.
            return itemType switch
            {
                "SqlServerDatabase" => IconPainter.DrawSqlServerEngine,
                "MySqlDatabase" => IconPainter.DrawMySqlEngine,
                "PostgreSqlDatabase" => IconPainter.DrawPostgreSqlEngine,
                "OracleDatabase" => IconPainter.DrawOracleEngine,
                "OdbcDataSource" => IconPainter.DrawOdbcDataSource,
                _ => IconPainter.DrawSqlServerEngine,
            };
        }

        private static string FormatDatabaseSubLine(DiscoveryListRow row)
        {
            // A SqlServerDatabase row with no database name gets a warning line instead; every
            // other row shows the engine label, a middle dot, and the server or instance.
            if (row.DatabaseName is null && row.ItemType == "SqlServerDatabase")
            {
                return "SQL Server instance found, could not enumerate databases — verify manually.";
            }
            return GetEngineLabel(row.ItemType) + " · " + row.PathOrServerInstance;
        }

        private static string FormatFrequency(string? frequencyEstimate)
        {
            // Maps the stored estimate to its caption. Null or unknown values give an empty
            // string, which OnCellPainting treats as no badge.
            return frequencyEstimate switch
            {
                "Daily" => "Daily",
                "EveryFewDays" => "Every few days",
                "Weekly" => "Weekly",
                "Every2Weeks" => "Every 2 weeks",
                "Monthly" => "Monthly",
                "Rarely" => "Rarely",
                _ => string.Empty,
            };
        }

        private static (Color TextColor, Color Background) FrequencyTagColors(string? frequencyEstimate)
        {
            // Returns (text, background); the call site deconstructs in that order and passes the
            // background first to BadgePainter. Unknown values share the Rarely colours.
            return frequencyEstimate switch
            {
                "Daily" => (AppColors.StatusRunningText, AppColors.TealTint),
                "EveryFewDays" => (AppColors.Ink70, AppColors.SidebarPillFill),
                "Weekly" => (AppColors.Ink70, AppColors.SidebarPillFill),
                "Every2Weeks" => (AppColors.Ink50, AppColors.RowRule),
                "Monthly" => (AppColors.Ink50, AppColors.SegmentedControlTrack),
                "Rarely" => (AppColors.Ink35, AppColors.SegmentedControlTrack),
                _ => (AppColors.Ink35, AppColors.SegmentedControlTrack),
            };
        }

        private static void ShowInfo(string message)
        {
            // Shown without an owner window, unlike the confirmations, which pass FindForm().
            MessageBox.Show(message, "DORRAREL", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
