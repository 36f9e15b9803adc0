/*
 * Builds a settings screen as a user control, with a left sub-menu of six rows that switches which
 * of six prebuilt section cards is visible. Each editable control writes its value to the app
 * settings repository as soon as it changes. The constructor builds every section first, then
 * loads stored values with _isLoadingSettings raised so the change events fired by that loading
 * are ignored, and finally refreshes the license banner, the last-checked label and the sub-menu
 * painting. Most handlers go through SaveIfNotLoading, while Data Guardian handlers go through
 * SaveDataGuardian, which also requires the Settings/Edit right and raises
 * DataGuardianSettingsChanged. License actions pass the identity fields to the request-code and
 * validation helpers and report results in labels beside the buttons; the update check stores a
 * timestamp and may open an update dialog, and events let the host react to these changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;
using DraneRia.Core.Services;
using DraneRia.Core.Services.Licensing;
using DraneRia.Core.Services.Updates;
using DraneRia.UI.Controls;
using DraneRia.UI.Rendering;
using DraneRia.UI.Services;
using DraneRia.UI.Theme;

namespace DraneRia.UI.Forms
{
    /// <summary>
    /// Settings screen. Sections listed in the left sub-menu switch between: License
    /// Management, Application Settings, Check for Updates, Default Retention Policy,
    /// Data Guardian and About — each shown as its own white card.
    /// Lets the user edit the license identity and activate/renew a license, change the
    /// application language, flip the tray/startup/auto-check-update flags, configure
    /// Intelli Data Discovery, set the deleted-item versioning/removal-retention settings
    /// new backup jobs start from, tune Data Guardian thresholds, check for updates and
    /// view about info plus third-party licences.
    ///
    /// Every change is written to AppSettings as soon as it is made.
    /// </summary>
    public sealed partial class SettingsView : UserControl
    {
        /// <summary>
        /// Every persisted value this view edits, apart from the Run at Windows Startup flag, is
        /// read from and written to this repository as string rows under keys such as "LicenseTo"
        /// or "AutoCheckUpdate"; the boolean flags are stored as "1" or "0".
        /// </summary>
        private readonly IAppSettingsRepository _appSettingsRepository;
        /// <summary>
        /// Queried twice: once while loading, to fill the language dropdown with display names, and
        /// again on each selection change, to map the chosen display name back to a language code.
        /// </summary>
        private readonly ILanguageRepository _languageRepository;
        /// <summary>
        /// Supplies localized headings with English fallbacks, and its LanguageCode is compared
        /// with the newly chosen language to decide whether the restart notice is shown.
        /// </summary>
        private readonly LocalizationService _localizationService;
        /// <summary>
        /// Evaluated by RefreshLicenseStatus each time the banner is refreshed: at construction,
        /// when the License section is shown, after a successful activation and from
        /// ReloadIdentityAndStatus.
        /// </summary>
        private readonly LicenseStateService _licenseStateService;
        /// <summary>
        /// Performs the manual update check and is handed to UpdateAvailableDialog when that check
        /// finds a newer version.
        /// </summary>
        private readonly UpdateService _updateService;
        /// <summary>
        /// Passed to the request-code and license-validation helpers, and also used directly to log
        /// each successful activation or renewal with its company, license ID and expiry.
        /// </summary>
        private readonly FileLogger _fileLogger;
        /// <summary>
        /// Optional; when null, CanEditSettings is true and Data Guardian changes are saved without
        /// any rights check.
        /// </summary>
        private readonly CurrentUserSession? _currentUserSession;

        // License identity section
        private TextBox _companyNameBox = null!;
        private TextBox _computerNameBox = null!;
        private TextBox _machineLabelBox = null!;

        // Application Settings section
        private ComboBox _languageCombo = null!;
        /// <summary>
        /// Shown only while the chosen language differs from the language the running session uses.
        /// </summary>
        private Label _restartNoticeLabel = null!;
        private CheckBox _autoCheckUpdateCheckBox = null!;
        private CheckBox _startInTrayCheckBox = null!;
        private CheckBox _runAtWindowsStartupCheckBox = null!;
        private TextBox _intelliDiscoveryWatchRootsBox = null!;
        /// <summary>
        /// Lists "Never", "Daily" and "Weekly"; the stored form differs only for "Never", which is
        /// saved as "Off".
        /// </summary>
        private ComboBox _autoAnalyzeFrequencyCombo = null!;

        // Default retention policy
        private RadioButton _removePermanentlyRadio = null!;
        /// <summary>
        /// Sits in the same row panel as _removePermanentlyRadio, so checking one unchecks the
        /// other; together they decide the single DeletedItemVersioning row.
        /// </summary>
        private RadioButton _moveToRecycleBinRadio = null!;
        /// <summary>
        /// Limited to 1..3650 days; stored values outside that range are clamped when loaded,
        /// before being assigned.
        /// </summary>
        private NumericUpDown _removeAfterDaysNumeric = null!;

        // License Management section
        private Panel _licenseStatusBanner = null!;
        /// <summary>
        /// Its text colour and the banner fill are reassigned together by RefreshLicenseStatus, so
        /// the text always sits on the tint that matches its colour.
        /// </summary>
        private Label _licenseStatusLabel = null!;
        /// <summary>
        /// Shared by the copy, save and email actions; it stays hidden until the first of them
        /// succeeds and afterwards shows whichever message was set last.
        /// </summary>
        private Label _copyRequestCodeStatusLabel = null!;
        /// <summary>
        /// Read-only; filled only by GenerateAndDisplayRequestCode, so it shows the most recently
        /// generated code.
        /// </summary>
        private TextBox _requestCodeOutputBox = null!;
        /// <summary>
        /// Has no change handler, so typing here saves nothing; its text is read and cleared only
        /// by OnActivateOrRenewClicked.
        /// </summary>
        private TextBox _licenseKeyBox = null!;
        /// <summary>
        /// Hidden until the first activation attempt; it then shows red text with the reason on
        /// failure, or green text with the expiry date on success.
        /// </summary>
        private Label _activationResultLabel = null!;

        // Check for Updates section
        private Button _checkForUpdatesButton = null!;
        private Label _updateStatusLabel = null!;
        private Label _currentVersionValueLabel = null!;
        /// <summary>
        /// Shows the stored UpdateLastCheckedDate as local time via RefreshLastCheckedLabel, or
        /// "never" when there is none.
        /// </summary>
        private Label _lastCheckedLabel = null!;

        // Data Guardian section
        private CheckBox _dataGuardianEnabledCheckBox = null!;
        private CheckBox _signBackupsCheckBox = null!;
        private NumericUpDown _entropyThresholdNumeric = null!;
        private NumericUpDown _extensionBurstThresholdNumeric = null!;
        private NumericUpDown _massModificationThresholdNumeric = null!;
        private NumericUpDown _honeypotFileCountNumeric = null!;
        private ComboBox _recoveryTestFrequencyCombo = null!;
        private NumericUpDown _rpoThresholdNumeric = null!;
        private Label _dataGuardianReadOnlyNote = null!;

        /// <summary>Fires when the "Start Application in System Tray" setting changes.</summary>
        public event EventHandler<bool>? StartInSystemTraySettingChanged;

        /// <summary>Fires after a license key is validated and saved, so the shell can re-check state.</summary>
        public event EventHandler? LicenseActivated;

        /// <summary>Fires when the user changes the auto-analyze frequency setting.</summary>
        public event EventHandler? AutoAnalyzeFrequencyChanged;

        /// <summary>Fires when a manual update check finds a newer version.</summary>
        public event EventHandler<UpdateCheckResult>? UpdateCheckCompleted;

        /// <summary>Fires when a downloaded update should be applied by restarting; carries the downloaded file path.</summary>
        public event EventHandler<string>? RestartToApplyRequested;

        /// <summary>Fires after any Data Guardian setting is saved.</summary>
        public event EventHandler? DataGuardianSettingsChanged;

        /// <summary>
        /// One value per sub-menu row and per section card; used as the key of both dictionaries
        /// below and to track the active and hovered rows.
        /// </summary>
        private enum SettingsSection
        {
            License,
            Application,
            Updates,
            Retention,
            DataGuardian,
            About
        }

        /// <summary>
        /// Monospace font shared by the request-code and license-key boxes; it is static, so one
        /// instance serves every SettingsView.
        /// </summary>
        private static readonly Font CodeFont = new("Consolas", 9F);

        // Settings viewport layout constants.
        private const int SubMenuWidth = 252;
        /// <summary>
        /// Width of every section card and section container; the 252 px sub-menu and its 20 px
        /// right margin sit to the left of it.
        /// </summary>
        private const int SectionWidth = 840;
        private const int SectionInnerWidth = 792; // SectionWidth minus 24px padding each side

        /// <summary>
        /// Rows are kept so RestyleSubMenu can repaint all of them when the active section changes.
        /// </summary>
        private readonly Dictionary<SettingsSection, Panel> _subMenuRows = new();
        /// <summary>
        /// Every section is built once in the constructor and kept here; switching sections only
        /// flips Visible, so controls keep their values and state between visits.
        /// </summary>
        private readonly Dictionary<SettingsSection, Control> _sections = new();
        /// <summary>
        /// License is shown first; row painting reads this value to choose the active style.
        /// </summary>
        private SettingsSection _currentSection = SettingsSection.License;
        /// <summary>
        /// Null when the pointer is over no row; set on MouseEnter, and cleared on MouseLeave only
        /// if it still names that row.
        /// </summary>
        private SettingsSection? _hoverSection;
        /// <summary>
        /// True while stored values are pushed into controls, so the change events this triggers
        /// neither write the same values back nor raise this view's events.
        /// </summary>
        private bool _isLoadingSettings;

        /// <param name="appSettingsRepository">Receives changes to every AppSettings row this panel edits.</param>
        /// <param name="languageRepository">Supplies the installed application languages for the dropdown.</param>
        /// <param name="localizationService">Supplies some localized headings; not used to live-re-translate the whole app.</param>
        /// <param name="licenseStateService">Current license/trial state shown on the License Management section.</param>
        /// <param name="updateService">Update check behind the Check for Updates section.</param>
        /// <param name="fileLogger">Used so activating/renewing a license is recorded in the app's file log.</param>
        /// <param name="currentUserSession">Decides whether Data Guardian settings may be changed; when absent, editing is allowed.</param>
        public SettingsView(
            IAppSettingsRepository appSettingsRepository,
            ILanguageRepository languageRepository,
            LocalizationService localizationService,
            LicenseStateService licenseStateService,
            UpdateService updateService,
            FileLogger fileLogger,
            CurrentUserSession? currentUserSession = null)
        {
            _currentUserSession = currentUserSession;
            _appSettingsRepository = appSettingsRepository;
            _languageRepository = languageRepository;
            _localizationService = localizationService;
            _licenseStateService = licenseStateService;
            _updateService = updateService;
            _fileLogger = fileLogger;

            Dock = DockStyle.Fill;
            BackColor = AppColors.Workspace;

            // The outer panel scrolls the whole viewport when the auto-sized content grows larger
            // than the space available.
            Panel outerScroll = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = AppColors.Workspace
            };

            FlowLayoutPanel content = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                // 28/20/28/26 viewport padding.
                Padding = new Padding(28, 20, 28, 26),
                BackColor = AppColors.Workspace
            };

            FlowLayoutPanel heading = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Workspace,
                Margin = new Padding(0, 0, 0, 16)
            };
            // The heading text is localized with "Settings" as the fallback; the subtitle below it
            // is fixed English.
            heading.Controls.Add(new Label
            {
                Text = _localizationService.Get("Sidebar.Settings", "Settings"),
                Font = AppFonts.Bold(18F),
                ForeColor = AppColors.Ink,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 3)
            });
            heading.Controls.Add(new Label
            {
                Text = "Licence, application behaviour, updates and the retention defaults new jobs start from.",
                Font = AppFonts.Regular(9.5F),
                ForeColor = AppColors.Ink50,
                AutoSize = true,
                Margin = Padding.Empty
            });
            content.Controls.Add(heading);

            // Horizontal shell holding the sub-menu on the left and the section host on the right.
            FlowLayoutPanel shell = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Workspace
            };
            shell.Controls.Add(BuildSubMenu());

            FlowLayoutPanel sectionHost = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Workspace
            };
            // All six sections are built before any values are loaded, because LoadCurrentSettings
            // and RefreshLicenseStatus write into controls that these builders create; those
            // fields hold null until then.
            _sections[SettingsSection.License] = BuildLicenseSection();
            _sections[SettingsSection.Application] = BuildApplicationSection();
            _sections[SettingsSection.Updates] = BuildUpdatesSection();
            _sections[SettingsSection.Retention] = BuildRetentionSection();
            _sections[SettingsSection.DataGuardian] = BuildDataGuardianSection();
            _sections[SettingsSection.About] = BuildAboutSection();

            // Adds every section to the host but leaves only _currentSection (License) visible;
            // ShowSection later toggles these same flags.
            foreach (KeyValuePair<SettingsSection, Control> pair in _sections)
            {
                pair.Value.Visible = pair.Key == _currentSection;
                sectionHost.Controls.Add(pair.Value);
            }

            shell.Controls.Add(sectionHost);
            content.Controls.Add(shell);

            // A left margin of 272 equals SubMenuWidth 252 plus the sub-menu card's 20 px right
            // margin, so this note lines up under the section column.
            content.Controls.Add(new Label
            {
                Text = "Changes are saved automatically.",
                Font = AppFonts.Regular(8.5F),
                ForeColor = AppColors.Ink35,
                AutoSize = true,
                Margin = new Padding(272, 12, 0, 0)
            });

            outerScroll.Controls.Add(content);
            Controls.Add(outerScroll);

            // The flag brackets loading so that the CheckedChanged, TextChanged and
            // SelectedIndexChanged events raised by assigning stored values are ignored. Without
            // it, loading would rewrite every row, pass the startup flag to
            // WindowsStartupRegistrar, and raise StartInSystemTraySettingChanged and
            // AutoAnalyzeFrequencyChanged.
            _isLoadingSettings = true;
            LoadCurrentSettings();
            _isLoadingSettings = false;

            // These run after loading. They only read state and set labels, so they need no flag.
            // RestyleSubMenu paints the License row as active.
            RefreshLicenseStatus();
            RefreshLastCheckedLabel();
            RestyleSubMenu();
        }

        // ------------------------------------------------------------------ sub-menu

        private Control BuildSubMenu()
        {
            // The card width is fixed at SubMenuWidth while AutoSize lets its height follow the
            // stacked rows; the one-pixel border is drawn by hand in Paint.
            Panel card = new Panel
            {
                Width = SubMenuWidth,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Surface,
                Margin = new Padding(0, 0, 20, 0),
                Padding = new Padding(0, 10, 0, 10)
            };
            // The rectangle is drawn one pixel inside the width and height so that the right and
            // bottom edges fall within the client area.
            card.Paint += (_, e) =>
            {
                using (Pen border = new Pen(AppColors.Border))
                    e.Graphics.DrawRectangle(border, 0, 0, card.Width - 1, card.Height - 1);
            };

            FlowLayoutPanel stack = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Width = SubMenuWidth,
                BackColor = AppColors.Surface
            };
            stack.Controls.Add(new Label
            {
                Text = "SECTIONS",
                Font = AppFonts.Bold(8F),
                ForeColor = AppColors.WorkspaceLabel,
                AutoSize = true,
                Margin = new Padding(18, 8, 18, 10)
            });
            // Row order here sets the on-screen order; each call also registers its row in
            // _subMenuRows.
            stack.Controls.Add(BuildSubMenuRow(SettingsSection.License, "License Management", "Activation, renewal, machine code", IconPainter.DrawIdCard));
            stack.Controls.Add(BuildSubMenuRow(SettingsSection.Application, "Application Settings", "Language, startup, discovery", IconPainter.DrawSettings));
            stack.Controls.Add(BuildSubMenuRow(SettingsSection.Updates, "Check for Updates", "Version and update check", IconPainter.DrawRefreshArrows));
            stack.Controls.Add(BuildSubMenuRow(SettingsSection.Retention, "Default Retention Policy", "Defaults for new jobs", IconPainter.DrawTrash));
            stack.Controls.Add(BuildSubMenuRow(SettingsSection.DataGuardian, "Data Guardian", "Ransomware detection", IconPainter.DrawShield));
            stack.Controls.Add(BuildSubMenuRow(SettingsSection.About, "About", "Version, credits and licences", IconPainter.DrawInfoCircle));
            card.Controls.Add(stack);
            return card;
        }

        /// <summary>
        /// Builds one owner-drawn 54 px row. Everything visible is painted in Paint from
        /// _currentSection and _hoverSection, so any state change only needs Invalidate. The glyph
        /// callback draws the icon into a 16x16 box in the given colour.
        /// </summary>
        private Panel BuildSubMenuRow(SettingsSection section, string name, string sub, Action<Graphics, Rectangle, Color> glyph)
        {
            Panel row = new Panel
            {
                Width = SubMenuWidth,
                Height = 54,
                Cursor = Cursors.Hand,
                BackColor = AppColors.Surface,
                Margin = Padding.Empty
            };

            row.Paint += (_, e) =>
            {
                // Hover styling is skipped for the active row, so it keeps its active fill while
                // the pointer is over it.
                bool active = _currentSection == section;
                bool hover = _hoverSection == section && !active;
                Graphics graphics = e.Graphics;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                using (SolidBrush fillBrush = new SolidBrush(active ? AppColors.WizardContextStripFill :
                           hover ? AppColors.RowHover : AppColors.Surface))
                    graphics.FillRectangle(fillBrush, row.ClientRectangle);

                // A 3 px teal bar down the left edge marks the active row.
                if (active)
                    using (SolidBrush accentBrush = new SolidBrush(AppColors.Teal))
                        graphics.FillRectangle(accentBrush, 0, 0, 3, row.Height);

                // The icon box is vertically centred: (54 - 16) / 2 = 19 px from the top, and 18
                // px in from the left.
                Rectangle iconRect = new Rectangle(18, (row.Height - 16) / 2, 16, 16);
                glyph(graphics, iconRect, active ? AppColors.TealDark : AppColors.Ink35);

                // The name is semi-bold for the active row and regular otherwise. Both text boxes
                // start at x 46 and are row.Width - 54 = 198 px wide, with the name at y 8 and the
                // subtitle under it at y 28. NoPrefix keeps an & in the text literal.
                using (Font nameFont = active ? AppFonts.SemiBold(9.5F) : AppFonts.Regular(9.5F))
                {
                    TextRenderer.DrawText(graphics, name, nameFont, new Rectangle(46, 8, row.Width - 54, 18),
                        active ? AppColors.Ink : AppColors.Ink70, TextFormatFlags.NoPrefix);
                    using (Font subFont = AppFonts.Regular(8F))
                        TextRenderer.DrawText(graphics, sub, subFont, new Rectangle(46, 28, row.Width - 54, 16),
                            AppColors.Ink35, TextFormatFlags.NoPrefix);
                }
            };

            // A click switches sections; entering or leaving only repaints this row.
            row.Click += (_, _) => ShowSection(section);
            row.MouseEnter += (_, _) => { _hoverSection = section; row.Invalidate(); };
            // Hover is cleared only if it still belongs to this row, so a MouseLeave that arrives
            // after the pointer has entered another row does not erase that row's hover.
            row.MouseLeave += (_, _) => { if (_hoverSection == section) _hoverSection = null; row.Invalidate(); };

            _subMenuRows[section] = row;
            return row;
        }

        /// <summary>
        /// Makes only the chosen section visible and repaints every sub-menu row so the old active
        /// row loses its highlight. When the License section opens, it also refreshes the banner so
        /// it reflects any state change since it was last shown.
        /// </summary>
        private void ShowSection(SettingsSection section)
        {
            _currentSection = section;
            foreach (KeyValuePair<SettingsSection, Control> pair in _sections)
                pair.Value.Visible = pair.Key == section;
            RestyleSubMenu();
            if (section == SettingsSection.License)
                RefreshLicenseStatus();
        }

        /// <summary>
        /// Rows are invalidated rather than restyled directly, because each row paints itself from
        /// _currentSection and _hoverSection.
        /// </summary>
        private void RestyleSubMenu()
        {
            foreach (Panel row in _subMenuRows.Values)
                row.Invalidate();
        }

        // ------------------------------------------------------------------ section cards

        private static (Panel Card, FlowLayoutPanel Body) BuildSectionCard(string heading, string? description)
        {
            // White card with a heading and an optional description. The body is returned
            // separately so callers add their fields to it while the card itself goes into the
            // section container. MinimumSize keeps the card at full width even when its content is
            // narrower.
            Panel card = new Panel
            {
                Width = SectionWidth,
                MinimumSize = new Size(SectionWidth, 0),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.White,
                Padding = new Padding(24, 20, 24, 22),
                Margin = new Padding(0, 0, 0, 16)
            };
            card.Paint += (_, e) =>
            {
                using (Pen border = new Pen(AppColors.Border))
                    e.Graphics.DrawRectangle(border, 0, 0, card.Width - 1, card.Height - 1);
            };

            FlowLayoutPanel body = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(SectionInnerWidth, 0),
                BackColor = Color.White
            };
            // Mnemonics are off so a heading such as "Activation & Renewal" shows its & as typed.
            // The heading sits 14 px above the content when there is no description, or 3 px above
            // the description, which then adds its own 16 px gap.
            body.Controls.Add(new Label
            {
                Text = heading,
                Font = AppFonts.Bold(12F),
                ForeColor = AppColors.Ink,
                AutoSize = true,
                UseMnemonic = false,
                Margin = new Padding(0, 0, 0, description == null ? 14 : 3)
            });
            if (description != null)
            {
                body.Controls.Add(new Label
                {
                    Text = description,
                    Font = AppFonts.Regular(9F),
                    ForeColor = AppColors.Ink50,
                    AutoSize = true,
                    UseMnemonic = false,
                    MaximumSize = new Size(SectionInnerWidth, 0),
                    Margin = new Padding(0, 0, 0, 16)
                });
            }
            card.Controls.Add(body);
            return (card, body);
        }

        /// <summary>
        /// Bold caption placed above an input; mnemonics are off so an &amp; in the text is shown
        /// as typed.
        /// </summary>
        private static Label FieldLabel(string text)
        {
            return new Label
            {
                Text = text,
                Font = AppFonts.Bold(9F),
                ForeColor = AppColors.Ink70,
                AutoSize = true,
                UseMnemonic = false,
                Margin = new Padding(0, 0, 0, 5)
            };
        }

        /// <summary>
        /// Small grey helper text wrapped at SectionInnerWidth; callers that need more space below
        /// it override Margin after creating it.
        /// </summary>
        private static Label HintLabel(string text)
        {
            return new Label
            {
                Text = text,
                Font = AppFonts.Regular(8F),
                ForeColor = AppColors.Ink35,
                AutoSize = true,
                UseMnemonic = false,
                MaximumSize = new Size(SectionInnerWidth, 0),
                Margin = new Padding(0, 0, 0, 4)
            };
        }

        // ------------------------------------------------------------------ License Management section

        private Control BuildLicenseSection()
        {
            // A stack of two cards: the identity fields with the license status banner, followed
            // by the two-step activation card.
            FlowLayoutPanel section = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Width = SectionWidth,
                MinimumSize = new Size(SectionWidth, 0),
                BackColor = AppColors.Workspace,
                Margin = Padding.Empty
            };

            // Identity fields.
            var (identityCard, identityBody) = BuildSectionCard(_localizationService.Get("Heading.LicenseInformation", "License Information"), "Identifies this installation. The machine request code is generated from these values.");
            TableLayoutPanel identityRow = new TableLayoutPanel
            {
                ColumnCount = 3,
                RowCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Width = SectionInnerWidth,
                Margin = new Padding(0, 0, 0, 16)
            };
            // Percent columns of 33.34 + 33.33 + 33.33 = 100 split the 792 px row into three
            // nearly equal cells.
            identityRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34F));
            identityRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
            identityRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));

            _companyNameBox = new TextBox { Width = 250, Font = AppFonts.Regular(9.5F) };
            _computerNameBox = new TextBox { Width = 250, Font = AppFonts.Regular(9.5F) };
            _machineLabelBox = new TextBox { Width = 250, Font = AppFonts.Regular(9.5F) };
            identityRow.Controls.Add(IdentityCell("Company Name", _companyNameBox), 0, 0);
            identityRow.Controls.Add(IdentityCell("Computer Name", _computerNameBox), 1, 0);
            identityRow.Controls.Add(IdentityCell("Machine Label", _machineLabelBox), 2, 0);
            identityBody.Controls.Add(identityRow);

            // Each keystroke saves the whole box text, untrimmed, to its row; the request-code
            // actions trim these values when they read them.
            _companyNameBox.TextChanged += (_, _) => SaveIfNotLoading(() => _appSettingsRepository.Set("LicenseTo", _companyNameBox.Text));
            _computerNameBox.TextChanged += (_, _) => SaveIfNotLoading(() => _appSettingsRepository.Set("BackupPcName", _computerNameBox.Text));
            _machineLabelBox.TextChanged += (_, _) => SaveIfNotLoading(() => _appSettingsRepository.Set("MachineLabel", _machineLabelBox.Text));

            // Wraps at 764 px, which is the 792 px inner width minus the banner's 14 px left and
            // right padding.
            _licenseStatusLabel = new Label
            {
                AutoSize = true,
                UseMnemonic = false,
                MaximumSize = new Size(764, 0),
                Font = AppFonts.Bold(9.5F),
                BackColor = Color.Transparent
            };
            // The fill colour is left unset here; RefreshLicenseStatus assigns it from the state
            // colour.
            _licenseStatusBanner = new Panel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(14, 10, 14, 10),
                Margin = Padding.Empty
            };
            _licenseStatusBanner.Paint += (_, e) =>
            {
                using (Pen border = new Pen(AppColors.Border))
                    e.Graphics.DrawRectangle(border, 0, 0, _licenseStatusBanner.Width - 1, _licenseStatusBanner.Height - 1);
            };
            _licenseStatusBanner.Controls.Add(_licenseStatusLabel);
            identityBody.Controls.Add(_licenseStatusBanner);
            section.Controls.Add(identityCard);

            // Two-column split: machine code (left) and activation (right).
            var (actionCard, actionBody) = BuildSectionCard("Activation & Renewal", "Send the machine request code to Teltalix, then paste the license key you receive back.");

            // Two equal 50% columns. Each column panel is 386 px wide plus a 10 px margin on its
            // inner side, giving 396 px per half of the 792 px width.
            TableLayoutPanel split = new TableLayoutPanel
            {
                ColumnCount = 2,
                RowCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Width = SectionInnerWidth
            };
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));

            // Left column — machine request code.
            FlowLayoutPanel leftColumn = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Width = 386,
                Margin = new Padding(0, 0, 10, 0),
                BackColor = Color.White
            };
            FlowLayoutPanel requestCodeHeader = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 0, 0, 6),
                BackColor = Color.White
            };
            requestCodeHeader.Controls.Add(new Label
            {
                Text = "Step 1 — Machine Request Code",
                Font = AppFonts.Bold(9F),
                ForeColor = AppColors.Ink70,
                AutoSize = true,
                Margin = new Padding(0, 3, 8, 0)
            });
            requestCodeHeader.Controls.Add(new Label
            {
                Text = "GENERATED",
                Font = AppFonts.Bold(7.5F),
                ForeColor = AppColors.TealDark,
                BackColor = AppColors.TealTint,
                AutoSize = true,
                Padding = new Padding(6, 3, 6, 3),
                Margin = new Padding(0, 1, 0, 0)
            });
            leftColumn.Controls.Add(requestCodeHeader);

            // Read-only; the only code that ever appears here is one generated by the buttons
            // below.
            _requestCodeOutputBox = new TextBox
            {
                Width = 372,
                Height = 96,
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Font = CodeFont,
                BackColor = AppColors.Workspace,
                Margin = new Padding(0, 0, 0, 8)
            };
            leftColumn.Controls.Add(_requestCodeOutputBox);

            FlowLayoutPanel actionButtonsRow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Width = 372,
                Margin = new Padding(0, 0, 0, 6),
                BackColor = Color.White
            };
            // Every button regenerates the code from the current fields before acting, so the code
            // that is copied, saved or emailed always matches the box.
            Button copyButton = BuildRequestCodeActionButton("Copy Machine Request Code", primary: true);
            copyButton.Click += (_, _) => OnCopyMachineRequestCodeClicked();
            Button saveButton = BuildRequestCodeActionButton("Save to File...", primary: false);
            saveButton.Click += (_, _) => OnSaveMachineRequestCodeClicked();
            Button emailButton = BuildRequestCodeActionButton("Email", primary: false);
            emailButton.Click += (_, _) => OnEmailMachineRequestCodeClicked();
            actionButtonsRow.Controls.Add(copyButton);
            actionButtonsRow.Controls.Add(saveButton);
            actionButtonsRow.Controls.Add(emailButton);
            leftColumn.Controls.Add(actionButtonsRow);

            _copyRequestCodeStatusLabel = new Label
            {
                AutoSize = true,
                UseMnemonic = false,
                MaximumSize = new Size(372, 0),
                ForeColor = AppColors.StatusSuccessText,
                Visible = false,
                Margin = Padding.Empty
            };
            leftColumn.Controls.Add(_copyRequestCodeStatusLabel);

            split.Controls.Add(leftColumn, 0, 0);

            // Right column — activation.
            FlowLayoutPanel rightColumn = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Width = 386,
                Margin = new Padding(10, 0, 0, 0),
                BackColor = Color.White
            };
            rightColumn.Controls.Add(new Label
            {
                Text = "Step 2 — License Key",
                Font = AppFonts.Bold(9F),
                ForeColor = AppColors.Ink70,
                AutoSize = true,
                Margin = new Padding(0, 3, 0, 6)
            });
            // Multiline key box; its text is trimmed before validation, so surrounding spaces and
            // blank lines do not affect the result.
            _licenseKeyBox = new TextBox
            {
                Width = 372,
                Height = 96,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Font = CodeFont,
                Margin = new Padding(0, 0, 0, 8)
            };
            TextBoxExtensions.SetPlaceholderText(_licenseKeyBox, "Paste the license key here to activate or renew");
            rightColumn.Controls.Add(_licenseKeyBox);

            Button activateButton = new Button
            {
                Text = "Activate / Renew",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(18, 8, 18, 8),
                FlatStyle = FlatStyle.Flat,
                BackColor = AppColors.PrimaryAccent,
                ForeColor = Color.White,
                Font = AppFonts.Bold(9.5F),
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 0, 0, 6)
            };
            activateButton.FlatAppearance.BorderSize = 0;
            activateButton.FlatAppearance.MouseOverBackColor = AppColors.TealDark;
            // Validation, storage and status reporting all happen in OnActivateOrRenewClicked.
            activateButton.Click += (_, _) => OnActivateOrRenewClicked();
            rightColumn.Controls.Add(activateButton);
            rightColumn.Controls.Add(HintLabel("Takes effect immediately; no restart needed."));

            _activationResultLabel = new Label
            {
                AutoSize = true,
                UseMnemonic = false,
                MaximumSize = new Size(372, 0),
                Visible = false,
                Margin = new Padding(0, 6, 0, 0)
            };
            rightColumn.Controls.Add(_activationResultLabel);

            split.Controls.Add(rightColumn, 1, 0);
            actionBody.Controls.Add(split);

            section.Controls.Add(actionCard);
            return section;
        }

        /// <summary>
        /// Stacks a field caption over its textbox; the 12 px right margin separates the three
        /// identity columns.
        /// </summary>
        private static Control IdentityCell(string label, TextBox box)
        {
            return new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 0, 12, 0),
                BackColor = Color.White,
                Controls = { FieldLabel(label), box }
            };
        }

        /// <summary>
        /// Outlined flat button for the request-code actions; the primary flag changes only the
        /// text and border colour, while the fill stays white.
        /// </summary>
        private static Button BuildRequestCodeActionButton(string text, bool primary)
        {
            return new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(12, 6, 12, 6),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = primary ? AppColors.TealDark : AppColors.Ink70,
                Font = AppFonts.SemiBold(8.5F),
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 0, 8, 6),
                FlatAppearance =
                {
                    BorderColor = primary ? AppColors.NoticeBarBorder : AppColors.BorderInput,
                    MouseOverBackColor = AppColors.RowHover
                }
            };
        }

        // ------------------------------------------------------------------ Application Settings section

        private Control BuildApplicationSection()
        {
            FlowLayoutPanel section = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Width = SectionWidth,
                MinimumSize = new Size(SectionWidth, 0),
                BackColor = AppColors.Workspace,
                Margin = Padding.Empty
            };

            var (generalCard, generalBody) = BuildSectionCard("General", "How Dorrarel starts and behaves on this machine.");

            generalBody.Controls.Add(FieldLabel("Language"));
            // DropDownList, so only listed languages can be picked; the items are filled in
            // LoadCurrentSettings, not here.
            _languageCombo = new ComboBox
            {
                Width = 240,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = AppFonts.Regular(9.5F),
                Margin = new Padding(0, 0, 0, 4)
            };
            generalBody.Controls.Add(_languageCombo);

            // Hidden until OnLanguageChanged finds that the chosen code differs from the running
            // session's language.
            _restartNoticeLabel = new Label
            {
                Text = "Restart to apply language changes.",
                Font = AppFonts.Regular(8.5F, FontStyle.Italic),
                ForeColor = AppColors.StatusWarningText,
                AutoSize = true,
                Visible = false,
                Margin = new Padding(0, 4, 0, 14)
            };
            generalBody.Controls.Add(_restartNoticeLabel);

            // Each call adds the checkbox and then its explanation to the body, so the order of
            // the calls decides the on-screen order.
            _autoCheckUpdateCheckBox = MakeExplainedCheckBox(
                generalBody,
                "Auto check software update",
                "Checks for a newer release in the background and notifies you.");

            _startInTrayCheckBox = MakeExplainedCheckBox(
                generalBody,
                "Start Application in System Tray",
                "Dorrarel opens minimised to the notification area.");

            _runAtWindowsStartupCheckBox = MakeExplainedCheckBox(
                generalBody,
                "Run at Windows Startup",
                "Starts with the machine so scheduled jobs are not missed.");

            section.Controls.Add(generalCard);

            var (discoveryCard, discoveryBody) = BuildSectionCard("Intelli Data Discovery", "Controls the background scan that suggests unprotected folders and databases.");
            discoveryBody.Controls.Add(FieldLabel("Additional Watch Roots"));
            _intelliDiscoveryWatchRootsBox = new TextBox { Width = 600, Font = AppFonts.Regular(9.5F), Margin = new Padding(0, 0, 0, 4) };
            discoveryBody.Controls.Add(_intelliDiscoveryWatchRootsBox);
            discoveryBody.Controls.Add(HintLabel("Comma-separated folder paths to scan in addition to the default set (fixed drive roots and every user profile's Documents/Desktop/Pictures/Videos) — e.g. D:\\Projects,E:\\ClientData."));
            discoveryBody.Controls.Add(new Label { Text = string.Empty, AutoSize = true, Height = 6, Margin = Padding.Empty });

            discoveryBody.Controls.Add(FieldLabel("Auto-analyze Frequency"));
            _autoAnalyzeFrequencyCombo = new ComboBox
            {
                Width = 240,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = AppFonts.Regular(9.5F),
                Margin = new Padding(0, 0, 0, 4)
            };
            // These are display labels; the stored values use "Off" for "Never", converted by the
            // two Frequency helpers.
            _autoAnalyzeFrequencyCombo.Items.AddRange(new object[] { "Never", "Daily", "Weekly" });
            discoveryBody.Controls.Add(_autoAnalyzeFrequencyCombo);
            discoveryBody.Controls.Add(HintLabel("How often folders and databases are automatically re-scanned for new backup suggestions in the background, in addition to using \"Analyze Now\" manually."));

            section.Controls.Add(discoveryCard);

            // Handlers are attached after all controls exist. They still fire during
            // LoadCurrentSettings, which is why each one routes through SaveIfNotLoading or checks
            // _isLoadingSettings.
            _languageCombo.SelectedIndexChanged += (_, _) => OnLanguageChanged();
            _autoCheckUpdateCheckBox.CheckedChanged += (_, _) => SaveIfNotLoading(() => _appSettingsRepository.Set("AutoCheckUpdate", _autoCheckUpdateCheckBox.Checked ? "1" : "0"));
            // The tray flag is saved first and then announced to the host with its new value.
            _startInTrayCheckBox.CheckedChanged += (_, _) => SaveIfNotLoading(() =>
            {
                _appSettingsRepository.Set("StartInSystemTray", _startInTrayCheckBox.Checked ? "1" : "0");
                StartInSystemTraySettingChanged?.Invoke(this, _startInTrayCheckBox.Checked);
            });
            // This flag is not stored in AppSettings. It is passed to WindowsStartupRegistrar, and
            // LoadCurrentSettings reads it back from WindowsStartupRegistrar.IsEnabled.
            _runAtWindowsStartupCheckBox.CheckedChanged += (_, _) => SaveIfNotLoading(() => WindowsStartupRegistrar.SetEnabled(_runAtWindowsStartupCheckBox.Checked));
            // Saved as raw comma-separated text on every keystroke, with no parsing or validation
            // in this view.
            _intelliDiscoveryWatchRootsBox.TextChanged += (_, _) => SaveIfNotLoading(() => _appSettingsRepository.Set("IntelliDiscoveryAdditionalWatchRootsCsv", _intelliDiscoveryWatchRootsBox.Text));
            // Saves the stored form (for example, "Never" is saved as "Off") and then raises
            // AutoAnalyzeFrequencyChanged so the host can react.
            _autoAnalyzeFrequencyCombo.SelectedIndexChanged += (_, _) => SaveIfNotLoading(() =>
            {
                _appSettingsRepository.Set("IntelliDiscoveryAutoAnalyzeFrequency", FrequencyDisplayToStored(_autoAnalyzeFrequencyCombo.SelectedItem as string));
                AutoAnalyzeFrequencyChanged?.Invoke(this, EventArgs.Empty);
            });

            return section;
        }

        /// <summary>
        /// Adds a bold checkbox followed by its grey explanation, indented 22 px and wrapped at 770
        /// px, then returns the checkbox so the caller can wire its handler.
        /// </summary>
        private static CheckBox MakeExplainedCheckBox(FlowLayoutPanel body, string text, string explanation)
        {
            CheckBox box = new CheckBox
            {
                Text = text,
                Font = AppFonts.Bold(9.5F),
                ForeColor = AppColors.Ink70,
                AutoSize = true,
                Margin = new Padding(0, 8, 0, 2)
            };
            body.Controls.Add(box);
            body.Controls.Add(new Label
            {
                Text = explanation,
                Font = AppFonts.Regular(8F),
                ForeColor = AppColors.Ink35,
                AutoSize = true,
                MaximumSize = new Size(770, 0),
                Margin = new Padding(22, 0, 0, 6)
            });
            return box;
        }

        // ------------------------------------------------------------------ Check for Updates section

        private Control BuildUpdatesSection()
        {
            FlowLayoutPanel section = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Width = SectionWidth,
                MinimumSize = new Size(SectionWidth, 0),
                BackColor = AppColors.Workspace,
                Margin = Padding.Empty
            };

            // The card heading is localized; the description refers to the auto-check flag in the
            // Application section.
            var (card, body) = BuildSectionCard(_localizationService.Get("Heading.CheckForUpdates", "Check for Updates"), "Dorrarel checks automatically when \"Auto check software update\" is on under Application Settings.");

            Panel strip = new Panel
            {
                Width = SectionInnerWidth,
                MinimumSize = new Size(SectionInnerWidth, 0),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Workspace,
                Padding = new Padding(16, 14, 16, 14),
                Margin = new Padding(0, 0, 0, 14)
            };
            strip.Paint += (_, e) =>
            {
                using (Pen border = new Pen(AppColors.Border))
                    e.Graphics.DrawRectangle(border, 0, 0, strip.Width - 1, strip.Height - 1);
            };

            FlowLayoutPanel metrics = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Workspace
            };

            // Shows ApplicationVersion.Current once, at build time.
            _currentVersionValueLabel = new Label
            {
                Text = ApplicationVersion.Current,
                Font = AppFonts.Bold(15F),
                ForeColor = AppColors.Ink,
                AutoSize = true,
                UseMnemonic = false,
                Margin = Padding.Empty
            };
            metrics.Controls.Add(MetricColumn("CURRENT VERSION", _currentVersionValueLabel, new Padding(0, 0, 30, 0)));

            // Starts as "never" and is replaced by RefreshLastCheckedLabel in the constructor and
            // after each manual check.
            _lastCheckedLabel = new Label
            {
                Text = "never",
                Font = AppFonts.SemiBold(9F),
                ForeColor = AppColors.Ink70,
                AutoSize = true,
                UseMnemonic = false,
                Margin = Padding.Empty
            };
            metrics.Controls.Add(MetricColumn("LAST CHECKED", _lastCheckedLabel, new Padding(0, 0, 30, 0)));

            _checkForUpdatesButton = new Button
            {
                Text = "Check for Updates Now",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                BackColor = AppColors.PrimaryAccent,
                ForeColor = Color.White,
                Font = AppFonts.Bold(9F),
                Padding = new Padding(16, 8, 16, 8),
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 8, 0, 0)
            };
            _checkForUpdatesButton.FlatAppearance.BorderSize = 0;
            _checkForUpdatesButton.FlatAppearance.MouseOverBackColor = AppColors.TealDark;
            // The async handler awaits the whole check, including the optional update dialog.
            _checkForUpdatesButton.Click += async (_, _) => await OnCheckForUpdatesClickedAsync();
            metrics.Controls.Add(_checkForUpdatesButton);

            strip.Controls.Add(metrics);
            body.Controls.Add(strip);

            _updateStatusLabel = new Label
            {
                Text = string.Empty,
                AutoSize = true,
                UseMnemonic = false,
                MaximumSize = new Size(SectionInnerWidth, 0),
                Font = AppFonts.SemiBold(9F)
            };
            body.Controls.Add(_updateStatusLabel);

            section.Controls.Add(card);
            return section;
        }

        /// <summary>
        /// Places a small caption above a value label and resets the value's margin so it sits
        /// directly under the caption.
        /// </summary>
        private static Control MetricColumn(string kicker, Label value, Padding margin)
        {
            FlowLayoutPanel stack = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Workspace,
                Margin = margin
            };
            stack.Controls.Add(new Label
            {
                Text = kicker,
                Font = AppFonts.Bold(7.5F),
                ForeColor = AppColors.Ink35,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 4)
            });
            value.Margin = Padding.Empty;
            stack.Controls.Add(value);
            return stack;
        }

        // ------------------------------------------------------------------ Default Retention Policy section

        private Control BuildRetentionSection()
        {
            FlowLayoutPanel section = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Width = SectionWidth,
                MinimumSize = new Size(SectionWidth, 0),
                BackColor = AppColors.Workspace,
                Margin = Padding.Empty
            };

            // The heading is looked up under a localization key with "Default Retention Policy" as
            // the fallback text.
            var (card, body) = BuildSectionCard(_localizationService.Get("Heading.FileVersioning", "Default Retention Policy"), "The values a new backup job starts with.");

            Panel infoPanel = new Panel
            {
                Width = SectionInnerWidth,
                MinimumSize = new Size(SectionInnerWidth, 0),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.WizardContextStripFill,
                Padding = new Padding(13, 12, 14, 12),
                Margin = new Padding(0, 0, 0, 18)
            };
            infoPanel.Paint += (_, e) =>
            {
                using (Pen border = new Pen(AppColors.NoticeBarBorder))
                    e.Graphics.DrawRectangle(border, 0, 0, infoPanel.Width - 1, infoPanel.Height - 1);
            };
            infoPanel.Controls.Add(new Label
            {
                Text = "These settings are used as the default retention policy when creating a new backup job. Each job stores its own retention policy and can be changed independently. Changing these defaults will not modify existing jobs.",
                Font = AppFonts.Regular(9F),
                ForeColor = AppColors.NoticeBarText,
                AutoSize = true,
                MaximumSize = new Size(764, 0),
                Margin = Padding.Empty
            });
            body.Controls.Add(infoPanel);

            body.Controls.Add(FieldLabel("Versioning of deleted items"));
            FlowLayoutPanel radioRow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 0, 0, 18),
                BackColor = Color.White
            };
            // Both pills go into the same radioRow, so WinForms treats them as one group and
            // checking one clears the other.
            _removePermanentlyRadio = MakeRadioPill("Remove permanently");
            _moveToRecycleBinRadio = MakeRadioPill("Move to Recycle bin");
            radioRow.Controls.Add(_removePermanentlyRadio);
            radioRow.Controls.Add(_moveToRecycleBinRadio);
            body.Controls.Add(radioRow);

            body.Controls.Add(FieldLabel("Remove all Files/Backup after"));
            FlowLayoutPanel daysRow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 0, 0, 4),
                BackColor = Color.White
            };
            // Allows 1..3650 days; LoadCurrentSettings clamps stored values into this range before
            // assigning them.
            _removeAfterDaysNumeric = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 3650,
                Width = 80,
                Font = AppFonts.Regular(9.5F),
                Margin = new Padding(0, 0, 8, 0)
            };
            daysRow.Controls.Add(_removeAfterDaysNumeric);
            daysRow.Controls.Add(new Label
            {
                Text = "days",
                Font = AppFonts.Regular(9.5F),
                ForeColor = AppColors.Ink70,
                AutoSize = true,
                Margin = new Padding(0, 6, 0, 0)
            });
            body.Controls.Add(daysRow);
            body.Controls.Add(HintLabel("Applies to new jobs only."));

            // Each handler writes only when its own radio becomes checked. A switch fires
            // CheckedChanged on both radios, and the one being cleared does nothing, so each
            // change writes a single value.
            _removePermanentlyRadio.CheckedChanged += (_, _) => SaveIfNotLoading(() => { if (_removePermanentlyRadio.Checked) _appSettingsRepository.Set("DeletedItemVersioning", "Permanent"); });
            _moveToRecycleBinRadio.CheckedChanged += (_, _) => SaveIfNotLoading(() => { if (_moveToRecycleBinRadio.Checked) _appSettingsRepository.Set("DeletedItemVersioning", "RecycleBin"); });
            // The control has no decimal places here, so the cast keeps the whole value; for
            // example, 45 is saved as "45".
            _removeAfterDaysNumeric.ValueChanged += (_, _) => SaveIfNotLoading(() => _appSettingsRepository.Set("RemoveFilesAfterDays", ((int)_removeAfterDaysNumeric.Value).ToString()));

            section.Controls.Add(card);
            return section;
        }

        // ------------------------------------------------------------------ Data Guardian section

        private Control BuildDataGuardianSection()
        {
            FlowLayoutPanel section = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Width = SectionWidth,
                MinimumSize = new Size(SectionWidth, 0),
                BackColor = AppColors.Workspace,
                Margin = Padding.Empty
            };

            var (card, body) = BuildSectionCard("Data Guardian", "Watches the source folders of your Folder backup jobs for signs of ransomware and alerts you.");

            Panel infoPanel = new Panel
            {
                Width = SectionInnerWidth,
                MinimumSize = new Size(SectionInnerWidth, 0),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.WizardContextStripFill,
                Padding = new Padding(13, 12, 14, 12),
                Margin = new Padding(0, 0, 0, 14)
            };
            infoPanel.Paint += (_, e) =>
            {
                using (Pen border = new Pen(AppColors.NoticeBarBorder))
                    e.Graphics.DrawRectangle(border, 0, 0, infoPanel.Width - 1, infoPanel.Height - 1);
            };
            infoPanel.Controls.Add(new Label
            {
                Text = "Detection only: Data Guardian alerts you (tray notification + the Data Guardian screen) and never takes automatic action — it does not disconnect the network, stop programs, or change or delete your files. When on, it places a few small hidden decoy files in each monitored folder; turning it off removes any that are still untouched.",
                Font = AppFonts.Regular(9F),
                ForeColor = AppColors.NoticeBarText,
                AutoSize = true,
                MaximumSize = new Size(764, 0),
                Margin = Padding.Empty
            });
            body.Controls.Add(infoPanel);

            // Explanatory checkboxes come first, then the threshold fields; each AddThresholdField
            // call appends its caption, input row and hint at the current position.
            _dataGuardianEnabledCheckBox = MakeExplainedCheckBox(body, "Enable Data Guardian", "Monitor every active Folder job with a local source folder, and record an integrity baseline (SHA-256) of each new backup file for later verification. Off by default.");
            _signBackupsCheckBox = MakeExplainedCheckBox(body, "Digitally sign backup files", "Signs each backup's integrity record with this machine's own RSA-2048 key (kept encrypted on this computer, never sent anywhere), so Verify Integrity can report \"fully verified\". Applies while Data Guardian is on.");
            body.Controls.Add(new Label { Text = string.Empty, AutoSize = true, Height = 6, Margin = Padding.Empty });

            // Entropy is the only decimal field, with 2 decimal places and a 0.1 step; its bounds
            // come from DataGuardianSettings and are converted to decimal for NumericUpDown.
            _entropyThresholdNumeric = AddThresholdField(body, "Entropy threshold", "bits per byte", "A file rewritten with content this random (8 = fully random) when it wasn't before looks encrypted. Lower = more sensitive.", (decimal)DataGuardianSettings.MinEntropyThreshold, (decimal)DataGuardianSettings.MaxEntropyThreshold, 2, 0.1M);
            _extensionBurstThresholdNumeric = AddThresholdField(body, "Extension-change burst", "files per minute", "Alert when this many files are renamed to an unfamiliar extension (e.g. .locked) within a minute.", DataGuardianSettings.MinExtensionBurstThreshold, DataGuardianSettings.MaxExtensionBurstThreshold, 0, 1M);
            // Mass-modification steps by 10 per arrow click, while the other whole-number fields
            // step by 1.
            _massModificationThresholdNumeric = AddThresholdField(body, "Mass-modification", "existing files per minute", "Alert when this many existing files are changed, renamed or deleted within a minute (well above the folder's normal rate). Copying new files in doesn't count.", DataGuardianSettings.MinMassModificationThreshold, DataGuardianSettings.MaxMassModificationThreshold, 0, 10M);
            _honeypotFileCountNumeric = AddThresholdField(body, "Decoy (honeypot) files", "per monitored folder", "Hidden decoy files nothing should ever touch — any change to one is a Critical alert. 0 turns decoys off.", DataGuardianSettings.MinHoneypotFileCount, DataGuardianSettings.MaxHoneypotFileCount, 0, 1M);

            body.Controls.Add(FieldLabel("Automated recovery test frequency"));
            _recoveryTestFrequencyCombo = new ComboBox
            {
                Width = 160,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = AppFonts.Regular(9.5F),
                Margin = new Padding(0, 0, 0, 2)
            };
            // These labels are stored verbatim, unlike the auto-analyze dropdown, whose "Never"
            // label is stored as "Off".
            _recoveryTestFrequencyCombo.Items.AddRange(new object[] { "Weekly", "Monthly", "Off" });
            body.Controls.Add(_recoveryTestFrequencyCombo);
            Label recoveryTestHint = HintLabel("How often each job that has \"Enable automated recovery testing\" ticked (in its own job settings) is test-restored into a temporary, isolated folder or database, checked, then cleaned up. Off = only \"Run Test Now\".");
            // The wider bottom margin separates this hint from the RPO field that follows.
            recoveryTestHint.Margin = new Padding(0, 0, 0, 12);
            body.Controls.Add(recoveryTestHint);

            _rpoThresholdNumeric = AddThresholdField(body, "RPO threshold", "hours", "Warn when a job's last successful backup is older than this (a job can override it in its own settings).", DataGuardianSettings.MinRpoThresholdHours, DataGuardianSettings.MaxRpoThresholdHours, 0, 1M);

            _dataGuardianReadOnlyNote = new Label
            {
                Text = "You don't have permission to change Settings, so these values are read-only.",
                Font = AppFonts.Regular(8.5F, FontStyle.Italic),
                ForeColor = AppColors.StatusWarningText,
                AutoSize = true,
                Visible = false,
                Margin = new Padding(0, 6, 0, 0)
            };
            body.Controls.Add(_dataGuardianReadOnlyNote);

            // All Data Guardian handlers go through SaveDataGuardian, so they are skipped while
            // loading and whenever the user lacks the Settings/Edit right.
            _dataGuardianEnabledCheckBox.CheckedChanged += (_, _) => SaveDataGuardian(() => _appSettingsRepository.Set("DataGuardianEnabled", _dataGuardianEnabledCheckBox.Checked ? "1" : "0"));
            _signBackupsCheckBox.CheckedChanged += (_, _) => SaveDataGuardian(() => _appSettingsRepository.Set("DataGuardianSignBackups", _signBackupsCheckBox.Checked ? "1" : "0"));
            // Entropy is formatted by DataGuardianSettings.FormatEntropy, while the whole-number
            // fields below are written with the invariant culture.
            _entropyThresholdNumeric.ValueChanged += (_, _) => SaveDataGuardian(() => _appSettingsRepository.Set("DataGuardianEntropyThreshold",
                DraneRia.Core.Models.DataGuardianSettings.FormatEntropy((double)_entropyThresholdNumeric.Value)));
            _extensionBurstThresholdNumeric.ValueChanged += (_, _) => SaveDataGuardian(() => _appSettingsRepository.Set("DataGuardianExtensionBurstThreshold",
                ((int)_extensionBurstThresholdNumeric.Value).ToString(System.Globalization.CultureInfo.InvariantCulture)));
            _massModificationThresholdNumeric.ValueChanged += (_, _) => SaveDataGuardian(() => _appSettingsRepository.Set("DataGuardianMassModificationThreshold",
                ((int)_massModificationThresholdNumeric.Value).ToString(System.Globalization.CultureInfo.InvariantCulture)));
            // A null selection is saved as "Weekly".
            _recoveryTestFrequencyCombo.SelectedIndexChanged += (_, _) => SaveDataGuardian(() => _appSettingsRepository.Set("DataGuardianRecoveryTestFrequency", _recoveryTestFrequencyCombo.SelectedItem as string ?? "Weekly"));
            _rpoThresholdNumeric.ValueChanged += (_, _) => SaveDataGuardian(() => _appSettingsRepository.Set("DataGuardianRpoThresholdHours",
                ((int)_rpoThresholdNumeric.Value).ToString(System.Globalization.CultureInfo.InvariantCulture)));
            _honeypotFileCountNumeric.ValueChanged += (_, _) => SaveDataGuardian(() => _appSettingsRepository.Set("DataGuardianHoneypotFileCount",
                ((int)_honeypotFileCountNumeric.Value).ToString(System.Globalization.CultureInfo.InvariantCulture)));

            section.Controls.Add(card);
            return section;
        }

        /// <summary>
        /// Appends a caption, a row holding the numeric input and its unit label, and a hint with
        /// 12 px below it, then returns the input so the caller can attach its save handler. The
        /// minimum and maximum bound the value, while decimalPlaces and increment set the precision
        /// and the arrow step.
        /// </summary>
        private static NumericUpDown AddThresholdField(FlowLayoutPanel body, string label, string unit, string explanation, decimal minimum, decimal maximum, int decimalPlaces, decimal increment)
        {
            body.Controls.Add(FieldLabel(label));
            FlowLayoutPanel row = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 0, 0, 2),
                BackColor = Color.White
            };
            NumericUpDown numeric = new NumericUpDown
            {
                Minimum = minimum,
                Maximum = maximum,
                DecimalPlaces = decimalPlaces,
                Increment = increment,
                Width = 90,
                Font = AppFonts.Regular(9.5F),
                Margin = new Padding(0, 0, 8, 0)
            };
            row.Controls.Add(numeric);
            row.Controls.Add(new Label
            {
                Text = unit,
                Font = AppFonts.Regular(9.5F),
                ForeColor = AppColors.Ink70,
                AutoSize = true,
                Margin = new Padding(0, 6, 0, 0)
            });
            body.Controls.Add(row);
            Label hint = HintLabel(explanation);
            hint.Margin = new Padding(0, 0, 0, 12);
            body.Controls.Add(hint);
            return numeric;
        }

        /// <summary>
        /// True when there is no session; otherwise the session is asked for the Settings/Edit
        /// right.
        /// </summary>
        private bool CanEditSettings => _currentUserSession?.HasRight("Settings", "Edit") ?? true;

        /// <summary>
        /// Runs the save and then raises DataGuardianSettingsChanged, but only outside loading and
        /// only when editing is allowed. In every other case the control keeps the value the user
        /// entered, but nothing is stored or announced.
        /// </summary>
        private void SaveDataGuardian(Action save)
        {
            if (_isLoadingSettings || !CanEditSettings)
                return;

            save();
            DataGuardianSettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        private static decimal ClampTo(NumericUpDown numeric, decimal value) =>
            Math.Min(numeric.Maximum, Math.Max(numeric.Minimum, value));

        /// <summary>
        /// A flat option pill: a RadioButton drawn as a toggle button whose border and
        /// text colour follow its checked state.
        /// </summary>
        private static RadioButton MakeRadioPill(string text)
        {
            RadioButton pill = new RadioButton
            {
                Text = text,
                Appearance = Appearance.Button,
                FlatStyle = FlatStyle.Flat,
                AutoSize = true,
                Padding = new Padding(14, 8, 16, 8),
                Font = AppFonts.SemiBold(9F),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.White,
                ForeColor = AppColors.Ink70,
                Margin = new Padding(0, 0, 12, 0),
                Cursor = Cursors.Hand
            };
            pill.FlatAppearance.BorderColor = AppColors.RowActionButtonBorder;
            // CheckedBackColor fills the checked pill; the handler below adds the teal border and
            // the darker text.
            pill.FlatAppearance.CheckedBackColor = AppColors.WizardContextStripFill;
            pill.FlatAppearance.MouseOverBackColor = AppColors.RowHover;
            // This handler is not guarded by _isLoadingSettings, so the pill selected during
            // loading is styled as well.
            pill.CheckedChanged += (_, _) =>
            {
                pill.FlatAppearance.BorderColor = pill.Checked ? AppColors.Teal : AppColors.RowActionButtonBorder;
                pill.ForeColor = pill.Checked ? AppColors.Ink : AppColors.Ink70;
            };
            return pill;
        }

        // ------------------------------------------------------------------ About section

        private Control BuildAboutSection()
        {
            FlowLayoutPanel section = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Width = SectionWidth,
                MinimumSize = new Size(SectionWidth, 0),
                BackColor = AppColors.Workspace,
                Margin = Padding.Empty
            };

            // The heading is localized with "About" as the fallback text.
            var (card, body) = BuildSectionCard(_localizationService.Get("Settings.Card.About", "About"), "Version, credits and the third-party licences bundled with this application.");
            body.Controls.Add(new Label
            {
                Text = $"DORRAREL {ApplicationVersion.Current} — developed by Teltalix Solutions Global.",
                Font = AppFonts.Bold(9.5F),
                ForeColor = AppColors.Ink70,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 8)
            });
            body.Controls.Add(new Label
            {
                Text = "Includes Public Sans, used under the SIL Open Font License, Version 1.1. Open the About dialog for version details, credits and the full licence text.",
                Font = AppFonts.Regular(9F),
                ForeColor = AppColors.Ink50,
                AutoSize = true,
                MaximumSize = new Size(SectionInnerWidth, 0),
                Margin = new Padding(0, 0, 0, 12)
            });
            Button button = new Button
            {
                Text = "About / Third-Party Licences",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(16, 7, 16, 7),
                FlatStyle = FlatStyle.Flat,
                BackColor = AppColors.Surface,
                ForeColor = AppColors.Teal,
                Font = AppFonts.Bold(9.5F),
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderColor = AppColors.SecondaryButtonBorder;
            // Shows the About dialog modally, owned by the containing form; the using declaration
            // disposes it once it closes.
            button.Click += (_, _) =>
            {
                using AboutDialog dialog = new AboutDialog();
                dialog.ShowDialog(FindForm());
            };
            body.Controls.Add(button);

            section.Controls.Add(card);
            return section;
        }

        // ------------------------------------------------------------------ license actions

        private MachineRequestCodeResult? GenerateAndDisplayRequestCode()
        {
            // Generates the code from the trimmed company name and machine label; the
            // computer-name box is not passed. A null result leaves the output box unchanged and
            // tells the caller to stop.
            MachineRequestCodeResult? result = MachineRequestCodeActions.TryGenerate(
                FindForm(),
                _companyNameBox.Text.Trim(),
                _machineLabelBox.Text.Trim(),
                _fileLogger);
            if (result != null)
                _requestCodeOutputBox.Text = result.RequestCode;
            return result;
        }

        /// <summary>
        /// Puts the freshly generated code on the clipboard and reports this in the shared status
        /// label.
        /// </summary>
        private void OnCopyMachineRequestCodeClicked()
        {
            MachineRequestCodeResult? requestCode = GenerateAndDisplayRequestCode();
            if (requestCode == null) return;

            Clipboard.SetText(requestCode.RequestCode);
            _copyRequestCodeStatusLabel.Text = "Copied to clipboard.";
            _copyRequestCodeStatusLabel.Visible = true;
        }

        /// <summary>
        /// Passes the trimmed company name and machine label along with the code; a null path means
        /// nothing was saved, and the status label keeps its previous text.
        /// </summary>
        private void OnSaveMachineRequestCodeClicked()
        {
            MachineRequestCodeResult? requestCode = GenerateAndDisplayRequestCode();
            if (requestCode == null) return;

            string? savedPath = MachineRequestCodeActions.SaveToFile(
                FindForm(),
                requestCode.RequestCode,
                _companyNameBox.Text.Trim(),
                _machineLabelBox.Text.Trim());
            if (savedPath == null)
                return;

            _copyRequestCodeStatusLabel.Text = $"Saved to '{savedPath}'.";
            _copyRequestCodeStatusLabel.Visible = true;
        }

        /// <summary>
        /// Updates the status label only when SendByEmail reports that the email client was opened.
        /// </summary>
        private void OnEmailMachineRequestCodeClicked()
        {
            MachineRequestCodeResult? requestCode = GenerateAndDisplayRequestCode();
            if (requestCode == null) return;

            bool opened = MachineRequestCodeActions.SendByEmail(FindForm(), requestCode.RequestCode);
            if (opened)
            {
                _copyRequestCodeStatusLabel.Text = "Opened your default email client.";
                _copyRequestCodeStatusLabel.Visible = true;
            }
        }

        /// <summary>
        /// Validates the trimmed key. Only a valid key is stored, logged and reported, followed by
        /// a banner refresh and LicenseActivated. An invalid key leaves the stored key untouched.
        /// </summary>
        private void OnActivateOrRenewClicked()
        {
            string typedLicenseKey = _licenseKeyBox.Text.Trim();

            LicenseValidationResult validation = LicenseService.ValidateLicense(typedLicenseKey, _fileLogger);
            if (!validation.IsValid)
            {
                _activationResultLabel.ForeColor = AppColors.StatusFailedText;
                // SignatureMismatch and MachineMismatch show the detail alone when one is given,
                // falling back to fixed text. MalformedLicenseKey and Expired always show fixed
                // text followed by the detail, which adds nothing when null. Any other reason gets
                // a generic message.
                _activationResultLabel.Text = validation.FailureReason switch
                {
                    LicenseFailureReason.MalformedLicenseKey => $"This doesn't look like a valid License Key. {validation.FailureDetail}",
                    LicenseFailureReason.SignatureMismatch => validation.FailureDetail ?? "This License Key's signature is invalid.",
                    LicenseFailureReason.Expired => $"This License Key has already expired. {validation.FailureDetail}",
                    LicenseFailureReason.MachineMismatch => validation.FailureDetail ?? "This License Key was issued for a different machine.",
                    _ => "This License Key could not be validated."
                };
                _activationResultLabel.Visible = true;
                return;
            }

            // The key is saved before RefreshLicenseStatus runs, so the banner is evaluated with
            // the new key already stored. The key box has no change handler, so clearing it below
            // saves nothing.
            _appSettingsRepository.Set("LicenseKey", typedLicenseKey);
            // The expiry is formatted as yyyy-MM-dd and labelled UTC, both here and in the result
            // label below.
            _fileLogger.Log($"License activated/renewed from Settings: company '{validation.CompanyName}', license ID '{validation.LicenseId}', expires {validation.ExpiryDateUtc:yyyy-MM-dd} (UTC).");

            _activationResultLabel.ForeColor = AppColors.StatusSuccessText;
            _activationResultLabel.Text = $"License activated — valid through {validation.ExpiryDateUtc:yyyy-MM-dd} (UTC).";
            _activationResultLabel.Visible = true;

            _licenseKeyBox.Clear();
            RefreshLicenseStatus();
            // Raised last, after storage, logging and the banner refresh, so the host sees the
            // updated state.
            LicenseActivated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Refreshes the License Management section's status text/colour from the current license state.</summary>
        public void RefreshLicenseStatus()
        {
            (string text, Color color) = DescribeLicenseState(_licenseStateService.Evaluate());
            _licenseStatusLabel.Text = text;
            _licenseStatusLabel.ForeColor = color;

            Color fill = BannerFillFor(color);
            _licenseStatusLabel.BackColor = fill;
            _licenseStatusBanner.BackColor = fill;
            _licenseStatusBanner.Invalidate();
        }

        /// <summary>
        /// Turns each license state into banner text and a status text colour, taking the numbers
        /// from the state result; for example, TrialActive with 5 days left reads "Trial: 5 day(s)
        /// remaining.". Any state not listed yields "Unknown license state." in MutedText.
        /// </summary>
        private static (string text, Color color) DescribeLicenseState(LicenseStateResult stateResult)
        {
            switch (stateResult.State)
            {
                case LicenseState.TrialActive:
                    return ($"Trial: {stateResult.TrialDaysRemaining} day(s) remaining.", AppColors.StatusRunningText);

                case LicenseState.TrialExpired:
                    return ("Trial expired. Activate below to continue.", AppColors.StatusFailedText);

                case LicenseState.LicensedActive:
                    // ValidationResult is read through ?. so a null result leaves the company and
                    // date blank instead of throwing.
                    return ($"Licensed to {stateResult.ValidationResult?.CompanyName} — valid through {stateResult.ValidationResult?.ExpiryDateUtc:yyyy-MM-dd} (UTC).", AppColors.StatusSuccessText);

                case LicenseState.LicenseExpiringSoon:
                    return ($"License expires in {stateResult.ExpiringSoonDaysRemaining} day(s) — renew below.", AppColors.StatusWarningText);

                case LicenseState.LicenseExpiredInGracePeriod:
                    return ($"Your license expired {stateResult.DaysPastExpiry} day(s) ago. The application will stop working in {stateResult.GracePeriodDaysRemaining} day(s) unless renewed.", AppColors.StatusFailedText);

                case LicenseState.LicenseExpiredBlocked:
                    return ("License expired and the grace period has ended. Renew below to resume.", AppColors.StatusFailedText);

                case LicenseState.LicenseKeyInvalid:
                    // Shows the validator's own detail for a stored key that fails, falling back
                    // to fixed text when there is none.
                    return (stateResult.ValidationResult?.FailureDetail ?? "The stored License Key could not be validated.", AppColors.StatusFailedText);

                default:
                    return ("Unknown license state.", AppColors.MutedText);
            }
        }

        /// <summary>
        /// Maps the license state's text colour to the matching banner tint.
        /// </summary>
        private static Color BannerFillFor(Color foreColor)
        {
            // Exact colour comparison: each status text colour returned by DescribeLicenseState
            // has a matching background, while MutedText or any other colour gets SidebarPillFill.
            if (foreColor == AppColors.StatusSuccessText) return AppColors.StatusSuccessBackground;
            if (foreColor == AppColors.StatusWarningText) return AppColors.StatusWarningBackground;
            if (foreColor == AppColors.StatusFailedText) return AppColors.StatusFailedBackground;
            if (foreColor == AppColors.StatusRunningText) return AppColors.StatusRunningBackground;
            return AppColors.SidebarPillFill;
        }

        // ------------------------------------------------------------------ update check

        private async System.Threading.Tasks.Task OnCheckForUpdatesClickedAsync()
        {
            // Disabling the button first stops overlapping checks while the await is pending, and
            // the status line shows progress.
            _checkForUpdatesButton.Enabled = false;
            _updateStatusLabel.ForeColor = AppColors.Ink70;
            _updateStatusLabel.Text = "Checking...";

            // Awaited on the UI context, so the code after it updates controls on the UI thread.
            UpdateCheckResult result = await _updateService.CheckForUpdateAsync(ApplicationVersion.Current);

            // The check time is stored as round-trip ("o") UTC text whatever the result, then
            // shown via RefreshLastCheckedLabel.
            _appSettingsRepository.Set("UpdateLastCheckedDate", DateTime.UtcNow.ToString("o"));
            RefreshLastCheckedLabel();
            _checkForUpdatesButton.Enabled = true;

            // When a newer version exists, the status is set, the event is raised with the result,
            // and the dialog opens modally. The dialog's restart request is re-raised as this
            // view's RestartToApplyRequested with the downloaded path. Returning skips the
            // up-to-date text.
            if (result.UpdateAvailable)
            {
                _updateStatusLabel.ForeColor = AppColors.PrimaryAccent;
                _updateStatusLabel.Text = "Update available: " + result.LatestVersion;
                UpdateCheckCompleted?.Invoke(this, result);

                using UpdateAvailableDialog dialog = new UpdateAvailableDialog(_updateService, ApplicationVersion.Current, result);
                dialog.RestartToApplyRequested += (_, downloadedFilePath) => RestartToApplyRequested?.Invoke(this, downloadedFilePath);
                dialog.ShowDialog(this);
                return;
            }

            // Reached only when UpdateAvailable is false.
            _updateStatusLabel.ForeColor = AppColors.StatusSuccessText;
            _updateStatusLabel.Text = "You're up to date.";
        }

        /// <summary>
        /// Parses with the invariant culture and RoundtripKind so the UTC marker written by the "o"
        /// format is kept, then converts to local time and shows yyyy-MM-dd HH:mm. A missing, blank
        /// or unparseable value shows "never".
        /// </summary>
        private void RefreshLastCheckedLabel()
        {
            string? storedLastCheckedDate = _appSettingsRepository.Get("UpdateLastCheckedDate");
            _lastCheckedLabel.Text = !string.IsNullOrWhiteSpace(storedLastCheckedDate)
                && DateTime.TryParse(storedLastCheckedDate, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime lastCheckedDate)
                    ? lastCheckedDate.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                    : "never";
        }

        // ------------------------------------------------------------------ persistence

        private void LoadCurrentSettings()
        {
            // Called only with _isLoadingSettings set, so every assignment below fires a change
            // event that is then ignored. Missing identity rows load as empty text.
            _companyNameBox.Text = _appSettingsRepository.Get("LicenseTo") ?? string.Empty;
            _computerNameBox.Text = _appSettingsRepository.Get("BackupPcName") ?? string.Empty;
            _machineLabelBox.Text = _appSettingsRepository.Get("MachineLabel") ?? string.Empty;

            // The dropdown holds display names only; OnLanguageChanged maps them back to codes.
            IReadOnlyList<Language> languages = _languageRepository.GetAll();
            _languageCombo.Items.Clear();
            foreach (Language language in languages)
                _languageCombo.Items.Add(language.DisplayName);

            // A missing Language row means "en". If the stored code matches no listed language,
            // "en" is tried, and if that is missing too, the dropdown is left with no selection.
            string currentLanguageCode = _appSettingsRepository.Get("Language") ?? "en";
            Language? current = languages.FirstOrDefault(l => l.LanguageCode == currentLanguageCode)
                ?? languages.FirstOrDefault(l => l.LanguageCode == "en");
            if (current != null)
                _languageCombo.SelectedItem = current.DisplayName;

            // The defaults differ: auto-check is on only when stored as "1" (missing means off),
            // while start-in-tray is on unless stored as "0" (missing means on).
            _autoCheckUpdateCheckBox.Checked = _appSettingsRepository.Get("AutoCheckUpdate") == "1";
            _startInTrayCheckBox.Checked = _appSettingsRepository.Get("StartInSystemTray") != "0";
            _runAtWindowsStartupCheckBox.Checked = WindowsStartupRegistrar.IsEnabled();
            _intelliDiscoveryWatchRootsBox.Text = _appSettingsRepository.Get("IntelliDiscoveryAdditionalWatchRootsCsv") ?? string.Empty;
            // An unknown or missing frequency shows "Daily"; "Off" shows "Never".
            _autoAnalyzeFrequencyCombo.SelectedItem = FrequencyStoredToDisplay(_appSettingsRepository.Get("IntelliDiscoveryAutoAnalyzeFrequency"));

            // A missing row means RecycleBin, and any value other than "Permanent" selects the
            // recycle-bin pill, so exactly one pill ends up checked.
            string versioningChoice = _appSettingsRepository.Get("DeletedItemVersioning") ?? "RecycleBin";
            _removePermanentlyRadio.Checked = versioningChoice == "Permanent";
            _moveToRecycleBinRadio.Checked = versioningChoice != "Permanent";

            // An unparseable or missing value means 30, which is then clamped to 1..3650; for
            // example, a stored "0" loads as 1 and "5000" loads as 3650.
            int removeAfterDays = int.TryParse(_appSettingsRepository.Get("RemoveFilesAfterDays"), out int storedDays) ? storedDays : 30;
            _removeAfterDaysNumeric.Value = Math.Min(Math.Max(removeAfterDays, (int)_removeAfterDaysNumeric.Minimum), (int)_removeAfterDaysNumeric.Maximum);

            // Called last, while the caller's loading flag is still set.
            LoadDataGuardianSettings();
        }

        /// <summary>
        /// Reloads the license identity textboxes from the saved AppSettings rows without
        /// writing them back, then refreshes the license status and last-checked labels.
        /// </summary>
        public void ReloadIdentityAndStatus()
        {
            // The flag is raised only around the three text assignments so their TextChanged saves
            // are skipped; the refresh calls below only read.
            _isLoadingSettings = true;
            _companyNameBox.Text = _appSettingsRepository.Get("LicenseTo") ?? string.Empty;
            _computerNameBox.Text = _appSettingsRepository.Get("BackupPcName") ?? string.Empty;
            _machineLabelBox.Text = _appSettingsRepository.Get("MachineLabel") ?? string.Empty;
            _isLoadingSettings = false;

            RefreshLicenseStatus();
            RefreshLastCheckedLabel();
        }

        private void OnLanguageChanged()
        {
            // Returns during loading, so the initial selection is neither saved nor compared.
            if (_isLoadingSettings) return;

            string? selectedDisplayName = _languageCombo.SelectedItem as string;
            // Looks the language up again by display name. If two languages share a display name,
            // the first one wins, and an unmatched name saves nothing.
            Language? selected = _languageRepository.GetAll().FirstOrDefault(l => l.DisplayName == selectedDisplayName);
            if (selected == null) return;

            _appSettingsRepository.Set("Language", selected.LanguageCode);
            // The notice shows while the saved choice differs from the language the session is
            // running in, and hides again if the user picks the running language back.
            _restartNoticeLabel.Visible = selected.LanguageCode != _localizationService.LanguageCode;
        }

        /// <summary>Maps the stored auto-analyze frequency ("Off", "Daily", "Weekly") to its dropdown label; "Off" is shown as "Never".</summary>
        private static string FrequencyStoredToDisplay(string? stored) => stored switch
        {
            "Off" => "Never",
            "Weekly" => "Weekly",
            _ => "Daily",
        };

        /// <summary>
        /// Reverse of FrequencyStoredToDisplay: "Never" is stored as "Off", "Weekly" as "Weekly",
        /// and "Daily", null or anything else as "Daily".
        /// </summary>
        private static string FrequencyDisplayToStored(string? display) => display switch
        {
            "Never" => "Off",
            "Weekly" => "Weekly",
            _ => "Daily",
        };

        /// <summary>
        /// Common guard for the handlers outside Data Guardian: it does nothing while loading, and
        /// otherwise runs the save, and any event raised inside it, immediately.
        /// </summary>
        private void SaveIfNotLoading(Action save)
        {
            if (_isLoadingSettings) return;
            save();
        }
    }
}
