/*
 * Builds and runs the application's main window as four rows: a header, a license notice bar, a
 * body with the sidebar and content, and a footer. One content view exists per screen, all stacked
 * in a single host and switched by visibility. Sidebar buttons are created only for screens the
 * session may see, but every view is built up front. NavigateTo shows one view, marks its button
 * and asks that view to reload. Service events and three UI-thread timers drive badge counts,
 * hourly license rechecks that can force a logout, and update checks. A downloaded update is
 * applied only when no job is running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DraneRia.Core;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;
using DraneRia.Core.Services;
using DraneRia.Core.Services.BackupProviders;
using DraneRia.Core.Services.DataGuardian;
using DraneRia.Core.Services.Licensing;
using DraneRia.Core.Services.Updates;
using DraneRia.UI.Controls;
using DraneRia.UI.Rendering;
using DraneRia.UI.Services;
using DraneRia.UI.Theme;

namespace DraneRia.UI.Forms
{
    /// <summary>
    /// Owns every screen view and the wiring between them. Services and repositories come in
    /// through the constructor and are handed on to the views that need them. The shell's own state
    /// is limited to layout controls, timers, the pending update and the tray and exit flags.
    /// </summary>
    public sealed class MainShell : Form
    {
        /// <summary>
        /// Fixed pixel heights and widths used by the root table rows, the sidebar column and the
        /// nav button width. The notice bar height is also re-applied by RefreshNoticeBarRow.
        /// </summary>
        private const int HeaderHeight = 84;
        private const int FooterHeight = 42;
        private const int SidebarWidth = 228;
        private const int NoticeBarHeight = 38;

        /// <summary>
        /// Screen keys serve three roles at once: dictionary keys for buttons and views, arguments
        /// to the session's access and right checks, and the fallback text for sidebar labels.
        /// Renaming one changes all three.
        /// </summary>
        private const string ScreenDashboard = "Dashboard";
        private const string ScreenJobs = "Jobs";
        private const string ScreenUsers = "Users";
        private const string ScreenRestore = "Restore";
        private const string ScreenIntelliDiscovery = "IntelliDiscovery";
        private const string ScreenDataGuardian = "DataGuardian";
        private const string ScreenEventLog = "EventLog";
        private const string ScreenSettings = "Settings";

        /// <summary>
        /// Stays false for ordinary closes. It becomes true only after a confirmed logout or a
        /// license recheck that finds the license blocking, and both of those paths close the form
        /// right after setting it.
        /// </summary>
        public bool LogoutRequested { get; private set; }

        /// <summary>
        /// Tells this shell the application is really exiting, so FormClosing
        /// lets the close through instead of hiding the window to the tray.
        /// </summary>
        public void PrepareForApplicationExit()
        {
            _isExitingApplication = true;
        }

        private readonly IAppSettingsRepository _appSettingsRepository;
        private readonly IDashboardService _dashboardService;
        private readonly IJobsListService _jobsListService;
        private readonly IUsersListService _usersListService;
        private readonly IDiscoveredItemListService _discoveredItemListService;
        private readonly IJobRepository _jobRepository;
        private readonly JobSchedulerService _jobSchedulerService;
        private readonly IDatabaseConnectionTester _databaseConnectionTester;
        private readonly INetworkFolderConnectionTester _networkFolderConnectionTester;
        private readonly IFtpConnectionTester _ftpConnectionTester;
        private readonly RestoreExecutionService _restoreExecutionService;
        private readonly IDiscoveredItemRepository _discoveredItemRepository;
        private readonly IntelliDiscoveryScheduler _intelliDiscoveryScheduler;
        private readonly DataGuardianService _dataGuardianService;
        private readonly IDataGuardianAlertRepository _dataGuardianAlertRepository;
        private readonly IBackupIntegrityRepository _backupIntegrityRepository;
        private readonly BackupIntegrityService _backupIntegrityService;
        private readonly IRecoveryTestRepository _recoveryTestRepository;
        private readonly RecoveryTestService _recoveryTestService;
        private readonly DataGuardianHealthService _dataGuardianHealthService;
        private readonly UpdateService _updateService;
        private readonly UpdateApplyService _updateApplyService;
        private readonly LicenseStateService _licenseStateService;
        private readonly IUserRepository _userRepository;
        private readonly IUserRightsRepository _userRightsRepository;
        private readonly IEventLogRepository _eventLogRepository;
        private readonly IEventLogListService _eventLogListService;
        private readonly LegacyBackupFileCleanupService _legacyBackupFileCleanupService;
        private readonly ILanguageRepository _languageRepository;
        private readonly LocalizationService _localizationService;
        private readonly CurrentUserSession _currentUserSession;
        private readonly FileLogger _fileLogger;

        /// <summary>
        /// Holds buttons only for screens that passed CanSeeScreen, so every badge update looks
        /// buttons up with TryGetValue and quietly skips screens the user cannot see.
        /// </summary>
        private readonly Dictionary<string, SidebarNavButton> _navButtons = new Dictionary<string, SidebarNavButton>();
        /// <summary>
        /// Unlike _navButtons, this holds a view for every screen regardless of rights, because
        /// BuildContentHost adds all of them unconditionally.
        /// </summary>
        private readonly Dictionary<string, Control> _contentPanels = new Dictionary<string, Control>();

        private TableLayoutPanel _root;
        private Panel _headerPanel;
        private FlowLayoutPanel _headerLeftCluster;
        private FlowLayoutPanel _headerRightRail;
        private Label _licenseLabel;
        private Label _backupPcLabel;
        private Label _accountLabel;
        private Button _logoutButton;
        private DashboardView _dashboardView;
        private JobsListView _jobsListView;
        private UsersListView _usersListView;
        private EventLogView _eventLogView;
        private RestoreView _restoreView;
        private IntelliDiscoveryView _intelliDiscoveryView;
        private DataGuardianView _dataGuardianView;
        private SettingsView _settingsView;
        private Panel _licenseBannerPanel;
        private Panel _licenseBannerDot;
        private Label _licenseBannerTextLabel;
        private LinkLabel _licenseBannerActionLink;
        /// <summary>
        /// Read by the dot's Paint handler on each repaint. Changing it has no visible effect until
        /// the dot is invalidated, which SetBannerContent does.
        /// </summary>
        private Color _licenseBannerDotColor = AppColors.Teal;
        private readonly Timer _licenseCheckTimer;
        private Button _updateAvailableButton;
        private readonly Timer _updateCheckTimer;
        /// <summary>
        /// The last result passed to ShowUpdateAvailable. The Upgrade Now dialog is built from it,
        /// and the button does nothing while it is null.
        /// </summary>
        private UpdateCheckResult _latestUpdateCheckResult;
        /// <summary>
        /// A non-null value means a downloaded update is waiting to be applied.
        /// TryApplyPendingUpdate clears it before extracting, so a later retry tick cannot apply
        /// the same file twice.
        /// </summary>
        private string _pendingApplyDownloadedFilePath;
        /// <summary>
        /// Created but not started in the constructor. It runs only while an apply is blocked by
        /// running jobs, and TryApplyPendingUpdate stops it once the apply goes ahead.
        /// </summary>
        private readonly Timer _pendingApplyRetryTimer;
        /// <summary>
        /// Seeded from the StartInSystemTray setting, where any value other than "0" counts as
        /// enabled, including a missing setting. SettingsView updates it live through its change
        /// event.
        /// </summary>
        private bool _startInSystemTrayEnabled;
        // Set true by the genuine exit paths, so FormClosing is allowed
        // through instead of being diverted to "hide to tray".
        private bool _isExitingApplication;

        public MainShell(
            IAppSettingsRepository appSettingsRepository,
            IDashboardService dashboardService,
            IJobsListService jobsListService,
            IUsersListService usersListService,
            IJobRepository jobRepository,
            JobSchedulerService jobSchedulerService,
            IDatabaseConnectionTester databaseConnectionTester,
            INetworkFolderConnectionTester networkFolderConnectionTester,
            IFtpConnectionTester ftpConnectionTester,
            RestoreExecutionService restoreExecutionService,
            IDiscoveredItemRepository discoveredItemRepository,
            IDiscoveredItemListService discoveredItemListService,
            IntelliDiscoveryScheduler intelliDiscoveryScheduler,
            UpdateService updateService,
            UpdateApplyService updateApplyService,
            LicenseStateService licenseStateService,
            IUserRepository userRepository,
            IUserRightsRepository userRightsRepository,
            IEventLogRepository eventLogRepository,
            IEventLogListService eventLogListService,
            LegacyBackupFileCleanupService legacyBackupFileCleanupService,
            ILanguageRepository languageRepository,
            LocalizationService localizationService,
            CurrentUserSession currentUserSession,
            FileLogger fileLogger,
            DataGuardianService dataGuardianService,
            IDataGuardianAlertRepository dataGuardianAlertRepository,
            IBackupIntegrityRepository backupIntegrityRepository,
            BackupIntegrityService backupIntegrityService,
            IRecoveryTestRepository recoveryTestRepository,
            RecoveryTestService recoveryTestService,
            DataGuardianHealthService dataGuardianHealthService)
        {
            _dataGuardianService = dataGuardianService;
            _dataGuardianAlertRepository = dataGuardianAlertRepository;
            _backupIntegrityRepository = backupIntegrityRepository;
            _backupIntegrityService = backupIntegrityService;
            _recoveryTestRepository = recoveryTestRepository;
            _recoveryTestService = recoveryTestService;
            _dataGuardianHealthService = dataGuardianHealthService;
            _appSettingsRepository = appSettingsRepository;
            _dashboardService = dashboardService;
            _jobsListService = jobsListService;
            _usersListService = usersListService;
            _jobRepository = jobRepository;
            _jobSchedulerService = jobSchedulerService;
            _databaseConnectionTester = databaseConnectionTester;
            _networkFolderConnectionTester = networkFolderConnectionTester;
            _ftpConnectionTester = ftpConnectionTester;
            _restoreExecutionService = restoreExecutionService;
            _discoveredItemRepository = discoveredItemRepository;
            _discoveredItemListService = discoveredItemListService;
            _intelliDiscoveryScheduler = intelliDiscoveryScheduler;
            _updateService = updateService;
            _updateApplyService = updateApplyService;
            _licenseStateService = licenseStateService;
            _userRepository = userRepository;
            _userRightsRepository = userRightsRepository;
            _eventLogRepository = eventLogRepository;
            _eventLogListService = eventLogListService;
            _legacyBackupFileCleanupService = legacyBackupFileCleanupService;
            _languageRepository = languageRepository;
            _localizationService = localizationService;
            _currentUserSession = currentUserSession;
            _fileLogger = fileLogger;

            // The header, the first navigation and the event wiring below all depend on this
            // order. Controls are built first, NavigateTo then needs the views, and the badge
            // handlers need the nav buttons.
            Text = "DORRAREL";
            var sharedIcon = AppIcon.Shared;
            if (sharedIcon != null) Icon = sharedIcon;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            Font = AppFonts.Regular(9.5F);

            // Size to the screen's usable area (upper bound only) so the
            // window always fits and stays maximizable.
            var usable = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Example: a working area of 1366x728 gives min(1400, 1326) by min(900, 688), so
            // 1326x688. Setting MinimumSize next raises any smaller dimension to 1000x560 on very
            // small screens.
            Size = new Size(Math.Min(1400, usable.Width - 40), Math.Min(900, usable.Height - 40));
            MinimumSize = new Size(1000, 560);

            // Four rows: header, notice bar, a body that takes all remaining height, and footer.
            // Each Build method returns the control for its row and also fills the fields that
            // later methods update.
            _root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4
            };
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, HeaderHeight));
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, NoticeBarHeight));
            _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, FooterHeight));
            _root.Controls.Add(BuildHeader(), 0, 0);
            _root.Controls.Add(BuildLicenseBannerPanel(), 0, 1);
            _root.Controls.Add(BuildBody(), 0, 2);
            _root.Controls.Add(BuildFooter(), 0, 3);
            Controls.Add(_root);

            // Picks the first screen the session may see, in this fixed order. If none passes
            // CanSeeScreen, it falls back to Dashboard, whose view exists even without a sidebar
            // button.
            string firstScreen = new[]
            {
                ScreenDashboard, ScreenJobs, ScreenUsers, ScreenRestore,
                ScreenDataGuardian, ScreenIntelliDiscovery, ScreenEventLog, ScreenSettings
            }.FirstOrDefault(CanSeeScreen) ?? ScreenDashboard;
            NavigateTo(firstScreen);

            // After subscribing, each handler is called once by hand with the current count, so
            // the badges are correct right away rather than only after the next change event.
            _intelliDiscoveryScheduler.NewCountChanged += OnIntelliDiscoveryNewCountChanged;
            OnIntelliDiscoveryNewCountChanged(this, _intelliDiscoveryScheduler.GetCurrentNewCount());

            _dataGuardianService.ActiveAlertCountChanged += OnDataGuardianActiveCountChanged;
            OnDataGuardianActiveCountChanged(this, _dataGuardianService.GetActiveAlertCount());

            // Read after the layout is built. Any OnResize that fires while the size is set above
            // sees the field still false and never hides the window.
            _startInSystemTrayEnabled = _appSettingsRepository.Get("StartInSystemTray") != "0";
            // The first evaluation fills the notice bar text and the header labels. The banner
            // stays empty until this call.
            RefreshLicenseDisplay(_licenseStateService.Evaluate());

            // WinForms timers tick on the UI thread, so the tick handlers may touch controls
            // directly. One hour is 3,600,000 ms, which fits in an int.
            _licenseCheckTimer = new System.Windows.Forms.Timer { Interval = (int)TimeSpan.FromHours(1).TotalMilliseconds };
            _licenseCheckTimer.Tick += (_, _) => RecheckLicenseState();
            _licenseCheckTimer.Start();

            // Runs one check immediately, then every 6 hours (21,600,000 ms). The returned task is
            // not awaited here, and the method returns at once when automatic checks are off.
            RunAutoUpdateCheckIfEnabledAsync();
            _updateCheckTimer = new System.Windows.Forms.Timer { Interval = (int)TimeSpan.FromHours(6).TotalMilliseconds };
            _updateCheckTimer.Tick += (_, _) => RunAutoUpdateCheckIfEnabledAsync();
            _updateCheckTimer.Start();

            // Ticks every 30 seconds and retries without showing a message, so a blocked update is
            // applied silently once jobs finish.
            _pendingApplyRetryTimer = new System.Windows.Forms.Timer { Interval = (int)TimeSpan.FromSeconds(30).TotalMilliseconds };
            _pendingApplyRetryTimer.Tick += (_, _) => TryApplyPendingUpdate(showBlockedMessage: false);

            // Applied last, so that every control built above, in every view, gets the shared
            // button styling and focus ring.
            DraneRia.UI.Rendering.ButtonTheme.InstallRecursively(this);
            FocusRing.InstallRecursively(this);
        }

        /// <summary>
        /// Called by the hourly timer. A blocking result ends the session. Any other result only
        /// refreshes the banner and header labels.
        /// </summary>
        private void RecheckLicenseState()
        {
            var stateResult = _licenseStateService.Evaluate();
            if (stateResult.IsBlocking)
            {
                // The license can no longer be used - stop the scheduler and
                // force the user back through login.
                _jobSchedulerService.Stop();
                LogoutRequested = true;
                // Setting the exit flag before Close stops OnFormClosing from turning this close
                // into a hide to the tray.
                _isExitingApplication = true;
                Close();
                return;
            }
            RefreshLicenseDisplay(stateResult);
        }

        /// <summary>
        /// The scheduler may raise this from another thread. BeginInvoke re-enters the same method
        /// on the UI thread with the same arguments, and only that second call touches the button.
        /// </summary>
        private void OnIntelliDiscoveryNewCountChanged(object sender, int newCount)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => OnIntelliDiscoveryNewCountChanged(sender, newCount)));
                return;
            }
            if (_navButtons.TryGetValue(ScreenIntelliDiscovery, out var button))
                button.SetBadgeCount(newCount);
        }

        private void OnDataGuardianActiveCountChanged(object sender, int activeCount)
        {
            // Checked first because BeginInvoke on a disposed form would throw. An alert count
            // arriving after the shell is gone is simply dropped.
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => OnDataGuardianActiveCountChanged(sender, activeCount)));
                return;
            }
            if (_navButtons.TryGetValue(ScreenDataGuardian, out var button))
                button.SetBadgeCount(activeCount);
            var view = _dataGuardianView;
            // Besides updating the badge, the alert list is reloaded when the Data Guardian screen
            // is showing. A hidden view is refreshed later by NavigateTo instead.
            if (view != null && view.Visible) view.RefreshAlerts();
        }

        /// <summary>
        /// Shows this shell (if it was hidden to the notice area) and opens the
        /// Data Guardian screen when it is accessible for this session -
        /// otherwise just shows the shell.
        /// </summary>
        public void NavigateToDataGuardian()
        {
            // Show, restoring the window state and Activate bring back a window that was hidden by
            // OnResize or OnFormClosing before any navigation happens.
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
            if (_contentPanels.ContainsKey(ScreenDataGuardian) && CanSeeScreen(ScreenDataGuardian))
                NavigateTo(ScreenDataGuardian);
        }

        /// <summary>
        /// Data Guardian is checked against its own per-user "View" right;
        /// every other screen resolves through
        /// <see cref="CurrentUserSession.CanAccessScreen"/>.
        /// </summary>
        private bool CanSeeScreen(string screenKey)
        {
            // Example: a user with the View right on DataGuardian sees that screen even if
            // CanAccessScreen would say otherwise, and the reverse is also true.
            if (screenKey == ScreenDataGuardian)
                return _currentUserSession.HasRight(ScreenDataGuardian, "View");
            return _currentUserSession.CanAccessScreen(screenKey);
        }

        /// <summary>
        /// Same idea as <see cref="NavigateToDataGuardian"/>, for the Intelli
        /// Discovery screen - always navigates.
        /// </summary>
        public void NavigateToIntelliDiscovery()
        {
            // Unlike NavigateToDataGuardian, no access check is made here before NavigateTo.
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
            NavigateTo(ScreenIntelliDiscovery);
        }

        /// <summary>
        /// Builds the header row from two auto-sized flow panels: the brand cluster on the left and
        /// the info rail on the right. Neither is docked. PositionHeaderRail places both whenever
        /// sizes change.
        /// </summary>
        private Control BuildHeader()
        {
            _headerPanel = new Panel { Dock = DockStyle.Fill, BackColor = AppColors.HeaderBackground };

            // SpacedCapsLabel spaces letters by a fraction of the font size, given by
            // LetterSpacingEm: 0.15 for the name and 0.09 for the slogan.
            var brandName = new SpacedCapsLabel
            {
                Text = "DORRAREL",
                Font = AppFonts.ExtraBold(16F),
                LetterSpacingEm = 0.15F,
                ForeColor = Color.White,
                Margin = new Padding(0)
            };
            var brandSlogan = new SpacedCapsLabel
            {
                Text = "PROTECT. VERIFY. RECOVER.",
                Font = AppFonts.Regular(8.25F),
                LetterSpacingEm = 0.09F,
                ForeColor = AppColors.HeaderTaglineSub,
                Margin = new Padding(0, 3, 0, 0)
            };
            var brandText = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Midnight,
                Anchor = AnchorStyles.None,
                Margin = new Padding(0)
            };
            brandText.Controls.Add(brandName);
            brandText.Controls.Add(brandSlogan);

            // Left cluster: brand icon tile + brand name and slogan.
            _headerLeftCluster = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Midnight
            };
            _headerLeftCluster.Controls.Add(new BrandIconTile
            {
                Size = new Size(52, 52),
                Margin = new Padding(0, 0, 13, 0),
                Anchor = AnchorStyles.None
            });
            _headerLeftCluster.Controls.Add(brandText);

            // Each value label is stored in a field so RefreshLicenseDisplay can change its text
            // later. The account name is read once and never refreshed.
            _licenseLabel = MakeRailValueLabel(GetLicenseTo());
            _backupPcLabel = MakeRailValueLabel(GetBackupPcName());
            _accountLabel = MakeRailValueLabel(_currentUserSession.User.Username);

            _logoutButton = new Button
            {
                Text = "Logout",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                BackColor = AppColors.Midnight,
                ForeColor = AppColors.LogoutButtonText,
                Font = AppFonts.SemiBold(9F),
                // Extra left inset leaves room for the sign-out glyph drawn
                // by the Paint handler below.
                Padding = new Padding(26, 6, 12, 6),
                TextAlign = ContentAlignment.MiddleRight,
                Cursor = Cursors.Hand,
                Margin = new Padding(14, 0, 0, 0),
                Anchor = AnchorStyles.None
            };
            // Hover and pressed fills come from FlatAppearance. The border and text colors are
            // swapped by hand in MouseEnter and MouseLeave, because FlatAppearance has no hover
            // border or text setting.
            _logoutButton.FlatAppearance.BorderSize = 1;
            _logoutButton.FlatAppearance.BorderColor = AppColors.LogoutButtonBorder;
            _logoutButton.FlatAppearance.MouseOverBackColor = AppColors.LogoutButtonHoverFill;
            _logoutButton.FlatAppearance.MouseDownBackColor = AppColors.LogoutButtonPressedFill;
            _logoutButton.Click += (_, _) => OnLogoutClicked();
            _logoutButton.MouseEnter += (_, _) =>
            {
                _logoutButton.FlatAppearance.BorderColor = AppColors.LogoutButtonHoverBorder;
                _logoutButton.ForeColor = Color.White;
            };
            _logoutButton.MouseLeave += (_, _) =>
            {
                _logoutButton.FlatAppearance.BorderColor = AppColors.LogoutButtonBorder;
                _logoutButton.ForeColor = AppColors.LogoutButtonText;
            };
            // Drawn after the button's own painting, using the current ForeColor, so the glyph
            // turns white on hover together with the text. The 14x14 box starts at x 9 and is
            // centered vertically inside the 26 px left padding.
            _logoutButton.Paint += (_, e) =>
                DrawSignOutGlyph(e.Graphics, new Rectangle(9, (_logoutButton.Height - 14) / 2, 14, 14), _logoutButton.ForeColor);

            var loginRail = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Midnight,
                Anchor = AnchorStyles.None,
                Margin = new Padding(0)
            };
            // The "Logged in as" column and the Logout button share one inner flow, so they stay
            // together as the rightmost pair before the upgrade button.
            var loginColumn = BuildRailColumn("Logged in as", _accountLabel);
            loginColumn.Anchor = AnchorStyles.None;
            loginRail.Controls.Add(loginColumn);
            loginRail.Controls.Add(_logoutButton);

            // "Upgrade Now" action button - only shown (see ShowUpdateAvailable)
            // once a newer version has been found.
            _updateAvailableButton = new Button
            {
                Text = "Upgrade Now",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                BackColor = AppColors.UpgradeGreen,
                ForeColor = Color.White,
                Font = AppFonts.Bold(9.5F),
                Padding = new Padding(16, 8, 16, 8),
                Cursor = Cursors.Hand,
                Margin = new Padding(16, 0, 0, 0),
                Anchor = AnchorStyles.None,
                Visible = false
            };
            _updateAvailableButton.FlatAppearance.BorderSize = 0;
            _updateAvailableButton.FlatAppearance.MouseOverBackColor = AppColors.UpgradeGreenHover;
            _updateAvailableButton.FlatAppearance.MouseDownBackColor = AppColors.UpgradeGreenPressed;
            _updateAvailableButton.Click += (_, _) => OpenUpdateAvailableDialog();

            // Left to right: divider, device, divider, organization, divider, login pair, then the
            // upgrade button. Because the button comes last, showing it widens the rail on its
            // right end.
            _headerRightRail = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Midnight
            };
            _headerRightRail.Controls.Add(MakeRailDivider());
            _headerRightRail.Controls.Add(BuildRailColumn("Protected Device", _backupPcLabel));
            _headerRightRail.Controls.Add(MakeRailDivider());
            _headerRightRail.Controls.Add(BuildRailColumn("Organization", _licenseLabel));
            _headerRightRail.Controls.Add(MakeRailDivider());
            _headerRightRail.Controls.Add(loginRail);
            _headerRightRail.Controls.Add(_updateAvailableButton);

            _headerPanel.Controls.Add(_headerLeftCluster);
            _headerPanel.Controls.Add(_headerRightRail);

            // Four triggers cover a resized panel, a layout pass and either cluster changing size,
            // for example when a label's text or the upgrade button's visibility changes.
            _headerPanel.Resize += (_, _) => PositionHeaderRail();
            _headerPanel.Layout += (_, _) => PositionHeaderRail();
            _headerLeftCluster.SizeChanged += (_, _) => PositionHeaderRail();
            _headerRightRail.SizeChanged += (_, _) => PositionHeaderRail();

            return _headerPanel;
        }

        /// <summary>
        /// Auto-sized, with a transparent back color over the dark header. BuildRailColumn resets
        /// the margin again when it adds the label.
        /// </summary>
        private static Label MakeRailValueLabel(string text)
        {
            return new Label
            {
                Text = text,
                Font = AppFonts.Bold(10F),
                ForeColor = Color.White,
                AutoSize = true,
                BackColor = Color.Transparent,
                Margin = new Padding(0)
            };
        }

        /// <summary>
        /// Stacks a small caption above the given value label. The label is re-parented into this
        /// column, so each value label can belong to only one column.
        /// </summary>
        private static FlowLayoutPanel BuildRailColumn(string caption, Label valueLabel)
        {
            var column = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Midnight,
                Anchor = AnchorStyles.None,
                Margin = new Padding(0)
            };
            column.Controls.Add(new Label
            {
                Text = caption,
                Font = AppFonts.Regular(8.25F),
                ForeColor = AppColors.HeaderRailLabel,
                AutoSize = true,
                BackColor = Color.Transparent,
                Margin = new Padding(0, 0, 0, 3)
            });
            valueLabel.Margin = new Padding(0);
            column.Controls.Add(valueLabel);
            return column;
        }

        /// <summary>
        /// A 1x40 vertical rule with 20 px on each side, centered in the rail row by
        /// AnchorStyles.None.
        /// </summary>
        private static Panel MakeRailDivider()
        {
            return new Panel
            {
                Width = 1,
                Height = 40,
                BackColor = AppColors.HeaderDivider,
                Margin = new Padding(20, 0, 20, 0),
                Anchor = AnchorStyles.None
            };
        }

        private static void DrawSignOutGlyph(Graphics g, Rectangle b, Color color)
        {
            // Outline sign-out mark: an open door with an arrow leaving it.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var pen = new Pen(color, 1.6F) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            {
                // Example for the 14x14 box: doorW = (int)(14 * 0.55) = 7. The door is three
                // strokes, 7 px wide, open on its right. The arrow runs from x+5 to the right edge
                // at mid-height, with 4 px barbs.
                int doorW = (int)(b.Width * 0.55f);
                g.DrawLine(pen, b.Left + doorW, b.Top, b.Left, b.Top);
                g.DrawLine(pen, b.Left, b.Top, b.Left, b.Bottom);
                g.DrawLine(pen, b.Left, b.Bottom, b.Left + doorW, b.Bottom);
                int cy = b.Top + b.Height / 2;
                g.DrawLine(pen, b.Left + doorW - 2, cy, b.Right, cy);
                g.DrawLine(pen, b.Right - 4, cy - 4, b.Right, cy);
                g.DrawLine(pen, b.Right - 4, cy + 4, b.Right, cy);
            }
        }

        private string GetLicenseTo()
        {
            // A null, empty or whitespace-only setting shows "Not Licensed" instead of a blank
            // label.
            string licenseTo = _appSettingsRepository.Get("LicenseTo");
            return string.IsNullOrWhiteSpace(licenseTo) ? "Not Licensed" : licenseTo;
        }

        private string GetBackupPcName()
        {
            // Falls back to this machine's name when no device name has been stored.
            string backupPcName = _appSettingsRepository.Get("BackupPcName");
            return string.IsNullOrWhiteSpace(backupPcName) ? Environment.MachineName : backupPcName;
        }

        private void PositionHeaderRail()
        {
            // Returns quietly if it is called before the header controls exist.
            if (_headerPanel == null || _headerLeftCluster == null || _headerRightRail == null) return;

            _headerLeftCluster.Location = new Point(
                26,
                Math.Max(0, (_headerPanel.Height - _headerLeftCluster.Height) / 2));

            // Right-aligns the rail with a 26 px margin, but never lets it start closer than 16 px
            // to the brand cluster. Example: panel 1000, rail 700, cluster right edge 276 gives x
            // = 274, which is raised to 292, so the rail runs past the right edge rather than
            // overlapping the brand.
            int x = _headerPanel.Width - 26 - _headerRightRail.Width;
            _headerRightRail.Location = new Point(
                Math.Max(_headerLeftCluster.Right + 16, x),
                Math.Max(0, (_headerPanel.Height - _headerRightRail.Height) / 2));
        }

        /// <summary>
        /// Checks for a newer release when automatic update checks are
        /// enabled, and shows the "Upgrade Now" button when one is found -
        /// quiet when nothing is found. Runs once right after the shell is
        /// constructed and then every 6 hours via <see cref="_updateCheckTimer"/>.
        /// </summary>
        private async Task RunAutoUpdateCheckIfEnabledAsync()
        {
            // Only the exact value "1" enables the check. A missing or any other value skips it.
            if (_appSettingsRepository.Get("AutoCheckUpdate") != "1")
                return;

            UpdateCheckResult result = await _updateService.CheckForUpdateAsync(ApplicationVersion.Current);
            // The time is stored in UTC round-trip format ("o") after every completed check,
            // whether or not an update was found.
            _appSettingsRepository.Set("UpdateLastCheckedDate", DateTime.UtcNow.ToString("o"));
            if (result.UpdateAvailable)
                ShowUpdateAvailable(result);
        }

        private void ShowUpdateAvailable(UpdateCheckResult result)
        {
            // The button is only ever made visible here, never hidden again. Repositioning keeps
            // the widened rail right-aligned.
            _latestUpdateCheckResult = result;
            _updateAvailableButton.Visible = true;
            PositionHeaderRail();
        }

        private void OpenUpdateAvailableDialog()
        {
            if (_latestUpdateCheckResult == null) return;
            // The dialog is disposed when the modal call returns. A restart request raised while
            // it is open starts the apply immediately, from inside the dialog's event.
            using var dialog = new UpdateAvailableDialog(_updateService, ApplicationVersion.Current, _latestUpdateCheckResult);
            dialog.RestartToApplyRequested += (_, downloadedFilePath) => BeginApplyUpdate(downloadedFilePath);
            dialog.ShowDialog(this);
        }

        /// <summary>
        /// Applies an already-downloaded update, but defers it while any backup
        /// job is executing so the restart cannot kill an in-flight backup.
        /// Retried on a short interval until the jobs finish (see
        /// <see cref="TryApplyPendingUpdate"/>).
        /// </summary>
        private void BeginApplyUpdate(string downloadedFilePath)
        {
            // A second request replaces any path that is still pending.
            _pendingApplyDownloadedFilePath = downloadedFilePath;
            TryApplyPendingUpdate(showBlockedMessage: true);
        }

        private void TryApplyPendingUpdate(bool showBlockedMessage)
        {
            // Entered both from a user request, which shows a message, and from the retry timer,
            // which stays silent.
            if (_pendingApplyDownloadedFilePath == null) return;

            // A non-empty JobProgress means at least one job is executing. Starting the retry
            // timer is idempotent, so repeated blocked attempts do not stack timers.
            if (_jobSchedulerService.JobProgress.Count > 0)
            {
                EnsurePendingApplyRetryTimerRunning();
                if (showBlockedMessage)
                    MessageBox.Show(this,
                        "An update is ready, but cannot be applied while a backup is in progress. It will be applied automatically once all running jobs complete.",
                        "Update Pending", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Stopped and cleared before the extract, so failures below leave nothing pending and
            // the timer will not try again.
            _pendingApplyRetryTimer.Stop();
            string path = _pendingApplyDownloadedFilePath;
            _pendingApplyDownloadedFilePath = null;

            UpdateApplyResult extractResult = _updateApplyService.ExtractToStagingFolder(path);
            if (!extractResult.Success)
            {
                MessageBox.Show(this, "The update could not be applied: " + extractResult.FailureReason, "Update Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The updater receives the staging folder, the application's install directory and
            // this process id, so it can wait for the process to end before it replaces files.
            var launchResult = _updateApplyService.LaunchUpdater(
                extractResult.StagingFolder,
                AppContext.BaseDirectory,
                Process.GetCurrentProcess().Id);
            if (!launchResult.Success)
            {
                MessageBox.Show(this, "The update could not be applied: " + launchResult.FailureReason, "Update Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The updater waits for this process to exit before replacing files. The update dialog
            // closes first: Mono does not close a form while the modal dialog it owns runs.
            _isExitingApplication = true;
            // ToList takes a snapshot first, because closing forms changes Application.OpenForms
            // while it is being enumerated.
            foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(form => form != this).ToList()) dialog.Close();
            // Deferred with BeginInvoke, so Close runs only after the current call stack, which
            // may be the dialog's event handler, has unwound.
            BeginInvoke(new Action(Close));
        }

        /// <summary>
        /// Starting a timer that is already enabled is skipped, so the 30 second rhythm is not
        /// reset by each blocked attempt.
        /// </summary>
        private void EnsurePendingApplyRetryTimerRunning()
        {
            if (!_pendingApplyRetryTimer.Enabled) _pendingApplyRetryTimer.Start();
        }

        private void OnLogoutClicked()
        {
            // Any answer other than Yes, including closing the box, leaves the session untouched.
            if (MessageBox.Show(
                    this,
                    "Log out of the current session?",
                    "Confirm Logout",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            LogoutRequested = true;
            // Unlike the X-close path (which hides to the notice area when
            // "Start In System Tray" is on), logging out has to really close
            // the shell.
            _isExitingApplication = true;
            Close();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // With "Start In System Tray" on, a minimized window is hidden so
            // it doesn't keep a taskbar entry next to the notice-area icon.
            if (WindowState == FormWindowState.Minimized && _startInSystemTrayEnabled)
                Hide();
        }

        /// <summary>
        /// Only CloseReason.UserClosing is diverted. Other reasons, such as a Windows shutdown or
        /// an Application.Exit call, pass through even when the exit flag is unset.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // With "Start In System Tray" enabled, closing this form by hand
            // only hides it to the notice area - logging out, or any deliberate
            // exit, sets _isExitingApplication and closes normally.
            if (!_isExitingApplication && _startInSystemTrayEnabled && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Two columns: a fixed 228 px sidebar and a content host that takes the rest of the width.
        /// </summary>
        private Control BuildBody()
        {
            return new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                ColumnStyles = { new ColumnStyle(SizeType.Absolute, SidebarWidth), new ColumnStyle(SizeType.Percent, 100F) },
                Controls =
                {
                    { BuildSidebar(), 0, 0 },
                    { BuildContentHost(), 1, 0 }
                }
            };
        }

        /// <summary>
        /// The notice bar is always visible, and its text, link and colors are filled in later by
        /// SetBannerContent. The flow inside is not docked: CenterFlow places it at the left and
        /// centers it vertically.
        /// </summary>
        private Control BuildLicenseBannerPanel()
        {
            _licenseBannerPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = AppColors.TealTint,
                Visible = true
            };

            var flow = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(26, 0, 0, 0),
                BackColor = AppColors.TealTint
            };

            _licenseBannerDot = new Panel
            {
                Size = new Size(8, 8),
                Anchor = AnchorStyles.None,
                Margin = new Padding(0, 0, 10, 0),
                BackColor = AppColors.TealTint
            };
            // The panel's back color matches the banner, and the 6x6 circle inset by 1 px is
            // painted in _licenseBannerDotColor, so only a round dot shows.
            _licenseBannerDot.Paint += (_, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var b = new SolidBrush(_licenseBannerDotColor))
                    e.Graphics.FillEllipse(b, new Rectangle(1, 1, 6, 6));
            };

            _licenseBannerTextLabel = new Label
            {
                AutoSize = true,
                Anchor = AnchorStyles.None,
                Font = AppFonts.SemiBold(9.5F),
                BackColor = AppColors.TealTint,
                Margin = new Padding(0, 0, 12, 0)
            };

            _licenseBannerActionLink = new LinkLabel
            {
                AutoSize = true,
                Anchor = AnchorStyles.None,
                Font = AppFonts.Bold(9.5F),
                LinkBehavior = LinkBehavior.HoverUnderline,
                BackColor = AppColors.TealTint,
                Margin = new Padding(0)
            };
            // The same link serves all banner states. Its text (Activate, Manage or Renew)
            // changes, but it always opens the licensing dialog.
            _licenseBannerActionLink.LinkClicked += (_, _) => OpenLicensingDialog();

            flow.Controls.Add(_licenseBannerDot);
            flow.Controls.Add(_licenseBannerTextLabel);
            flow.Controls.Add(_licenseBannerActionLink);

            var bottomRule = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = AppColors.NoticeBarBorder };

            _licenseBannerPanel.Controls.Add(flow);
            _licenseBannerPanel.Controls.Add(bottomRule);

            // Center the flow vertically above the bottom rule by hand on
            // every resize/layout pass.
            void CenterFlow() => flow.Location = new Point(
                0,
                Math.Max(0, (_licenseBannerPanel.Height - 1 - flow.Height) / 2));

            // Example: a bar of height 38 with a flow 20 high gives y = (38 - 1 - 20) / 2 = 8,
            // which centers the flow above the 1 px rule.
            _licenseBannerPanel.Resize += (_, _) => CenterFlow();
            _licenseBannerPanel.Layout += (_, _) => CenterFlow();
            flow.SizeChanged += (_, _) => CenterFlow();

            return _licenseBannerPanel;
        }

        private void RefreshNoticeBarRow()
        {
            if (_root == null) return;
            // Writes the row height back only when it differs, then forces a layout, but only once
            // the table has a window handle. Before that, the first layout on show applies the
            // height.
            if ((int)_root.RowStyles[1].Height != NoticeBarHeight)
                _root.RowStyles[1].Height = NoticeBarHeight;
            if (_root.IsHandleCreated) _root.PerformLayout();
        }

        private void OpenLicensingDialog()
        {
            // The dialog receives the current license evaluation and is disposed after its modal
            // run. The display is refreshed only when it reports an activation.
            using (var dialog = new ActivationView(_appSettingsRepository, _licenseStateService.Evaluate(), _fileLogger))
            {
                dialog.ShowDialog(this);
                if (dialog.LicenseActivated)
                    RefreshLicenseDisplay(_licenseStateService.Evaluate());
            }
        }

        private void RefreshLicenseDisplay(LicenseStateResult stateResult)
        {
            UpdateLicenseBanner(stateResult);
            UpdateLicenseHeaderLabel(stateResult);
        }

        /// <summary>
        /// Re-reads both settings, because an activation may have changed the organization or the
        /// device name. The header is then re-laid out for the new widths.
        /// </summary>
        private void UpdateLicenseHeaderLabel(LicenseStateResult stateResult)
        {
            _backupPcLabel.Text = GetBackupPcName();
            _licenseLabel.Text = GetLicenseTo();
            PositionHeaderRail();
        }

        private void UpdateLicenseBanner(LicenseStateResult stateResult)
        {
            // A trial shows only the remaining days and an Activate link. The identity line below
            // is built only for the other states.
            if (stateResult.State == LicenseState.TrialActive)
            {
                SetBannerContent(
                    $"Trial: {stateResult.TrialDaysRemaining} day(s) remaining",
                    "Activate License",
                    AppColors.TealTint,
                    AppColors.NoticeBarText);
                return;
            }

            // Prefers the company name from the validation result when it is non-blank. Otherwise
            // it uses the stored LicenseTo setting, which itself falls back to "Not Licensed".
            string approvedReason = stateResult.ValidationResult?.CompanyName is { } name && !string.IsNullOrWhiteSpace(name)
                ? name
                : GetLicenseTo();
            string backupPc = GetBackupPcName();
            DateTime? expiry = stateResult.ValidationResult?.ExpiryDateUtc;
            string identity = $"Licensed to {approvedReason} · {backupPc}";

            string text;
            switch (stateResult.State)
            {
                case LicenseState.LicenseExpiringSoon:
                    text = $"{identity} · {FormatExpiryClause(expiry)}";
                    SetBannerContent(text, "Manage License", AppColors.StatusWarningBackground, AppColors.StatusWarningText);
                    break;
                case LicenseState.LicenseExpiredInGracePeriod:
                    text = $"{identity} · {FormatExpiryClause(expiry)} · access ends in {stateResult.GracePeriodDaysRemaining} day(s) unless renewed";
                    SetBannerContent(text, "Renew Now", AppColors.StatusFailedBackground, AppColors.StatusFailedText);
                    break;
                // The default branch covers Licensed and every other state not named above, all
                // shown in the normal teal style.
                default: // Licensed
                    text = $"{identity} · {FormatExpiryClause(expiry)}";
                    SetBannerContent(text, "Manage License", AppColors.TealTint, AppColors.NoticeBarText);
                    break;
            }
        }

        private static string FormatExpiryClause(DateTime? expiryDateUtc)
        {
            if (!expiryDateUtc.HasValue) return "expiry unknown";
            // Whole days are rounded up. Expiry in 2.3 days shows "(3 day(s))". Expiry 1.5 days
            // ago gives a ceiling of -1, shown as "1 day(s) ago". Expiry 0.5 days ago rounds to 0
            // and still reads "expires ... (0 day(s))".
            int days = (int)Math.Ceiling((expiryDateUtc.Value - DateTime.UtcNow).TotalDays);
            return days < 0
                ? $"expired {expiryDateUtc.Value:yyyy-MM-dd} ({-days:N0} day(s) ago)"
                : $"expires {expiryDateUtc.Value:yyyy-MM-dd} ({days:N0} day(s))";
        }

        private void SetBannerContent(string text, string linkText, Color backColor, Color foreColor)
        {
            // Only the panel's direct children are recolored here, meaning the flow panel. The 1
            // px bottom rule is a Panel, not a Label, so it keeps its border color.
            _licenseBannerPanel.BackColor = backColor;
            // The flow panel/labels sit over the same background - set them
            // too so their own back color never shows through as a strip.
            foreach (Control c in _licenseBannerPanel.Controls)
                if (c is FlowLayoutPanel || c is Label) c.BackColor = backColor;

            _licenseBannerDotColor = foreColor;
            _licenseBannerDot.BackColor = backColor;
            // Invalidate makes the dot repaint with the new _licenseBannerDotColor.
            _licenseBannerDot.Invalidate();

            _licenseBannerTextLabel.ForeColor = foreColor;
            _licenseBannerTextLabel.Text = text;
            _licenseBannerTextLabel.BackColor = backColor;

            _licenseBannerActionLink.Text = linkText;
            _licenseBannerActionLink.LinkColor = foreColor;
            _licenseBannerActionLink.ActiveLinkColor = foreColor;
            _licenseBannerActionLink.BackColor = backColor;

            _licenseBannerPanel.Visible = true;
            RefreshNoticeBarRow();
        }

        /// <summary>
        /// Builds the sidebar with the main navigation docked at the top and Settings docked at the
        /// bottom. Buttons are added only for screens the session may see, and the count pills are
        /// filled once all the buttons exist.
        /// </summary>
        private Control BuildSidebar()
        {
            // Hairline between the sidebar and the content canvas, "WORKSPACE"
            // section label above the nav block, and Settings docked at the
            // bottom behind its own divider.
            var sidebar = new Panel { Dock = DockStyle.Fill, BackColor = AppColors.Surface };
            sidebar.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 1, BackColor = AppColors.Border });

            var navPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(0, 14, 0, 0)
            };

            navPanel.Controls.Add(new Label
            {
                Text = "WORKSPACE",
                Font = AppFonts.Bold(7.5F),
                ForeColor = AppColors.WorkspaceLabel,
                AutoSize = true,
                Margin = new Padding(20, 0, 20, 12)
            });

            // Each label is looked up by a "Sidebar." key, with the given text used as the
            // fallback when no translation is found.
            AddNavButtonIfAccessible(navPanel, ScreenDashboard, _localizationService.Get("Sidebar.Dashboard", ScreenDashboard), IconPainter.DrawDashboard);
            AddNavButtonIfAccessible(navPanel, ScreenJobs, _localizationService.Get("Sidebar.Jobs", ScreenJobs), IconPainter.DrawJobs);
            AddNavButtonIfAccessible(navPanel, ScreenUsers, _localizationService.Get("Sidebar.Users", ScreenUsers), IconPainter.DrawUsers);
            AddNavButtonIfAccessible(navPanel, ScreenRestore, _localizationService.Get("Sidebar.Restore", ScreenRestore), IconPainter.DrawRestore);
            AddNavButtonIfAccessible(navPanel, ScreenDataGuardian, _localizationService.Get("Sidebar.DataGuardian", "Data Guardian"), IconPainter.DrawShield);
            AddNavButtonIfAccessible(navPanel, ScreenIntelliDiscovery, _localizationService.Get("Sidebar.IntelliDiscovery", "Intelli Data Discovery"), IconPainter.DrawIntelliDiscovery);
            AddNavButtonIfAccessible(navPanel, ScreenEventLog, _localizationService.Get("Sidebar.EventLog", "Event Log"), IconPainter.DrawEventLog);

            var settingsPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(0, 0, 0, 14)
            };

            // The divider is added only together with the Settings button, so a user without
            // Settings access gets neither. AddNavButtonIfAccessible runs the same CanAccessScreen
            // check again.
            if (_currentUserSession.CanAccessScreen(ScreenSettings))
            {
                var settingsDivider = new Panel
                {
                    Size = new Size(SidebarWidth, 1),
                    BackColor = AppColors.NavHover
                };
                settingsPanel.Controls.Add(settingsDivider);

                AddNavButtonIfAccessible(settingsPanel, ScreenSettings, _localizationService.Get("Sidebar.Settings", ScreenSettings), IconPainter.DrawSettings);
            }

            sidebar.Controls.Add(navPanel);
            sidebar.Controls.Add(settingsPanel);

            // Called after all buttons exist. Before that, TryGetValue would find no Jobs or Users
            // button and set nothing.
            RefreshJobsCountPill();
            RefreshUsersCountPill();

            return sidebar;
        }

        /// <summary>
        /// Loads every job to count them. Because NavigateTo calls this on each screen change, that
        /// full load runs on every navigation.
        /// </summary>
        private void RefreshJobsCountPill()
        {
            if (_navButtons.TryGetValue(ScreenJobs, out var button))
                button.SetBadgeCount(_jobRepository.GetAll().Count);
        }

        private void RefreshUsersCountPill()
        {
            if (_navButtons.TryGetValue(ScreenUsers, out var button))
                button.SetBadgeCount(_userRepository.GetAll().Count);
        }

        private void AddNavButtonIfAccessible(FlowLayoutPanel parent, string screenKey, string text,
            Action<Graphics, Rectangle, Color> iconPainter)
        {
            // Returning early keeps screens the user cannot see out of both the sidebar and
            // _navButtons.
            if (!CanSeeScreen(screenKey)) return;

            var button = new SidebarNavButton(screenKey, text, iconPainter)
            {
                Size = new Size(SidebarWidth, 52)
            };

            // Screens that show a count badge.
            if (screenKey == ScreenJobs || screenKey == ScreenUsers || screenKey == ScreenIntelliDiscovery || screenKey == ScreenDataGuardian)
                button.SetBadgeShape(SidebarNavButton.BadgeShape.Pill);

            button.Activated += (_, _) => NavigateTo(button.ScreenKey);
            // Assignment through the indexer means a repeated key replaces the earlier entry
            // instead of throwing.
            _navButtons[screenKey] = button;
            parent.Controls.Add(button);
        }

        /// <summary>
        /// Creates every view hidden inside one host panel, whatever the user's rights, and
        /// connects each view's events to the shell or to other views. NavigateTo later makes
        /// exactly one of them visible.
        /// </summary>
        private Control BuildContentHost()
        {
            var host = new Panel { Dock = DockStyle.Fill, BackColor = AppColors.Workspace };

            _dashboardView = new DashboardView(_dashboardService, _jobSchedulerService, _localizationService, _appSettingsRepository) { Visible = false };
            // Dashboard requests are routed through the shell, because the shell holds the rights
            // checks and the dialogs and refreshes the other views afterwards.
            _dashboardView.NewBackupJobRequested += (_, _) => OpenJobDialogFromDashboard(jobId: null);
            _dashboardView.RestoreFilesRequested += (_, _) => OpenRestoreFromDashboard();
            _dashboardView.JobOpenRequested += (_, jobId) => OpenJobDialogFromDashboard(jobId);
            _dashboardView.JobRunRequested += async (_, jobId) => await RunJobFromDashboardAsync(jobId);
            _contentPanels[ScreenDashboard] = _dashboardView;
            host.Controls.Add(_dashboardView);

            _jobsListView = new JobsListView(_jobRepository, _jobsListService, _appSettingsRepository, _jobSchedulerService, _databaseConnectionTester, _networkFolderConnectionTester, _ftpConnectionTester, _legacyBackupFileCleanupService, _currentUserSession, _localizationService) { Visible = false };
            // A change to the jobs list updates both the sidebar count and the dashboard, which
            // are outside the Jobs view.
            _jobsListView.JobsChanged += (_, _) => { RefreshJobsCountPill(); _dashboardView.RefreshData(); };
            _contentPanels[ScreenJobs] = _jobsListView;
            host.Controls.Add(_jobsListView);

            _usersListView = new UsersListView(_userRepository, _usersListService, _appSettingsRepository, _userRightsRepository, _currentUserSession, _localizationService) { Visible = false };
            _usersListView.UsersChanged += (_, _) => RefreshUsersCountPill();
            _contentPanels[ScreenUsers] = _usersListView;
            host.Controls.Add(_usersListView);

            _restoreView = new RestoreView(_jobRepository, _eventLogRepository, _databaseConnectionTester, _restoreExecutionService, _currentUserSession, _localizationService) { Visible = false };
            _contentPanels[ScreenRestore] = _restoreView;
            host.Controls.Add(_restoreView);

            _dataGuardianView = new DataGuardianView(_dataGuardianAlertRepository, _dataGuardianService, _backupIntegrityRepository, _backupIntegrityService, _jobRepository, _recoveryTestRepository, _recoveryTestService, _dataGuardianHealthService, _currentUserSession, _localizationService) { Visible = false };
            // Re-reads the active alert count from the service and reuses the badge handler, which
            // also refreshes the view while it is visible.
            _dataGuardianView.AlertsChanged += (_, _) =>
                OnDataGuardianActiveCountChanged(this, _dataGuardianService.GetActiveAlertCount());
            _contentPanels[ScreenDataGuardian] = _dataGuardianView;
            host.Controls.Add(_dataGuardianView);

            _intelliDiscoveryView = new IntelliDiscoveryView(_jobRepository, _discoveredItemRepository, _discoveredItemListService, _intelliDiscoveryScheduler, _appSettingsRepository, _databaseConnectionTester, _networkFolderConnectionTester, _ftpConnectionTester, _legacyBackupFileCleanupService, _currentUserSession, _localizationService) { Visible = false };
            _contentPanels[ScreenIntelliDiscovery] = _intelliDiscoveryView;
            host.Controls.Add(_intelliDiscoveryView);

            _eventLogView = new EventLogView(_eventLogRepository, _eventLogListService, _jobRepository, _appSettingsRepository, _localizationService) { Visible = false };
            _contentPanels[ScreenEventLog] = _eventLogView;
            host.Controls.Add(_eventLogView);

            _settingsView = new SettingsView(_appSettingsRepository, _languageRepository, _localizationService, _licenseStateService, _updateService, _fileLogger, _currentUserSession) { Visible = false };
            // Settings changes are pushed straight to the running services: the guardian applies
            // its new settings, and the discovery scheduler restarts with its new frequency.
            _settingsView.DataGuardianSettingsChanged += (_, _) => _dataGuardianService.ApplySettings();
            _settingsView.StartInSystemTraySettingChanged += (_, enabled) =>
            {
                _startInSystemTrayEnabled = enabled;
            };
            _settingsView.LicenseActivated += (_, _) => RefreshLicenseDisplay(_licenseStateService.Evaluate());
            _settingsView.AutoAnalyzeFrequencyChanged += (_, _) => _intelliDiscoveryScheduler.Restart();
            // Both update paths, automatic and manual, share ShowUpdateAvailable and
            // BeginApplyUpdate, so a Settings-started update is also held back while jobs run.
            _settingsView.UpdateCheckCompleted += (_, result) => ShowUpdateAvailable(result);
            _settingsView.RestartToApplyRequested += (_, downloadedFilePath) => BeginApplyUpdate(downloadedFilePath);
            _contentPanels[ScreenSettings] = _settingsView;
            host.Controls.Add(_settingsView);

            return host;
        }

        private void NavigateTo(string screenKey)
        {
            // Visibility is exclusive. An unknown key hides every view and deactivates every
            // button.
            foreach (var kvp in _contentPanels)
                kvp.Value.Visible = kvp.Key == screenKey;

            foreach (var kvp in _navButtons)
                kvp.Value.SetActive(kvp.Key == screenKey);

            RefreshJobsCountPill();

            // Each screen reloads its data only when it is opened, after it becomes visible.
            // Hidden views are not refreshed by navigation.
            if (screenKey == ScreenDashboard) _dashboardView.RefreshData();
            if (screenKey == ScreenJobs) _jobsListView.LoadJobs();
            if (screenKey == ScreenUsers) _usersListView.LoadUsers();
            if (screenKey == ScreenEventLog) _eventLogView.RefreshJobsList();
            if (screenKey == ScreenSettings) _settingsView.ReloadIdentityAndStatus();
            if (screenKey == ScreenRestore) _restoreView.RefreshJobsList();
            if (screenKey == ScreenIntelliDiscovery) _intelliDiscoveryView.RefreshSuggestions();
            if (screenKey == ScreenDataGuardian) _dataGuardianView.RefreshAlerts();
        }

        private void OpenJobDialogFromDashboard(int? jobId)
        {
            // A null jobId means add and needs the Jobs "Add" right. Any id means edit and needs
            // the "Edit" right.
            bool isAdd = !jobId.HasValue;
            if (isAdd && !_currentUserSession.HasRight(ScreenJobs, "Add"))
            {
                MessageBox.Show(this, "You don't have permission to add jobs.", "DORRAREL", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!isAdd && !_currentUserSession.HasRight(ScreenJobs, "Edit"))
            {
                MessageBox.Show(this, "You don't have permission to edit jobs.", "DORRAREL", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Job job = jobId.HasValue ? _jobRepository.GetById(jobId.Value) : null;
            // A job id that no longer exists returns silently, without a message.
            if (jobId.HasValue && job == null) return;

            using (var dialog = new JobAddEditDialog(_jobRepository, _appSettingsRepository, _databaseConnectionTester, _networkFolderConnectionTester, _ftpConnectionTester, _legacyBackupFileCleanupService, job, _localizationService))
            {
                // The refreshes run only when the dialog returns OK. Cancel leaves every view as
                // it was.
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _dashboardView.RefreshData();
                    _jobsListView.LoadJobs();
                    RefreshJobsCountPill();
                }
            }
        }

        private void OpenRestoreFromDashboard()
        {
            // Checked with CanAccessScreen, the same check the sidebar uses for Restore.
            if (!_currentUserSession.CanAccessScreen(ScreenRestore))
            {
                MessageBox.Show(this, "You don't have permission to open the Restore screen.", "DORRAREL", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            NavigateTo(ScreenRestore);
        }

        /// <summary>
        /// Checks the "Execute Manually" right, loads the job and asks for confirmation. It then
        /// awaits the scheduler on the UI thread, so the view refreshes and the message box below
        /// run back on the UI thread.
        /// </summary>
        private async Task RunJobFromDashboardAsync(int jobId)
        {
            if (!_currentUserSession.HasRight(ScreenJobs, "Execute Manually"))
            {
                MessageBox.Show(this, "You don't have permission to execute jobs.", "DORRAREL", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var job = _jobRepository.GetById(jobId);
            if (job == null) return;
            if (MessageBox.Show(this, $"Run job '{job.JobTitle}' now?", "Confirm Run", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            try
            {
                var result = await _jobSchedulerService.ExecuteJobAsync(job, isManualRun: true);
                _dashboardView.RefreshData();
                _jobsListView.LoadJobs();
                // Cap the message so an overly long one still fits the MessageBox.
                string message = EventLogFieldLimits.CapForDisplay(result.Message);
                MessageBox.Show(this, result.Success
                    ? $"'{job.JobTitle}' completed successfully.\n\n{message}"
                    : $"'{job.JobTitle}' failed.\n\n{message}",
                    "DORRAREL", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // An exception thrown by the run is reported like a failed result. The dashboard
                // and jobs list are not refreshed on this path.
                MessageBox.Show(this, $"'{job.JobTitle}' failed.\n\n{ex.Message}", "DORRAREL", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private static void OpenExternalLink(string target)
        {
            // UseShellExecute hands the target straight to the OS, which opens
            // it with the default browser or mail client.
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException)
            {
                MessageBox.Show($"Could not open '{target}'. Make sure a default mail client or browser is configured.", "DORRAREL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        private Control BuildFooter()
        {
            // These local helpers give every footer label and link the same surface background and
            // zero margin, so the flow panels show no gaps in another color.
            Label PlainText(string text, Font font, Color color) => new Label
            {
                Text = text,
                AutoSize = true,
                Font = font,
                ForeColor = color,
                BackColor = AppColors.Surface,
                Margin = new Padding(0),
                Anchor = AnchorStyles.None
            };

            var footer = new Panel { Dock = DockStyle.Fill, BackColor = AppColors.Surface };
            // 1px top border separating the footer from the shell body.
            var footerTopRule = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = AppColors.FooterTopBorder };
            footer.Controls.Add(footerTopRule);

            var textFont = AppFonts.Regular(9F);
            var boldFont = AppFonts.Bold(9F);

            Label Separator() => new Label
            {
                Text = "|",
                AutoSize = true,
                Font = textFont,
                ForeColor = AppColors.FooterSeparator,
                BackColor = AppColors.Surface,
                Margin = new Padding(9, 0, 9, 0),
                Anchor = AnchorStyles.None
            };

            LinkLabel FooterLink(string text, string url) => new LinkLabel
            {
                Text = text,
                AutoSize = true,
                Font = textFont,
                LinkColor = AppColors.Teal,
                ActiveLinkColor = AppColors.TealDark,
                VisitedLinkColor = AppColors.Teal,
                LinkBehavior = LinkBehavior.HoverUnderline,
                BackColor = AppColors.Surface,
                Margin = new Padding(0),
                Anchor = AnchorStyles.None,
                Cursor = Cursors.Hand
            };

            // Placed at a fixed point, 26 px from the left and 11 px down inside the 42 px footer,
            // below the 1 px top rule. It is not repositioned on resize.
            var leftInfo = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Location = new Point(26, 11),
                BackColor = AppColors.Surface
            };

            // Single line: copyright, separator, product link, separator, version.
            leftInfo.Controls.Add(PlainText(AppInfo.CopyrightDisplay, boldFont, AppColors.Ink));
            leftInfo.Controls.Add(Separator());

            var brandLink = FooterLink("backupsuite.example", "https://backupsuite.example");
            brandLink.LinkClicked += (_, _) => OpenExternalLink("https://backupsuite.example");
            leftInfo.Controls.Add(brandLink);
            leftInfo.Controls.Add(Separator());

            leftInfo.Controls.Add(PlainText("version " + ApplicationVersion.Current, textFont, AppColors.Ink50));

            footer.Controls.Add(leftInfo);

            var rightInfo = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Surface
            };

            rightInfo.Controls.Add(PlainText("Developed by ", textFont, AppColors.Ink50));
            rightInfo.Controls.Add(PlainText("Contoso Software Works", boldFont, AppColors.Ink));
            rightInfo.Controls.Add(Separator());

            var vendorLink = FooterLink("www.vendor.example", "https://www.vendor.example");
            vendorLink.LinkClicked += (_, _) => OpenExternalLink("https://www.vendor.example");
            rightInfo.Controls.Add(vendorLink);

            footer.Controls.Add(rightInfo);

            // Keeps the right group 26 px from the right edge and centered vertically in
            // FooterHeight. It runs on both Resize and Layout, like the header rail.
            footer.Resize += (_, _) => { rightInfo.Location = new Point(footer.Width - rightInfo.Width - 26, (FooterHeight - rightInfo.Height) / 2); };
            footer.Layout += (_, _) => { rightInfo.Location = new Point(footer.Width - rightInfo.Width - 26, (FooterHeight - rightInfo.Height) / 2); };

            return footer;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _licenseCheckTimer?.Dispose();
                _updateCheckTimer?.Dispose();
                _pendingApplyRetryTimer?.Dispose();
                // Unsubscribing means later count events from these services no longer reach this
                // form, and their delegates no longer hold a reference to it.
                _intelliDiscoveryScheduler.NewCountChanged -= OnIntelliDiscoveryNewCountChanged;
                _dataGuardianService.ActiveAlertCountChanged -= OnDataGuardianActiveCountChanged;
            }
            base.Dispose(disposing);
        }
    }
}
