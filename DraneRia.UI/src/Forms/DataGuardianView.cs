/*
 * Shows Data Guardian alerts, backup integrity records, recovery test runs and job health scores
 * in one control. Five tab buttons switch among four grids and an empty-state panel that share one
 * docked area. The constructor builds the layout and calls RefreshAlerts. Tab changes, the Refresh
 * button, service change events and every user action also end in RefreshAlerts, which updates
 * counts, cards, tab labels and toolbar visibility, then calls LoadRows to fill the grid for the
 * current tab. Each row carries its model object in Tag and is drawn by a CellPainting handler.
 * Clicks are hit-tested against the same rectangle helpers used for painting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using DraneRia.Core.Data;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;
using DraneRia.Core.Services;
using DraneRia.Core.Services.DataGuardian;
using DraneRia.UI.Controls;
using DraneRia.UI.Rendering;
using DraneRia.UI.Theme;

namespace DraneRia.UI.Forms
{
    /// <summary>
    /// Data Guardian main view — detection only. Five tabs: Active Alerts (status New),
    /// History (Acknowledged / Dismissed), Integrity (every completed backup run with a
    /// content hash, see <see cref="BackupIntegrityService"/>), Recovery Testing and
    /// Health. No file is ever changed, no process is ever stopped, and nothing is
    /// disconnected automatically.
    /// </summary>
    public sealed class DataGuardianView : UserControl
    {
        /// <summary>
        /// Caps how many rows each list loader asks its repository for, so the alert, integrity and
        /// recovery grids hold at most 500 rows. The footer compares this capped count with the
        /// repository's full total where one is queried. The Recovery Testing tab label counts a
        /// list fetched with this cap, so that label never reads above 500.
        /// </summary>
        public const int MaxRowsShown = 500;

        /// <summary>
        /// Raised after an acknowledge, dismiss, record verification, log verification or recovery
        /// test has run. It always fires after RefreshAlerts has reloaded this view, so a
        /// subscriber that queries the repositories sees what the screen shows. It is not raised
        /// for the Refresh button, for tab switches or for service change events.
        /// </summary>
        public event EventHandler? AlertsChanged;

        private readonly IDataGuardianAlertRepository _alertRepository;
        private readonly DataGuardianService _dataGuardianService;
        private readonly IBackupIntegrityRepository _integrityRepository;
        private readonly BackupIntegrityService _integrityService;
        /// <summary>
        /// Read each time CanActOnAlerts is evaluated. A change to the user's rights therefore
        /// shows at the next paint or refresh, not only at construction.
        /// </summary>
        private readonly CurrentUserSession _currentUserSession;
        private readonly LocalizationService _localizationService;
        private readonly IJobRepository _jobRepository;
        private readonly IRecoveryTestRepository _recoveryTestRepository;
        private readonly RecoveryTestService _recoveryTestService;
        private readonly DataGuardianHealthService _healthService;
        /// <summary>
        /// Six-row layout: header, off notice, stat cards, toolbar, grid area and footer.
        /// RefreshAlerts changes the height of row 1 by index, so that row must stay the off
        /// notice.
        /// </summary>
        private readonly TableLayoutPanel _root;
        /// <summary>
        /// One tooltip component serves the view-only label, the log hint and the recovery
        /// controls. It is disposed in the Disposed handler set up in the constructor.
        /// </summary>
        private readonly ToolTip _toolTip = new ToolTip();
        /// <summary>
        /// This field and the other null-forgiving fields below are assigned by Build methods
        /// called from the constructor. They are non-null before RefreshAlerts first runs.
        /// </summary>
        private DataGridView _recoveryGrid = null!;
        private DataGridView _healthGrid = null!;
        private FlowLayoutPanel _recoveryPanel = null!;
        private ComboBox _recoveryJobCombo = null!;
        private Button _runTestNowButton = null!;
        /// <summary>
        /// True while TryRunTestNowAsync awaits a test. It rejects a second run, and it keeps Run
        /// Test Now disabled if RefreshRecoveryJobCombo runs from a refresh in the meantime.
        /// </summary>
        private bool _recoveryTestRunning;

        // Toolbar — only meaningful on the Integrity tab (hidden otherwise). All UI;
        // the actual logic lives in BackupIntegrityService.VerifyEventLogAsync.
        private FlowLayoutPanel _logVerifyPanel = null!;
        private Button _verifyLogButton = null!;
        private Label _logResultLabel = null!;
        /// <summary>
        /// True while TryVerifyLogAsync is awaiting the chain walk. It rejects overlapping runs and
        /// keeps the Verify Log Integrity button disabled through any refresh in between.
        /// </summary>
        private bool _logVerificationRunning;
        /// <summary>
        /// The three stat cards are created in BuildStatCardsRow, and RefreshAlerts rewrites their
        /// values and colours.
        /// </summary>
        private StatCard _protectedJobsCard = null!;
        private StatCard _activeAlertsCard = null!;
        private StatCard _criticalAlertsCard = null!;
        private Label _viewOnlyLabel = null!;
        /// <summary>
        /// Shown by RefreshAlerts only while Data Guardian is disabled, and given height by setting
        /// root row 1 to NoticeRowHeight.
        /// </summary>
        private Panel _offNotice = null!;
        /// <summary>
        /// Alert grid for both the Active and History tabs. SetTab relabels its last column, and
        /// OnCellPainting draws buttons or status text depending on the tab.
        /// </summary>
        private readonly DataGridView _grid;
        /// <summary>
        /// Record ids whose content verification is in flight. The Integrity grid paints these rows
        /// with a "Verifying…" badge and a disabled Verify Now button. TryVerifyRecordAsync uses
        /// the set to refuse a duplicate request for the same id.
        /// </summary>
        private readonly HashSet<int> _verifyingRecordIds = new HashSet<int>();
        /// <summary>
        /// Filled by AddTabButton, one entry per tab. RefreshAlerts indexes all five AlertTab
        /// values, so each value needs a button here.
        /// </summary>
        private readonly Dictionary<AlertTab, Button> _tabButtons = new Dictionary<AlertTab, Button>();
        private DataGridView _integrityGrid = null!;
        /// <summary>
        /// Sits in the same docked host as the grids. Each loader sets its two labels and shows it
        /// in place of the grid when there are no rows.
        /// </summary>
        private readonly TableLayoutPanel _emptyStatePanel;
        private readonly Label _emptyStateTitleLabel;
        private readonly Label _emptyStateSubtitleLabel;
        /// <summary>
        /// Footer text rewritten by whichever loader ran last, so it always describes the tab on
        /// screen.
        /// </summary>
        private readonly Label _showingLabel;
        /// <summary>
        /// Starts on Active alerts. SetTab is the only writer, and RefreshAlerts, LoadRows,
        /// painting and click handling all branch on it.
        /// </summary>
        private AlertTab _currentTab = AlertTab.Active;

        /// <summary>
        /// Builds the layout top to bottom, then calls RefreshAlerts once so the cards, tab labels
        /// and Active grid are filled before first display, and only then subscribes to service
        /// events. RefreshAlerts reads controls created by every Build method, so it must stay
        /// after all of them.
        /// </summary>
        public DataGuardianView(IDataGuardianAlertRepository alertRepository,
            DataGuardianService dataGuardianService,
            IBackupIntegrityRepository integrityRepository,
            BackupIntegrityService integrityService,
            IJobRepository jobRepository,
            IRecoveryTestRepository recoveryTestRepository,
            RecoveryTestService recoveryTestService,
            DataGuardianHealthService healthService,
            CurrentUserSession currentUserSession,
            LocalizationService localizationService)
        {
            _alertRepository = alertRepository;
            _dataGuardianService = dataGuardianService;
            _integrityRepository = integrityRepository;
            _integrityService = integrityService;
            _jobRepository = jobRepository;
            _recoveryTestRepository = recoveryTestRepository;
            _recoveryTestService = recoveryTestService;
            _healthService = healthService;
            _currentUserSession = currentUserSession;
            _localizationService = localizationService;
            Dock = DockStyle.Fill;
            BackColor = AppColors.Workspace;

            // The fixed rows total 74 + 122 + 56 + 48 = 300 px. At RootMinHeight 470 the grid row
            // therefore keeps 170 px, or 126 px when the 44 px off notice is showing.
            _root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 6,
                BackColor = AppColors.Workspace,
                // The real minimum content height, so the scrolling host below
                // scrolls instead of clipping the bottom of the grid.
                MinimumSize = new Size(0, RootMinHeight)
            };
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 74f));  // header row + padding
            // Starts at zero height. RefreshAlerts sets it to NoticeRowHeight only while Data
            // Guardian is disabled, and back to zero otherwise.
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 0f));   // Data Guardian-off notice
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 122f)); // stat cards row
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 56f));  // toolbar row
            _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));  // grid fills
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));  // showing label

            // Each builder is placed by explicit row index, matching the RowStyles order above.
            _root.Controls.Add(BuildHeaderRow(), 0, 0);
            _root.Controls.Add(BuildOffNotice(), 0, 1);
            _root.Controls.Add(BuildStatCardsRow(), 0, 2);
            _root.Controls.Add(BuildAlertsToolbar(), 0, 3);

            // Built as a readonly field here because RefreshAlerts and LoadRows reach it on every
            // refresh.
            _grid = BuildGrid();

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
            var emptyStateStack = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Anchor = AnchorStyles.None,
                BackColor = Color.White
            };
            emptyStateStack.Controls.Add(_emptyStateTitleLabel);
            emptyStateStack.Controls.Add(_emptyStateSubtitleLabel);
            // The 50% / auto / 50% rows centre the autosized stack vertically. The stack's None
            // anchor centres it horizontally.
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
            _emptyStatePanel.Controls.Add(emptyStateStack, 0, 1);

            // The grids share the same docked area — only one is visible at a time,
            // switched when the rows are loaded.
            _integrityGrid = BuildIntegrityGrid();
            _integrityGrid.Visible = false;
            // All four grids and the empty-state panel fill this same host. What the user sees
            // depends only on the Visible flags that LoadRows and the loaders set, and they leave
            // exactly one of these five controls visible.
            var gridHost = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = AppColors.Workspace,
                Padding = new Padding(28, 0, 28, 0)
            };
            gridHost.Controls.Add(_grid);
            gridHost.Controls.Add(_integrityGrid);
            // The recovery and health grids come from NewThemedGrid, so they start hidden.
            // LoadRows shows them only on their own tabs.
            _recoveryGrid = BuildRecoveryGrid();
            _healthGrid = BuildHealthGrid();
            gridHost.Controls.Add(_recoveryGrid);
            gridHost.Controls.Add(_healthGrid);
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
            // UseMnemonic is off so an '&' in a problem description shows as typed. The label
            // starts hidden with empty text. RefreshAlerts shows it only on the Integrity tab, and
            // only once a log verification has written to it.
            _logResultLabel = new Label
            {
                Font = AppFonts.SemiBold(9f),
                ForeColor = AppColors.Ink50,
                AutoSize = true,
                BackColor = AppColors.Workspace,
                Dock = DockStyle.Right,
                UseMnemonic = false,
                Visible = false
            };
            var footerRow = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = AppColors.Workspace,
                Padding = new Padding(28, 12, 28, 10)
            };
            footerRow.Controls.Add(_logResultLabel);  // Right (z-order ahead of Left)
            footerRow.Controls.Add(_showingLabel);    // Left
            _root.Controls.Add(footerRow, 0, 5);

            // AutoScroll sits on the outer host so the view scrolls rather than
            // clipping once it is smaller than the root's minimum height.
            var outerHost = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = AppColors.Workspace
            };
            outerHost.Controls.Add(_root);
            Controls.Add(outerHost);

            // First fill of every card, label and the Active grid. It needs every control built
            // above.
            RefreshAlerts();

            // Refresh the whole screen when integrity records or recovery tests change.
            _integrityService.RecordsChanged += OnRecordsOrTestsChanged;
            _recoveryTestService.TestsChanged += OnRecordsOrTestsChanged;
            // Unhooking here stops the services from calling into a disposed control or keeping
            // this view referenced after it is gone.
            Disposed += (_, _) => { _integrityService.RecordsChanged -= OnRecordsOrTestsChanged; _recoveryTestService.TestsChanged -= OnRecordsOrTestsChanged; _toolTip.Dispose(); };
        }

        /// <summary>
        /// Service events may arrive on a worker thread. The handler returns early when the control
        /// is disposed or has no window handle, because BeginInvoke needs a handle. Off-thread
        /// calls are re-posted with BeginInvoke, so the raising thread does not wait for the
        /// refresh. A hidden view is not reloaded here, and it picks up the change at its next
        /// RefreshAlerts.
        /// </summary>
        private void OnRecordsOrTestsChanged(object? sender, EventArgs e)
        {
            if (IsDisposed || !IsHandleCreated) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => OnRecordsOrTestsChanged(sender, e)));
                return;
            }
            if (Visible) RefreshAlerts();
        }

        /// <summary>
        /// Evaluated on every access. It gates acknowledge, dismiss, record and log verification,
        /// and Run Test Now, and it decides whether painted buttons look enabled.
        /// </summary>
        public bool CanActOnAlerts =>
            _currentUserSession.HasRight("DataGuardian", "Execute");

        /// <summary>
        /// Header panel with the title stack docked left and the view-only label plus Refresh
        /// button docked right. Only the view-only label's visibility changes after construction.
        /// </summary>
        private Control BuildHeaderRow()
        {
            var headerRow = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = AppColors.Workspace,
                Padding = new Padding(28, 14, 28, 0)
            };

            // Right-side control strip.
            var headerStrip = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Workspace,
                Dock = DockStyle.Right
            };
            // Initial visibility only; RefreshAlerts re-evaluates it on every refresh.
            _viewOnlyLabel = new Label
            {
                Text = "View only",
                AutoSize = true,
                ForeColor = AppColors.Ink35,
                Font = AppFonts.SemiBold(9f),
                Margin = new Padding(0, 12, 14, 0),
                Visible = !CanActOnAlerts
            };
            _toolTip.SetToolTip(_viewOnlyLabel, "You can see alerts but not acknowledge or dismiss them (needs the Data Guardian Execute right).");
            headerStrip.Controls.Add(_viewOnlyLabel);

            // A neutral white toolbar button: it refreshes the whole screen's data
            // rather than acting on a single row.
            var refreshButton = new Button
            {
                Text = "Refresh",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = AppColors.Ink,
                Font = AppFonts.SemiBold(9f),
                Padding = new Padding(14, 8, 14, 8),
                Margin = new Padding(0, 4, 0, 0),
                Cursor = Cursors.Hand
            };
            refreshButton.FlatAppearance.BorderSize = 1;
            refreshButton.FlatAppearance.BorderColor = AppColors.SecondaryButtonBorder;
            refreshButton.FlatAppearance.MouseOverBackColor = AppColors.RowHover;
            refreshButton.FlatAppearance.MouseDownBackColor = AppColors.Border;
            // Reloads the counts and the rows of the current tab only. It does not raise
            // AlertsChanged.
            refreshButton.Click += (_, _) => RefreshAlerts();
            headerStrip.Controls.Add(refreshButton);

            var titleStack = new FlowLayoutPanel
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
                Text = _localizationService.Get("Sidebar.DataGuardian", "Data Guardian"),
                Font = AppFonts.Bold(18f),
                ForeColor = AppColors.Ink,
                AutoSize = true,
                BackColor = AppColors.Workspace,
                Margin = new Padding(0, 0, 0, 3)
            });
            titleStack.Controls.Add(new Label
            {
                Text = "Ransomware early warning for your Folder jobs' source folders. Detection only — Dorrarel alerts you and never takes automatic action.",
                Font = AppFonts.Regular(9.5f),
                ForeColor = AppColors.Ink50,
                AutoSize = true,
                BackColor = AppColors.Workspace,
                Margin = Padding.Empty
            });

            headerRow.Controls.Add(headerStrip);
            headerRow.Controls.Add(titleStack);
            return headerRow;
        }

        /// <summary>
        /// Builds the warning strip for root row 1. Its visibility and its row height are both
        /// driven by RefreshAlerts from the service's enabled flag.
        /// </summary>
        private Control BuildOffNotice()
        {
            // Shown when Data Guardian is turned off, so the empty cards are explained
            // rather than showing a bare "0".
            _offNotice = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(28, 0, 28, 10),
                BackColor = AppColors.StatusWarningBackground,
                Visible = false
            };
            _offNotice.Paint += (_, e) =>
            {
                // The rectangle is drawn at Width - 1 by Height - 1 so the right and bottom edges
                // of the 1 px border fall inside the client area.
                using (var border = new Pen(AppColors.StatusWarningText)) e.Graphics.DrawRectangle(border, 0, 0, _offNotice.Width - 1, _offNotice.Height - 1);
            };
            _offNotice.Controls.Add(new Label
            {
                Text = "Data Guardian is turned off, so no folders are being monitored. An administrator can turn it on in Settings › Data Guardian.",
                Font = AppFonts.SemiBold(9f),
                ForeColor = AppColors.StatusWarningText,
                BackColor = AppColors.StatusWarningBackground,
                AutoSize = true,
                Location = new Point(14, 9)
            });
            return _offNotice;
        }

        /// <summary>
        /// Three equal cards. The percentages 33.33 + 33.33 + 33.34 sum to exactly 100. The 7 px
        /// inner margins give a 14 px gutter between neighbouring cards.
        /// </summary>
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

            // The subtitle given here is replaced by RefreshAlerts with "Data Guardian is off"
            // while the service is disabled.
            _protectedJobsCard = new StatCard("Protected Jobs", "Folder jobs being monitored")
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 7, 0)
            };
            _activeAlertsCard = new StatCard("Active Alerts", "awaiting review")
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(7, 0, 7, 0)
            };
            // Its value colour switches between failed and neutral in RefreshAlerts depending on
            // whether any New alert is Critical.
            _criticalAlertsCard = new StatCard("Critical Alerts", "active, Critical severity")
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(7, 0, 0, 0),
                Accent = true
            };

            row.Controls.Add(_protectedJobsCard, 0, 0);
            row.Controls.Add(_activeAlertsCard, 1, 0);
            row.Controls.Add(_criticalAlertsCard, 2, 0);
            return row;
        }

        /// <summary>
        /// Toolbar row: the segmented tab strip is docked left. Two right-docked panels share the
        /// right edge, the log verify controls and the recovery test controls. RefreshAlerts shows
        /// at most one of them, chosen by the current tab.
        /// </summary>
        private Control BuildAlertsToolbar()
        {
            var toolbar = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = AppColors.Workspace,
                Padding = new Padding(28, 2, 28, 10)
            };

            // Segmented tab control, docked left.
            var track = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.SegmentedControlTrack,
                Padding = new Padding(3),
                Margin = new Padding(0, 6, 0, 0),
                Dock = DockStyle.Left
            };
            // A Region is a fixed shape, so it is rebuilt on every resize. The strip autosizes
            // whenever tab labels change their counts.
            track.Resize += (_, _) => ApplyRoundedRegion(track, 9);

            // Creates one segmented tab button, registers it in _tabButtons under its tab and adds
            // it to the strip. Colours are left to StyleTabs, which RefreshAlerts calls.
            void AddTabButton(AlertTab tab, string text)
            {
                var button = new Button
                {
                    Text = text,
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
                var captured = tab;
                var capturedButton = button;
                // Each button keeps its own rounded shape in step with its autosized width. Labels
                // such as "Active Alerts 12" change width as counts change.
                button.Resize += (_, _) => ApplyRoundedRegion(capturedButton, 7);
                // SetTab ignores a click on the tab that is already current, so re-clicking does
                // not reload.
                button.Click += (_, _) => SetTab(captured);
                _tabButtons[tab] = button;
                track.Controls.Add(button);
            }

            // The adding order fixes the left-to-right order of the tabs in the strip.
            AddTabButton(AlertTab.Active, "Active Alerts");
            AddTabButton(AlertTab.History, "History");
            AddTabButton(AlertTab.Integrity, "Integrity");
            AddTabButton(AlertTab.Recovery, "Recovery Testing");
            AddTabButton(AlertTab.Health, "Health");

            // Right-side toolbar controls — shown only on the Integrity tab: the
            // whole-log hash-chain verify button + its detail label, beside the tab strip.
            _logVerifyPanel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Workspace,
                Dock = DockStyle.Right,
                Visible = false
            };
            var logHint = new Label
            {
                Text = "Re-checks every Event Log entry's tamper-evident hash chain · may take a moment on a large log",
                Font = AppFonts.Regular(8.5f),
                ForeColor = AppColors.Ink35,
                AutoSize = true,
                Margin = new Padding(0, 12, 12, 0)
            };
            _toolTip.SetToolTip(logHint, "Walks the whole Event Log in order and recomputes each entry's SHA-256 chain value. An entry that was edited, deleted or inserted outside Dorrarel (e.g. by editing the database directly) breaks the chain and raises a Critical alert. Nothing is changed.");
            _logVerifyPanel.Controls.Add(logHint);
            _verifyLogButton = new Button
            {
                Text = "Verify Log Integrity",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                BackColor = AppColors.Teal,
                ForeColor = Color.White,
                Font = AppFonts.Bold(9f),
                Padding = new Padding(14, 7, 14, 7),
                Margin = new Padding(0, 4, 0, 0),
                Cursor = Cursors.Hand
            };
            _verifyLogButton.FlatAppearance.BorderSize = 0;
            _verifyLogButton.FlatAppearance.MouseOverBackColor = AppColors.TealDark;
            // The returned result is not used here because TryVerifyLogAsync writes the outcome to
            // _logResultLabel. A click while a run is in progress returns null at once.
            _verifyLogButton.Click += async (_, _) => await TryVerifyLogAsync();
            _logVerifyPanel.Controls.Add(_verifyLogButton);

            // The panels are added in order: log verify and recovery controls on the right, then
            // the tab track on the left.
            toolbar.Controls.Add(_logVerifyPanel);
            toolbar.Controls.Add(BuildRecoveryPanel());    // Right-docked recovery-test controls, Recovery Testing tab only
            toolbar.Controls.Add(track);                   // Left

            return toolbar;
        }

        /// <summary>
        /// Builds the Integrity grid. Five fixed columns total 160 + 140 + 170 + 136 + 120 = 726
        /// px, and the Backup file column takes the rest of the width. Cells hold no values;
        /// OnIntegrityCellPainting draws everything from the BackupIntegrityRecord in each row's
        /// Tag.
        /// </summary>
        private DataGridView BuildIntegrityGrid()
        {
            static DataGridViewTextBoxColumn Fixed(string name, string header, int width) => new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = header,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                Width = width,
                ReadOnly = true,
                Resizable = DataGridViewTriState.False
            };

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
                ColumnHeadersHeight = 38,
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
            grid.DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.White,
                SelectionBackColor = Color.White,
                SelectionForeColor = AppColors.Ink70,
                ForeColor = AppColors.Ink70,
                Alignment = DataGridViewContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0),
                WrapMode = DataGridViewTriState.False
            };

            grid.Columns.Add(Fixed("Job", "Job", 160));
            grid.Columns.Add(Fixed("RunDate", "Run date", 140));
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "File", HeaderText = "Backup file", FillWeight = 100f, ReadOnly = true });
            grid.Columns.Add(Fixed("Status", "Verification status", 170));
            grid.Columns.Add(Fixed("LastVerified", "Last verified", 136));
            // VerifyColWidth (120) fits VerifyButtonRect's 100 px button with its 8 px right
            // inset, leaving 12 px on the left.
            grid.Columns.Add(Fixed("Verify", "Actions", VerifyColWidth));

            grid.CellPainting += OnIntegrityCellPainting;
            grid.CellMouseClick += OnIntegrityCellMouseClick;
            // Tooltips are built from the row's Tag when requested, because the cells themselves
            // are empty. Columns without a case get an empty tooltip.
            grid.CellToolTipTextNeeded += (_, e) =>
            {
                if (e.RowIndex >= 0 && e.RowIndex < grid.Rows.Count
                    && grid.Rows[e.RowIndex].Tag is BackupIntegrityRecord record)
                {
                    e.ToolTipText = grid.Columns[e.ColumnIndex].Name switch
                    {
                        "File" => record.FilePath,
                        // Falls back to a plain description when no verification
                        // detail is available for the record.
                        "Status" => record.LastVerificationDetail
                                    ?? (record.Signature != null ? "Signed record — not verified yet." : "Unsigned record — verifies by hash only."),
                        _ => string.Empty
                    };
                }
            };

            GridTheme.Apply(grid);
            return grid;
        }

        /// <summary>
        /// Clips a control to a rounded rectangle. A zero-sized control is skipped because it has
        /// no area to shape. The new Region is assigned before the old one is disposed, so the
        /// control never refers to a disposed region.
        /// </summary>
        private static void ApplyRoundedRegion(Control control, int radius)
        {
            if (control.Width <= 0 || control.Height <= 0) return;
            var previous = control.Region;
            using (var path = GraphicsPathHelpers.RoundedRect(new Rectangle(0, 0, control.Width, control.Height), radius))
                control.Region = new Region(path);
            previous?.Dispose();
        }

        /// <summary>
        /// Builds the alert grid used by the Active and History tabs. The Details column fills the
        /// width left by five fixed columns. Every cell is drawn by OnCellPainting from the
        /// DataGuardianAlertListRow in the row's Tag.
        /// </summary>
        private DataGridView BuildGrid()
        {
            static DataGridViewTextBoxColumn Fixed(string name, string header, int width) => new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = header,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                Width = width,
                ReadOnly = true,
                Resizable = DataGridViewTriState.False
            };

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
                ColumnHeadersHeight = 38,
                EnableHeadersVisualStyles = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                Font = AppFonts.Regular(9.5f),
                ShowCellToolTips = true,
                RowTemplate = { Height = RowHeight }
            };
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
                SelectionBackColor = Color.White,
                SelectionForeColor = AppColors.Ink70,
                ForeColor = AppColors.Ink70,
                Alignment = DataGridViewContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0),
                WrapMode = DataGridViewTriState.False
            };

            grid.Columns.Add(Fixed("Type", "Type", 168));
            grid.Columns.Add(Fixed("Severity", "Severity", 96));
            grid.Columns.Add(Fixed("Job", "Job", 150));
            grid.Columns.Add(Fixed("Detected", "Detected", 136));
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Details", HeaderText = "Details", FillWeight = 100f, ReadOnly = true });
            // ActionsColWidth (196) is sized for ActionButtonRects: a 100 px Acknowledge button, a
            // 6 px gap, a 70 px Dismiss button and an 8 px right inset, leaving 12 px on the left.
            grid.Columns.Add(Fixed("Actions", "Actions", ActionsColWidth));

            grid.CellPainting += OnCellPainting;
            // Mono's DataGridView reads the clicked row again after this event, so the action, which
            // reloads the rows, runs once the click has finished.
            grid.CellMouseClick += (s, e) => BeginInvoke(new Action(() => OnCellMouseClick(s, e)));
            // Double-click opens the full alert text in a message box on both alert tabs.
            grid.CellDoubleClick += (_, e) =>
            {
                if (e.RowIndex >= 0 && e.RowIndex < _grid.Rows.Count && _grid.Rows[e.RowIndex].Tag is DataGuardianAlertListRow row)
                    ShowAlertDetails(row);
            };
            grid.CellToolTipTextNeeded += (_, e) =>
            {
                if (e.RowIndex >= 0 && e.RowIndex < _grid.Rows.Count
                    && _grid.Rows[e.RowIndex].Tag is DataGuardianAlertListRow row
                    && _grid.Columns[e.ColumnIndex].Name == "Details")
                {
                    // The tooltip shows at most 1000 characters of the details, while the cell
                    // itself paints only the first line.
                    e.ToolTipText = EventLogFieldLimits.CapForDisplay(row.Details, 1000)
                        + Environment.NewLine + "(double-click for full details)";
                }
            };

            GridTheme.Apply(grid);
            return grid;
        }

        /// <summary>
        /// Recomputes everything outside the grid, then reloads the current tab's rows. Example: 3
        /// New alerts, 1 of them Critical. The Active card shows "3" in warning colour, the
        /// Critical card shows "1" in failed colour, and the tab reads "Active Alerts 3". With no
        /// Critical alerts the Critical card's "0" uses the neutral notice colour.
        /// </summary>
        public void RefreshAlerts()
        {
            int activeCount = _alertRepository.CountByStatus("New");
            int criticalActive = _alertRepository.CountByStatus("New", "Critical");
            // History is the sum of two status counts, for example 40 acknowledged + 12 dismissed
            // = "History 52".
            int historyCount = _alertRepository.CountByStatus("Acknowledged")
                + _alertRepository.CountByStatus("Dismissed");

            bool enabled = _dataGuardianService.IsEnabled;
            _protectedJobsCard.SetValue(_dataGuardianService.ProtectedJobCount.ToString(), AppColors.Ink);
            _protectedJobsCard.SetSubtitle(enabled ? "Folder jobs being monitored" : "Data Guardian is off");
            _activeAlertsCard.SetValue(activeCount.ToString(), activeCount > 0 ? AppColors.StatusWarningText : AppColors.Ink);
            _criticalAlertsCard.SetValue(criticalActive.ToString(), criticalActive > 0 ? AppColors.StatusFailedText : AppColors.NoticeBarText);

            _tabButtons[AlertTab.Active].Text = $"Active Alerts {activeCount}";
            _tabButtons[AlertTab.History].Text = $"History {historyCount}";
            // Integrity uses the repository's full count, so this label can exceed MaxRowsShown.
            _tabButtons[AlertTab.Integrity].Text = $"Integrity {_integrityRepository.Count()}";
            StyleTabs();
            // Only visibility is toggled here. The Verify Log controls keep their last result text
            // while hidden.
            _logVerifyPanel.Visible = _currentTab == AlertTab.Integrity;
            // Recovery counts a list fetched with the MaxRowsShown cap, so this label reads at
            // most 500.
            _tabButtons[AlertTab.Recovery].Text = $"Recovery Testing {_recoveryTestRepository.GetList(null, MaxRowsShown).Count}";
            // Health has no count in its label.
            _tabButtons[AlertTab.Health].Text = "Health";
            _recoveryPanel.Visible = _currentTab == AlertTab.Recovery;
            // Runs on every refresh, whatever the tab, so the job list and Run Test Now state are
            // current when the user switches to Recovery Testing.
            RefreshRecoveryJobCombo();
            // Re-enables the log button once TryVerifyLogAsync has cleared its running flag, and
            // keeps it disabled for users without the right.
            _verifyLogButton.Enabled = CanActOnAlerts && !_logVerificationRunning;
            // The result label appears only on the Integrity tab and only after some verification
            // has written text to it.
            _logResultLabel.Visible = _currentTab == AlertTab.Integrity && _logResultLabel.Text.Length > 0;

            // Notice row height is 0 while enabled and NoticeRowHeight (44) while disabled.
            int noticeHeight = enabled ? 0 : NoticeRowHeight;
            // The row style is written only when the height actually changes, which avoids an
            // extra layout pass on every refresh.
            if ((int)_root.RowStyles[1].Height != noticeHeight)
                _root.RowStyles[1].Height = noticeHeight;
            _offNotice.Visible = !enabled;
            _viewOnlyLabel.Visible = !CanActOnAlerts;

            // Runs last, after all toolbar and card state has been set, and picks the loader for
            // _currentTab.
            LoadRows();
        }

        /// <summary>
        /// Changes the current tab and reloads. Selecting the tab that is already current does
        /// nothing.
        /// </summary>
        private void SetTab(AlertTab tab)
        {
            if (_currentTab == tab) return;
            _currentTab = tab;
            // Active alerts are acted on; history rows show their current status
            // instead of action buttons.
            _grid.Columns["Actions"]!.HeaderText = tab == AlertTab.Active ? "Actions" : "Status";
            RefreshAlerts();
        }

        /// <summary>Switches to the Integrity tab.</summary>
        public void ShowIntegrityTab() => SetTab(AlertTab.Integrity);


        /// <summary>Switches to the Recovery Testing tab.</summary>
        public void ShowRecoveryTab() => SetTab(AlertTab.Recovery);
        /// <summary>
        /// Switches to the Health tab. Like the other Show methods, this does nothing when that tab
        /// is already current.
        /// </summary>
        public void ShowHealthTab() => SetTab(AlertTab.Health);

        /// <summary>
        /// Reloads the Integrity grid from the repository. Example footer: 620 stored runs, 500
        /// fetched, gives "Showing 500 of 620 recorded backup runs". A total of 1 drops the plural
        /// "s".
        /// </summary>
        private void LoadIntegrityRows()
        {
            var records = _integrityRepository.GetList(MaxRowsShown);
            int totalCount = _integrityRepository.Count();

            _integrityGrid.Rows.Clear();
            foreach (var record in records)
            {
                // Rows are added empty with the record in Tag, because painting and tooltips read
                // everything from Tag.
                int rowIndex = _integrityGrid.Rows.Add();
                _integrityGrid.Rows[rowIndex].Tag = record;
            }

            _showingLabel.Text = $"Showing {records.Count} of {totalCount} recorded backup run{(totalCount == 1 ? "" : "s")}";

            // LoadRows does not hide the alert grid before calling this loader, so it is hidden
            // here.
            _grid.Visible = false;
            // With no records, the empty-state text depends on whether Data Guardian is enabled.
            if (records.Count == 0)
            {
                _emptyStateTitleLabel.Text = "No backup runs recorded yet";
                _emptyStateSubtitleLabel.Text = _dataGuardianService.IsEnabled
                    ? "Each backup that produces a single backup file is recorded here when it completes."
                    : "Turn Data Guardian on in Settings › Data Guardian — backups made from then on are recorded here.";
                _emptyStatePanel.Visible = true;
                _integrityGrid.Visible = false;
            }
            else
            {
                _emptyStatePanel.Visible = false;
                _integrityGrid.Visible = true;
            }

            // Clearing the selection stops a reloaded row from showing as selected. Invalidate
            // repaints with the new Tags.
            _integrityGrid.ClearSelection();
            _integrityGrid.Invalidate();
        }

        /// <summary>
        /// Paints every cell of the Integrity grid from its BackupIntegrityRecord. Rows without a
        /// record fall through to default painting. Setting Handled suppresses the grid's own
        /// drawing, since the cells carry no values.
        /// </summary>
        private void OnIntegrityCellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.Graphics == null || e.RowIndex < 0 || e.RowIndex >= _integrityGrid.Rows.Count) return;
            if (_integrityGrid.Rows[e.RowIndex].Tag is not BackupIntegrityRecord record) return;

            // Passing true also paints the selection background, which the default style makes
            // white, so selected rows look unselected.
            e.PaintBackground(e.CellBounds, true);

            switch (_integrityGrid.Columns[e.ColumnIndex].Name)
            {
                case "Job":
                    PaintText(e.Graphics, e.CellBounds, record.JobTitle, AppColors.Ink);
                    break;
                case "RunDate":
                    PaintText(e.Graphics, e.CellBounds, record.RunCompletedAtValue.ToString("yyyy-MM-dd HH:mm"), AppColors.Ink70);
                    break;
                case "File":
                    // Only the file name is shown; the full path is in the tooltip. Signed records
                    // get a "· signed" suffix.
                    PaintText(e.Graphics, e.CellBounds, Path.GetFileName(record.FilePath)
                        + (record.Signature != null ? "  · signed" : ""), AppColors.Ink70);
                    break;
                case "Status":
                    string label;
                    // An in-flight verification overrides the stored status in the badge, and its
                    // colours below, until TryVerifyRecordAsync removes the id.
                    if (_verifyingRecordIds.Contains(record.RecordId))
                        label = "Verifying…";
                    else
                        label = IntegrityVerificationStatuses.DisplayName(record.VerificationStatus);

                    Color fill, textColor;
                    if (_verifyingRecordIds.Contains(record.RecordId))
                    {
                        fill = AppColors.TealTint;
                        textColor = AppColors.NoticeBarText;
                    }
                    else
                    {
                        (fill, textColor) = StatusColors(record.VerificationStatus);
                    }
                    using (var badgeFont = AppFonts.SemiBold(8.5f))
                        BadgePainter.Paint(e.Graphics, e.CellBounds, label, fill, textColor, badgeFont);
                    break;
                case "LastVerified":
                    // The stored UTC time is shown in local time. A record never verified shows a
                    // dimmed dash.
                    string text = record.LastVerifiedUtc.HasValue
                        ? record.LastVerifiedUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                        : "—";
                    PaintText(e.Graphics, e.CellBounds, text,
                        record.LastVerifiedUtc.HasValue ? AppColors.Ink70 : AppColors.Ink35);
                    break;
                case "Verify":
                    // The button looks disabled when the user lacks the right or this record is
                    // already being verified. Click handling applies the same checks in
                    // TryVerifyRecordAsync.
                    bool enabled = CanActOnAlerts && !_verifyingRecordIds.Contains(record.RecordId);
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    PaintTextButton(e.Graphics, VerifyButtonRect(e.CellBounds), "Verify Now",
                        enabled ? AppColors.SidebarPillActiveText : AppColors.Ink35,
                        enabled ? AppColors.BulkButtonBorder : AppColors.RowRule,
                        bold: true, enabled: enabled);
                    break;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Maps a verification status to badge colours. Any status not listed, including an
        /// unverified one, falls to the inactive grey pair.
        /// </summary>
        private static (Color fill, Color text) StatusColors(string status) => status switch
        {
            "Verified" => (AppColors.StatusSuccessBackground, AppColors.StatusSuccessText),
            "VerifiedHashOnly" => (AppColors.TealTint, AppColors.NoticeBarText),
            "Mismatch" => (AppColors.StatusFailedBackground, AppColors.StatusFailedText),
            "FileMissing" => (AppColors.StatusWarningBackground, AppColors.StatusWarningText),
            _ => (AppColors.StatusInactiveBackground, AppColors.StatusInactiveText)
        };

        /// <summary>
        /// Places the Verify Now button right-aligned and vertically centred in a cell. In a 120 x
        /// 52 cell at origin, left = 120 - 8 - 100 = 12 and top = (52 - 28) / 2 = 12, giving a 100
        /// x 28 button from x 12 to 112.
        /// </summary>
        private static Rectangle VerifyButtonRect(Rectangle cellBounds)
        {
            int left = cellBounds.Right - 8 - 100;
            int top = cellBounds.Top + (cellBounds.Height - 28) / 2;
            return new Rectangle(left, top, 100, 28);
        }

        /// <summary>
        /// Handles a click on the Verify Now button, then awaits verification. Only a Mismatch
        /// result produces a dialog; other outcomes show in the status badge after the refresh.
        /// </summary>
        private async void OnIntegrityCellMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= _integrityGrid.Rows.Count) return;
            if (_integrityGrid.Rows[e.RowIndex].Tag is not BackupIntegrityRecord record) return;
            if (_integrityGrid.Columns[e.ColumnIndex].Name != "Verify") return;

            // e.Location is relative to the clicked cell, so the cell is rebuilt at origin 0,0.
            // That lets the same VerifyButtonRect used for painting serve as the hit test.
            var cellRect = new Rectangle(0, 0, _integrityGrid.Columns[e.ColumnIndex].Width,
                _integrityGrid.Rows[e.RowIndex].Height);
            if (!VerifyButtonRect(cellRect).Contains(e.Location)) return;

            var result = await TryVerifyRecordAsync(record.RecordId);
            // A null result means the click was refused, either for lack of the right or because a
            // verification was already running, and nothing is shown.
            if (result != null && result.Status == "Mismatch")
            {
                MessageBox.Show(FindForm(), result.Detail + "\n\nA Critical Data Guardian alert has been raised. Dorrarel has not changed the file.",
                    "Integrity Mismatch", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>Testable seam — runs a full-content verification of one record. Null when the user lacks the Data Guardian Execute right or the record is already being verified. The grid repaints once it returns.</summary>
        public async System.Threading.Tasks.Task<IntegrityVerificationResult?> TryVerifyRecordAsync(int recordId)
        {
            // HashSet.Add returns false when the id is already present, so a repeat request for a
            // record being verified returns null. The right is checked first, so a refused user
            // never adds an id.
            if (!CanActOnAlerts || !_verifyingRecordIds.Add(recordId)) return null;
            // Repaints at once so the row shows "Verifying…" and a disabled button before the
            // await.
            _integrityGrid.Invalidate();
            try
            {
                return await _integrityService.VerifyAsync(recordId);
            }
            finally
            {
                // Runs even when VerifyAsync throws, so a record cannot stay stuck as
                // "Verifying…". The id is removed before RefreshAlerts, so the reloaded row paints
                // its stored status.
                _verifyingRecordIds.Remove(recordId);
                RefreshAlerts();
                AlertsChanged?.Invoke(this, EventArgs.Empty);
            }
        }


        /// <summary>The whole-Event-Log SHA-256 chain verify, exposed for tests; the
        /// Verify Log Integrity button calls this same method directly (async — never
        /// blocks the WinForms UI thread). Null when the user lacks the Data Guardian
        /// Execute right, or verification is already running.</summary>
        public async System.Threading.Tasks.Task<EventLogChainVerificationResult?> TryVerifyLogAsync()
        {
            // A call without the right, or while a run is in progress, returns null without
            // touching any control.
            if (!CanActOnAlerts || _logVerificationRunning) return null;
            // The flag is set before the await, so a click arriving during the walk is rejected.
            _logVerificationRunning = true;
            _verifyLogButton.Enabled = false;
            _verifyLogButton.Text = "Verifying…";
            _logResultLabel.Text = "Checking the Event Log hash chain…";
            _logResultLabel.ForeColor = AppColors.Ink50;
            _logResultLabel.Visible = true;
            try
            {
                // The IProgress callback fires on the UI thread (Progress<T> posts
                // through its captured SynchronizationContext), so updating
                // _logResultLabel here is safe — the guard just stops a stale
                // "N entries" report from landing after verification has finished.
                bool finished = false;
                var progress = new Progress<long>(rows =>
                {
                    if (!finished) _logResultLabel.Text = $"Checking the Event Log hash chain… {rows:N0} entries";
                });
                var result = await _integrityService.VerifyEventLogAsync(progress);
                // Set immediately after the await. Any progress report still queued on the UI
                // thread then leaves the final text alone.
                finished = true;
                // An intact chain reports the entry count and the local time, for example "✓ Event
                // Log intact — 12,340 entries verified (14:05)". A broken chain shows only the
                // first problem; if the list is empty, the concatenation adds nothing in its
                // place.
                _logResultLabel.Text = result.IsIntact
                    ? $"✓ Event Log intact — {result.RowsChecked:N0} entries verified ({DateTime.Now:HH:mm})"
                    : "✗ Event Log hash chain BROKEN — " + result.Problems.FirstOrDefault() + " (Critical alert raised)";
                _logResultLabel.ForeColor = result.IsIntact ? AppColors.StatusSuccessText : AppColors.StatusFailedText;
                return result;
            }
            finally
            {
                // The flag is cleared before RefreshAlerts, which is what re-enables the button
                // (the Enabled line there reads this flag). The label keeps its final text.
                _logVerificationRunning = false;
                _verifyLogButton.Text = "Verify Log Integrity";
                RefreshAlerts();
                AlertsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Colours every tab button from _currentTab. The current tab gets the teal fill, bold font
        /// and white text; the rest match the track. It runs from RefreshAlerts, after each tab
        /// change.
        /// </summary>
        private void StyleTabs()
        {
            foreach (var kvp in _tabButtons)
            {
                bool active = kvp.Key == _currentTab;
                var button = kvp.Value;
                button.BackColor = active ? AppColors.Teal : AppColors.SegmentedControlTrack;
                button.ForeColor = active ? Color.White : AppColors.Ink50;
                button.Font = active ? AppFonts.Bold(9f) : AppFonts.SemiBold(9f);
                // The current tab's hover colour equals its fill, so hovering it shows no change.
                button.FlatAppearance.MouseOverBackColor = active ? AppColors.Teal : AppColors.SegmentedControlHover;
            }
        }
        /// <summary>
        /// Builds the Recovery Testing toolbar with the eligible-job picker and the Run Test Now
        /// button. RefreshAlerts shows the panel only on that tab, and RefreshRecoveryJobCombo
        /// keeps its contents and enabled state current.
        /// </summary>
        private Control BuildRecoveryPanel()
        {
            _recoveryPanel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Workspace,
                Dock = DockStyle.Right,
                Visible = false
            };
            _recoveryJobCombo = new ComboBox
            {
                Width = 220,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = AppFonts.Regular(9f),
                Margin = new Padding(0, 7, 8, 0),
                DisplayMember = nameof(Job.JobTitle)
            };
            _recoveryPanel.Controls.Add(_recoveryJobCombo);
            _runTestNowButton = new Button
            {
                Text = "Run Test Now",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                BackColor = AppColors.Teal,
                ForeColor = Color.White,
                Font = AppFonts.Bold(9f),
                Padding = new Padding(14, 7, 14, 7),
                Margin = new Padding(0, 4, 0, 0),
                Cursor = Cursors.Hand
            };
            _runTestNowButton.FlatAppearance.BorderSize = 0;
            _runTestNowButton.FlatAppearance.MouseOverBackColor = AppColors.TealDark;
            _runTestNowButton.Click += async (_, _) =>
            {
                // With no eligible jobs the combo is empty and the click does nothing.
                if (_recoveryJobCombo.SelectedItem is Job job)
                {
                    var result = await TryRunTestNowAsync(job.JobId);
                    // The dialog icon follows the result: Failed shows an error icon, Passed an
                    // information icon, and any other result a warning. Cleanup text is appended
                    // only when the run recorded some.
                    if (result != null)
                        MessageBox.Show(FindForm(), $"{result.Result}: {EventLogFieldLimits.CapForDisplay(result.Details, 1500)}\n\n{(result.CleanupDetails == null ? string.Empty : "Cleanup: " + result.CleanupDetails)}",
                            $"Recovery Test — {job.JobTitle}", MessageBoxButtons.OK,
                            result.Result == "Failed" ? MessageBoxIcon.Error : result.Result == "Passed" ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                }
            };
            _recoveryPanel.Controls.Add(_runTestNowButton);
            // Both controls get the same explanation of which jobs are listed and where test
            // restores go.
            _toolTip.SetToolTip(_recoveryJobCombo, "Only jobs with \"Enable automated recovery testing\" ticked in their own settings are listed. The test never restores over real data: folders go to a new _DataGuardianTest folder, databases to a brand-new uniquely named test database/schema — and both are deleted/dropped afterwards, pass or fail.");
            _toolTip.SetToolTip(_runTestNowButton, "Only jobs with \"Enable automated recovery testing\" ticked in their own settings are listed. The test never restores over real data: folders go to a new _DataGuardianTest folder, databases to a brand-new uniquely named test database/schema — and both are deleted/dropped afterwards, pass or fail.");
            return _recoveryPanel;
        }

        /// <summary>
        /// Reloads the eligible jobs and tries to keep the user's choice. Example: job 7 is
        /// selected and still Active with testing enabled, so it is selected again. If job 7 was
        /// deactivated, the first job by title is selected instead. An empty list disables both the
        /// combo and the button.
        /// </summary>
        private void RefreshRecoveryJobCombo()
        {
            var selectedId = (_recoveryJobCombo.SelectedItem as Job)?.JobId;
            // Only Active jobs with recovery testing enabled are listed, sorted by title.
            var eligible = _jobRepository.GetAll().Where(j => j.RecoveryTestEnabled && j.Status == "Active").OrderBy(j => j.JobTitle).ToList();
            _recoveryJobCombo.Items.Clear();
            foreach (var j in eligible) _recoveryJobCombo.Items.Add(j);
            var sel = eligible.FirstOrDefault(j => j.JobId == selectedId) ?? eligible.FirstOrDefault();
            if (sel != null) _recoveryJobCombo.SelectedItem = sel;
            _recoveryJobCombo.Enabled = eligible.Count > 0;
            // Run Test Now also stays disabled while a test is running or when the user lacks the
            // right.
            _runTestNowButton.Enabled = CanActOnAlerts && eligible.Count > 0 && !_recoveryTestRunning;
        }

        /// <summary>
        /// Runs one recovery test for a job and returns its run, or null when the user lacks the
        /// right or a test is already running. The button shows "Testing…" meanwhile.
        /// </summary>
        public async Task<RecoveryTestRun?> TryRunTestNowAsync(int jobId)
        {
            if (!CanActOnAlerts || _recoveryTestRunning) return null;
            _recoveryTestRunning = true;
            _runTestNowButton.Enabled = false;
            _runTestNowButton.Text = "Testing…";
            try
            {
                // Task.Run with an async lambda returns the unwrapped inner task, so the service
                // starts on a pool thread rather than the UI thread. The await resumes on the UI
                // thread, so the finally block can touch controls.
                return await Task.Run(() => _recoveryTestService.RunTestNowAsync(jobId));
            }
            finally
            {
                // The flag is cleared before RefreshAlerts, whose call to RefreshRecoveryJobCombo
                // re-enables the button when jobs are eligible.
                _recoveryTestRunning = false;
                _runTestNowButton.Text = "Run Test Now";
                RefreshAlerts();
                AlertsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Creates a grid with the shared look and no columns. Unlike the alert and integrity
        /// grids, it starts hidden, and LoadRows or the tab loaders decide when it shows.
        /// </summary>
        private DataGridView NewThemedGrid()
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
                ColumnHeadersHeight = 38,
                EnableHeadersVisualStyles = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                Font = AppFonts.Regular(9.5f),
                ShowCellToolTips = true,
                Visible = false,
                RowTemplate = { Height = RowHeight }
            };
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
                SelectionBackColor = Color.White,
                SelectionForeColor = AppColors.Ink70,
                ForeColor = AppColors.Ink70,
                Alignment = DataGridViewContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0),
                WrapMode = DataGridViewTriState.False
            };
            GridTheme.Apply(grid);
            return grid;
        }

        /// <summary>
        /// Shared non-resizable, read-only fixed-width column used by the recovery and health
        /// grids.
        /// </summary>
        private static DataGridViewTextBoxColumn FixedColumn(string name, string header, int width) => new DataGridViewTextBoxColumn
        {
            Name = name,
            HeaderText = header,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            Width = width,
            ReadOnly = true,
            Resizable = DataGridViewTriState.False
        };

        /// <summary>
        /// Builds the Recovery Testing grid. Target and Details share the leftover width in a 60 :
        /// 100 ratio after 480 px of fixed columns. OnRecoveryCellPainting draws each cell from the
        /// RecoveryTestRun in Tag.
        /// </summary>
        private DataGridView BuildRecoveryGrid()
        {
            var grid = NewThemedGrid();
            grid.Columns.Add(FixedColumn("Job", "Job", 150));
            grid.Columns.Add(FixedColumn("Date", "Date", 130));
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Target", HeaderText = "Target used", FillWeight = 60f, ReadOnly = true });
            grid.Columns.Add(FixedColumn("Result", "Result", 96));
            grid.Columns.Add(FixedColumn("Cleanup", "Cleanup", 104));
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Details", HeaderText = "Details", FillWeight = 100f, ReadOnly = true });
            grid.CellPainting += OnRecoveryCellPainting;
            grid.CellToolTipTextNeeded += (_, e) =>
            {
                // Target, Cleanup and Details tooltips fall back to fixed text when the run has no
                // value for that field.
                if (e.RowIndex >= 0 && e.RowIndex < grid.Rows.Count && grid.Rows[e.RowIndex].Tag is RecoveryTestRun run)
                    e.ToolTipText = grid.Columns[e.ColumnIndex].Name switch
                    {
                        "Target" => run.TargetName ?? "(none — nothing was created)",
                        "Cleanup" => run.CleanupDetails ?? "Nothing to clean up.",
                        "Details" => EventLogFieldLimits.CapForDisplay(run.Details, 1000),
                        _ => string.Empty
                    };
            };
            return grid;
        }

        /// <summary>
        /// Reloads the recovery grid with up to MaxRowsShown runs in the order the repository
        /// returns them.
        /// </summary>
        private void LoadRecoveryRows()
        {
            var runs = _recoveryTestRepository.GetList(null, MaxRowsShown);
            _recoveryGrid.Rows.Clear();
            foreach (var run in runs)
            {
                int rowIndex = _recoveryGrid.Rows.Add();
                _recoveryGrid.Rows[rowIndex].Tag = run;
            }
            // The footer gives only the fetched count, with no total, unlike the alert and
            // integrity loaders.
            _showingLabel.Text = $"Showing {runs.Count} recovery test{(runs.Count == 1 ? "" : "s")} (most recent first)";
            // With no runs the empty panel shows. The grid stays hidden because LoadRows hid it
            // before calling this loader.
            if (runs.Count == 0)
            {
                _emptyStateTitleLabel.Text = "No recovery tests yet";
                _emptyStateSubtitleLabel.Text = "Tick \"Enable automated recovery testing\" in a job's settings (Retention step), then use Run Test Now or wait for the schedule.";
                _emptyStatePanel.Visible = true;
            }
            else
            {
                _emptyStatePanel.Visible = false;
                _recoveryGrid.Visible = true;
            }
            _recoveryGrid.ClearSelection();
            _recoveryGrid.Invalidate();
        }

        /// <summary>
        /// Paints recovery run cells from the RecoveryTestRun in Tag, suppressing default painting
        /// for handled rows.
        /// </summary>
        private void OnRecoveryCellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.Graphics == null || e.RowIndex < 0 || e.RowIndex >= _recoveryGrid.Rows.Count) return;
            if (_recoveryGrid.Rows[e.RowIndex].Tag is not RecoveryTestRun run) return;
            e.PaintBackground(e.CellBounds, true);
            switch (_recoveryGrid.Columns[e.ColumnIndex].Name)
            {
                case "Job":
                    PaintText(e.Graphics, e.CellBounds, run.JobTitle, AppColors.Ink);
                    break;
                case "Date":
                    // The start time is shown in local time, with "(manual)" added when the run
                    // was triggered manually.
                    PaintText(e.Graphics, e.CellBounds, run.StartedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + (run.TriggeredBy == "Manual" ? " (manual)" : string.Empty), AppColors.Ink70);
                    break;
                case "Target":
                    // With no target recorded, a dimmed dash is shown; otherwise it shows "kind:
                    // name".
                    PaintText(e.Graphics, e.CellBounds, run.TargetName == null ? "—" : run.TargetKind + ": " + run.TargetName, run.TargetName == null ? AppColors.Ink35 : AppColors.Ink70);
                    break;
                // Passed and Failed get success and failure badges. Any other result text is shown
                // as-is on a grey badge.
                case "Result":
                    (Color fill, Color text) = run.Result switch
                    {
                        "Passed" => (AppColors.StatusSuccessBackground, AppColors.StatusSuccessText),
                        "Failed" => (AppColors.StatusFailedBackground, AppColors.StatusFailedText),
                        _ => (AppColors.StatusInactiveBackground, AppColors.StatusInactiveText)
                    };
                    using (var f = AppFonts.SemiBold(8.5f)) BadgePainter.Paint(e.Graphics, e.CellBounds, run.Result, fill, text, f);
                    break;
                // Removed shows a success badge and Failed shows a warning badge labelled
                // "FAILED". Any other status, including null, is shown as "Not needed".
                case "Cleanup":
                    (Color cFill, Color cText, string cLabel) = run.CleanupStatus switch
                    {
                        "Removed" => (AppColors.StatusSuccessBackground, AppColors.StatusSuccessText, "Removed"),
                        "Failed" => (AppColors.StatusWarningBackground, AppColors.StatusWarningText, "FAILED"),
                        _ => (AppColors.StatusInactiveBackground, AppColors.StatusInactiveText, "Not needed")
                    };
                    using (var f = AppFonts.SemiBold(8.5f)) BadgePainter.Paint(e.Graphics, e.CellBounds, cLabel, cFill, cText, f);
                    break;
                case "Details":
                    PaintText(e.Graphics, e.CellBounds, run.Details, AppColors.Ink70);
                    break;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Builds the Health grid, one row per JobHealthReport. Both tooltip and double-click use
        /// DescribeHealth, so they show the same text.
        /// </summary>
        private DataGridView BuildHealthGrid()
        {
            var grid = NewThemedGrid();
            grid.Columns.Add(FixedColumn("Job", "Job", 170));
            grid.Columns.Add(FixedColumn("Score", "Health score", 130));
            grid.Columns.Add(FixedColumn("Rpo", "RPO", 150));
            grid.Columns.Add(FixedColumn("LastBackup", "Last successful backup", 150));
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Breakdown", HeaderText = "Breakdown (points earned / possible)", FillWeight = 100f, ReadOnly = true });
            grid.CellPainting += OnHealthCellPainting;
            grid.CellToolTipTextNeeded += (_, e) =>
            {
                if (e.RowIndex >= 0 && e.RowIndex < grid.Rows.Count && grid.Rows[e.RowIndex].Tag is JobHealthReport report)
                    e.ToolTipText = DescribeHealth(report) + Environment.NewLine + "(double-click for the full breakdown)";
            };
            grid.CellDoubleClick += (_, e) =>
            {
                if (e.RowIndex >= 0 && e.RowIndex < grid.Rows.Count && grid.Rows[e.RowIndex].Tag is JobHealthReport report)
                    MessageBox.Show(FindForm(), DescribeHealth(report), $"Health — {report.Job.JobTitle}", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            return grid;
        }

        /// <summary>
        /// Builds the multi-line health explanation: a score line, an RPO line, then one bullet per
        /// component. Earned uses at most one decimal and Weight none. For example, a component
        /// with Earned 12.5 and Weight 25 reads "• Backup reliability: 12.5 / 25 — …". A component
        /// that is not applicable shows its explanation without points.
        /// </summary>
        public static string DescribeHealth(JobHealthReport report)
        {
            var lines = new List<string>
            {
                $"Health score {report.Health.Score}/100 — {report.Health.Band} (risk {report.Health.Risk})",
                "RPO: " + report.RpoStatus,
                string.Empty
            };
            foreach (var component in report.Health.Components)
                lines.Add(component.Applicable ? $"• {component.Name}: {component.Earned:0.#} / {component.Weight:0} — {component.Explanation}" : $"• {component.Name}: not applicable — {component.Explanation}");
            lines.Add(string.Empty);
            lines.Add("Score = points earned ÷ points possible for the applicable items, × 100 (a fixed weighted formula, not a prediction).");
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// One-line form of the components for the Breakdown cell, for example "Reliability 12.5/25
        /// ·  RPO 20/20  ·  Key n/a".
        /// </summary>
        private static string BreakdownSummary(JobHealthReport report) =>
            string.Join("  ·  ", report.Health.Components.Select(c => c.Applicable ? $"{ShortName(c.Name)} {c.Earned:0.#}/{c.Weight:0}" : ShortName(c.Name) + " n/a"));

        /// <summary>
        /// Shortens four known component names for the breakdown cell. Any other name passes
        /// through unchanged.
        /// </summary>
        private static string ShortName(string component) => component switch
        {
            "Backup reliability" => "Reliability",
            "RPO compliance" => "RPO",
            "Recovery key exported" => "Key",
            "Recovery test" => "Test",
            _ => component
        };

        /// <summary>
        /// Reloads the Health grid from the service in the order it returns. Unlike the other
        /// loaders, the result is not capped by MaxRowsShown.
        /// </summary>
        private void LoadHealthRows()
        {
            var reports = _healthService.GetHealthReports();
            _healthGrid.Rows.Clear();
            foreach (var report in reports)
            {
                int rowIndex = _healthGrid.Rows.Add();
                _healthGrid.Rows[rowIndex].Tag = report;
            }
            _showingLabel.Text = $"{reports.Count} active job{(reports.Count == 1 ? "" : "s")} · lowest score first · double-click a row for its breakdown";
            if (reports.Count == 0)
            {
                _emptyStateTitleLabel.Text = "No active jobs";
                _emptyStateSubtitleLabel.Text = "Health scores appear here for every active backup job.";
                _emptyStatePanel.Visible = true;
            }
            else
            {
                _emptyStatePanel.Visible = false;
                _healthGrid.Visible = true;
            }
            _healthGrid.ClearSelection();
            _healthGrid.Invalidate();
        }

        /// <summary>
        /// Paints health cells from the JobHealthReport in Tag.
        /// </summary>
        private void OnHealthCellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.Graphics == null || e.RowIndex < 0 || e.RowIndex >= _healthGrid.Rows.Count) return;
            if (_healthGrid.Rows[e.RowIndex].Tag is not JobHealthReport report) return;
            e.PaintBackground(e.CellBounds, true);
            switch (_healthGrid.Columns[e.ColumnIndex].Name)
            {
                case "Job":
                    PaintText(e.Graphics, e.CellBounds, report.Job.JobTitle, AppColors.Ink);
                    break;
                // Healthy maps to green and "At risk" to amber. Any other band falls to the
                // failure colours.
                case "Score":
                    (Color fill, Color text) = report.Health.Band switch
                    {
                        "Healthy" => (AppColors.StatusSuccessBackground, AppColors.StatusSuccessText),
                        "At risk" => (AppColors.StatusWarningBackground, AppColors.StatusWarningText),
                        _ => (AppColors.StatusFailedBackground, AppColors.StatusFailedText)
                    };
                    using (var f = AppFonts.SemiBold(8.5f)) BadgePainter.Paint(e.Graphics, e.CellBounds, $"{report.Health.Score} · {report.Health.Band}", fill, text, f);
                    break;
                case "Rpo":
                    // Warning colour is used only when RpoWithin is false; every other value
                    // paints in normal text colour.
                    PaintText(e.Graphics, e.CellBounds, report.RpoStatus, report.RpoWithin == false ? AppColors.StatusWarningText : AppColors.Ink70);
                    break;
                case "LastBackup":
                    // A job with no successful backup shows a dimmed "never".
                    PaintText(e.Graphics, e.CellBounds, report.LastSuccessfulBackupLocal?.ToString("yyyy-MM-dd HH:mm") ?? "never", report.LastSuccessfulBackupLocal.HasValue ? AppColors.Ink70 : AppColors.Ink35);
                    break;
                case "Breakdown":
                    PaintText(e.Graphics, e.CellBounds, BreakdownSummary(report), AppColors.Ink70);
                    break;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Shows the grid for the current tab. Recovery, Health and Integrity are delegated to
        /// their loaders, and the method returns before the alert code. Active and History share
        /// the alert grid and differ only in the statuses queried.
        /// </summary>
        private void LoadRows()
        {
            // Hide the per-tab grids; the loader for the current tab shows the one it needs.
            _recoveryGrid.Visible = false;
            _healthGrid.Visible = false;

            switch (_currentTab)
            {
                case AlertTab.Recovery:
                    _grid.Visible = false;
                    _integrityGrid.Visible = false;
                    LoadRecoveryRows();
                    break;
                case AlertTab.Health:
                    _grid.Visible = false;
                    _integrityGrid.Visible = false;
                    LoadHealthRows();
                    break;
                case AlertTab.Integrity:
                    LoadIntegrityRows();
                    break;
            }
            // Non-alert tabs are finished at this point; only Active and History continue.
            if (_currentTab is AlertTab.Recovery or AlertTab.Health or AlertTab.Integrity) return;
            _integrityGrid.Visible = false;

            // Active lists New alerts; History lists Acknowledged and Dismissed together.
            string[] statuses = _currentTab == AlertTab.Active
                ? new[] { "New" }
                : new[] { "Acknowledged", "Dismissed" };

            var rows = _alertRepository.GetList(statuses, MaxRowsShown);
            // The total sums per-status counts. Example: 300 acknowledged + 250 dismissed = 550,
            // and with 500 rows fetched the footer reads "Showing 500 of 550 past alerts".
            int totalForTab = statuses.Sum(s => _alertRepository.CountByStatus(s));

            _grid.Rows.Clear();
            foreach (var row in rows)
            {
                int rowIndex = _grid.Rows.Add();
                _grid.Rows[rowIndex].Tag = row;
            }

            string kind = _currentTab == AlertTab.Active ? "active alert" : "past alert";
            _showingLabel.Text = $"Showing {rows.Count} of {totalForTab} {kind}{(totalForTab == 1 ? "" : "s")} · double-click a row for full details";

            // Empty Active text depends on whether monitoring is on; empty History text does not.
            if (rows.Count == 0)
            {
                if (_currentTab == AlertTab.Active)
                {
                    _emptyStateTitleLabel.Text = "No active alerts";
                    _emptyStateSubtitleLabel.Text = _dataGuardianService.IsEnabled
                        ? "Data Guardian hasn't detected anything suspicious in your monitored folders."
                        : "Data Guardian is off — turn it on in Settings › Data Guardian to start monitoring.";
                }
                else
                {
                    _emptyStateTitleLabel.Text = "No alert history yet";
                    _emptyStateSubtitleLabel.Text = "Acknowledged and dismissed alerts are kept here.";
                }
                _emptyStatePanel.Visible = true;
                _grid.Visible = false;
            }
            else
            {
                _emptyStatePanel.Visible = false;
                _grid.Visible = true;
            }

            _grid.ClearSelection();
            _grid.Invalidate();
        }

        /// <summary>
        /// Paints every alert grid cell from its DataGuardianAlertListRow and marks each handled
        /// row as painted.
        /// </summary>
        private void OnCellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.Graphics == null || e.CellStyle == null || e.RowIndex < 0 || e.RowIndex >= _grid.Rows.Count) return;
            if (_grid.Rows[e.RowIndex].Tag is not DataGuardianAlertListRow row) return;
            string column = _grid.Columns[e.ColumnIndex].Name;

            e.PaintBackground(e.CellBounds, true);

            switch (column)
            {
                case "Type":
                    PaintTypeCell(e.Graphics, e.CellBounds, row);
                    break;
                case "Severity":
                    // Critical gets the failure colours; any other severity gets the warning
                    // colours.
                    bool critical = row.Severity == "Critical";
                    using (var font = AppFonts.SemiBold(8.5f))
                        BadgePainter.Paint(e.Graphics, e.CellBounds, row.Severity,
                            critical ? AppColors.StatusFailedBackground : AppColors.StatusWarningBackground,
                            critical ? AppColors.StatusFailedText : AppColors.StatusWarningText,
                            font);
                    break;
                case "Job":
                    // A null or blank job title shows a dash, dimmed only when the title is null.
                    PaintText(e.Graphics, e.CellBounds, string.IsNullOrWhiteSpace(row.JobTitle) ? "—" : row.JobTitle,
                        row.JobTitle == null ? AppColors.Ink35 : AppColors.Ink70);
                    break;
                case "Detected":
                    // Detection time is shown in local time, including seconds.
                    PaintText(e.Graphics, e.CellBounds, row.DetectedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                        AppColors.Ink70);
                    break;
                case "Details":
                    // Only the first line of the details fits the row; the tooltip and
                    // double-click show more.
                    PaintText(e.Graphics, e.CellBounds, FirstLine(row.Details), AppColors.Ink70);
                    break;
                case "Actions":
                    // Active rows get the two buttons. History rows show their status instead,
                    // with the local acknowledgement time when the alert is Acknowledged and has
                    // one.
                    if (_currentTab == AlertTab.Active)
                        PaintActionsCell(e.Graphics, e.CellBounds);
                    else
                    {
                        string statusText = row.Status == "Acknowledged" && row.AcknowledgedUtc.HasValue
                            ? $"Acknowledged {row.AcknowledgedUtc.Value.ToLocalTime():yyyy-MM-dd HH:mm}"
                            : row.Status;
                        PaintText(e.Graphics, e.CellBounds, statusText, AppColors.Ink50);
                    }
                    break;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Returns text up to the first CR or LF. "Mass rename\r\n42 files" gives "Mass rename";
        /// text without a line break is returned whole.
        /// </summary>
        private static string FirstLine(string text)
        {
            int newLine = text.IndexOfAny(new[] { '\r', '\n' });
            return newLine >= 0 ? text.Substring(0, newLine) : text;
        }

        /// <summary>
        /// Draws one line of text inset 8 px left and 4 px right, vertically centred and ending in
        /// an ellipsis when it overflows. NoPrefix keeps '&amp;' literal.
        /// </summary>
        private static void PaintText(Graphics g, Rectangle cell, string text, Color color)
        {
            using (var font = AppFonts.Regular(9f))
            {
                TextRenderer.DrawText(g, text, font,
                    new Rectangle(cell.Left + 8, cell.Top, cell.Width - 8 - 4, cell.Height),
                    color,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
        }

        /// <summary>
        /// Draws a 16 px shield, red for Critical and amber otherwise, then the alert type name. In
        /// a cell from x 0 to 168, the icon spans 8–24 and the text starts at 32 with width 168 -
        /// 24 - 12 = 132, leaving a 4 px right margin.
        /// </summary>
        private static void PaintTypeCell(Graphics g, Rectangle cell, DataGuardianAlertListRow row)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var iconRect = new Rectangle(cell.Left + 8, cell.Top + (cell.Height - 16) / 2, 16, 16);
            IconPainter.DrawShield(g, iconRect,
                row.Severity == "Critical" ? AppColors.StatusFailedText : AppColors.StatusWarningText);
            using (var font = AppFonts.SemiBold(9.5f))
            {
                TextRenderer.DrawText(g, DataGuardianAlertTypes.DisplayName(row.AlertType), font,
                    new Rectangle(iconRect.Right + 8, cell.Top, cell.Right - iconRect.Right - 12, cell.Height),
                    AppColors.Ink, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
        }

        /// <summary>
        /// Returns {Acknowledge, Dismiss} rectangles, right-aligned and centred. In a 196 x 52 cell
        /// at origin, Dismiss is x 118–188 (196 - 8 - 70) and Acknowledge is x 12–112 (118 - 6 -
        /// 100), both starting at top (52 - 28) / 2 = 12. The index order is relied on by painting
        /// and by OnCellMouseClick.
        /// </summary>
        private static Rectangle[] ActionButtonRects(Rectangle cellBounds)
        {
            int top = cellBounds.Top + (cellBounds.Height - 28) / 2;
            int dismissLeft = cellBounds.Right - 8 - 70;
            var dismissRect = new Rectangle(dismissLeft, top, 70, 28);
            var acknowledgeRect = new Rectangle(dismissLeft - 6 - 100, top, 100, 28);
            return new[] { acknowledgeRect, dismissRect };
        }

        /// <summary>
        /// Paints both alert buttons in enabled or greyed style, depending on whether the user has
        /// the right to act.
        /// </summary>
        private void PaintActionsCell(Graphics g, Rectangle cellBounds)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var rects = ActionButtonRects(cellBounds);
            // Acknowledge is the emphasised row action; Dismiss stays neutral so red
            // stays reserved for actual critical/failure states.
            bool canAct = CanActOnAlerts;
            PaintTextButton(g, rects[0], "Acknowledge",
                canAct ? AppColors.SidebarPillActiveText : AppColors.Ink35,
                canAct ? AppColors.BulkButtonBorder : AppColors.RowRule,
                bold: true, enabled: canAct);
            PaintTextButton(g, rects[1], "Dismiss",
                canAct ? AppColors.Ink50 : AppColors.Ink35,
                canAct ? AppColors.RowActionButtonBorder : AppColors.RowRule,
                bold: false, enabled: canAct);
        }

        /// <summary>
        /// Draws a rounded button with a 3 px radius: white fill when enabled, workspace fill when
        /// not, a 1 px border and centred label. Painting only; clicks are hit-tested elsewhere.
        /// </summary>
        private static void PaintTextButton(Graphics g, Rectangle rect, string text, Color textColor, Color borderColor, bool bold, bool enabled)
        {
            using var background = GraphicsPathHelpers.RoundedRect(rect, 3);
            using var bg = new SolidBrush(enabled ? Color.White : AppColors.Workspace);
            using var border = new Pen(borderColor);
            g.FillPath(bg, background);
            g.DrawPath(border, background);
            using var font = bold ? AppFonts.Bold(8f) : AppFonts.SemiBold(8f);
            TextRenderer.DrawText(g, text, font, rect, textColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }

        /// <summary>
        /// Handles clicks on the Actions cell of Active rows, after the click has completed (see
        /// the BeginInvoke in BuildGrid). The cell is rebuilt at origin, as in the integrity
        /// handler, so ActionButtonRects serves as the hit test.
        /// </summary>
        private void OnCellMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
        {
            // History rows have no buttons, so clicks there are ignored.
            if (_currentTab != AlertTab.Active) return;
            if (e.RowIndex < 0 || e.RowIndex >= _grid.Rows.Count) return;
            if (_grid.Rows[e.RowIndex].Tag is not DataGuardianAlertListRow row) return;
            if (_grid.Columns[e.ColumnIndex].Name != "Actions") return;

            var cellRect = new Rectangle(0, 0, _grid.Columns[e.ColumnIndex].Width, _grid.Rows[e.RowIndex].Height);
            var rects = ActionButtonRects(cellRect);
            if (rects[0].Contains(e.Location))
            {
                // Acknowledge acts without confirmation. TryAcknowledge itself refuses users
                // without the right.
                TryAcknowledge(row.AlertId);
            }
            else if (rects[1].Contains(e.Location))
            {
                // The right is checked before the confirmation dialog, so a view-only user never
                // sees the prompt.
                if (!CanActOnAlerts) return;
                var answer = MessageBox.Show(FindForm(),
                    $"Dismiss this {DataGuardianAlertTypes.DisplayName(row.AlertType).ToLowerInvariant()} alert as a false positive?\n\nIt moves to History; nothing on disk is changed.",
                    "Dismiss Alert", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (answer == DialogResult.Yes) TryDismiss(row.AlertId);
            }
        }

        /// <summary>
        /// Testable seam for the Acknowledge action. Returns false without acting if
        /// the user lacks the Data Guardian Execute right.
        /// </summary>
        public bool TryAcknowledge(int alertId)
        {
            // Returns false without touching the service, the view or the event.
            if (!CanActOnAlerts) return false;
            _dataGuardianService.Acknowledge(alertId);
            // Reload happens before the event, so listeners see the alert already gone from the
            // Active list.
            RefreshAlerts();
            AlertsChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Testable seam for the Dismiss action. Returns false without acting if
        /// the user lacks the Data Guardian Execute right.
        /// </summary>
        public bool TryDismiss(int alertId)
        {
            // Returns false without touching the service, the view or the event.
            if (!CanActOnAlerts) return false;
            _dataGuardianService.Dismiss(alertId);
            // Reload happens before the event, matching TryAcknowledge.
            RefreshAlerts();
            AlertsChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Shows the full alert in a message box. At most 15 affected paths are listed: with 40
        /// paths, 15 are shown followed by "… and 25 more". An empty list shows "(none recorded)".
        /// Details are capped at 2000 characters.
        /// </summary>
        private void ShowAlertDetails(DataGuardianAlertListRow row)
        {
            var paths = DataGuardianAffectedPaths.Split(row.AffectedPathsCsv);
            string pathList = paths.Count == 0
                ? "(none recorded)"
                : string.Join(Environment.NewLine, paths.Take(15))
                  + (paths.Count > 15 ? $"{Environment.NewLine}… and {paths.Count - 15} more" : string.Empty);

            string message = $"{DataGuardianAlertTypes.DisplayName(row.AlertType)} — {row.Severity}{Environment.NewLine}" +
                             $"Job: {row.JobTitle ?? "—"}{Environment.NewLine}" +
                             $"Detected: {row.DetectedUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}{Environment.NewLine}{Environment.NewLine}" +
                             EventLogFieldLimits.CapForDisplay(row.Details, 2000) + Environment.NewLine + Environment.NewLine +
                             "Affected files (sample):" + Environment.NewLine + pathList + Environment.NewLine + Environment.NewLine +
                             "Data Guardian only alerts — it has not changed any files, stopped any process or disconnected anything.";
            MessageBox.Show(FindForm(), message, "Data Guardian Alert", MessageBoxButtons.OK,
                row.Severity == "Critical" ? MessageBoxIcon.Error : MessageBoxIcon.Warning);
        }
        /// <summary>
        /// Tabs of the segmented control. Each value must have a button in _tabButtons, and
        /// LoadRows routes Recovery, Health and Integrity to their own loaders.
        /// </summary>
        private enum AlertTab
        {
            Active,
            History,
            Integrity,
            Recovery,
            Health
        }

        /// <summary>
        /// Row height for every grid. The 28 px buttons sit at (52 - 28) / 2 = 12 px from the row
        /// top.
        /// </summary>
        private const int RowHeight = 52;
        /// <summary>
        /// Alert Actions column width: 12 + 100 + 6 + 70 + 8 = 196.
        /// </summary>
        private const int ActionsColWidth = 196;
        /// <summary>
        /// Integrity Verify column width: 12 + 100 + 8 = 120.
        /// </summary>
        private const int VerifyColWidth = 120;
        /// <summary>
        /// Minimum root height that makes the outer host scroll instead of squeezing the grid row
        /// below 170 px.
        /// </summary>
        private const int RootMinHeight = 470;
        /// <summary>
        /// Height that RefreshAlerts gives root row 1 while Data Guardian is off.
        /// </summary>
        private const int NoticeRowHeight = 44;
    }
}
