/*
 * Runs a six-step wizard dialog that creates a backup job or edits an existing one in place. The
 * constructor builds every step's controls up front, loads them from the job or from defaults
 * while the `_isPopulatingFields` flag is set, then recomputes the dependent visibility once. The
 * hidden job-type combo acts as the hub: its change handler re-scopes the Source, Destination and
 * Trigger steps. `GoToStep` shows one step host at a time and keeps the left rail in step. On
 * Save, connection and encryption checks run first; then `ApplyFieldsToJob` and
 * `ApplyEncryptionFieldsToJob` copy the controls onto `_job`, `JobValidator` checks it, any errors
 * are routed to rail chips, and the job is added or updated in the repository. Two background
 * scans, the system-image preflight and the long-path check, each cancel their previous run so a
 * stale result never reaches the UI.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;
using DraneRia.Core.Services;
using DraneRia.Core.Services.BackupProviders;
using DraneRia.Core.Services.DataGuardian;
using DraneRia.Core.Services.Encryption;
using DraneRia.UI.Controls;
using DraneRia.UI.Theme;

namespace DraneRia.UI.Forms
{
    public sealed partial class JobAddEditDialog : DorrarelDialog
    {
        /// <summary>
        /// Used in three places: as input to `JobValidator.Validate`, for the final `Add` or
        /// `Update` on Save, and for the separate export-date `Update` in
        /// `OnExportRecoveryKeyClicked`.
        /// </summary>
        private readonly IJobRepository _jobRepository;
        private readonly IDatabaseConnectionTester _databaseConnectionTester;
        private readonly INetworkFolderConnectionTester _networkFolderConnectionTester;
        private readonly IFtpConnectionTester _ftpConnectionTester;
        /// <summary>
        /// Only handed to `CleanupLegacyBackupFilesDialog`, and that button exists only in edit
        /// mode.
        /// </summary>
        private readonly LegacyBackupFileCleanupService _legacyBackupFileCleanupService;
        /// <summary>
        /// Supplies the Cancel and Save button captions and is passed on to the database connection
        /// panel.
        /// </summary>
        private readonly LocalizationService _localizationService;
        /// <summary>
        /// The one `Job` instance every field is read from and written back to. It is either the
        /// caller's existing object, edited in place, or a fresh job built from the retention
        /// defaults; the `Job` property exposes it after the dialog closes.
        /// </summary>
        private readonly Job _job;
        /// <summary>
        /// Fixed at construction. It decides which extra controls get built (legacy cleanup,
        /// recovery-key export, the keep-password note) and whether Save calls `Update` or `Add`.
        /// </summary>
        private readonly bool _isEditMode;

        /// <summary>
        /// Index-aligned with the `Step*` constants. `RefreshRail` rebuilds each chip's name from
        /// this array on every refresh, so the error marker is added or removed cleanly and never
        /// stacks.
        /// </summary>
        private static readonly string[] StepTitles = { "Job Details", "Source", "Destination", "Trigger", "Retention", "Encryption" };

        // Each rail step shows a short sub-line under its name.
        private static readonly string[] StepSubLabels = { "Title, type, status", "What is backed up", "Where it is stored", "Schedule and retries", "How long copies are kept", "Optional password" };

        /// <summary>
        /// These constants index `_stepHosts`, `_railChips`, `StepTitles`, `StepSubLabels` and the
        /// flags array in `UpdateStepErrorIndicators`. `StepCount` must equal the length of each,
        /// or the rail and navigation loops go out of range.
        /// </summary>
        private const int StepJobDetails = 0;
        private const int StepSource = 1;
        private const int StepDestination = 2;
        private const int StepTrigger = 3;
        private const int StepRetention = 4;
        private const int StepEncryption = 5;
        private const int StepCount = 6;

        /// <summary>
        /// One limit serves both the live strength label and the hard check in `OnSaveClicked`, so
        /// the two can never disagree.
        /// </summary>
        private const int MinEncryptionPasswordLength = 12;

        /// <summary>
        /// Shared by the local folder text boxes, the network and FTP panels, and the database
        /// controls, so the Source and Destination fields line up.
        /// </summary>
        private const int SourceDestFieldWidth = 480;
        private const int ZipNameFieldWidth = 560;

        // Wrap width for longer notices and warnings, so they never run past the dialog's edge.
        private const int WizardWarningWrapWidth = 620;
        /// <summary>
        /// Prefixed to a rail chip's step name while that step has a validation error;
        /// `RefreshRail` adds it from `RailChip.HasError`.
        /// </summary>
        private const string TabErrorMarker = "⚠ ";

        /// <summary>
        /// The destination combo holds these exact strings as its items.
        /// `LocationTypeFromDisplayText` and `LocationTypeDisplayText` convert between them and the
        /// stored values "LocalFolder", "NetworkFolder" and "FTP", so a text edit here flows
        /// through both directions.
        /// </summary>
        private const string LocalFolderDisplayText = "Local Folder";
        private const string NetworkFolderDisplayText = "Network Folder";
        private const string FtpDisplayText = "FTP / FTPS / SFTP";

        // Wizard layout: a persistent step rail on the left, a context strip under the header on
        // every step after Job Details, and a footer with Previous / Next beside Save. The host
        // panel that hosts each step's content lives inside a docked Fill container so the rail
        // and footer can coexist with no overlap.
        private Panel _railPanel;
        /// <summary>
        /// Holds the step-host container, the footer and the context strip; it fills whatever width
        /// the left rail leaves.
        /// </summary>
        private Panel _bodyHost;
        /// <summary>
        /// Fill-docked parent of all six step hosts; they overlap, and only the current step's host
        /// is visible.
        /// </summary>
        private Panel _stepHostContainer;
        /// <summary>
        /// One scrollable host per step, filled in `BuildLayout` and indexed by the `Step*`
        /// constants.
        /// </summary>
        private readonly Panel[] _stepHosts = new Panel[StepCount];
        /// <summary>
        /// Filled by `BuildRailChip`; `RefreshRail` restyles every entry on each navigation or
        /// error change.
        /// </summary>
        private readonly RailChip[] _railChips = new RailChip[StepCount];
        /// <summary>
        /// Maps each job-type value to its card panel so `UpdateJobTypeCardSelection` can repaint
        /// them all when the selection changes.
        /// </summary>
        private readonly Dictionary<string, Panel> _jobTypeCards = new();
        /// <summary>
        /// Index of the visible step; it only changes in `GoToStep`, which clamps it to 0..5.
        /// </summary>
        private int _currentStep;
        private Panel _contextStrip;
        private Label _contextTitleValue;
        private Label _contextTypeValue;
        private Button _prevButton;
        private Button _nextButton;
        private Button _saveButton;
        private Label _stepCounterLabel;

        /// <summary>
        /// These fonts belong to the dialog and are disposed in the `FormClosed` handler set up in
        /// the constructor. A new font field must be added to that list as well.
        /// </summary>
        private readonly Font _railNameFont = AppFonts.Regular(9.75f);
        private readonly Font _railNameActiveFont = AppFonts.SemiBold(9.75f);
        private readonly Font _railSubFont = AppFonts.Regular(8f);
        private readonly Font _railNumberFont = AppFonts.Bold(8.25f);
        private readonly Font _railKickerFont = AppFonts.Bold(8.25f);
        private readonly Font _stepHeadingFont = AppFonts.Bold(13f);
        private readonly Font _cardNameFont = AppFonts.SemiBold(9.5f);
        private readonly Font _cardSubFont = AppFonts.Regular(8.25f);
        private readonly Font _contextCapFont = AppFonts.Bold(7.5f);
        private readonly Font _contextValueFont = AppFonts.SemiBold(9f);

        private CheckBox _encryptionEnabledCheckBox;
        private FlowLayoutPanel _encryptionOptionsPanel;
        private TextBox _encryptionPasswordBox;
        private TextBox _encryptionConfirmPasswordBox;
        private CheckBox _encryptionShowPasswordCheckBox;
        private Label _encryptionStrengthLabel;
        private Label _encryptionMethodLabel;
        private Button _encryptionExportRecoveryKeyButton;
        private Label _encryptionRecoveryKeyStatusLabel;
        /// <summary>
        /// Ensures the lose-your-password message box appears at most once per open dialog, even if
        /// encryption is toggled off and on repeatedly.
        /// </summary>
        private bool _encryptionWarningShownThisSession;

        /// <summary>
        /// True only while the constructor loads fields. `OnEncryptionEnabledChanged` checks it so
        /// loading an encrypted job neither pops the warning box nor re-runs the destination
        /// coupling mid-load.
        /// </summary>
        private bool _isPopulatingFields;

        // Set once Save has copied the fields onto _job, so later writes don't store unvalidated values.
        private bool _jobHoldsUnsavedEdits;

        private Label _jobTypeIndicatorLabel;
        private TextBox _jobTitleBox;
        private TextBox _jobDetailsBox;
        private ComboBox _jobTypeCombo;
        private CheckBox _inactiveCheckBox;

        private Panel _folderSourcePanel;
        private RadioButton _sourceLocalFolderRadio;
        private RadioButton _sourceNetworkFolderRadio;
        private Panel _sourceLocalFolderSubPanel;
        private TextBox _sourceFolderBox;
        private NetworkFolderPanel _sourceNetworkPanel;

        private Panel _databaseSourcePanel;
        private DatabaseConnectionPanel _dbConnectionPanel;
        private CheckedListBox _databaseNamesList;

        private Panel _systemImageSourcePanel;
        private Label _systemImagePreflightStatusLabel;
        private Label _systemImageToolBlockedWarningLabel;
        private Label _systemImageHomeEditionWarningLabel;
        private Label _systemImageClientInfoLabel;
        private FlowLayoutPanel _systemImageModeGroupPanel;
        private RadioButton _systemImageFullImageRadio;
        private RadioButton _systemImageSystemStateRadio;
        private Label _systemImageAdditionalVolumesLabel;
        private CheckedListBox _systemImageAdditionalVolumesList;
        /// <summary>
        /// Null while a preflight check runs or before any has run. `OnSaveClicked` refuses to save
        /// a Full System Image job in that state.
        /// </summary>
        private SystemImagePreflightResult? _systemImagePreflightResult;
        /// <summary>
        /// Lets a newer preflight run mark an older one as superseded, so the older result is
        /// dropped.
        /// </summary>
        private CancellationTokenSource? _preflightScanCts;

        private ComboBox _destinationLocationTypeCombo;
        private Panel _destinationLocalFolderSubPanel;
        private TextBox _destinationFolderBox;
        private Label _mappedDriveWarningLabel;
        private NetworkFolderPanel _destinationNetworkPanel;
        private FtpDestinationPanel _destinationFtpPanel;
        private Label _storageFormatLabel;
        private RadioButton _sameStructureRadio;
        private RadioButton _compressedZipRadio;
        private FlowLayoutPanel _syncOptionsSectionContainer;
        private Label _zipFileNameFormatLabel;
        private TextBox _zipFileNameFormatBox;
        private CheckBox _syncModeCheckBox;
        private FlowLayoutPanel _syncOptionsPanel;
        private RadioButton _syncDeletionArchiveRadio;
        private RadioButton _syncDeletionMirrorRadio;
        private RadioButton _syncDeletionArchiveWithRetentionRadio;
        private CheckBox _syncVerifyChecksumCheckBox;

        private FlowLayoutPanel _triggerContentPanel;
        private Label _triggerDisabledNoticeLabel;
        private ComboBox _triggerTypeCombo;
        private Label _shutdownNoteLabel;
        private FlowLayoutPanel _intervalRow;
        private NumericUpDown _intervalValueNumeric;
        private Label _intervalUnitLabel;
        private FlowLayoutPanel _dailyRow;
        private NumericUpDown _everyDaysNumeric;
        private FlowLayoutPanel _weeklyRow;
        private FlowLayoutPanel _monthlyRow;
        private Label _monthlyNoteLabel;
        private Label _eventTriggerNoticeLabel;
        private Label _appStartNoticeLabel;
        private FlowLayoutPanel _debounceRow;
        private NumericUpDown _debounceSecondsNumeric;
        private Label _debounceFriendlyLabel;
        private Label _continuousProtectionNoteLabel;
        private Label _syncLockedNoteLabel;
        /// <summary>
        /// The trigger type shown on the last `UpdateTriggerTypeVisibility` call. It decides
        /// whether the debounce value is swapped for the new type's default or kept as the user set
        /// it.
        /// </summary>
        private string? _previousTriggerType;
        private NumericUpDown _dayOfMonthNumeric;
        private CheckBox _lastDayOfMonthCheckBox;
        private Label _startDateLabel;

        private NumericUpDown _retentionDaysNumeric;
        private CheckBox _recoveryTestEnabledCheckBox;
        private Label _recoveryTestHintLabel;
        private CheckBox _rpoOverrideCheckBox;
        private NumericUpDown _rpoHoursNumeric;
        private RadioButton _retentionPermanentRadio;
        private RadioButton _retentionRecycleBinRadio;

        /// <summary>
        /// Re-entrancy guard. Setting the sync checkbox inside
        /// `ApplyContinuousProtectionSyncCoupling` fires `CheckedChanged`, which would call the
        /// coupling again.
        /// </summary>
        private bool _applyingSyncCoupling;

        /// <summary>
        /// The caller reads the saved job here after a DialogResult of OK. It is the same object
        /// that was passed in when editing.
        /// </summary>
        public Job Job => _job;

        /// <summary>
        /// Optional prefill arguments only take effect for a new job; edit mode loads everything
        /// from `existingJob` and ignores them.
        /// </summary>
        public JobAddEditDialog(IJobRepository jobRepository, IAppSettingsRepository appSettingsRepository, IDatabaseConnectionTester databaseConnectionTester, INetworkFolderConnectionTester networkFolderConnectionTester, IFtpConnectionTester ftpConnectionTester, LegacyBackupFileCleanupService legacyBackupFileCleanupService, Job? existingJob, LocalizationService localizationService, string? prefillSourceFolder = null, string? prefillJobType = null, string? prefillServerName = null, string? prefillDatabaseName = null)
        {
            _jobRepository = jobRepository;
            _databaseConnectionTester = databaseConnectionTester;
            _networkFolderConnectionTester = networkFolderConnectionTester;
            _ftpConnectionTester = ftpConnectionTester;
            _legacyBackupFileCleanupService = legacyBackupFileCleanupService;
            _localizationService = localizationService;
            _isEditMode = existingJob != null;
            // With no existing job, the dialog starts from a job whose retention settings come
            // from the application settings repository.
            _job = existingJob ?? JobRetentionPolicyDefaults.CreateNewJob(appSettingsRepository);

            _prefillSourceFolder = prefillSourceFolder;
            _prefillJobType = prefillJobType;
            _prefillServerName = prefillServerName;
            _prefillDatabaseName = prefillDatabaseName;

            Text = "Job Add / Edit";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            // Scaling is turned off and the size fixed because every control is placed with hard
            // pixel widths and locations that assume this exact size.
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.White;
            Font = AppFonts.Regular(9.5f);
            // Setting `MinimumSize` and `MaximumSize` to the same `Size` locks the dialog at
            // 960×620 client pixels plus its border.
            ClientSize = new Size(960, 620);
            MinimumSize = Size;
            MaximumSize = Size;

            // All controls must exist before anything below sets their values, and later steps'
            // handlers reference controls built by earlier steps.
            BuildLayout();

            // The flag is held only during loading. Combo and radio handlers still fire here, but
            // the encryption handler skips its side effects.
            _isPopulatingFields = true;
            if (_isEditMode)
            {
                PopulateFieldsFromJob(_job);
            }
            else
            {
                ApplyNewJobDefaults();
            }
            _isPopulatingFields = false;

            // These calls run once more after loading because some handlers read controls whose
            // values were set later in the same load pass. Running them now settles every
            // dependent visibility against the final values.
            UpdateSourceSectionVisibility();
            UpdateZipFileNameEnabled();
            UpdateSyncOptionsVisibility();
            UpdateJobTypeIndicator();
            UpdateDestinationOptionsForJobType();
            UpdateTriggerTabForJobType();
            UpdateJobTypeCardSelection();
            // Every session opens on Job Details, regardless of mode.
            GoToStep(StepJobDetails);

            if (_isEditMode)
            {
                // Fire-and-forget: the scan updates the long-path warning for the saved source and
                // destination without blocking the dialog from appearing. Errors it handles itself
                // just hide the label.
                _ = RescanForLongPathsAsync();
            }

            // Cancels the long-path scan so its continuation does not touch disposed controls,
            // then disposes every font the dialog created.
            FormClosed += (_, _) =>
            {
                _longPathScanCts?.Cancel();
                _longPathScanCts?.Dispose();
                foreach (Font font in new[] { _railNameFont, _railNameActiveFont, _railSubFont, _railNumberFont, _railKickerFont, _stepHeadingFont, _cardNameFont, _cardSubFont, _contextCapFont, _contextValueFont })
                {
                    font.Dispose();
                }
            };
        }

        private readonly string? _prefillSourceFolder;
        private readonly string? _prefillJobType;
        private readonly string? _prefillServerName;
        private readonly string? _prefillDatabaseName;

        /// <summary>
        /// Sets the initial values for a new job. The job type goes first so its change handler
        /// scopes the other steps; the prefill values go last so they win over the defaults.
        /// </summary>
        private void ApplyNewJobDefaults()
        {
            // A blank prefill falls back to Folder.
            _jobTypeCombo.SelectedItem = !string.IsNullOrWhiteSpace(_prefillJobType) ? _prefillJobType : "Folder";
            _sameStructureRadio.Checked = true; // Same Structure is the default storage format.
            // Daily must be selected before the numeric and run-time values below.
            // `SelectTriggerType` runs `UpdateTriggerTypeVisibility`, which can reset interval
            // values.
            SelectTriggerType("Daily");
            _everyDaysNumeric.Value = 1;
            // Today at 17:00, matching the single default run time set on the next line.
            _startDateTimePicker.Value = DateTime.Today.AddHours(17);
            // `SetRunTimes` clears any existing rows first, so this leaves exactly one 17:00 row.
            SetRunTimes(new[] { TimeSpan.FromHours(17) });
            _zipFileNameFormatBox.Text = "%Job Title%-%date-time%";
            _retryIntervalMinutesNumeric.Value = 60;
            // Reads the retention values from the newly created `_job`, which already holds the
            // defaults from settings.
            PopulateRetentionFieldsFromJob(_job); // Default retention days/deletion mode.

            // Prefill values are applied last, after the defaults above.
            if (!string.IsNullOrWhiteSpace(_prefillSourceFolder))
            {
                _sourceFolderBox.Text = _prefillSourceFolder;
            }

            if (!string.IsNullOrWhiteSpace(_prefillServerName))
            {
                _dbConnectionPanel.ServerName = _prefillServerName;
            }

            if (!string.IsNullOrWhiteSpace(_prefillDatabaseName))
            {
                // Stored on the job, not on the list. `GetPreviouslySelectedDatabaseState` falls
                // back to `_job.DatabaseNamesCsv` while the list is still empty, so the name comes
                // up checked after the first successful Test Connection.
                _job.DatabaseNamesCsv = _prefillDatabaseName; // Preselected once the Source step's database list populates.
            }
        }

        private void BuildLayout()
        {
            // Each step's panel is docked to Top and lives inside a Fill-docked host panel, which
            // sits inside the body host panel next to the context strip. The rail and footer are
            // siblings of the body host — docking handles the geometry, no overlap is possible.

            _stepHosts[StepJobDetails] = CreateStepHost(StepJobDetails, BuildJobDetailsStep());

            // One TopDown panel holds all three source variants; `UpdateSourceSectionVisibility`
            // later shows only the one matching the job type.
            var sourceStep = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, BackColor = Color.White };
            _folderSourcePanel = BuildFolderSourcePanel();
            sourceStep.Controls.Add(_folderSourcePanel);
            _databaseSourcePanel = BuildDatabaseSourcePanel();
            sourceStep.Controls.Add(_databaseSourcePanel);
            _systemImageSourcePanel = BuildSystemImageSourcePanel();
            sourceStep.Controls.Add(_systemImageSourcePanel);
            _stepHosts[StepSource] = CreateStepHost(StepSource, WithStepHeading("Source", "Where the data is read from.", sourceStep));

            _stepHosts[StepDestination] = CreateStepHost(StepDestination, WithStepHeading("Destination", "Where the backup is written.", BuildDestinationPanel()));
            _stepHosts[StepTrigger] = CreateStepHost(StepTrigger, WithStepHeading("Trigger", "When the job runs, and what happens if a run fails.", BuildTriggerPanel()));
            _stepHosts[StepRetention] = CreateStepHost(StepRetention, WithStepHeading("Retention", "How long this job keeps its backup files.", BuildRetentionPanel()));
            _stepHosts[StepEncryption] = CreateStepHost(StepEncryption, WithStepHeading("Encryption", "Optional. Protects the backup files at rest.", BuildEncryptionPanel()));

            // Every host is added here; only one is visible at a time, since `GoToStep` toggles
            // `Visible`.
            _stepHostContainer = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            foreach (var host in _stepHosts)
            {
                _stepHostContainer.Controls.Add(host);
            }

            _contextStrip = BuildContextStrip();

            // WinForms docks controls in reverse order of addition. The context strip (Top) and
            // footer (Bottom) are added after the Fill container, so they claim their edges first
            // and the step area gets the remainder.
            _bodyHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            _bodyHost.Controls.Add(_stepHostContainer);
            _bodyHost.Controls.Add(BuildFooter());
            _bodyHost.Controls.Add(_contextStrip);

            _railPanel = BuildRail();

            // Same rule at form level: the rail is added last, so it takes the full-height left
            // edge before the body fills the rest.
            Controls.Add(_bodyHost);
            Controls.Add(_railPanel);
        }

        /// <summary>
        /// Wraps a step's content in a hidden, Fill-docked, auto-scrolling panel. Content docked
        /// Top keeps its natural height, and a tall step scrolls instead of being clipped. For
        /// example, step 1 gets the name "WizardStep_Source".
        /// </summary>
        private static Panel CreateStepHost(int stepIndex, Control content)
        {
            // Top docking stretches the content to the host's width but lets its height follow its
            // own AutoSize, which is what gives `AutoScroll` something to scroll.
            content.Dock = DockStyle.Top;
            return new Panel
            {
                Dock = DockStyle.Fill,
                Visible = false,
                AutoScroll = true,
                BackColor = Color.White,
                Padding = new Padding(30, 24, 30, 26),
                Name = "WizardStep_" + StepKey(stepIndex),
                Controls = { content },
            };
        }

        /// <summary>
        /// Any index outside the six constants falls through to its plain number, e.g. 7 becomes
        /// "7".
        /// </summary>
        private static string StepKey(int stepIndex) => stepIndex switch
        {
            StepJobDetails => "JobDetails",
            StepSource => "Source",
            StepDestination => "Destination",
            StepTrigger => "Trigger",
            StepRetention => "Retention",
            StepEncryption => "Encryption",
            _ => stepIndex.ToString(),
        };

        /// <summary>
        /// Stacks a bold title, a wrapped muted intro and the step's body in one auto-sizing
        /// column. Job Details builds its own heading inline instead.
        /// </summary>
        private Control WithStepHeading(string title, string intro, Control body)
        {
            var heading = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.White,
            };
            heading.Controls.Add(new Label
            {
                Text = title,
                Font = _stepHeadingFont,
                ForeColor = AppColors.WizardStepHeading,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 2),
            });
            heading.Controls.Add(new Label
            {
                Text = intro,
                Font = AppFonts.Regular(9f),
                ForeColor = AppColors.MutedText,
                AutoSize = true,
                MaximumSize = new Size(WizardWarningWrapWidth, 0),
                Margin = new Padding(0, 0, 0, 16),
            });

            // The body's own margin is cleared so the heading's bottom margin alone sets the gap
            // above it.
            body.Margin = new Padding(0);
            heading.Controls.Add(body);
            return heading;
        }

        /// <summary>
        /// Builds the Retention step: the days field, the removal mode, the per-job monitoring
        /// options and, in edit mode only, the legacy-file cleanup entry.
        /// </summary>
        private Control BuildRetentionPanel()
        {
            var panel = new FlowLayoutPanel { Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, BackColor = Color.White };

            panel.Controls.Add(new Label
            {
                Text = "This job stores its own retention policy. Changes to the defaults in Settings will not modify this job after it is saved.",
                AutoSize = true,
                MaximumSize = new Size(800, 0),
                ForeColor = AppColors.MutedText,
                Margin = new Padding(0, 0, 0, 20),
            });

            panel.Controls.Add(CreateFieldLabel("Remove this job's backup files after"));
            var daysRow = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 20) };
            // 0 is allowed as the lower bound; the upper bound comes from `JobValidator`, so the
            // spinner cannot exceed what validation accepts.
            _retentionDaysNumeric = new NumericUpDown { Minimum = 0, Maximum = JobValidator.MaxRetentionDays, Width = 90, Margin = new Padding(0, 0, 8, 0) };
            daysRow.Controls.Add(_retentionDaysNumeric);
            daysRow.Controls.Add(new Label { Text = "Days", AutoSize = true, Margin = new Padding(0, 6, 0, 0) });
            panel.Controls.Add(daysRow);

            panel.Controls.Add(CreateFieldLabel("When an old backup is removed"));
            _retentionPermanentRadio = new RadioButton { Text = "Remove permanently", AutoSize = true, Margin = new Padding(0, 2, 0, 6) };
            _retentionRecycleBinRadio = new RadioButton { Text = "Move to Recycle bin", AutoSize = true, Margin = new Padding(0, 2, 0, 6) };
            panel.Controls.Add(_retentionPermanentRadio);
            panel.Controls.Add(_retentionRecycleBinRadio);

            // This must run after the Job Details step exists, because it subscribes to
            // `_jobTypeCombo`. `BuildLayout` builds Job Details first.
            BuildDataGuardianJobOptions(panel);

            // A new job has no saved backup files, so the legacy cleanup controls only appear when
            // editing.
            if (_isEditMode)
            {
                panel.Controls.Add(CreateFieldLabel("Old-format backup files"));
                panel.Controls.Add(new Label
                {
                    Text = "Backup files created before this job's retention system was updated are never automatically deleted (their ownership can't be verified safely). Review and remove them manually here if disk space is a concern.",
                    AutoSize = true,
                    MaximumSize = new Size(800, 0),
                    ForeColor = AppColors.MutedText,
                    Margin = new Padding(0, 0, 0, 8),
                });
                var cleanupLegacyFilesButton = new Button
                {
                    Text = "Clean Up Legacy Backup Files...",
                    AutoSize = true,
                    FlatStyle = FlatStyle.Flat,
                    ForeColor = AppColors.PrimaryAccent,
                    Margin = new Padding(0, 0, 0, 20),
                };
                cleanupLegacyFilesButton.FlatAppearance.BorderColor = AppColors.PrimaryAccent;
                cleanupLegacyFilesButton.Click += (_, _) => OnCleanUpLegacyBackupFilesClicked();
                panel.Controls.Add(cleanupLegacyFilesButton);
            }

            return panel;
        }

        /// <summary>
        /// Per-job Data Guardian controls on the Retention step: automated recovery testing and an
        /// optional job-specific RPO threshold. Unticked, the RPO default from Settings applies.
        /// </summary>
        private void BuildDataGuardianJobOptions(FlowLayoutPanel panel)
        {
            panel.Controls.Add(CreateFieldLabel("Data Guardian"));

            _recoveryTestEnabledCheckBox = new CheckBox
            {
                Text = "Enable automated recovery testing for this job",
                AutoSize = true,
                Margin = new Padding(0, 4, 0, 2),
            };
            panel.Controls.Add(_recoveryTestEnabledCheckBox);
            _recoveryTestHintLabel = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(800, 0),
                ForeColor = AppColors.MutedText,
                Margin = new Padding(20, 0, 0, 10),
            };
            panel.Controls.Add(_recoveryTestHintLabel);

            _rpoOverrideCheckBox = new CheckBox
            {
                Text = "Use a job-specific RPO threshold",
                AutoSize = true,
                Margin = new Padding(0, 4, 0, 2),
            };
            panel.Controls.Add(_rpoOverrideCheckBox);
            var rpoRow = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = new Padding(20, 0, 0, 2) };
            // Starts disabled and at the settings default; the override checkbox enables it. Its
            // bounds come from `DataGuardianSettings`.
            _rpoHoursNumeric = new NumericUpDown { Minimum = 0, Maximum = DataGuardianSettings.MaxRpoThresholdHours, Value = DataGuardianSettings.DefaultRpoThresholdHours, Width = 90, Margin = new Padding(0, 0, 8, 0), Enabled = false };
            rpoRow.Controls.Add(_rpoHoursNumeric);
            rpoRow.Controls.Add(new Label { Text = "hours  (0 = don't monitor this job's RPO)", AutoSize = true, Margin = new Padding(0, 6, 0, 0) });
            panel.Controls.Add(rpoRow);
            panel.Controls.Add(new Label
            {
                Text = "Raises a Data Guardian warning when this job's last successful backup is older than this. Unticked, the default from Settings › Data Guardian applies.",
                AutoSize = true,
                MaximumSize = new Size(800, 0),
                ForeColor = AppColors.MutedText,
                Margin = new Padding(20, 0, 0, 20),
            });

            // The hours field is editable only while the override is ticked. `ApplyFieldsToJob`
            // likewise stores null unless the box is ticked.
            _rpoOverrideCheckBox.CheckedChanged += (_, _) => _rpoHoursNumeric.Enabled = _rpoOverrideCheckBox.Checked;
            // A second subscriber on the job-type combo, added after the combo's main handler, so
            // availability is refreshed on each type change.
            _jobTypeCombo.SelectedIndexChanged += (_, _) => UpdateRecoveryTestAvailability();
        }

        /// <summary>
        /// Enables the recovery-test checkbox only when `RecoveryTestService` finds no exclusion
        /// reason for the selected type. It also rewrites the hint label to show either that reason
        /// or a description of the test.
        /// </summary>
        private void UpdateRecoveryTestAvailability()
        {
            // The combo handler can fire before the Retention step's controls exist; this guard
            // makes those early calls a no-op.
            if (_recoveryTestEnabledCheckBox == null)
            {
                return;
            }

            string jobType = (_jobTypeCombo.SelectedItem as string) ?? "Folder";
            // Builds a throwaway job with only the selected type and a non-empty database list, so
            // the check depends on the job type alone.
            string? exclusionReason = RecoveryTestService.ExclusionReason(new Job { JobType = jobType, DatabaseNamesCsv = "x" });
            _recoveryTestEnabledCheckBox.Enabled = exclusionReason == null;
            if (exclusionReason != null)
            {
                // An excluded type clears the tick as well as disabling the box, so a value ticked
                // under an earlier type cannot linger.
                _recoveryTestEnabledCheckBox.Checked = false;
            }

            // A null reason means the test is available; the hint then explains the folder-style
            // or database-style test, depending on whether the type is Folder.
            _recoveryTestHintLabel.Text = exclusionReason ?? (jobType == "Folder"
                ? "On the Settings schedule (weekly by default), the latest backup is restored into a new temporary \"_DataGuardianTest\" folder, checked against what was backed up, then deleted. Your real files are never touched."
                : "On the Settings schedule, the latest backup is restored into a brand-new, uniquely named test database/schema, sanity-checked, then dropped — never over the real one. Needs credentials that can create and drop a database; otherwise the test is skipped.");
        }

        /// <summary>
        /// The cleanup dialog receives the job and the cleanup service and runs modally over this
        /// dialog; nothing from it flows back here.
        /// </summary>
        private void OnCleanUpLegacyBackupFilesClicked()
        {
            using var dialog = new CleanupLegacyBackupFilesDialog(_job, _legacyBackupFileCleanupService);
            dialog.ShowDialog(this);
        }

        /// <summary>
        /// Builds the Encryption step: the enable checkbox plus an options panel that stays hidden
        /// until encryption is on. The edit-only controls (keep-password note, recovery-key export)
        /// are added only when `_isEditMode` is set.
        /// </summary>
        private Control BuildEncryptionPanel()
        {
            var panel = new FlowLayoutPanel { Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, BackColor = Color.White };

            _encryptionEnabledCheckBox = new CheckBox { Text = "Enable encryption for this backup job", AutoSize = true, Margin = new Padding(0, 0, 0, 16) };
            _encryptionEnabledCheckBox.CheckedChanged += (_, _) => OnEncryptionEnabledChanged();
            panel.Controls.Add(_encryptionEnabledCheckBox);

            // Hidden at first; `OnEncryptionEnabledChanged`, or `PopulateFieldsFromJob` during
            // loading, controls its visibility.
            _encryptionOptionsPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Visible = false };

            _encryptionOptionsPanel.Controls.Add(new Label { Text = "This backup will restore automatically on this machine with no password needed. If restoring on a different machine (or after this machine is reformatted), your password will be required instead. Keep your password somewhere safe regardless.", AutoSize = true, MaximumSize = new Size(WizardWarningWrapWidth, 0), ForeColor = AppColors.MutedText, Margin = new Padding(0, 0, 0, 16) });

            _encryptionOptionsPanel.Controls.Add(CreateFieldLabel("Password"));
            // Each keystroke re-rates the password through `UpdatePasswordStrengthDisplay`; the
            // confirm box has no such handler.
            _encryptionPasswordBox = new TextBox { Width = 300, UseSystemPasswordChar = true, Margin = new Padding(0, 0, 0, 2) };
            _encryptionPasswordBox.TextChanged += (_, _) => UpdatePasswordStrengthDisplay();
            _encryptionOptionsPanel.Controls.Add(_encryptionPasswordBox);
            _encryptionStrengthLabel = new Label { AutoSize = true, Margin = new Padding(0, 0, 0, 10) };
            _encryptionOptionsPanel.Controls.Add(_encryptionStrengthLabel);

            _encryptionOptionsPanel.Controls.Add(CreateFieldLabel("Confirm Password"));
            _encryptionConfirmPasswordBox = new TextBox { Width = 300, UseSystemPasswordChar = true, Margin = new Padding(0, 0, 0, 8) };
            _encryptionOptionsPanel.Controls.Add(_encryptionConfirmPasswordBox);

            _encryptionShowPasswordCheckBox = new CheckBox { Text = "Show Password", AutoSize = true, Margin = new Padding(0, 0, 0, 16) };
            _encryptionShowPasswordCheckBox.CheckedChanged += (_, _) =>
            {
                _encryptionPasswordBox.UseSystemPasswordChar = !_encryptionShowPasswordCheckBox.Checked;
                _encryptionConfirmPasswordBox.UseSystemPasswordChar = !_encryptionShowPasswordCheckBox.Checked;
            };
            _encryptionOptionsPanel.Controls.Add(_encryptionShowPasswordCheckBox);

            // In edit mode a blank pair of password fields means "keep the current password", as
            // `OnSaveClicked` and `ApplyEncryptionFieldsToJob` both treat it.
            if (_isEditMode)
            {
                _encryptionOptionsPanel.Controls.Add(new Label { Text = "Leave both password fields blank to keep this job's existing password unchanged — the current password is never shown here, since it is never stored anywhere in a recoverable form.", AutoSize = true, MaximumSize = new Size(WizardWarningWrapWidth, 0), ForeColor = AppColors.MutedText, Margin = new Padding(0, 0, 0, 16) });
            }

            _encryptionOptionsPanel.Controls.Add(CreateFieldLabel("Encryption Method"));
            // The default shown for new jobs; `PopulateFieldsFromJob` replaces it with the job's
            // stored algorithm when one is set.
            _encryptionMethodLabel = new Label { Text = "AES256-CBC-HMACSHA256", AutoSize = true, ForeColor = AppColors.BodyText, Margin = new Padding(0, 0, 0, 16) };
            _encryptionOptionsPanel.Controls.Add(_encryptionMethodLabel);

            // Only an edited job can already hold wrapped key material, so the export button and
            // its status label exist only in edit mode.
            if (_isEditMode)
            {
                _encryptionExportRecoveryKeyButton = new Button
                {
                    Text = "Export Recovery Key...",
                    AutoSize = true,
                    FlatStyle = FlatStyle.Flat,
                    ForeColor = AppColors.PrimaryAccent,
                    Margin = new Padding(0, 0, 0, 4),
                };
                _encryptionExportRecoveryKeyButton.FlatAppearance.BorderColor = AppColors.PrimaryAccent;
                _encryptionExportRecoveryKeyButton.Click += (_, _) => OnExportRecoveryKeyClicked();
                _encryptionOptionsPanel.Controls.Add(_encryptionExportRecoveryKeyButton);

                _encryptionRecoveryKeyStatusLabel = new Label { AutoSize = true, ForeColor = AppColors.MutedText, Margin = new Padding(0, 0, 0, 16) };
                _encryptionOptionsPanel.Controls.Add(_encryptionRecoveryKeyStatusLabel);
            }
            else
            {
                // A hidden, unparented label, so code that sets the status text never meets a null
                // reference in create mode.
                _encryptionRecoveryKeyStatusLabel = new Label { Visible = false };
            }

            _encryptionOptionsPanel.Controls.Add(new Label { Text = "If you lose your password, encrypted backups restored on a different machine CANNOT be recovered by anyone, including Teltalix. There is no backdoor and no password reset for encrypted backup data.", AutoSize = true, MaximumSize = new Size(WizardWarningWrapWidth, 0), BackColor = AppColors.StatusWarningBackground, ForeColor = AppColors.StatusWarningText, Padding = new Padding(8, 4, 8, 4), Margin = new Padding(0, 8, 0, 0) });

            panel.Controls.Add(_encryptionOptionsPanel);
            return panel;
        }

        /// <summary>
        /// Reacts to the user toggling encryption. It shows or hides the options and warns once per
        /// session. It also re-applies the destination rules, because encryption forces Compressed
        /// Zip.
        /// </summary>
        private void OnEncryptionEnabledChanged()
        {
            // During loading, the options panel visibility is set directly by
            // `PopulateFieldsFromJob`, and the later constructor calls apply the zip coupling.
            if (_isPopulatingFields)
            {
                return;
            }

            _encryptionOptionsPanel.Visible = _encryptionEnabledCheckBox.Checked;

            // One-time, per-dialog-session "lose your password = data gone" warning the moment the
            // user turns encryption on here.
            if (_encryptionEnabledCheckBox.Checked && !_encryptionWarningShownThisSession)
            {
                _encryptionWarningShownThisSession = true;
                MessageBox.Show(this, "If you lose your password, encrypted backups restored on a different machine CANNOT be recovered by anyone, including Teltalix. There is no backdoor and no password reset for encrypted backup data.", "Encryption Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            // Turning encryption on selects Compressed Zip and disables Same Structure; turning it
            // off re-enables Same Structure unless FTP is selected.
            UpdateDestinationLocationTypeVisibility();
        }

        /// <summary>
        /// Shows a live strength rating for the encryption password. The minimum length is
        /// enforced on save too, not just here.
        /// </summary>
        private void UpdatePasswordStrengthDisplay()
        {
            string password = _encryptionPasswordBox.Text;
            if (password.Length == 0)
            {
                _encryptionStrengthLabel.Text = string.Empty;
                return;
            }

            if (password.Length < MinEncryptionPasswordLength)
            {
                _encryptionStrengthLabel.Text = $"Too short — minimum {MinEncryptionPasswordLength} characters.";
                _encryptionStrengthLabel.ForeColor = AppColors.StatusFailedText;
                return;
            }

            // Counts how many of four classes appear (lowercase, uppercase, digit, other). For
            // example, "Blue7ocean!xyz" has all four.
            int varietyClasses = 0;
            if (password.Any(char.IsLower)) varietyClasses++;
            if (password.Any(char.IsUpper)) varietyClasses++;
            if (password.Any(char.IsDigit)) varietyClasses++;
            if (password.Any(c => !char.IsLetterOrDigit(c))) varietyClasses++;

            string rating;
            Color color;
            // The tiers are checked in order. "Blue7ocean!xyz" (14 characters, 4 classes) rates
            // Good. Twenty characters with 3 classes rate Strong. Twelve lowercase letters, with 1
            // class, fall through to Weak.
            if (password.Length >= 20 && varietyClasses >= 3)
            {
                rating = "Strong";
                color = AppColors.StatusSuccessText;
            }
            else if (password.Length >= 14 && varietyClasses >= 2)
            {
                rating = "Good";
                color = AppColors.StatusSuccessText;
            }
            else if (varietyClasses >= 2)
            {
                rating = "Fair — consider a longer password or more character variety.";
                color = AppColors.StatusWarningText;
            }
            else
            {
                rating = "Weak — consider adding uppercase, numbers, or symbols.";
                color = AppColors.StatusWarningText;
            }

            _encryptionStrengthLabel.Text = $"Strength: {rating}";
            _encryptionStrengthLabel.ForeColor = color;
        }

        /// <summary>
        /// Shows when the recovery key was last exported. It does nothing in create mode, where the
        /// label is the hidden unparented one.
        /// </summary>
        private void UpdateRecoveryKeyStatusLabel(Job job)
        {
            if (!_isEditMode)
            {
                return;
            }

            // A null export date shows "never exported"; a set one is formatted with the general
            // short date-time pattern.
            _encryptionRecoveryKeyStatusLabel.Text = job.RecoveryKeyLastExportedDate is DateTime exported
                ? $"Recovery key last exported: {exported:g}"
                : "Recovery key never exported.";
        }

        /// <summary>
        /// Writes the job's recovery key file after two confirmations and a file picker, then
        /// stamps the export date. Only IO and access errors are caught and reported.
        /// </summary>
        private void OnExportRecoveryKeyClicked()
        {
            // Export needs a saved password-wrapped key. A job whose encryption is only ticked in
            // this session has no `WrappedDekPassword` yet.
            if (!_job.EncryptionEnabled || string.IsNullOrEmpty(_job.WrappedDekPassword))
            {
                MessageBox.Show(this, "Save this job with encryption enabled before exporting a recovery key.", "Export Recovery Key", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Anything but OK aborts before a file is chosen.
            var confirm = MessageBox.Show(this, "This file, combined with your password, can decrypt this job's backups even without this application's database. Store it somewhere secure and separate from the backups themselves.", "Export Recovery Key", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
            if (confirm != DialogResult.OK)
            {
                return;
            }

            // The suggested file name is the sanitized job title plus "-RecoveryKey.json".
            using var dialog = new SaveFileDialog
            {
                Filter = "Recovery Key File (*.json)|*.json",
                FileName = DraneRia.Core.Services.BackupProviders.BackupZipHelper.SanitizeForFileName(_job.JobTitle) + "-RecoveryKey.json",
            };
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            try
            {
                RecoveryKeyFileService.Export(_job, dialog.FileName);
                // The export date is written to the repository immediately, separately from the
                // main Save, unless a Save that did not complete left edited fields on _job; then
                // it is stored with the next Save. Cancelling the dialog doesn't undo a write made here.
                _job.RecoveryKeyLastExportedDate = DateTime.Now;
                // While the flag is set, `_job` may carry edits from a Save that failed
                // validation. Writing it now would store those edits, so the date waits for the
                // next successful Save.
                if (!_jobHoldsUnsavedEdits)
                {
                    _jobRepository.Update(_job);
                }
                UpdateRecoveryKeyStatusLabel(_job);
                MessageBox.Show(this, "Recovery key exported successfully.", "Export Recovery Key", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                MessageBox.Show(this, "Could not write the recovery key file: " + ex.Message, "Export Recovery Key", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds the Job Details step: title, inactive status, details, the type indicator, the
        /// hidden type combo and the card grid that drives it.
        /// </summary>
        private Control BuildJobDetailsStep()
        {
            var panel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.White,
            };

            panel.Controls.Add(new Label
            {
                Text = "Job Details",
                Font = _stepHeadingFont,
                ForeColor = AppColors.WizardStepHeading,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 2),
            });
            panel.Controls.Add(new Label
            {
                Text = "Name the job and choose what it backs up. Everything after this step is scoped to the type you pick here.",
                Font = AppFonts.Regular(9f),
                ForeColor = AppColors.MutedText,
                AutoSize = true,
                MaximumSize = new Size(WizardWarningWrapWidth, 0),
                Margin = new Padding(0, 0, 0, 18),
            });

            var titleAndStatusRow = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 12) };
            var titlePanel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 32, 0) };
            titlePanel.Controls.Add(CreateFieldLabel("Job Title (max 50 characters)"));
            // `MaxLength` comes from `JobValidator`, so typed input can never exceed the title
            // length validation checks.
            _jobTitleBox = new TextBox { Width = 470, MaxLength = JobValidator.MaxJobTitleLength };
            // Keeps the context strip's title in sync as the user types, shown as "Untitled job"
            // while blank.
            _jobTitleBox.TextChanged += (_, _) => UpdateContextStrip();
            titlePanel.Controls.Add(_jobTitleBox);
            titleAndStatusRow.Controls.Add(titlePanel);

            var statusPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
            statusPanel.Controls.Add(CreateFieldLabel("Status"));
            // "Inactive" checkbox on the same row as the title.
            _inactiveCheckBox = new CheckBox { Text = "Inactive", AutoSize = true, Margin = new Padding(0, 3, 0, 0) };
            statusPanel.Controls.Add(_inactiveCheckBox);
            titleAndStatusRow.Controls.Add(statusPanel);
            panel.Controls.Add(titleAndStatusRow);

            panel.Controls.Add(CreateFieldLabel("Job Details (max 200 characters)"));
            _jobDetailsBox = new TextBox { Width = 620, Height = 56, Multiline = true, MaxLength = JobValidator.MaxJobDetailsLength, Margin = new Padding(0, 0, 0, 16) };
            panel.Controls.Add(_jobDetailsBox);

            panel.Controls.Add(CreateFieldLabel("Job Type"));
            _jobTypeIndicatorLabel = new Label { Font = AppFonts.Regular(8.25f, FontStyle.Italic), ForeColor = AppColors.MutedText, AutoSize = true, Margin = new Padding(0, 0, 0, 8) };
            panel.Controls.Add(_jobTypeIndicatorLabel);

            // The underlying ComboBox stays (hidden) as the single source of truth for the selected
            // job type — every existing SelectedIndexChanged handler keeps working unchanged. The
            // Job Type cards below are the visible selector and just write into it.
            _jobTypeCombo = new ComboBox { Width = 240, DropDownStyle = ComboBoxStyle.DropDownList, Visible = false, Margin = new Padding(0) };
            // These strings are the stored `JobType` values; every handler compares against these
            // exact texts.
            _jobTypeCombo.Items.AddRange(new object[] { "Folder", "MS SQL Server", "Oracle", "MySQL", "PostgreSQL", "FullSystemImage" });
            _jobTypeCombo.SelectedIndexChanged += (_, _) =>
            {
                UpdateSourceSectionVisibility();
                UpdateSyncOptionsVisibility();
                UpdateJobTypeIndicator();
                UpdateDestinationOptionsForJobType();
                UpdateTriggerTabForJobType();
                // The database panel learns which engine it is probing. A non-string or empty
                // selection defaults the probe to MS SQL Server.
                _dbConnectionPanel.ProbeJobType = (_jobTypeCombo.SelectedItem as string) ?? "MS SQL Server";
                // Choosing Full System Image starts a fresh preflight each time, and any earlier
                // run is cancelled inside `RunSystemImagePreflightAsync`.
                if ((_jobTypeCombo.SelectedItem as string) == "FullSystemImage")
                {
                    _ = RunSystemImagePreflightAsync();
                }
                UpdateJobTypeCardSelection();
                UpdateContextStrip();
            };
            panel.Controls.Add(_jobTypeCombo);
            panel.Controls.Add(BuildJobTypeCardGrid());

            return panel;
        }

        /// <summary>The six job-type cards: Folder first, then the four database engines, then
        /// Full System Image.</summary>
        private static readonly (string JobType, string Display, string SubLabel)[] JobTypeCardSpecs =
        {
            ("Folder", "Folder", "Local or network path"),
            ("MS SQL Server", "MS SQL Server", "Database instance"),
            ("Oracle", "Oracle", "Database instance"),
            ("MySQL", "MySQL", "Database instance"),
            ("PostgreSQL", "PostgreSQL", "Database instance"),
            ("FullSystemImage", "Full System Image", "Whole machine"),
        };

        /// <summary>
        /// Lays the six cards out in a 3×2 grid of equal-width columns and 60-pixel rows.
        /// </summary>
        private TableLayoutPanel BuildJobTypeCardGrid()
        {
            var grid = new TableLayoutPanel
            {
                ColumnCount = 3,
                RowCount = 2,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Width = 636,
                Margin = new Padding(0, 0, 0, 4),
                BackColor = Color.White,
            };
            for (int col = 0; col < 3; col++)
            {
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 3f));
            }
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));

            for (int i = 0; i < JobTypeCardSpecs.Length; i++)
            {
                (string jobType, string display, string subLabel) = JobTypeCardSpecs[i];
                // Card i goes to column i % 3 and row i / 3. For example, PostgreSQL at index 4
                // lands in column 1, row 1.
                grid.Controls.Add(BuildJobTypeCard(jobType, display, subLabel), i % 3, i / 3);
            }

            return grid;
        }

        /// <summary>
        /// Builds one clickable card. Its border is drawn in `Paint`, and a click on the card or
        /// either label writes the job type into the hidden combo.
        /// </summary>
        private Panel BuildJobTypeCard(string jobType, string display, string subLabel)
        {
            var card = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 10, 10),
                BackColor = Color.White,
                Cursor = Cursors.Hand,
            };
            card.Paint += (_, e) =>
            {
                // No selection counts as Folder here, matching the fallback used throughout the
                // dialog.
                bool isSelected = (_jobTypeCombo.SelectedItem as string ?? "Folder") == jobType;
                using var pen = new Pen(isSelected ? AppColors.WizardCardSelectedBorder : AppColors.WizardCardBorder, isSelected ? 2 : 1);
                // The selected border is a 2-pixel pen; insetting the rectangle by 1 keeps both
                // pixels inside the card's bounds.
                int inset = isSelected ? 1 : 0;
                e.Graphics.DrawRectangle(pen, inset, inset, card.Width - 1 - inset * 2, card.Height - 1 - inset * 2);
            };

            var nameLabel = new Label { Text = display, Font = _cardNameFont, ForeColor = AppColors.Ink, AutoSize = true, BackColor = Color.Transparent, Location = new Point(13, 10) };
            var subLabelControl = new Label { Text = subLabel, Font = _cardSubFont, ForeColor = AppColors.Ink35, AutoSize = true, BackColor = Color.Transparent, Location = new Point(13, 32) };
            card.Controls.Add(nameLabel);
            card.Controls.Add(subLabelControl);

            // Labels capture their own clicks, so the same handler is attached to the card and
            // both labels. Otherwise clicking the text would do nothing.
            void SelectThis(object? _, EventArgs __) => _jobTypeCombo.SelectedItem = jobType;
            card.Click += SelectThis;
            nameLabel.Click += SelectThis;
            subLabelControl.Click += SelectThis;

            _jobTypeCards[jobType] = card;
            return card;
        }

        private void UpdateJobTypeCardSelection()
        {
            string selected = (_jobTypeCombo.SelectedItem as string) ?? "Folder";
            foreach (KeyValuePair<string, Panel> pair in _jobTypeCards)
            {
                pair.Value.BackColor = pair.Key == selected ? AppColors.WizardCardSelectedFill : Color.White;
                // `Invalidate` forces `Paint` to run again, redrawing the border in its selected
                // or unselected style.
                pair.Value.Invalidate();
            }
        }

        /// <summary>
        /// Holds the parts of one rail entry that `RefreshRail` restyles, plus the error flag set
        /// by `HighlightStep`.
        /// </summary>
        private sealed class RailChip
        {
            public Panel Panel = null!;
            public Panel ActiveBar = null!;
            public Label NumberLabel = null!;
            public Label NameLabel = null!;
            public bool HasError;
        }

        /// <summary>
        /// Builds the left rail: a header, a footer note and a stack of six chips, one per step.
        /// </summary>
        private Panel BuildRail()
        {
            var rail = new Panel { Dock = DockStyle.Left, Width = 236, BackColor = AppColors.WizardRail };

            var header = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = AppColors.WizardRail };
            header.Controls.Add(new Label { Text = "JOB SETUP", Font = _railKickerFont, ForeColor = AppColors.WizardRailKicker, AutoSize = true, Location = new Point(22, 22) });

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 96, BackColor = AppColors.WizardRail, Padding = new Padding(22, 0, 22, 16) };
            var hairline = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = AppColors.WizardRailHairline, Margin = new Padding(0, 0, 0, 12) };
            var footerLabel = new Label { Dock = DockStyle.Fill, Text = "Steps can be completed in any order. Job Title and Job Type are required before the job can be saved.", Font = _railSubFont, ForeColor = AppColors.WizardRailKicker };
            footer.Controls.Add(footerLabel);
            footer.Controls.Add(hairline);

            var chipStack = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = AppColors.WizardRail };
            for (int i = 0; i < StepCount; i++)
            {
                chipStack.Controls.Add(BuildRailChip(i));
            }

            // The Fill-docked chip stack is added first, so the footer and header, added after it,
            // claim the bottom and top edges first.
            rail.Controls.Add(chipStack);
            rail.Controls.Add(footer);
            rail.Controls.Add(header);
            return rail;
        }

        /// <summary>
        /// Builds one 236×58 chip: a hidden active bar, a round number badge, a name and a
        /// sub-line. Every part navigates to the step when clicked.
        /// </summary>
        private Panel BuildRailChip(int index)
        {
            var chip = new Panel { Width = 236, Height = 58, Margin = new Padding(0), BackColor = AppColors.WizardRail, Cursor = Cursors.Hand };
            var activeBar = new Panel { Size = new Size(3, 58), Location = new Point(0, 0), BackColor = Color.White, Visible = false };

            var numberLabel = new Label
            {
                Size = new Size(24, 24),
                Location = new Point(22, 17),
                Text = (index + 1).ToString(),
                Font = _railNumberFont,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.White,
                BackColor = AppColors.WizardRailHairline,
            };
            // Clipping the label to a 24×24 ellipse region makes the number badge round.
            using (var path = new System.Drawing.Drawing2D.GraphicsPath())
            {
                path.AddEllipse(0, 0, 24, 24);
                numberLabel.Region = new Region(path);
            }

            var nameLabel = new Label { AutoSize = true, Location = new Point(58, 11), Text = StepTitles[index], Font = _railNameFont, ForeColor = AppColors.WizardRailStepName, BackColor = Color.Transparent };
            var subLabel = new Label { AutoSize = true, Location = new Point(58, 31), Text = StepSubLabels[index], Font = _railSubFont, ForeColor = AppColors.WizardRailSubLabel, BackColor = Color.Transparent };

            chip.Controls.Add(activeBar);
            chip.Controls.Add(numberLabel);
            chip.Controls.Add(nameLabel);
            chip.Controls.Add(subLabel);

            // The same handler goes on all five controls, because child labels capture clicks that
            // would otherwise never reach the chip panel.
            void GoToThis(object? _, EventArgs __) => GoToStep(index);
            chip.Click += GoToThis;
            numberLabel.Click += GoToThis;
            nameLabel.Click += GoToThis;
            subLabel.Click += GoToThis;
            activeBar.Click += GoToThis;

            _railChips[index] = new RailChip
            {
                Panel = chip,
                ActiveBar = activeBar,
                NumberLabel = numberLabel,
                NameLabel = nameLabel,
            };
            return chip;
        }

        /// <summary>
        /// Restyles all six chips from `_currentStep` and each chip's error flag. Active,
        /// before-current and after-current chips get different badge colours.
        /// </summary>
        private void RefreshRail()
        {
            for (int i = 0; i < StepCount; i++)
            {
                var chip = _railChips[i];
                bool isActive = i == _currentStep;
                // "Done" only means positioned before the current step; nothing checks whether
                // that step's fields are complete.
                bool isDone = i < _currentStep;

                chip.Panel.BackColor = isActive ? AppColors.WizardRailActiveFill : AppColors.WizardRail;
                chip.ActiveBar.Visible = isActive;

                if (isActive)
                {
                    chip.NumberLabel.BackColor = Color.White;
                    chip.NumberLabel.ForeColor = AppColors.Teal;
                }
                else if (isDone)
                {
                    chip.NumberLabel.BackColor = AppColors.WizardRailChipDoneFill;
                    chip.NumberLabel.ForeColor = Color.White;
                }
                else
                {
                    chip.NumberLabel.BackColor = AppColors.WizardRailHairline;
                    chip.NumberLabel.ForeColor = Color.White;
                }

                // The error style takes priority over the active colour, so an erroneous step
                // stays marked while it is the current step.
                chip.NameLabel.Text = (chip.HasError ? TabErrorMarker : string.Empty) + StepTitles[i];
                chip.NameLabel.Font = isActive ? _railNameActiveFont : _railNameFont;
                chip.NameLabel.ForeColor = chip.HasError ? AppColors.LoginErrorBorder : (isActive ? Color.White : AppColors.WizardRailStepName);
            }
        }

        /// <summary>
        /// Builds the strip under the header that echoes the job title and type on every step after
        /// Job Details, with a link back to that step.
        /// </summary>
        private Panel BuildContextStrip()
        {
            var strip = new Panel
            {
                Dock = DockStyle.Top,
                Height = 44,
                BackColor = AppColors.WizardContextStripFill,
                Padding = new Padding(30, 0, 20, 0),
                Visible = false,
            };
            // Draws a one-pixel bottom rule along the strip's last row.
            strip.Paint += (_, e) =>
            {
                using var pen = new Pen(AppColors.WizardContextStripBorder);
                e.Graphics.DrawLine(pen, 0, strip.Height - 1, strip.Width, strip.Height - 1);
            };

            var contentRow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = Color.Transparent };
            contentRow.Controls.Add(MakeContextCap("JOB TITLE"));
            _contextTitleValue = new Label { AutoSize = true, Font = _contextValueFont, ForeColor = AppColors.WizardContextValue, Margin = new Padding(0, 14, 28, 0) };
            contentRow.Controls.Add(_contextTitleValue);
            contentRow.Controls.Add(MakeContextCap("JOB TYPE"));
            _contextTypeValue = new Label { AutoSize = true, Font = _contextValueFont, ForeColor = AppColors.WizardContextValue, Margin = new Padding(0, 14, 28, 0) };
            contentRow.Controls.Add(_contextTypeValue);

            var editLink = new LinkLabel
            {
                Text = "Edit job details",
                AutoSize = true,
                Font = AppFonts.Regular(8.5f),
                LinkColor = AppColors.Teal,
                ActiveLinkColor = AppColors.TealDark,
                LinkBehavior = LinkBehavior.HoverUnderline,
                Margin = new Padding(4, 15, 0, 0),
            };
            editLink.LinkClicked += (_, _) => GoToStep(StepJobDetails);
            contentRow.Controls.Add(editLink);

            strip.Controls.Add(contentRow);
            return strip;

            Label MakeContextCap(string text) => new Label
            {
                Text = text,
                Font = _contextCapFont,
                ForeColor = AppColors.Ink35,
                AutoSize = true,
                Margin = new Padding(0, 16, 6, 0),
            };
        }

        private void UpdateContextStrip()
        {
            // A blank title shows "Untitled job"; otherwise the trimmed title is shown.
            _contextTitleValue.Text = string.IsNullOrWhiteSpace(_jobTitleBox.Text) ? "Untitled job" : _jobTitleBox.Text.Trim();
            _contextTypeValue.Text = JobTypeDisplayName((_jobTypeCombo.SelectedItem as string) ?? "Folder");
        }

        /// <summary>
        /// Only "FullSystemImage" needs a friendlier label; every other stored type is already
        /// readable as is.
        /// </summary>
        private static string JobTypeDisplayName(string jobType) => jobType switch
        {
            "FullSystemImage" => "Full System Image",
            _ => jobType,
        };

        private Panel BuildFooter()
        {
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = AppColors.WizardFooterFill };
            footer.Paint += (_, e) =>
            {
                using var pen = new Pen(AppColors.WizardFooterTopBorder);
                e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            };

            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Color.Transparent, Padding = new Padding(30, 0, 30, 0) };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // Cancel only sets the result and closes. Anything an earlier failed Save wrote onto
            // `_job` stays on that object.
            var cancelButton = new Button { Text = _localizationService.Get("Btn.Cancel", "Cancel"), AutoSize = true, Padding = new Padding(16, 7, 16, 7), FlatStyle = FlatStyle.Flat, Anchor = AnchorStyles.Left };
            cancelButton.Click += (_, _) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            table.Controls.Add(cancelButton, 0, 0);

            // Right-to-left flow places the first-added control rightmost, so the visual order
            // from left to right is counter, Previous, Next, Save.
            var rightSide = new FlowLayoutPanel
            {
                Anchor = AnchorStyles.Right,
                AutoSize = true,
                WrapContents = false,
                FlowDirection = FlowDirection.RightToLeft,
                BackColor = Color.Transparent,
            };
            _saveButton = new Button { Text = _localizationService.Get("Btn.Save", "Save"), AutoSize = true, Padding = new Padding(18, 7, 18, 7), FlatStyle = FlatStyle.Flat, BackColor = AppColors.PrimaryAccent, ForeColor = Color.White, Margin = new Padding(6, 0, 0, 0) };
            _saveButton.Click += (_, _) => OnSaveClicked();

            _nextButton = new Button { Text = "Next", AutoSize = true, Padding = new Padding(16, 7, 16, 7), FlatStyle = FlatStyle.Flat, Margin = new Padding(6, 0, 0, 0) };
            // Next and Previous pass an unclamped index; `GoToStep` clamps it, and the buttons are
            // also disabled at the ends.
            _nextButton.Click += (_, _) => GoToStep(_currentStep + 1);

            _prevButton = new Button { Text = "Previous", AutoSize = true, Padding = new Padding(16, 7, 16, 7), FlatStyle = FlatStyle.Flat, Margin = new Padding(6, 0, 0, 0) };
            _prevButton.Click += (_, _) => GoToStep(_currentStep - 1);

            _stepCounterLabel = new Label { AutoSize = true, ForeColor = AppColors.MutedText, Margin = new Padding(10, 9, 8, 0) };

            rightSide.Controls.Add(_saveButton);
            rightSide.Controls.Add(_nextButton);
            rightSide.Controls.Add(_prevButton);
            rightSide.Controls.Add(_stepCounterLabel);
            table.Controls.Add(rightSide, 1, 0);

            footer.Controls.Add(table);

            // Enter triggers Save, so the same validation runs from any step; Escape triggers
            // Cancel.
            AcceptButton = _saveButton;
            CancelButton = cancelButton;

            return footer;
        }

        /// <summary>
        /// Shows exactly one step host and refreshes the strip, footer buttons, counter and rail to
        /// match.
        /// </summary>
        private void GoToStep(int step)
        {
            // Clamps to 0..5, so GoToStep(6) lands on step 5 and GoToStep(-1) on step 0.
            step = Math.Max(StepJobDetails, Math.Min(StepCount - 1, step));
            _currentStep = step;

            for (int i = 0; i < StepCount; i++)
            {
                _stepHosts[i].Visible = i == step;
            }

            // The context strip is hidden on Job Details, the step that edits the very values it
            // echoes.
            _contextStrip.Visible = step != StepJobDetails;
            _prevButton.Enabled = step > StepJobDetails;
            _nextButton.Enabled = step < StepCount - 1;
            _stepCounterLabel.Text = $"Step {step + 1} of {StepCount}";
            UpdateContextStrip();
            RefreshRail();
        }

        private void HighlightStep(int step, bool hasError)
        {
            _railChips[step].HasError = hasError;
            RefreshRail();
        }

        /// <summary>
        /// Marks the step's chip with the error style before showing it, so the marker is already
        /// visible when the step opens.
        /// </summary>
        private void NavigateToErrorStep(int step)
        {
            HighlightStep(step, true);
            GoToStep(step);
        }

        /// <summary>
        /// Builds the Folder job's source: a local/network choice, a read-only local path with
        /// Browse, and two warning labels, plus the network panel.
        /// </summary>
        private Panel BuildFolderSourcePanel()
        {
            var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 8), Controls = { CreateFieldLabel("Location Type") } };

            var locationTypeRow = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 8) };
            _sourceLocalFolderRadio = new RadioButton { Text = LocalFolderDisplayText, AutoSize = true, Checked = true, Margin = new Padding(0, 2, 24, 2) };
            _sourceNetworkFolderRadio = new RadioButton { Text = NetworkFolderDisplayText, AutoSize = true, Margin = new Padding(0, 2, 0, 2) };
            _sourceLocalFolderRadio.CheckedChanged += (_, _) => UpdateSourceLocationTypeVisibility();
            _sourceNetworkFolderRadio.CheckedChanged += (_, _) => UpdateSourceLocationTypeVisibility();
            locationTypeRow.Controls.Add(_sourceLocalFolderRadio);
            locationTypeRow.Controls.Add(_sourceNetworkFolderRadio);
            panel.Controls.Add(locationTypeRow);

            _sourceLocalFolderSubPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
            _sourceLocalFolderSubPanel.Controls.Add(CreateFieldLabel("Source Folder"));
            var sourceRow = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false };
            // Read-only, so the path only changes through Browse, which also triggers the
            // long-path and mapped-drive checks.
            _sourceFolderBox = new TextBox { Width = SourceDestFieldWidth, ReadOnly = true, Margin = new Padding(0, 0, 8, 0) };
            var sourceBrowseButton = new Button { Text = "Browse...", AutoSize = true, FlatStyle = FlatStyle.Flat };
            sourceBrowseButton.Click += (_, _) => BrowseForFolder(_sourceFolderBox);
            sourceRow.Controls.Add(_sourceFolderBox);
            sourceRow.Controls.Add(sourceBrowseButton);
            _sourceLocalFolderSubPanel.Controls.Add(sourceRow);

            _longPathWarningLabel = new Label { AutoSize = true, MaximumSize = new Size(WizardWarningWrapWidth, 0), Visible = false, Padding = new Padding(8, 4, 8, 4), Margin = new Padding(0, 6, 0, 0), BackColor = AppColors.StatusWarningBackground, ForeColor = AppColors.StatusWarningText };
            _sourceLocalFolderSubPanel.Controls.Add(_longPathWarningLabel);

            _sourceFolderNotFoundWarningLabel = new Label { AutoSize = true, MaximumSize = new Size(WizardWarningWrapWidth, 0), Visible = false, Padding = new Padding(8, 4, 8, 4), Margin = new Padding(0, 6, 0, 0), BackColor = AppColors.StatusFailedBackground, ForeColor = AppColors.StatusFailedText };
            _sourceLocalFolderSubPanel.Controls.Add(_sourceFolderNotFoundWarningLabel);

            panel.Controls.Add(_sourceLocalFolderSubPanel);

            // Hidden until the Network Folder radio is chosen;
            // `UpdateSourceLocationTypeVisibility` swaps it with the local panel.
            _sourceNetworkPanel = new NetworkFolderPanel(_networkFolderConnectionTester, SourceDestFieldWidth) { Visible = false };
            panel.Controls.Add(_sourceNetworkPanel);

            return panel;
        }

        private void UpdateSourceLocationTypeVisibility()
        {
            _sourceLocalFolderSubPanel.Visible = _sourceLocalFolderRadio.Checked;
            _sourceNetworkPanel.Visible = _sourceNetworkFolderRadio.Checked;
        }

        /// <summary>
        /// Shows the destination panel that matches the combo and applies the rule that FTP or
        /// encryption forces Compressed Zip. It then re-evaluates the mapped-drive warning.
        /// </summary>
        private void UpdateDestinationLocationTypeVisibility()
        {
            string locationType = LocationTypeFromDisplayText((_destinationLocationTypeCombo.SelectedItem as string) ?? LocalFolderDisplayText);
            _destinationLocalFolderSubPanel.Visible = locationType == "LocalFolder";
            _destinationNetworkPanel.Visible = locationType == "NetworkFolder";
            _destinationFtpPanel.Visible = locationType == "FTP";

            // Encryption's only effect on the destination is forcing the zip format.
            bool encryptionForcesZip = _encryptionEnabledCheckBox.Checked;

            // FTP destinations and encrypted jobs always use Compressed Zip; the
            // "Same Structure of folders and files" option is disabled for them.
            bool ftpSelected = locationType == "FTP";
            bool sameStructureDisabled = ftpSelected || encryptionForcesZip;

            // Checking the zip radio clears Same Structure as its group partner and fires both
            // radios' handlers, which refresh the zip-name and sync options.
            if (sameStructureDisabled)
            {
                _compressedZipRadio.Checked = true;
            }

            _sameStructureRadio.Enabled = !sameStructureDisabled;

            UpdateMappedDriveWarning();
        }

        /// <summary>
        /// Warns only for database jobs whose local destination path sits on a mapped network
        /// drive; every other case hides and clears the label.
        /// </summary>
        private void UpdateMappedDriveWarning()
        {
            string jobType = (_jobTypeCombo.SelectedItem as string) ?? "Folder";
            string locationType = LocationTypeFromDisplayText((_destinationLocationTypeCombo.SelectedItem as string) ?? LocalFolderDisplayText);

            string? serviceAccountName = DatabaseServiceAccountDisplayName(jobType);
            // Any one of the three conditions is enough to hide the warning; the detector is only
            // called once the first two pass.
            if (serviceAccountName == null
                || locationType != "LocalFolder"
                || !MappedNetworkDriveDetector.TryGetMappedNetworkDriveRoot(_destinationFolderBox.Text, out string? mappedRoot))
            {
                _mappedDriveWarningLabel.Visible = false;
                _mappedDriveWarningLabel.Text = string.Empty;
                return;
            }

            _mappedDriveWarningLabel.Text = $"⚠ This destination uses a mapped network drive ({mappedRoot}), which may not be accessible to the {serviceAccountName} service account, even though it works for your own account. Consider using a UNC path (\\\\server\\share\\folder) instead, and ensure the database service's own account has permission on that share.";
            _mappedDriveWarningLabel.Visible = true;
        }

        /// <summary>Service name used in the mapped-drive warning text; null for job types that are
        /// not database jobs.</summary>
        private static string? DatabaseServiceAccountDisplayName(string jobType) => jobType switch
        {
            "MS SQL Server" => "SQL Server",
            "Oracle" => "Oracle",
            "MySQL" => "MySQL",
            "PostgreSQL" => "PostgreSQL",
            _ => null, // Folder and Full System Image jobs.
        };

        /// <summary>
        /// Any unknown or null stored value maps to Local Folder.
        /// </summary>
        private static string LocationTypeDisplayText(string locationType) => locationType switch
        {
            "NetworkFolder" => NetworkFolderDisplayText,
            "FTP" => FtpDisplayText,
            _ => LocalFolderDisplayText,
        };

        /// <summary>
        /// The reverse mapping; any unrecognised text counts as LocalFolder.
        /// </summary>
        private static string LocationTypeFromDisplayText(string displayText) => displayText switch
        {
            NetworkFolderDisplayText => "NetworkFolder",
            FtpDisplayText => "FTP",
            _ => "LocalFolder",
        };

        /// <summary>
        /// Builds the database source: the connection panel plus a checklist whose item 0 is always
        /// "All", with the database names after it.
        /// </summary>
        private Panel BuildDatabaseSourcePanel()
        {
            var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 8) };
            _dbConnectionPanel = new DatabaseConnectionPanel(_databaseConnectionTester, "MS SQL Server", _localizationService, SourceDestFieldWidth);
            // A successful test refills the list from the server's names while keeping earlier
            // selections. A failed test empties and disables the list.
            _dbConnectionPanel.ConnectionTested += (_, result) =>
            {
                if (result.Success)
                {
                    PopulateDatabaseNamesList(result.DatabaseNames);
                }
                else
                {
                    // Emptying the list also makes `GetPreviouslySelectedDatabaseState` read
                    // `_job.DatabaseNamesCsv` again on the next fill.
                    _databaseNamesList.Items.Clear();
                    _databaseNamesList.Enabled = false;
                }
            };
            panel.Controls.Add(_dbConnectionPanel);
            panel.Controls.Add(CreateFieldLabel("Database Name (multiple selection, default: All)"));
            _databaseNamesList = new CheckedListBox { Width = SourceDestFieldWidth, Height = 130, CheckOnClick = true, Enabled = false, Margin = new Padding(0, 0, 0, 8) };
            // The handler is attached by name so `PopulateDatabaseNamesList` and the deferred
            // update can detach and reattach it.
            _databaseNamesList.ItemCheck += OnDatabaseNameItemCheck;
            panel.Controls.Add(_databaseNamesList);
            return panel;
        }

        private Panel BuildSystemImageSourcePanel()
        {
            var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 8) };

            _systemImagePreflightStatusLabel = new Label { Text = "Checking this machine's Full System Image support...", AutoSize = true, MaximumSize = new Size(WizardWarningWrapWidth, 0), ForeColor = AppColors.MutedText, Margin = new Padding(0, 4, 0, 8) };
            panel.Controls.Add(_systemImagePreflightStatusLabel);

            _systemImageToolBlockedWarningLabel = new Label { AutoSize = true, MaximumSize = new Size(WizardWarningWrapWidth, 0), Visible = false, Padding = new Padding(8, 4, 8, 4), Margin = new Padding(0, 0, 0, 8), BackColor = AppColors.StatusFailedBackground, ForeColor = AppColors.StatusFailedText };
            panel.Controls.Add(_systemImageToolBlockedWarningLabel);

            _systemImageHomeEditionWarningLabel = new Label { Text = "⚠ Full System Image backup may not be available on Windows Home editions. wbadmin's system image capability is typically limited to Pro/Enterprise editions.", AutoSize = true, MaximumSize = new Size(WizardWarningWrapWidth, 0), Visible = false, Padding = new Padding(8, 4, 8, 4), Margin = new Padding(0, 0, 0, 8), BackColor = AppColors.StatusWarningBackground, ForeColor = AppColors.StatusWarningText };
            panel.Controls.Add(_systemImageHomeEditionWarningLabel);

            _systemImageClientInfoLabel = new Label { Text = "This will back up drive C: and any additional volumes required for Windows to start and recover (System Reserved/EFI partition, etc.) — these are always included automatically.", AutoSize = true, MaximumSize = new Size(WizardWarningWrapWidth, 0), ForeColor = AppColors.BodyText, Margin = new Padding(0, 0, 0, 8) };
            panel.Controls.Add(_systemImageClientInfoLabel);

            _systemImageModeGroupPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Visible = false, Margin = new Padding(0, 0, 0, 8) };
            _systemImageModeGroupPanel.Controls.Add(CreateFieldLabel("Backup Type"));
            _systemImageFullImageRadio = new RadioButton { Text = "Full System Image (bare-metal image)", AutoSize = true, Checked = true, Margin = new Padding(0, 2, 0, 2) };
            _systemImageSystemStateRadio = new RadioButton { Text = "System State Backup (AD, SYSVOL, registry, boot files — smaller, faster)", AutoSize = true, Margin = new Padding(0, 2, 0, 2) };
            _systemImageFullImageRadio.CheckedChanged += (_, _) => UpdateSystemImageModeVisibility();
            _systemImageSystemStateRadio.CheckedChanged += (_, _) => UpdateSystemImageModeVisibility();
            _systemImageModeGroupPanel.Controls.Add(_systemImageFullImageRadio);
            _systemImageModeGroupPanel.Controls.Add(_systemImageSystemStateRadio);
            panel.Controls.Add(_systemImageModeGroupPanel);

            _systemImageAdditionalVolumesLabel = CreateFieldLabel("Additional volumes to include (optional)");
            panel.Controls.Add(_systemImageAdditionalVolumesLabel);
            _systemImageAdditionalVolumesList = new CheckedListBox { Width = 300, Height = 100, CheckOnClick = true, Margin = new Padding(0, 0, 0, 8) };
            panel.Controls.Add(_systemImageAdditionalVolumesList);
            // Called at build time with no preset; this fills the list with any additional fixed
            // drives, all unchecked.
            PopulateAdditionalVolumesList();

            var noAutomationNote = new Label
            {
                Text = "ℹ Full System Image jobs can only be run manually (Execute Job) — scheduled/automatic execution is not supported for this job type, since creating a system image requires administrator approval every time it runs.",
                AutoSize = true,
                MaximumSize = new Size(WizardWarningWrapWidth, 0),
                Padding = new Padding(8, 4, 8, 4),
                Margin = new Padding(0, 0, 0, 4),
                BackColor = AppColors.StatusRunningBackground,
                ForeColor = AppColors.StatusRunningText,
            };
            panel.Controls.Add(noAutomationNote);

            return panel;
        }

        /// <summary>
        /// Runs the system-image compatibility check and applies its result, unless a newer run has
        /// started in the meantime.
        /// </summary>
        private async Task RunSystemImagePreflightAsync()
        {
            // Cancelling the previous source only flags that run as superseded; its awaited check
            // itself is not interrupted.
            _preflightScanCts?.Cancel();
            _preflightScanCts?.Dispose();
            var cts = new CancellationTokenSource();
            _preflightScanCts = cts;

            // Clearing the result makes Save refuse this job type until the new check completes.
            _systemImagePreflightResult = null;
            _systemImagePreflightStatusLabel.Text = "Checking this machine's Full System Image support...";
            _systemImageToolBlockedWarningLabel.Visible = false;
            _systemImageHomeEditionWarningLabel.Visible = false;

            // No token is passed, so the check always runs to the end; cancellation is only
            // consulted after it returns.
            var preflight = await WindowsSystemImagePreflightService.RunAsync();
            // This is a local copy of the source, so a superseded run checks its own flag and
            // leaves the newer run's label text alone.
            if (cts.Token.IsCancellationRequested)
            {
                return;
            }

            _systemImagePreflightResult = preflight;
            ApplyPreflightResultToUi(preflight);
        }

        /// <summary>
        /// Maps the preflight result onto the UI: the mode choice appears only on Server, the
        /// Home-edition warning follows the result, and an unusable result shows the blocked
        /// warning and stops there.
        /// </summary>
        private void ApplyPreflightResultToUi(SystemImagePreflightResult result)
        {
            bool isServer = result.ProductType == WindowsProductType.Server;

            _systemImageModeGroupPanel.Visible = isServer;
            _systemImageClientInfoLabel.Visible = !isServer;
            // Client editions do not offer System State, so a previously chosen System State
            // silently falls back to Full System Image.
            if (!isServer && _systemImageSystemStateRadio.Checked)
            {
                _systemImageFullImageRadio.Checked = true;
            }
            UpdateSystemImageModeVisibility();

            // Shown whether or not the tool is usable, so a Home-edition machine can show both
            // warnings.
            _systemImageHomeEditionWarningLabel.Visible = result.IsHomeEdition;

            // The early return leaves the detected-edition text unset; the status line only points
            // to the blocked warning.
            if (!result.IsUsable)
            {
                _systemImageToolBlockedWarningLabel.Visible = true;
                _systemImageToolBlockedWarningLabel.Text = "⚠ wbadmin.exe could not be found on this machine. Full System Image backup is not available here.";
                _systemImagePreflightStatusLabel.Text = "Full System Image is not currently usable on this machine — see below.";
                return;
            }

            _systemImageToolBlockedWarningLabel.Visible = false;
            string productTypeLabel = result.ProductType switch
            {
                WindowsProductType.Workstation => "Client (Workstation)",
                WindowsProductType.Server => "Server",
                _ => "Unknown",
            };
            string editionSuffix = string.IsNullOrWhiteSpace(result.EditionId) ? string.Empty : $" ({result.EditionId})";

            // Exit code 0 is reported as confirmed; any other code gets the neutral unverified
            // message, with a Server-only install hint.
            if (result.WbadminExitCode == 0)
            {
                _systemImagePreflightStatusLabel.Text = $"Detected: {productTypeLabel} edition{editionSuffix}. wbadmin is available and confirmed working.";
            }
            else
            {
                // Without elevation a non-zero exit code alone doesn't mean the tool is unusable,
                // so this stays a neutral "not fully verified" message.
                string serverRoleNote = isServer
                    ? " If the Windows Server Backup feature isn't installed yet, install it before running this job: Install-WindowsFeature Windows-Server-Backup (PowerShell, run as Administrator)."
                    : string.Empty;
                _systemImagePreflightStatusLabel.Text = $"Detected: {productTypeLabel} edition{editionSuffix}. wbadmin.exe is present, but its status could not be fully verified without administrator rights — this is normal (this app runs unelevated day-to-day; only Execute Job elevates it). The real check happens when you run the job.{serverRoleNote}";
            }
        }

        /// <summary>
        /// Additional volumes only apply to a full image, so System State mode hides them.
        /// </summary>
        private void UpdateSystemImageModeVisibility()
        {
            bool fullImageSelected = _systemImageFullImageRadio.Checked;
            _systemImageAdditionalVolumesLabel.Visible = fullImageSelected;
            _systemImageAdditionalVolumesList.Visible = fullImageSelected;
        }

        /// <summary>
        /// Rebuilds the volume list from the current fixed drives. Checks come from `preSelected`
        /// when given, otherwise from whatever is ticked now, so a rebuild keeps the user's
        /// choices.
        /// </summary>
        private void PopulateAdditionalVolumesList(IReadOnlyList<string>? preSelected = null)
        {
            // Matching ignores case, so a saved value in a different case still comes back
            // checked.
            HashSet<string> selected = preSelected != null
                ? new HashSet<string>(preSelected, StringComparer.OrdinalIgnoreCase)
                : GetCurrentlyCheckedAdditionalVolumes();

            _systemImageAdditionalVolumesList.Items.Clear();
            foreach (string volume in LocalFixedDriveEnumerator.GetAdditionalFixedDriveLetters())
            {
                _systemImageAdditionalVolumesList.Items.Add(volume, selected.Contains(volume));
            }
        }

        private HashSet<string> GetCurrentlyCheckedAdditionalVolumes()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < _systemImageAdditionalVolumesList.Items.Count; i++)
            {
                if (_systemImageAdditionalVolumesList.GetItemChecked(i))
                {
                    set.Add(_systemImageAdditionalVolumesList.Items[i].ToString()!);
                }
            }
            return set;
        }

        private string? GetSelectedAdditionalVolumesCsv()
        {
            var selected = new List<string>();
            for (int i = 0; i < _systemImageAdditionalVolumesList.Items.Count; i++)
            {
                if (_systemImageAdditionalVolumesList.GetItemChecked(i))
                {
                    selected.Add(_systemImageAdditionalVolumesList.Items[i].ToString()!);
                }
            }
            // Two checked items "A" and "B" give "A,B"; none checked gives null rather than an
            // empty string.
            return selected.Count > 0 ? string.Join(",", selected) : null;
        }

        /// <summary>
        /// Builds the Destination step: the location-type combo, three location panels, the storage
        /// format, the sync options and the zip file-name format.
        /// </summary>
        private Panel BuildDestinationPanel()
        {
            var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 8) };

            panel.Controls.Add(CreateFieldLabel("Location Type"));
            _destinationLocationTypeCombo = new ComboBox { Width = 240, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 0, 0, 8) };
            _destinationLocationTypeCombo.Items.AddRange(new object[] { LocalFolderDisplayText, NetworkFolderDisplayText, FtpDisplayText });
            // The default selection is set before the change handler is attached, so no handler
            // runs during build.
            _destinationLocationTypeCombo.SelectedItem = LocalFolderDisplayText;
            // Each change re-runs the panel switch, the zip coupling and the mapped-drive check.
            _destinationLocationTypeCombo.SelectedIndexChanged += (_, _) => UpdateDestinationLocationTypeVisibility();
            panel.Controls.Add(_destinationLocationTypeCombo);

            _destinationLocalFolderSubPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
            _destinationLocalFolderSubPanel.Controls.Add(CreateFieldLabel("Destination Folder"));
            var destRow = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 14) };
            _destinationFolderBox = new TextBox { Width = SourceDestFieldWidth, ReadOnly = true, Margin = new Padding(0, 0, 8, 0) };
            var destBrowseButton = new Button { Text = "Browse...", AutoSize = true, FlatStyle = FlatStyle.Flat };
            destBrowseButton.Click += (_, _) => BrowseForFolder(_destinationFolderBox);
            destRow.Controls.Add(_destinationFolderBox);
            destRow.Controls.Add(destBrowseButton);
            _destinationLocalFolderSubPanel.Controls.Add(destRow);

            _mappedDriveWarningLabel = new Label { AutoSize = true, MaximumSize = new Size(WizardWarningWrapWidth, 0), Visible = false, Padding = new Padding(8, 4, 8, 4), Margin = new Padding(0, 0, 0, 14), BackColor = AppColors.StatusWarningBackground, ForeColor = AppColors.StatusWarningText };
            _destinationLocalFolderSubPanel.Controls.Add(_mappedDriveWarningLabel);

            panel.Controls.Add(_destinationLocalFolderSubPanel);

            _destinationNetworkPanel = new NetworkFolderPanel(_networkFolderConnectionTester, SourceDestFieldWidth) { Visible = false, Margin = new Padding(0, 0, 0, 8) };
            panel.Controls.Add(_destinationNetworkPanel);

            _destinationFtpPanel = new FtpDestinationPanel(_ftpConnectionTester, SourceDestFieldWidth) { Visible = false, Margin = new Padding(0, 0, 0, 8) };
            panel.Controls.Add(_destinationFtpPanel);

            _storageFormatLabel = CreateFieldLabel("Storage Format");
            panel.Controls.Add(_storageFormatLabel);

            _sameStructureRadio = new RadioButton { Text = "Same Structure of folders and files", AutoSize = true, Margin = new Padding(0, 2, 0, 2) };
            _compressedZipRadio = new RadioButton { Text = "Compressed Zip", AutoSize = true, Margin = new Padding(0, 2, 0, 10) };
            // Both radios refresh the zip-name field and the sync options, because one radio's
            // change always flips the other.
            _sameStructureRadio.CheckedChanged += (_, _) =>
            {
                UpdateZipFileNameEnabled();
                UpdateSyncOptionsVisibility();
            };
            _compressedZipRadio.CheckedChanged += (_, _) =>
            {
                UpdateZipFileNameEnabled();
                UpdateSyncOptionsVisibility();
            };
            panel.Controls.Add(_sameStructureRadio);
            panel.Controls.Add(_compressedZipRadio);

            _syncOptionsSectionContainer = BuildSyncOptionsSection();
            panel.Controls.Add(_syncOptionsSectionContainer);

            _zipFileNameFormatLabel = CreateFieldLabel("Zipped File Name Format");
            panel.Controls.Add(_zipFileNameFormatLabel);
            _zipFileNameFormatBox = new TextBox { Width = ZipNameFieldWidth, Margin = new Padding(0, 0, 0, 8) };
            panel.Controls.Add(_zipFileNameFormatBox);

            return panel;
        }

        /// <summary>
        /// Re-scopes the Destination step for the job type. FTP is dropped for Full System Image,
        /// and the storage-format controls are hidden for it.
        /// </summary>
        private void UpdateDestinationOptionsForJobType()
        {
            string jobType = (_jobTypeCombo.SelectedItem as string) ?? "Folder";
            bool isSystemImage = jobType == "FullSystemImage";

            // FTP is not offered for Full System Image jobs. The current choice is kept whenever
            // it is still available.
            string previousSelection = (_destinationLocationTypeCombo.SelectedItem as string) ?? LocalFolderDisplayText;
            // Rebuilding the items briefly clears the selection; the previous text is captured
            // first so it can be restored.
            _destinationLocationTypeCombo.Items.Clear();
            _destinationLocationTypeCombo.Items.Add(LocalFolderDisplayText);
            _destinationLocationTypeCombo.Items.Add(NetworkFolderDisplayText);
            if (!isSystemImage)
            {
                _destinationLocationTypeCombo.Items.Add(FtpDisplayText);
            }
            // If the old choice is gone, as FTP is for a system image, the combo falls back to
            // Local Folder.
            _destinationLocationTypeCombo.SelectedItem = _destinationLocationTypeCombo.Items.Contains(previousSelection) ? previousSelection : LocalFolderDisplayText;
            UpdateDestinationLocationTypeVisibility();

            // Storage Format doesn't apply to a system image — hide it together with the
            // zip/sync options that only belong to it.
            _storageFormatLabel.Visible = !isSystemImage;
            _sameStructureRadio.Visible = !isSystemImage;
            _compressedZipRadio.Visible = !isSystemImage;
            _syncOptionsSectionContainer.Visible = !isSystemImage;
            _zipFileNameFormatLabel.Visible = !isSystemImage;
            _zipFileNameFormatBox.Visible = !isSystemImage;

            // This runs after `UpdateDestinationLocationTypeVisibility`, so a system image ends up
            // with Same Structure checked even when encryption selected the zip format above.
            if (isSystemImage)
            {
                _sameStructureRadio.Checked = true;
            }
        }

        /// <summary>
        /// Builds the Incremental Sync block: the toggle, the locked-on note and the
        /// deletion-policy and checksum options shown only while sync is on.
        /// </summary>
        private FlowLayoutPanel BuildSyncOptionsSection()
        {
            var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 8) };

            _syncModeCheckBox = new CheckBox { Text = "Enable Incremental Sync", AutoSize = true, Margin = new Padding(0, 2, 0, 4) };
            _syncModeCheckBox.CheckedChanged += (_, _) => UpdateSyncOptionsVisibility();
            panel.Controls.Add(_syncModeCheckBox);

            _syncLockedNoteLabel = new Label
            {
                Text = "🔒 Locked on by the Continuous Protection trigger (Trigger step) — it always uses Incremental Sync.",
                AutoSize = true,
                MaximumSize = new Size(600, 0),
                ForeColor = AppColors.MutedText,
                Visible = false,
                Margin = new Padding(20, 0, 0, 6),
            };
            panel.Controls.Add(_syncLockedNoteLabel);

            _syncOptionsPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(20, 0, 0, 10), Visible = false };

            _syncOptionsPanel.Controls.Add(CreateFieldLabel("When a source file is deleted"));
            // Archive starts checked. `PopulateFieldsFromJob` also falls back to it for any stored
            // policy other than Mirror or ArchiveWithRetention.
            _syncDeletionArchiveRadio = new RadioButton { Text = "Keep it (recommended — never auto-delete)", AutoSize = true, Checked = true, Margin = new Padding(0, 2, 0, 2) };
            _syncDeletionMirrorRadio = new RadioButton { Text = "Delete it too (mirror source exactly)", AutoSize = true, Margin = new Padding(0, 2, 0, 2) };
            _syncDeletionArchiveWithRetentionRadio = new RadioButton { Text = "Keep it, but apply this job's retention age", AutoSize = true, Margin = new Padding(0, 2, 0, 8) };
            _syncOptionsPanel.Controls.Add(_syncDeletionArchiveRadio);
            _syncOptionsPanel.Controls.Add(_syncDeletionMirrorRadio);
            _syncOptionsPanel.Controls.Add(_syncDeletionArchiveWithRetentionRadio);

            _syncVerifyChecksumCheckBox = new CheckBox { Text = "Verify with checksum (slower, more thorough)", AutoSize = true, Margin = new Padding(0, 2, 0, 2) };
            _syncOptionsPanel.Controls.Add(_syncVerifyChecksumCheckBox);
            _syncOptionsPanel.Controls.Add(new Label
            {
                Text = "Compares file contents, not just size and date. Recommended for periodic integrity checks, not necessary for routine daily syncs.",
                AutoSize = true,
                MaximumSize = new Size(600, 0),
                ForeColor = AppColors.MutedText,
                Margin = new Padding(20, 0, 0, 10),
            });

            _syncOptionsPanel.Controls.Add(new Label
            {
                Text = "ℹ Renamed or moved files are treated as new files, not detected as renames.",
                AutoSize = true,
                MaximumSize = new Size(600, 0),
                Padding = new Padding(8, 4, 8, 4),
                Margin = new Padding(0, 0, 0, 4),
                BackColor = AppColors.StatusRunningBackground,
                ForeColor = AppColors.StatusRunningText,
            });

            panel.Controls.Add(_syncOptionsPanel);
            return panel;
        }

        /// <summary>
        /// Hides the sync toggle and clears it whenever the job is not Folder with Same Structure.
        /// It then re-applies the Continuous Protection lock.
        /// </summary>
        private void UpdateSyncOptionsVisibility()
        {
            bool eligible = IsSyncEligible();
            _syncModeCheckBox.Visible = eligible;
            // Clearing the box fires `CheckedChanged`, which calls this method again; the second
            // pass finds it already clear.
            if (!eligible && _syncModeCheckBox.Checked)
            {
                _syncModeCheckBox.Checked = false;
            }
            _syncOptionsPanel.Visible = eligible && _syncModeCheckBox.Checked;
            // Runs last, because the lock can re-tick the box that the lines above may have just
            // cleared.
            ApplyContinuousProtectionSyncCoupling();
        }

        /// <summary>
        /// Sync needs both a Folder job and Same Structure. A missing selection counts as Folder.
        /// </summary>
        private bool IsSyncEligible() => (_jobTypeCombo.SelectedItem as string ?? "Folder") == "Folder" && _sameStructureRadio.Checked;

        /// <summary>
        /// Continuous Protection always uses Incremental Sync: while it is selected on an eligible
        /// (Folder + Same Structure) job, the sync checkbox is forced on and locked. With any other
        /// trigger type it is an independent, optional toggle again.
        /// </summary>
        private void ApplyContinuousProtectionSyncCoupling()
        {
            // The null checks cover calls made before the Trigger step is built: `BuildLayout`
            // builds Destination first, and its radios can fire this path early.
            if (_applyingSyncCoupling || _triggerTypeCombo == null || _syncLockedNoteLabel == null)
            {
                return;
            }

            // The flag is set before touching the checkbox, because ticking it fires
            // `UpdateSyncOptionsVisibility`, which would re-enter here.
            _applyingSyncCoupling = true;
            try
            {
                // The lock applies only when Continuous Protection meets an eligible job. For
                // example, switching the job type to a database type releases it, even if that
                // trigger stays selected.
                bool lockOn = SelectedTriggerType == "ContinuousProtection" && IsSyncEligible();
                if (lockOn && !_syncModeCheckBox.Checked)
                {
                    _syncModeCheckBox.Checked = true;
                }
                _syncModeCheckBox.Enabled = !lockOn;
                _syncLockedNoteLabel.Visible = lockOn;
                // Re-applied because the recursive `UpdateSyncOptionsVisibility` call returned
                // early and did not reach its own visibility line.
                _syncOptionsPanel.Visible = IsSyncEligible() && _syncModeCheckBox.Checked;
            }
            finally
            {
                _applyingSyncCoupling = false;
            }
        }

        /// <summary>
        /// Builds the Trigger step. Every trigger's rows are created once;
        /// `UpdateTriggerTypeVisibility` then shows only the rows for the selected trigger.
        /// `_triggerContentPanel` is disabled as a whole for Full System Image.
        /// </summary>
        private Panel BuildTriggerPanel()
        {
            var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 8) };

            _triggerDisabledNoticeLabel = new Label
            {
                Text = "ℹ Full System Image jobs can only be run manually (Execute Job) — scheduled/automatic execution is not supported for this job type, since creating a system image requires administrator approval every time it runs.",
                AutoSize = true,
                MaximumSize = new Size(WizardWarningWrapWidth, 0),
                Visible = false,
                Padding = new Padding(8, 4, 8, 4),
                Margin = new Padding(0, 0, 0, 12),
                BackColor = AppColors.StatusRunningBackground,
                ForeColor = AppColors.StatusRunningText,
            };
            panel.Controls.Add(_triggerDisabledNoticeLabel);

            _triggerContentPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
            FlowLayoutPanel content = _triggerContentPanel;

            content.Controls.Add(CreateFieldLabel("Trigger Type"));
            _triggerTypeCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280, Margin = new Padding(0, 0, 0, 4) };

            // All trigger types to start with; folder-only ones are removed per job type in RebuildTriggerTypeItems.
            _availableTriggerOptions = TriggerTypeOptions.ToList();
            // Combo items and `_availableTriggerOptions` are kept index-aligned;
            // `SelectedTriggerType` reads the stored value at the combo's selected index.
            _triggerTypeCombo.Items.AddRange(_availableTriggerOptions.Select(o => (object)o.Display).ToArray());
            // Each change re-runs the full visibility pass, which also resets out-of-range
            // interval values and swaps debounce defaults.
            _triggerTypeCombo.SelectedIndexChanged += (_, _) => UpdateTriggerTypeVisibility();
            content.Controls.Add(_triggerTypeCombo);

            _eventTriggerNoticeLabel = CreateTriggerNotice("⚠ This trigger only runs while Dorrarel is open. It will not fire if the app is closed when this event happens.");
            content.Controls.Add(_eventTriggerNoticeLabel);

            _appStartNoticeLabel = CreateTriggerNotice("Only fires when Dorrarel launches automatically at Windows startup, not when opened manually.");
            content.Controls.Add(_appStartNoticeLabel);

            // Quiet period for file-watch triggers: the run starts once changes have stopped for this long.
            _debounceRow = CreateTriggerRow();
            _debounceRow.Controls.Add(new Label { Text = "Run after", AutoSize = true, Margin = new Padding(0, 6, 8, 0), Font = AppFonts.Bold(9.5f) });
            // Bounded by `JobValidator`'s maximum; 0 is the lowest value accepted here.
            _debounceSecondsNumeric = new NumericUpDown { Minimum = 0, Maximum = JobValidator.MaxFileChangeDebounceSeconds, Width = 90, Margin = new Padding(0, 2, 8, 0) };
            _debounceSecondsNumeric.ValueChanged += (_, _) => UpdateDebounceFriendlyText();
            _debounceRow.Controls.Add(_debounceSecondsNumeric);
            _debounceRow.Controls.Add(new Label { Text = "seconds of no further changes", AutoSize = true, Margin = new Padding(0, 6, 8, 0) });
            _debounceFriendlyLabel = new Label { AutoSize = true, ForeColor = AppColors.Ink50, Margin = new Padding(0, 6, 0, 0) };
            _debounceRow.Controls.Add(_debounceFriendlyLabel);
            content.Controls.Add(_debounceRow);

            _continuousProtectionNoteLabel = new Label
            {
                Text = "Continuous Protection automatically enables Incremental Sync with a short reaction time. Configure the sync deletion policy on the Destination step.",
                AutoSize = true,
                MaximumSize = new Size(WizardWarningWrapWidth, 0),
                Visible = false,
                Padding = new Padding(8, 4, 8, 4),
                Margin = new Padding(0, 0, 0, 12),
                BackColor = AppColors.StatusRunningBackground,
                ForeColor = AppColors.StatusRunningText,
            };
            content.Controls.Add(_continuousProtectionNoteLabel);

            _shutdownNoteLabel = new Label
            {
                Text = "Looking for a shutdown trigger? Backups can be interrupted mid-write during Windows shutdown, risking a corrupted file — schedule a fixed evening time instead for the same effect, safely.",
                AutoSize = true,
                MaximumSize = new Size(WizardWarningWrapWidth, 0),
                Font = AppFonts.Regular(8.5f),
                ForeColor = AppColors.Ink50,
                Margin = new Padding(0, 0, 0, 12),
            };
            content.Controls.Add(_shutdownNoteLabel);

            _intervalRow = CreateTriggerRow();
            _intervalRow.Controls.Add(new Label { Text = "Every", AutoSize = true, Margin = new Padding(0, 6, 8, 0), Font = AppFonts.Bold(9.5f) });
            // Shared by the minute and hour interval types. Its wide bounds are narrowed per type
            // when `UpdateTriggerTypeVisibility` resets out-of-range values.
            _intervalValueNumeric = new NumericUpDown { Minimum = 0, Maximum = 100000, Width = 80, Margin = new Padding(0, 2, 8, 0) };
            _intervalRow.Controls.Add(_intervalValueNumeric);
            _intervalUnitLabel = new Label { Text = "minutes", AutoSize = true, Margin = new Padding(0, 6, 0, 0) };
            _intervalRow.Controls.Add(_intervalUnitLabel);
            content.Controls.Add(_intervalRow);

            _dailyRow = CreateTriggerRow();
            _dailyRow.Controls.Add(new Label { Text = "Every", AutoSize = true, Margin = new Padding(0, 6, 8, 0), Font = AppFonts.Bold(9.5f) });
            // Bounds come from `JobValidator`, so the spinner and validation agree on the allowed
            // day counts.
            _everyDaysNumeric = new NumericUpDown { Minimum = JobValidator.MinEveryDays, Maximum = JobValidator.MaxEveryDays, Width = 80, Margin = new Padding(0, 2, 8, 0) };
            _dailyRow.Controls.Add(_everyDaysNumeric);
            _dailyRow.Controls.Add(new Label { Text = "day(s)", AutoSize = true, Margin = new Padding(0, 6, 0, 0) });
            content.Controls.Add(_dailyRow);

            _weeklyRow = CreateTriggerRow();
            _weeklyRow.Controls.Add(new Label { Text = "On", AutoSize = true, Margin = new Padding(0, 4, 8, 0), Font = AppFonts.Bold(9.5f) });
            // One checkbox per weekday, keyed by `DayOfWeek` in `_weekdayCheckBoxes`. Load and
            // save go through that dictionary, not through control order.
            foreach ((DayOfWeek day, string shortName) in TriggerTypes.Weekdays)
            {
                var checkBox = new CheckBox { Text = shortName, AutoSize = true, Margin = new Padding(0, 2, 10, 0) };
                _weekdayCheckBoxes[day] = checkBox;
                _weeklyRow.Controls.Add(checkBox);
            }
            content.Controls.Add(_weeklyRow);

            _monthlyRow = CreateTriggerRow();
            _monthlyRow.Controls.Add(new Label { Text = "Day of month", AutoSize = true, Margin = new Padding(0, 6, 8, 0), Font = AppFonts.Bold(9.5f) });
            _dayOfMonthNumeric = new NumericUpDown { Minimum = JobValidator.MinDayOfMonth, Maximum = JobValidator.MaxDayOfMonth, Width = 80, Margin = new Padding(0, 2, 12, 0) };
            _monthlyRow.Controls.Add(_dayOfMonthNumeric);
            _lastDayOfMonthCheckBox = new CheckBox { Text = "Last day of the month", AutoSize = true, Margin = new Padding(0, 4, 0, 0) };
            // Last day of month overrides the day number, so the numeric is disabled while it is
            // ticked.
            _lastDayOfMonthCheckBox.CheckedChanged += (_, _) => _dayOfMonthNumeric.Enabled = !_lastDayOfMonthCheckBox.Checked;
            _monthlyRow.Controls.Add(_lastDayOfMonthCheckBox);
            content.Controls.Add(_monthlyRow);

            _monthlyNoteLabel = new Label
            {
                Text = "In a shorter month, a day that doesn't exist (e.g. the 31st in April, or the 29th-31st in February) runs on that month's last day instead.",
                AutoSize = true,
                MaximumSize = new Size(WizardWarningWrapWidth, 0),
                Font = AppFonts.Regular(8.5f),
                ForeColor = AppColors.Ink50,
                Margin = new Padding(0, 0, 0, 12),
            };
            content.Controls.Add(_monthlyNoteLabel);

            _startDateLabel = CreateFieldLabel("Start Date");
            content.Controls.Add(_startDateLabel);
            _startDateTimePicker = new DateTimePicker { Width = 300, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd  hh:mm tt", Margin = new Padding(0, 0, 0, 14) };
            content.Controls.Add(_startDateTimePicker);

            _runTimesSection = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 12) };
            _runTimesSection.Controls.Add(CreateFieldLabel("Run Times"));
            _runTimesList = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            _runTimesSection.Controls.Add(_runTimesList);
            var addRunTimeButton = new Button { Text = "+ Add run time", AutoSize = true, FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 4, 0, 0) };
            addRunTimeButton.Click += (_, _) =>
            {
                var current = GetRunTimes();
                // A new row defaults to one hour after the last listed time and wraps at midnight.
                // For example, a last time of 17:30 gives 18:30, 23:00 gives 00:00, and an empty
                // list gives 17:00.
                AddRunTimeRow(current.Count == 0 ? TimeSpan.FromHours(17) : TimeSpan.FromHours((current[current.Count - 1].TotalHours + 1) % 24));
            };
            _runTimesSection.Controls.Add(addRunTimeButton);
            content.Controls.Add(_runTimesSection);

            _retryOnFailureCheckBox = new CheckBox { Text = "If the check box fails, restart every", AutoSize = true, Margin = new Padding(0, 4, 0, 6) };
            content.Controls.Add(_retryOnFailureCheckBox);
            var retryRow = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = new Padding(20, 0, 0, 0) };
            _retryIntervalMinutesNumeric = new NumericUpDown { Minimum = 1, Maximum = 1440, Width = 80, Margin = new Padding(0, 0, 8, 0) };
            retryRow.Controls.Add(_retryIntervalMinutesNumeric);
            retryRow.Controls.Add(new Label { Text = "Minutes", AutoSize = true, Margin = new Padding(0, 4, 0, 0) });
            content.Controls.Add(retryRow);
            // The retry interval is editable only while the retry box is ticked.
            _retryOnFailureCheckBox.CheckedChanged += (_, _) => _retryIntervalMinutesNumeric.Enabled = _retryOnFailureCheckBox.Checked;

            panel.Controls.Add(_triggerContentPanel);

            return panel;
        }

        /// <summary>
        /// Folder-only triggers are exactly the file-watch ones; `RebuildTriggerTypeItems` removes
        /// them for every non-Folder job.
        /// </summary>
        private static bool IsFolderOnlyTrigger(string triggerType)
            => TriggerTypes.IsFileWatch(triggerType);

        /// <summary>
        /// Master list of trigger types as stored value and combo label. Its order is the combo
        /// order when all types are offered.
        /// </summary>
        private static readonly (string Value, string Display)[] TriggerTypeOptions =
        {
            ("IntervalMinutes", "Every X Minutes"),
            ("IntervalHours", "Every X Hours"),
            ("Daily", "Daily"),
            ("Weekly", "Weekly"),
            ("Monthly", "Monthly"),
            ("OnAppStart", "When Dorrarel Starts"),
            ("OnNetworkAvailable", "When Network Becomes Available"),
            ("OnUsbConnect", "When a USB Drive Connects"),
            ("OnFileChange", "On File Change"),
            ("ContinuousProtection", "Continuous Protection"),
        };

        private readonly Dictionary<DayOfWeek, CheckBox> _weekdayCheckBoxes = new();
        /// <summary>
        /// Mirrors the combo's current items, in order; it is replaced whenever
        /// `RebuildTriggerTypeItems` changes the offered set.
        /// </summary>
        private List<(string Value, string Display)> _availableTriggerOptions = new();

        /// <summary>
        /// Offers all trigger types for Folder jobs and drops the file-watch ones otherwise. The
        /// selection is kept when still offered, else it falls back to Daily.
        /// </summary>
        private void RebuildTriggerTypeItems(string jobType)
        {
            if (_triggerTypeCombo == null)
            {
                return;
            }

            // The filter depends only on whether the job is a Folder job, so the result is always
            // one of the same two lists.
            var available = TriggerTypeOptions.Where(o => jobType == "Folder" || !IsFolderOnlyTrigger(o.Value)).ToList();
            // Because only two lists are possible, an equal count means the offered set is
            // unchanged and the combo is left alone.
            if (available.Count == _availableTriggerOptions.Count)
            {
                return;
            }

            // The value is read before the items are cleared; afterwards the old index would no
            // longer map to the right entry.
            string? currentSelection = SelectedTriggerType;
            _availableTriggerOptions = available;
            _triggerTypeCombo.BeginUpdate();
            _triggerTypeCombo.Items.Clear();
            _triggerTypeCombo.Items.AddRange(available.Select(o => (object)o.Display).ToArray());
            _triggerTypeCombo.EndUpdate();

            // Keep the current trigger type if it is still offered, otherwise fall back to Daily.
            SelectTriggerType(available.Any(o => o.Value == currentSelection) ? currentSelection : "Daily");
        }

        private void UpdateDebounceFriendlyText()
        {
            int seconds = (int)_debounceSecondsNumeric.Value;
            // Below 60 seconds the raw number speaks for itself, so the friendly form only appears
            // from one minute up.
            _debounceFriendlyLabel.Text = seconds >= 60 ? $"(= {DisplayFormatting.FormatQuietPeriod(seconds)})" : string.Empty;
        }
        private DateTimePicker _startDateTimePicker;
        private FlowLayoutPanel _runTimesSection;
        private FlowLayoutPanel _runTimesList;
        private CheckBox _retryOnFailureCheckBox;
        private NumericUpDown _retryIntervalMinutesNumeric;

        private static Label CreateTriggerNotice(string text) => new()
        {
            Text = text,
            AutoSize = true,
            MaximumSize = new Size(WizardWarningWrapWidth, 0),
            Visible = false,
            Font = AppFonts.Bold(9f),
            Padding = new Padding(8, 5, 8, 5),
            Margin = new Padding(0, 4, 0, 8),
            BackColor = AppColors.StatusWarningBackground,
            ForeColor = AppColors.StatusWarningText,
        };

        private static FlowLayoutPanel CreateTriggerRow() => new() { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 12) };

        private string SelectedTriggerType
        {
            get
            {
                // With no selection, or an index past the options list, the trigger type reads as
                // Daily.
                if (_triggerTypeCombo.SelectedIndex < 0 || _triggerTypeCombo.SelectedIndex >= _availableTriggerOptions.Count)
                {
                    return "Daily";
                }
                return _availableTriggerOptions[_triggerTypeCombo.SelectedIndex].Value;
            }
        }

        private void SelectTriggerType(string triggerType)
        {
            int index = _availableTriggerOptions.FindIndex(o => o.Value == triggerType);
            // An unknown value selects Daily's index instead, and the visibility pass runs either
            // way.
            _triggerTypeCombo.SelectedIndex = index >= 0 ? index : _availableTriggerOptions.FindIndex(o => o.Value == "Daily");
            UpdateTriggerTypeVisibility();
        }

        /// <summary>
        /// Shows the rows for the selected trigger, keeps interval values in range, and picks a
        /// debounce default on a switch into a file-watch type. It also re-applies the sync lock
        /// and the start-date format.
        /// </summary>
        private void UpdateTriggerTypeVisibility()
        {
            string t = SelectedTriggerType;
            bool isInterval = TriggerTypes.IsInterval(t);

            _intervalRow.Visible = isInterval;
            _intervalUnitLabel.Text = t == "IntervalHours" ? "hours" : "minutes";
            // Switching between minutes and hours keeps the number only if it fits the new unit's
            // bounds. Otherwise minutes reset to 60 and hours to 1.
            if (t == "IntervalMinutes" && (_intervalValueNumeric.Value < JobValidator.MinIntervalMinutes || _intervalValueNumeric.Value > JobValidator.MaxIntervalMinutes))
            {
                _intervalValueNumeric.Value = 60;
            }
            else if (t == "IntervalHours" && (_intervalValueNumeric.Value < JobValidator.MinIntervalHours || _intervalValueNumeric.Value > JobValidator.MaxIntervalHours))
            {
                _intervalValueNumeric.Value = 1;
            }

            _dailyRow.Visible = t == "Daily";
            _weeklyRow.Visible = t == "Weekly";
            _monthlyRow.Visible = t == "Monthly";
            _monthlyNoteLabel.Visible = t == "Monthly";
            // `TriggerTypes` decides which types use the run-times list; Start Date alone does not
            // carry the time for them.
            _runTimesSection.Visible = TriggerTypes.UsesRunTimes(t);

            // Triggers that only fire while the app is open react to an event rather than a
            // clock, so Start Date is hidden for them.
            bool runsOnlyWhileAppOpen = TriggerTypes.RunsOnlyWhileAppOpen(t);
            bool isFileWatch = TriggerTypes.IsFileWatch(t);
            bool isContinuousProtection = t == "ContinuousProtection";
            _eventTriggerNoticeLabel.Visible = runsOnlyWhileAppOpen;
            _appStartNoticeLabel.Visible = t == "OnAppStart";
            _startDateLabel.Visible = !runsOnlyWhileAppOpen;
            _startDateTimePicker.Visible = !runsOnlyWhileAppOpen;

            _debounceRow.Visible = isFileWatch;
            _continuousProtectionNoteLabel.Visible = isContinuousProtection;
            // The debounce value is only reconsidered when the trigger actually changes, so
            // repeated visibility passes do not overwrite it.
            if (isFileWatch && t != _previousTriggerType)
            {
                int currentValue = (int)_debounceSecondsNumeric.Value;
                bool wasFileWatch = TriggerTypes.IsFileWatch(_previousTriggerType);
                // The value is replaced only if it was not a file-watch value, still equals the
                // previous type's default, or is 0. A custom value carried between two file-watch
                // types survives the switch.
                if (!wasFileWatch || currentValue == TriggerTypes.DefaultDebounceSecondsFor(_previousTriggerType) || currentValue == 0)
                {
                    _debounceSecondsNumeric.Value = TriggerTypes.DefaultDebounceSecondsFor(t);
                }
            }
            // Recorded before the sync coupling runs, so the next call compares against this type.
            _previousTriggerType = t;
            UpdateDebounceFriendlyText();

            // Selecting or leaving Continuous Protection locks or releases Incremental Sync here.
            ApplyContinuousProtectionSyncCoupling();

            _startDateLabel.Text = isInterval ? "Start Date Time" : "Start Date";
            // Interval triggers need a start time as well as a date. The other scheduled types
            // take their times from the run-times list, so they show the date only.
            _startDateTimePicker.CustomFormat = isInterval ? "yyyy-MM-dd  hh:mm tt" : "yyyy-MM-dd";
        }

        private void SetRunTimes(IEnumerable<TimeSpan> times)
        {
            // The controls are copied to a list first, because removing from the collection while
            // enumerating it would break the enumeration.
            foreach (Control control in _runTimesList.Controls.Cast<Control>().ToList())
            {
                _runTimesList.Controls.Remove(control);
                control.Dispose();
            }
            foreach (TimeSpan time in times)
            {
                AddRunTimeRow(time);
            }
        }

        private void AddRunTimeRow(TimeSpan time)
        {
            var row = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 4) };
            var picker = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Width = 90, Value = DateTime.Today + time, Margin = new Padding(0, 0, 8, 0) };
            var removeLink = new LinkLabel { Text = "Remove", AutoSize = true, Font = AppFonts.Regular(8.5f), LinkColor = AppColors.Teal, ActiveLinkColor = AppColors.TealDark, LinkBehavior = LinkBehavior.HoverUnderline, Margin = new Padding(0, 5, 0, 0) };
            // Each row removes and disposes itself, so `GetRunTimes` only ever sees rows still in
            // the list.
            removeLink.LinkClicked += (_, _) =>
            {
                _runTimesList.Controls.Remove(row);
                row.Dispose();
            };
            row.Controls.Add(picker);
            row.Controls.Add(removeLink);
            _runTimesList.Controls.Add(row);
        }

        private List<TimeSpan> GetRunTimes()
        {
            // Reads each row's picker time, drops duplicates and sorts. For example, rows at
            // 17:00, 08:00 and 17:00 give [08:00, 17:00].
            return _runTimesList.Controls.Cast<Control>()
                .Select(row => row.Controls.OfType<DateTimePicker>().First().Value.TimeOfDay)
                .Distinct()
                .OrderBy(t => t)
                .ToList();
        }

        /// <summary>
        /// Loads the trigger controls from a saved job. Each value is clamped to its control's
        /// bounds, and the trigger is selected only after the values are in place.
        /// </summary>
        private void PopulateTriggerFieldsFromJob(Job job)
        {
            // Unknown or missing trigger types fall back to Daily.
            string resolvedTriggerType = TriggerTypes.All.Contains(job.TriggerType) ? job.TriggerType : "Daily";

            // A saved value is used only for interval types; anything else starts at 60. Either
            // way it is clamped to the numeric's 0..100000.
            _intervalValueNumeric.Value = Math.Max(_intervalValueNumeric.Minimum, Math.Min(_intervalValueNumeric.Maximum, TriggerTypes.IsInterval(resolvedTriggerType) && job.IntervalValue != null ? job.IntervalValue.Value : 60));
            // A Daily job's day count is read from `IntervalValue` first and from `EveryDays` when
            // that is null; `ApplyTriggerFieldsToJob` writes both for Daily.
            int resolvedEveryDays = resolvedTriggerType == "Daily" ? (job.IntervalValue ?? job.EveryDays) : job.EveryDays;
            _everyDaysNumeric.Value = Math.Min(Math.Max(resolvedEveryDays, JobValidator.MinEveryDays), JobValidator.MaxEveryDays);
            HashSet<DayOfWeek> weekdays = TriggerTypes.ParseWeekdays(job.WeekdaysCsv);
            foreach (KeyValuePair<DayOfWeek, CheckBox> weekdayCheckBox in _weekdayCheckBoxes)
            {
                weekdayCheckBox.Value.Checked = weekdays.Contains(weekdayCheckBox.Key);
            }

            bool isMonthly = resolvedTriggerType == "Monthly";
            // Monthly stores the last-day choice as the `TriggerTypes.LastDayOfMonth` value in
            // `IntervalValue`, instead of a day number.
            _lastDayOfMonthCheckBox.Checked = isMonthly && job.IntervalValue == TriggerTypes.LastDayOfMonth;
            // Only an in-range day number is shown; the last-day value, a null or an out-of-range
            // value shows day 1.
            _dayOfMonthNumeric.Value = isMonthly && job.IntervalValue != null && job.IntervalValue >= JobValidator.MinDayOfMonth && job.IntervalValue <= JobValidator.MaxDayOfMonth ? job.IntervalValue.Value : 1;

            // A job with no start date yet shows today at 17:00.
            _startDateTimePicker.Value = job.StartDateTime == default ? DateTime.Today.AddHours(17) : job.StartDateTime;

            var runTimes = job.StartDateTime == default && job.RunTimesCsv == null
                ? new List<TimeSpan> { TimeSpan.FromHours(17) } // A job without a schedule yet gets a default run time.
                : JobScheduleCalculator.GetEffectiveRunTimes(job);
            SetRunTimes(runTimes);

            // Runs after the interval and day values are set, because
            // `UpdateTriggerTypeVisibility` resets interval values that are out of range.
            SelectTriggerType(resolvedTriggerType);

            // Applied after `SelectTriggerType`, because that call may already have replaced the
            // debounce with a type default; the saved value must win.
            if (TriggerTypes.IsFileWatch(resolvedTriggerType))
            {
                int debounceSeconds = job.FileChangeDebounceSeconds ?? TriggerTypes.DefaultDebounceSecondsFor(resolvedTriggerType);
                _debounceSecondsNumeric.Value = Math.Max(_debounceSecondsNumeric.Minimum, Math.Min(_debounceSecondsNumeric.Maximum, debounceSeconds));
            }
        }

        /// <summary>
        /// Writes the selected trigger onto `_job` and clears fields the chosen trigger does not
        /// use, so stale values from an earlier trigger are never stored.
        /// </summary>
        private void ApplyTriggerFieldsToJob()
        {
            string triggerType = SelectedTriggerType;
            _job.TriggerType = triggerType;
            _job.FileChangeDebounceSeconds = null; // Always cleared, set below only for file-watch types.

            // File-watch triggers keep only the debounce and the start date; every schedule field
            // is reset.
            if (TriggerTypes.IsFileWatch(triggerType))
            {
                _job.FileChangeDebounceSeconds = (int)_debounceSecondsNumeric.Value;
                _job.IntervalValue = null;
                _job.WeekdaysCsv = null;
                _job.RunTimesCsv = null;
                _job.EveryDays = 1;
                _job.StartDateTime = _startDateTimePicker.Value;
                return;
            }

            // Event triggers, checked after file-watch, keep no schedule body and no debounce.
            if (TriggerTypes.IsEvent(triggerType))
            {
                // Event triggers have no schedule body; only the start date is kept.
                _job.IntervalValue = null;
                _job.WeekdaysCsv = null;
                _job.RunTimesCsv = null;
                _job.EveryDays = 1;
                _job.StartDateTime = _startDateTimePicker.Value;
                return;
            }

            // Interval triggers store their count in `IntervalValue`; the picker, which shows a
            // time for them, supplies the full start date and time.
            if (TriggerTypes.IsInterval(triggerType))
            {
                _job.IntervalValue = (int)_intervalValueNumeric.Value;
                _job.WeekdaysCsv = null;
                _job.RunTimesCsv = null;
                _job.EveryDays = 1;
                _job.StartDateTime = _startDateTimePicker.Value;
                return;
            }

            // From here on the trigger is Daily, Weekly or Monthly, all of which run at the listed
            // times.
            List<TimeSpan> runTimes = GetRunTimes();
            _job.RunTimesCsv = TriggerTypes.FormatRunTimes(runTimes);
            // The start is the picker's date at the earliest run time. For example, run times
            // 08:00 and 17:00 start that day at 08:00; an empty list starts at midnight.
            _job.StartDateTime = _startDateTimePicker.Value.Date + (runTimes.Count > 0 ? runTimes[0] : TimeSpan.Zero);

            switch (triggerType)
            {
                case "Weekly":
                    _job.IntervalValue = null;
                    _job.WeekdaysCsv = TriggerTypes.FormatWeekdays(_weekdayCheckBoxes.Where(p => p.Value.Checked).Select(p => p.Key));
                    _job.EveryDays = 1;
                    break;
                case "Monthly":
                    // Either the last-day value or the chosen day number goes in `IntervalValue`;
                    // `PopulateTriggerFieldsFromJob` reads it back the same way.
                    _job.IntervalValue = _lastDayOfMonthCheckBox.Checked ? TriggerTypes.LastDayOfMonth : (int)_dayOfMonthNumeric.Value;
                    _job.WeekdaysCsv = null;
                    _job.EveryDays = 1;
                    break;
                // Any other value, including Daily, stores the day count in both `IntervalValue`
                // and `EveryDays`.
                default: // Daily
                    _job.IntervalValue = (int)_everyDaysNumeric.Value;
                    _job.WeekdaysCsv = null;
                    _job.EveryDays = (int)_everyDaysNumeric.Value;
                    break;
            }
        }

        private void UpdateTriggerTabForJobType()
        {
            string jobType = (_jobTypeCombo.SelectedItem as string) ?? "Folder";
            bool isSystemImage = jobType == "FullSystemImage";

            _triggerDisabledNoticeLabel.Visible = isSystemImage;
            // Disabling the whole panel for Full System Image keeps the stored trigger visible but
            // not editable.
            _triggerContentPanel.Enabled = !isSystemImage;

            // The items are rebuilt for every type, including Full System Image, which counts as
            // non-Folder here.
            RebuildTriggerTypeItems(jobType);
        }

        /// <summary>
        /// Returns the decrypted credential, or an empty string when the input is empty or cannot
        /// be decrypted here. An unreadable stored password then shows as a blank field instead of
        /// stopping the dialog from opening.
        /// </summary>
        private static string DecryptPasswordOrEmpty(string encrypted)
        {
            if (string.IsNullOrEmpty(encrypted))
            {
                return string.Empty;
            }
            try
            {
                return CredentialProtector.Unprotect(encrypted);
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException)
            {
                return string.Empty;
            }
        }

        private static Label CreateFieldLabel(string text) => new()
        {
            Text = text,
            Font = AppFonts.Bold(9),
            ForeColor = AppColors.BodyText,
            AutoSize = true,
            Margin = new Padding(0, 4, 0, 2),
        };

        /// <summary>
        /// Opens the folder picker at the box's current path if that folder exists. On OK it writes
        /// the choice and refreshes both path-dependent warnings.
        /// </summary>
        private void BrowseForFolder(TextBox targetBox)
        {
            using var dialog = new FolderBrowserDialog();
            if (!string.IsNullOrWhiteSpace(targetBox.Text) && Directory.Exists(targetBox.Text))
            {
                dialog.SelectedPath = targetBox.Text;
            }

            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                targetBox.Text = dialog.SelectedPath;
                // Runs for both the source and destination boxes, since the long-path check
                // depends on both paths.
                _ = RescanForLongPathsAsync();
                UpdateMappedDriveWarning();
            }
        }

        private Label _longPathWarningLabel;
        private Label _sourceFolderNotFoundWarningLabel;
        private CancellationTokenSource? _longPathScanCts;

        /// <summary>
        /// Checks whether copying the local source into the local destination would exceed the
        /// Windows path limit and shows an example-bearing warning. A newer call cancels any scan
        /// still running.
        /// </summary>
        private async Task RescanForLongPathsAsync()
        {
            // The old source is cancelled and disposed before a new one replaces it; the older
            // scan keeps its own local reference.
            _longPathScanCts?.Cancel();
            _longPathScanCts?.Dispose();
            var cts = new CancellationTokenSource();
            _longPathScanCts = cts;

            bool isFolderJob = ((_jobTypeCombo.SelectedItem as string) ?? "Folder") == "Folder";
            bool sourceAndDestinationAreLocal = !_sourceNetworkFolderRadio.Checked && LocationTypeFromDisplayText((_destinationLocationTypeCombo.SelectedItem as string) ?? LocalFolderDisplayText) == "LocalFolder";
            string sourceFolder = _sourceFolderBox.Text.Trim();
            string destinationFolder = _destinationFolderBox.Text.Trim();

            // The scan only makes sense for a Folder job with both ends local, both paths filled
            // in and an existing source; otherwise the warning is hidden.
            if (!isFolderJob || !sourceAndDestinationAreLocal || sourceFolder.Length == 0 || destinationFolder.Length == 0 || !Directory.Exists(sourceFolder))
            {
                _longPathWarningLabel.Visible = false;
                return;
            }

            try
            {
                // The scan runs on the thread pool to keep the dialog responsive; the await
                // resumes on the UI thread, where the label can be touched.
                LongPathChecker.ScanResult result = await Task.Run(() => LongPathChecker.ScanForOverLimitDestinationPaths(sourceFolder, destinationFolder, 3, cts.Token), cts.Token);
                // A superseded scan may finish without throwing, so the flag is checked again
                // before the label changes.
                if (cts.Token.IsCancellationRequested)
                {
                    return;
                }

                if (result.HasOverLimitFiles)
                {
                    _longPathWarningLabel.Text = $"⚠ {result.OverLimitCount} of {result.FilesScanned} file(s) would exceed Windows' 260-character path limit once copied to the selected Destination Folder and will be skipped (reported as a Warning, not a failure) — consider shortening folder names or choosing a shorter destination. Example(s): {string.Join("; ", result.ExampleOverLimitPaths)}";
                    _longPathWarningLabel.Visible = true;
                }
                else
                {
                    _longPathWarningLabel.Visible = false;
                }
            }
            catch (OperationCanceledException)
            {
                /* A newer rescan superseded this one — its result label update takes over. */
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable source or destination simply clears the warning; no error is
                // shown.
                _longPathWarningLabel.Visible = false;
            }
        }

        private void UpdateSourceSectionVisibility()
        {
            string jobType = (_jobTypeCombo.SelectedItem as string) ?? "Folder";
            bool isFolderJob = jobType == "Folder";
            bool isSystemImageJob = jobType == "FullSystemImage";

            _folderSourcePanel.Visible = isFolderJob;
            // Database jobs are every type other than Folder and Full System Image, so a missing
            // selection, which counts as Folder, never shows the database panel.
            _databaseSourcePanel.Visible = !isFolderJob && !isSystemImageJob;
            _systemImageSourcePanel.Visible = isSystemImageJob;
        }

        private void UpdateJobTypeIndicator()
        {
            string jobType = (_jobTypeCombo.SelectedItem as string) ?? "Folder";
            _jobTypeIndicatorLabel.Text = "Job Type: " + jobType;
        }

        /// <summary>
        /// The name format only matters for Compressed Zip, so the box is disabled otherwise.
        /// `ApplyFieldsToJob` also stores null for it.
        /// </summary>
        private void UpdateZipFileNameEnabled() => _zipFileNameFormatBox.Enabled = _compressedZipRadio.Checked;

        /// <summary>
        /// Rebuilds the database checklist with "All" first. The names come from the server when
        /// supplied, otherwise from the previous selection, and every prior choice is carried over.
        /// </summary>
        private void PopulateDatabaseNamesList(IReadOnlyList<string>? availableNames = null)
        {
            // Read the previously selected state BEFORE this runs — either from whatever this
            // list was already auto-populated with from an earlier Test Connection on this
            // same dialog session, or, only if nothing has been auto-populated yet, from the
            // job's own saved state (edit mode with no new Test Connection this session).
            (bool allSelected, List<string> individuallySelected) = GetPreviouslySelectedDatabaseState();

            // `ItemCheck` fires for each pre-checked `Add` below; detaching first stops the
            // deferred All/individual sync from reacting to the rebuild.
            _databaseNamesList.ItemCheck -= OnDatabaseNameItemCheck; // Suppress the "All" auto-sync while rebuilding.
            _databaseNamesList.Items.Clear();
            _databaseNamesList.Enabled = true;
            _databaseNamesList.Items.Add("All", allSelected);
            // With no server names, for example when editing without a fresh Test Connection, the
            // list shows just the previously selected names.
            IReadOnlyList<string> namesToShow = availableNames is { Count: > 0 } ? availableNames : individuallySelected;
            foreach (string dbName in namesToShow)
            {
                // Names match regardless of case. When All was on, every listed name starts
                // checked.
                bool isSelected = allSelected || individuallySelected.Contains(dbName, StringComparer.OrdinalIgnoreCase);
                _databaseNamesList.Items.Add(dbName, isSelected);
            }
            _databaseNamesList.ItemCheck += OnDatabaseNameItemCheck;
        }

        /// <summary>
        /// Returns the current selection, read from the live list when it has items or else from
        /// the saved CSV.
        /// </summary>
        private (bool AllSelected, List<string> IndividuallySelected) GetPreviouslySelectedDatabaseState()
        {
            if (_databaseNamesList.Items.Count > 0)
            {
                // Reads live check-state, not _job.DatabaseNamesCsv, so in-progress edits this
                // session (including an earlier Test Connection-triggered auto-populate) aren't lost.
                bool allSelected = _databaseNamesList.GetItemChecked(0);
                var individuallySelected = new List<string>();
                for (int i = 1; i < _databaseNamesList.Items.Count; i++)
                {
                    if (_databaseNamesList.GetItemChecked(i))
                    {
                        individuallySelected.Add(_databaseNamesList.Items[i].ToString()!);
                    }
                }
                return (allSelected, individuallySelected);
            }

            // A blank or "All" CSV means everything selected.
            string? savedCsv = _job.DatabaseNamesCsv;
            if (string.IsNullOrWhiteSpace(savedCsv) || savedCsv.Equals("All", StringComparison.OrdinalIgnoreCase))
            {
                return (true, new List<string>());
            }
            // Names are split on commas and trimmed, and empty entries dropped. For example,
            // "Sales, HR" becomes (false, ["Sales", "HR"]).
            return (false, savedCsv.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(name => name.Trim()).ToList());
        }

        /// <summary>
        /// Keeps the "All" item and the individual items consistent, deferring the work until the
        /// toggle has been applied.
        /// </summary>
        private void OnDatabaseNameItemCheck(object? sender, ItemCheckEventArgs e)
        {
            // Fires BEFORE CheckedItems has actually updated, so everything is deferred to
            // BeginInvoke and read back after the framework has applied the toggle itself —
            // avoids fragile, double-toggle-like manual bookkeeping reading stale state.
            // Captured into a plain local rather than closed over `e` directly —
            // CheckState is only *proposed* at this point (this event fires before the new
            // state is actually applied), so an async continuation can no longer read
            // e.NewValue/e.CurrentValue meaningfully after the event args themselves may
            // have been finalized/discarded.
            int toggledIndex = e.Index;

            BeginInvoke(new Action(() =>
            {
                // Detached so the `SetItemChecked` calls below do not re-enter this handler; the
                // `finally` always reattaches it.
                _databaseNamesList.ItemCheck -= OnDatabaseNameItemCheck;
                try
                {
                    if (toggledIndex == 0)
                    {
                        // Toggling All copies its new state to every database item.
                        bool checkAll = _databaseNamesList.GetItemChecked(0);
                        for (int i = 1; i < _databaseNamesList.Items.Count; i++)
                        {
                            _databaseNamesList.SetItemChecked(i, checkAll);
                        }
                    }
                    else
                    {
                        // Toggling a single item sets All to checked only when every database item
                        // is checked. For example, three of three ticks All; unticking one clears
                        // it.
                        bool allChecked = true;
                        for (int i = 1; i < _databaseNamesList.Items.Count; i++)
                        {
                            if (!_databaseNamesList.GetItemChecked(i))
                            {
                                allChecked = false;
                                break;
                            }
                        }
                        _databaseNamesList.SetItemChecked(0, allChecked);
                    }
                }
                finally
                {
                    _databaseNamesList.ItemCheck += OnDatabaseNameItemCheck;
                }
            }));
        }

        private string GetSelectedDatabaseNamesCsv()
        {
            // An empty list or a checked All both store "All".
            if (_databaseNamesList.Items.Count == 0 || _databaseNamesList.GetItemChecked(0))
            {
                return "All";
            }

            var selected = new List<string>();
            for (int i = 1; i < _databaseNamesList.Items.Count; i++)
            {
                if (_databaseNamesList.GetItemChecked(i))
                {
                    selected.Add(_databaseNamesList.Items[i].ToString()!);
                }
            }

            // With All unchecked, two ticked items "A" and "C" give "A,C". If nothing is ticked it
            // stores "All" instead of an empty list.
            return selected.Count > 0 ? string.Join(",", selected) : "All";
        }

        /// <summary>
        /// Loads every control from a saved job in step order. It finishes with the trigger,
        /// retention and encryption fields, which need their controls already built.
        /// </summary>
        private void PopulateFieldsFromJob(Job job)
        {
            _jobTitleBox.Text = job.JobTitle;
            _jobDetailsBox.Text = job.JobDetails ?? string.Empty;
            // Setting the type fires the combo handler, which re-scopes the steps before the
            // values below are applied.
            _jobTypeCombo.SelectedItem = job.JobType;
            _inactiveCheckBox.Checked = job.IsInactive;

            _sourceFolderBox.Text = job.SourceFolder ?? string.Empty;
            // Anything other than "NetworkFolder", including null, loads as a local source.
            _sourceLocalFolderRadio.Checked = job.SourceLocationType != "NetworkFolder";
            _sourceNetworkFolderRadio.Checked = job.SourceLocationType == "NetworkFolder";
            _sourceNetworkPanel.NetworkPath = job.SourceFolder ?? string.Empty;
            _sourceNetworkPanel.UseCurrentCredentials = job.SourceNetworkUseCurrentCredentials;
            _sourceNetworkPanel.Username = job.SourceNetworkUsername ?? string.Empty;
            // Stored passwords are decrypted for the panel; a failure leaves the field blank.
            _sourceNetworkPanel.Password = DecryptPasswordOrEmpty(job.SourceNetworkPasswordEncrypted);
            if (job.SourceLocationType == "NetworkFolder" && !string.IsNullOrWhiteSpace(job.SourceFolder))
            {
                _sourceNetworkPanel.MarkAsPreviouslyVerified(); // Edit mode: previously validated when first saved.
            }

            // Read-only check against the filesystem itself (not the saved DB path itself) —
            // lets the user fix a folder that's been moved/renamed between sessions.
            bool sourceFolderMissing = job.SourceLocationType != "NetworkFolder"
                && !string.IsNullOrWhiteSpace(job.SourceFolder)
                && !Directory.Exists(job.SourceFolder);
            // The warning is based on whether the folder exists right now, so a folder removed
            // since the last session shows up at load.
            _sourceFolderNotFoundWarningLabel.Text = sourceFolderMissing ? "This source folder could not be found — it may have been created from an invalid suggestion or the folder has since moved." : string.Empty;
            _sourceFolderNotFoundWarningLabel.Visible = sourceFolderMissing;

            // The mode and volume list are only loaded for system-image jobs; other types keep the
            // build-time defaults.
            if (job.JobType == "FullSystemImage")
            {
                _systemImageSystemStateRadio.Checked = job.SystemImageMode == "SystemState";
                _systemImageFullImageRadio.Checked = job.SystemImageMode != "SystemState";
                var parsedVolumes = string.IsNullOrWhiteSpace(job.SystemImageAdditionalVolumesCsv)
                    ? new List<string>()
                    : job.SystemImageAdditionalVolumesCsv.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim()).ToList();
                PopulateAdditionalVolumesList(parsedVolumes);
                UpdateSystemImageModeVisibility();
            }

            // The database fields are loaded for every type; `ApplyFieldsToJob` ignores them
            // unless the saved type is a database type.
            _dbConnectionPanel.ProbeJobType = job.JobType;
            _dbConnectionPanel.Port = job.DbPort;
            _dbConnectionPanel.ServerName = job.ServerName ?? string.Empty;
            _dbConnectionPanel.UseWindowsAuth = job.UseWindowsAuth;
            _dbConnectionPanel.Username = job.DbUsername ?? string.Empty;
            if (!string.IsNullOrEmpty(job.DbPasswordEncrypted))
            {
                try
                {
                    _dbConnectionPanel.Password = CredentialProtector.Unprotect(job.DbPasswordEncrypted);
                }
                catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException)
                {
                    // Password was saved under a different Windows user's DPAPI scope — just
                    // leave the password box empty rather than blocking the whole edit-job
                    // dialog from opening on an unreadable old credential.
                    _dbConnectionPanel.Password = string.Empty;
                }
            }
            // A saved server marks the connection as already verified, so `OnSaveClicked` accepts
            // it without a new Test Connection. The list is also filled from the saved selection.
            if (!string.IsNullOrWhiteSpace(job.ServerName))
            {
                _dbConnectionPanel.MarkAsPreviouslyVerified(); // Edit mode: previously validated when first saved.
                // No server names are passed here, so the list shows only the saved selection, or
                // just All.
                PopulateDatabaseNamesList();
            }

            _destinationFolderBox.Text = job.DestinationFolder;
            // Selecting the saved location type fires the destination handler, which shows the
            // matching panel and applies the zip rules.
            _destinationLocationTypeCombo.SelectedItem = LocationTypeDisplayText(job.DestinationLocationType);
            _destinationNetworkPanel.NetworkPath = job.DestinationFolder;
            _destinationNetworkPanel.UseCurrentCredentials = job.DestinationNetworkUseCurrentCredentials;
            _destinationNetworkPanel.Username = job.DestinationNetworkUsername ?? string.Empty;
            _destinationNetworkPanel.Password = DecryptPasswordOrEmpty(job.DestinationNetworkPasswordEncrypted);
            if (job.DestinationLocationType == "NetworkFolder" && !string.IsNullOrWhiteSpace(job.DestinationFolder))
            {
                _destinationNetworkPanel.MarkAsPreviouslyVerified(); // Edit mode: previously validated when first saved.
            }

            _destinationFtpPanel.Protocol = job.FtpProtocol ?? "SFTP";
            // With no stored port, a saved SFTP protocol gets 22 and anything else 21.
            _destinationFtpPanel.Port = job.FtpPort ?? (job.FtpProtocol == "SFTP" ? 22 : 21);
            _destinationFtpPanel.Host = job.FtpHost ?? string.Empty;
            _destinationFtpPanel.Username = job.FtpUsername ?? string.Empty;
            _destinationFtpPanel.Password = DecryptPasswordOrEmpty(job.FtpPasswordEncrypted);
            _destinationFtpPanel.RemotePath = job.FtpRemotePath ?? string.Empty;
            _destinationFtpPanel.PassiveMode = job.FtpPassiveMode;
            if (job.DestinationLocationType == "FTP" && !string.IsNullOrWhiteSpace(job.FtpHost))
            {
                _destinationFtpPanel.MarkAsPreviouslyVerified();
            }

            // Anything other than "CompressedZip", including null, loads as Same Structure.
            _sameStructureRadio.Checked = job.StorageFormat != "CompressedZip";
            _compressedZipRadio.Checked = job.StorageFormat == "CompressedZip";
            _zipFileNameFormatBox.Text = job.ZipFileNameFormat ?? "%Job Title%-%date-time%";
            _syncModeCheckBox.Checked = job.SyncModeEnabled;
            _syncDeletionMirrorRadio.Checked = job.SyncDeletionPolicy == "Mirror";
            _syncDeletionArchiveWithRetentionRadio.Checked = job.SyncDeletionPolicy == "ArchiveWithRetention";
            // Archive is checked only when neither other policy matched, so exactly one deletion
            // radio ends up checked.
            _syncDeletionArchiveRadio.Checked = !_syncDeletionMirrorRadio.Checked && !_syncDeletionArchiveWithRetentionRadio.Checked;
            _syncVerifyChecksumCheckBox.Checked = job.SyncVerifyChecksum;

            PopulateTriggerFieldsFromJob(job);
            _retryOnFailureCheckBox.Checked = job.RetryOnFailure;
            // A zero or negative stored interval becomes 60, and the result is clamped to 1..1440.
            // For example, 2000 loads as 1440.
            _retryIntervalMinutesNumeric.Value = Math.Max(1, Math.Min(1440, job.RetryIntervalMinutes <= 0 ? 60 : job.RetryIntervalMinutes));
            PopulateRetentionFieldsFromJob(job);

            // The change handler returns early while loading, so the options panel visibility is
            // set directly on the next line.
            _encryptionEnabledCheckBox.Checked = job.EncryptionEnabled;
            _encryptionOptionsPanel.Visible = job.EncryptionEnabled;
            _encryptionMethodLabel.Text = string.IsNullOrWhiteSpace(job.EncryptionAlgorithm) ? "AES256-CBC-HMACSHA256" : job.EncryptionAlgorithm;
            UpdateRecoveryKeyStatusLabel(job);
        }

        /// <summary>
        /// Validates in a fixed order and stops at the first failure, moving to the step it
        /// concerns. The connection, preflight and password checks run before any field reaches
        /// `_job`.
        /// </summary>
        private void OnSaveClicked()
        {
            // These checks read the controls directly, so a failure here leaves `_job` untouched.
            string jobType = (_jobTypeCombo.SelectedItem as string) ?? "Folder";
            // Full System Image jobs don't use a database connection at all, so no connection
            // test is required for them.
            if (jobType != "Folder" && jobType != "FullSystemImage" && !_dbConnectionPanel.IsConnectionTested)
            {
                MessageBox.Show(this, "Please click Test Connection before saving a database job.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                NavigateToErrorStep(StepSource);
                return;
            }

            // A system image needs a finished preflight, and that preflight must have found the
            // tool usable.
            if (jobType == "FullSystemImage")
            {
                if (_systemImagePreflightResult == null)
                {
                    MessageBox.Show(this, "Please wait for the Full System Image compatibility check to finish before saving.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    NavigateToErrorStep(StepSource);
                    return;
                }
                if (!_systemImagePreflightResult.IsUsable)
                {
                    MessageBox.Show(this, "This machine cannot currently run Full System Image jobs — see the warning on the Source step for details (wbadmin is not usable here).", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    NavigateToErrorStep(StepSource);
                    return;
                }
            }

            // Folder jobs run unattended in the background, so a network source must have
            // passed a connection test (or have been verified when first saved) before saving.
            if (jobType == "Folder" && _sourceNetworkFolderRadio.Checked && !_sourceNetworkPanel.IsConnectionTested)
            {
                MessageBox.Show(this, "Please click Test Connection for the Network Folder source before saving.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                NavigateToErrorStep(StepSource);
                return;
            }

            // A destination check applies only to the location type currently selected; a filled
            // but hidden panel is ignored.
            string destinationLocationType = LocationTypeFromDisplayText((_destinationLocationTypeCombo.SelectedItem as string) ?? LocalFolderDisplayText);
            if (destinationLocationType == "NetworkFolder" && !_destinationNetworkPanel.IsConnectionTested)
            {
                MessageBox.Show(this, "Please click Test Connection for the Network Folder destination before saving.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                NavigateToErrorStep(StepDestination);
                return;
            }

            if (destinationLocationType == "FTP" && !_destinationFtpPanel.IsConnectionTested)
            {
                MessageBox.Show(this, "Please click Test Connection for the FTP/FTPS/SFTP destination before saving.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                NavigateToErrorStep(StepDestination);
                return;
            }

            if (_encryptionEnabledCheckBox.Checked)
            {
                // Editing an already-encrypted job with both password fields left blank means
                // "keep the existing password as-is" — no new wrap is needed, and nothing new
                // to enforce strength-wise either, since nothing is changing.
                bool keepingExistingPassword = _job.EncryptionEnabled
                    && !string.IsNullOrEmpty(_job.WrappedDekDpapi)
                    && _encryptionPasswordBox.Text.Length == 0
                    && _encryptionConfirmPasswordBox.Text.Length == 0;

                // Any new password, even when re-entering one for an encrypted job, must meet the
                // minimum length and match its confirmation.
                if (!keepingExistingPassword)
                {
                    if (_encryptionPasswordBox.Text.Length < MinEncryptionPasswordLength)
                    {
                        MessageBox.Show(this, $"Encryption password must be at least {MinEncryptionPasswordLength} characters.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        NavigateToErrorStep(StepEncryption);
                        return;
                    }
                    if (_encryptionPasswordBox.Text != _encryptionConfirmPasswordBox.Text)
                    {
                        MessageBox.Show(this, "Encryption password and confirmation do not match.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        NavigateToErrorStep(StepEncryption);
                        return;
                    }
                }
            }
            else if (_job.EncryptionEnabled)
            {
                // Turning encryption off on an encrypted job must be confirmed, because
                // `ApplyEncryptionFieldsToJob` then clears all key material; No leaves everything
                // unchanged.
                var confirm = MessageBox.Show(this, "Disabling encryption removes this job's saved key material — backups already encrypted on disk will only ever be restorable using the password (and, if you exported one, this job's Recovery Key File). Continue?", "Disable Encryption", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (confirm != DialogResult.Yes)
                {
                    return;
                }
            }

            // From here on `_job` may hold unvalidated values, so `OnExportRecoveryKeyClicked`
            // defers its own repository write.
            _jobHoldsUnsavedEdits = true;
            ApplyFieldsToJob(jobType);
            ApplyEncryptionFieldsToJob();

            // Validation runs on the fully applied `_job`, after both apply methods, so it sees
            // exactly what would be stored.
            IReadOnlyList<string> errors = JobValidator.Validate(_job, _jobRepository);
            // Called even when there are no errors, so chips marked by an earlier failed Save are
            // cleared.
            int firstErrorStep = UpdateStepErrorIndicators(errors);
            if (errors.Count > 0)
            {
                MessageBox.Show(this, string.Join(Environment.NewLine, errors), "Please fix the following", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                if (firstErrorStep >= 0)
                {
                    GoToStep(firstErrorStep);
                }
                return;
            }

            // Only a valid job reaches the repository; the dialog then closes with OK.
            if (_isEditMode)
            {
                _jobRepository.Update(_job);
            }
            else
            {
                _jobRepository.Add(_job);
            }

            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Matches on keywords in the error text, so an error naming both "Retention" and
        /// "encryption" marks two steps. Any error that matches no keyword marks no step.
        /// </summary>
        private int UpdateStepErrorIndicators(IReadOnlyList<string> errors)
        {
            // Routes each validation error to its owning wizard step by keyword, marks the
            // matching rail chips, and returns the first step with an error (or -1).
            var jobDetailsStepFlags = errors.Any(e => e.IndexOf("Job Title", StringComparison.OrdinalIgnoreCase) >= 0
                                                      || e.IndexOf("Job Details", StringComparison.OrdinalIgnoreCase) >= 0
                                                      || e.IndexOf("already exists", StringComparison.OrdinalIgnoreCase) >= 0);
            var sourceStepFlags = errors.Any(e => e.IndexOf("Source Folder", StringComparison.OrdinalIgnoreCase) >= 0 || e.IndexOf("Server Name", StringComparison.OrdinalIgnoreCase) >= 0);
            var destinationStepFlags = errors.Any(e => e.IndexOf("Destination Folder", StringComparison.OrdinalIgnoreCase) >= 0 || e.IndexOf("Zipped File Name Format", StringComparison.OrdinalIgnoreCase) >= 0);
            var triggerStepFlags = errors.Any(e => e.IndexOf("Retry interval", StringComparison.OrdinalIgnoreCase) >= 0 || JobValidator.TriggerErrorMarkers.Any(marker => e.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0));
            var retentionStepFlags = errors.Any(e => e.IndexOf("Retention", StringComparison.OrdinalIgnoreCase) >= 0);
            var encryptionStepFlags = errors.Any(e => e.IndexOf("encryption", StringComparison.OrdinalIgnoreCase) >= 0);

            // Index-aligned with the `Step*` constants, so `flags[i]` belongs to step i.
            var flags = new[] { jobDetailsStepFlags, sourceStepFlags, destinationStepFlags, triggerStepFlags, retentionStepFlags, encryptionStepFlags };
            int firstErrorStep = -1;
            // Every step is re-highlighted, which clears old markers. The returned step is the
            // lowest-numbered one with an error, for example 2 when only Destination and Retention
            // are flagged.
            for (int i = 0; i < StepCount; i++)
            {
                HighlightStep(i, flags[i]);
                if (firstErrorStep < 0 && flags[i])
                {
                    firstErrorStep = i;
                }
            }

            return firstErrorStep;
        }


        /// <summary>
        /// Copies every non-encryption control onto `_job`. Fields of job types and destinations
        /// not selected are reset, so the stored job only holds values for the chosen
        /// configuration.
        /// </summary>
        private void ApplyFieldsToJob(string jobType)
        {
            _job.JobTitle = _jobTitleBox.Text.Trim();
            _job.JobDetails = string.IsNullOrWhiteSpace(_jobDetailsBox.Text) ? null : _jobDetailsBox.Text.Trim();
            _job.JobType = jobType;
            _job.IsInactive = _inactiveCheckBox.Checked;
            // `Status` mirrors the inactive checkbox as the text "Inactive" or "Active".
            _job.Status = _inactiveCheckBox.Checked ? "Inactive" : "Active";

            // Each type branch sets the full set of source, database and system-image fields,
            // clearing whatever belongs to the other types.
            if (jobType == "Folder")
            {
                if (_sourceNetworkFolderRadio.Checked)
                {
                    _job.SourceLocationType = "NetworkFolder";
                    _job.SourceFolder = _sourceNetworkPanel.NetworkPath;
                    _job.SourceNetworkUseCurrentCredentials = _sourceNetworkPanel.UseCurrentCredentials;
                    _job.SourceNetworkUsername = _sourceNetworkPanel.UseCurrentCredentials ? null : _sourceNetworkPanel.Username;
                    _job.SourceNetworkPasswordEncrypted = !_sourceNetworkPanel.UseCurrentCredentials && !string.IsNullOrEmpty(_sourceNetworkPanel.Password)
                        ? CredentialProtector.Protect(_sourceNetworkPanel.Password)
                        : null;
                }
                else
                {
                    _job.SourceLocationType = "LocalFolder";
                    _job.SourceFolder = _sourceFolderBox.Text.Trim();
                    _job.SourceNetworkUseCurrentCredentials = true;
                    _job.SourceNetworkUsername = null;
                    _job.SourceNetworkPasswordEncrypted = null;
                }
                _job.ServerName = null;
                _job.UseWindowsAuth = false;
                _job.DbUsername = null;
                _job.DbPasswordEncrypted = null;
                _job.DatabaseNamesCsv = null;
                _job.DbPort = null;
                _job.SystemImageMode = "FullImage";
                _job.SystemImageAdditionalVolumesCsv = null;
            }
            else if (jobType == "FullSystemImage")
            {
                // A system image has no source folder or database connection; only its mode and
                // volumes are kept.
                _job.SourceFolder = null;
                _job.SourceLocationType = "LocalFolder";
                _job.SourceNetworkUseCurrentCredentials = true;
                _job.SourceNetworkUsername = null;
                _job.SourceNetworkPasswordEncrypted = null;
                _job.ServerName = null;
                _job.UseWindowsAuth = false;
                _job.DbUsername = null;
                _job.DbPasswordEncrypted = null;
                _job.DatabaseNamesCsv = null;
                _job.DbPort = null;
                _job.SystemImageMode = _systemImageSystemStateRadio.Checked ? "SystemState" : "FullImage";
                // Additional volumes are stored only for a full image; System State stores null.
                _job.SystemImageAdditionalVolumesCsv = _job.SystemImageMode == "FullImage" ? GetSelectedAdditionalVolumesCsv() : null;
            }
            else
            {
                // Every other type is a database type: the connection and database selection come
                // from the Source step's panel.
                _job.SourceFolder = null;
                _job.SourceLocationType = "LocalFolder";
                _job.SourceNetworkUseCurrentCredentials = true;
                _job.SourceNetworkUsername = null;
                _job.SourceNetworkPasswordEncrypted = null;
                _job.ServerName = _dbConnectionPanel.ServerName;
                _job.UseWindowsAuth = _dbConnectionPanel.UseWindowsAuth;
                _job.DbUsername = _dbConnectionPanel.UseWindowsAuth ? null : _dbConnectionPanel.Username;
                // A password is protected and stored only for SQL authentication with a non-empty
                // password; otherwise null is stored.
                _job.DbPasswordEncrypted = !_dbConnectionPanel.UseWindowsAuth && !string.IsNullOrEmpty(_dbConnectionPanel.Password)
                    ? CredentialProtector.Protect(_dbConnectionPanel.Password)
                    : null;
                _job.DatabaseNamesCsv = GetSelectedDatabaseNamesCsv();
                _job.DbPort = _dbConnectionPanel.Port;
                _job.SystemImageMode = "FullImage";
                _job.SystemImageAdditionalVolumesCsv = null;
            }

            string destinationLocationType = LocationTypeFromDisplayText((_destinationLocationTypeCombo.SelectedItem as string) ?? LocalFolderDisplayText);
            _job.DestinationLocationType = destinationLocationType;
            // FTP stores an empty folder, because its path is kept in `FtpRemotePath` instead.
            _job.DestinationFolder = destinationLocationType switch
            {
                "NetworkFolder" => _destinationNetworkPanel.NetworkPath,
                "FTP" => string.Empty, // real remote path lives in FtpRemotePath, not a local folder path
                _ => _destinationFolderBox.Text.Trim(),
            };
            // Network credentials are kept only for a network destination, and a username only
            // when current credentials are not used.
            if (destinationLocationType == "NetworkFolder")
            {
                _job.DestinationNetworkUseCurrentCredentials = _destinationNetworkPanel.UseCurrentCredentials;
                _job.DestinationNetworkUsername = _destinationNetworkPanel.UseCurrentCredentials ? null : _destinationNetworkPanel.Username;
                _job.DestinationNetworkPasswordEncrypted = !_destinationNetworkPanel.UseCurrentCredentials && !string.IsNullOrEmpty(_destinationNetworkPanel.Password)
                    ? CredentialProtector.Protect(_destinationNetworkPanel.Password)
                    : null;
            }
            else
            {
                _job.DestinationNetworkUseCurrentCredentials = true;
                _job.DestinationNetworkUsername = null;
                _job.DestinationNetworkPasswordEncrypted = null;
            }

            if (destinationLocationType == "FTP")
            {
                _job.FtpProtocol = _destinationFtpPanel.Protocol;
                _job.FtpHost = _destinationFtpPanel.Host;
                _job.FtpPort = _destinationFtpPanel.Port;
                _job.FtpUsername = _destinationFtpPanel.Username;
                // An empty FTP password is stored as null, not as an encrypted empty string.
                _job.FtpPasswordEncrypted = !string.IsNullOrEmpty(_destinationFtpPanel.Password)
                    ? CredentialProtector.Protect(_destinationFtpPanel.Password)
                    : null;
                _job.FtpRemotePath = string.IsNullOrWhiteSpace(_destinationFtpPanel.RemotePath) ? null : _destinationFtpPanel.RemotePath;
                _job.FtpPassiveMode = _destinationFtpPanel.PassiveMode;
            }
            else
            {
                _job.FtpProtocol = null;
                _job.FtpHost = null;
                _job.FtpPort = null;
                _job.FtpUsername = null;
                _job.FtpPasswordEncrypted = null;
                _job.FtpRemotePath = null;
                _job.FtpPassiveMode = true;
            }

            // An FTP or encrypted job already has the zip radio checked here, because
            // `UpdateDestinationLocationTypeVisibility` forced it.
            _job.StorageFormat = _compressedZipRadio.Checked ? "CompressedZip" : "SameStructure";
            // The name format is only stored for zip output; Same Structure stores null.
            _job.ZipFileNameFormat = _compressedZipRadio.Checked ? _zipFileNameFormatBox.Text.Trim() : null;
            // The stored flag is re-checked against eligibility, not just read from the checkbox.
            _job.SyncModeEnabled = IsSyncEligible() && _syncModeCheckBox.Checked;
            // Archive is the fallback whenever neither other radio is checked.
            _job.SyncDeletionPolicy = _syncDeletionMirrorRadio.Checked ? "Mirror" : _syncDeletionArchiveWithRetentionRadio.Checked ? "ArchiveWithRetention" : "Archive";
            _job.SyncVerifyChecksum = _syncVerifyChecksumCheckBox.Checked;

            // Runs after the storage and sync fields, and before the next-run computation at the
            // end, so that computation sees the new trigger values.
            ApplyTriggerFieldsToJob();
            _job.RetryOnFailure = _retryOnFailureCheckBox.Checked;
            _job.RetryIntervalMinutes = (int)_retryIntervalMinutesNumeric.Value;
            _job.RetentionDays = (int)_retentionDaysNumeric.Value;
            // If neither removal radio is checked, an empty string is stored.
            _job.RetentionDeletionMode = _retentionPermanentRadio.Checked ? "Permanent" : _retentionRecycleBinRadio.Checked ? "RecycleBin" : string.Empty;

            // Checked against the final job type, not trusted from whatever an earlier toggle
            // left behind.
            _job.RecoveryTestEnabled = _recoveryTestEnabledCheckBox.Enabled && _recoveryTestEnabledCheckBox.Checked
                && RecoveryTestService.ExclusionReason(new Job { JobType = jobType, DatabaseNamesCsv = "x" }) == null;
            // Unticked, null is stored, and the settings-wide threshold applies.
            _job.RpoThresholdHours = _rpoOverrideCheckBox.Checked ? (int)_rpoHoursNumeric.Value : (int?)null;

            // A job type that can never run unattended has no next run time.
            _job.NextRunOn = jobType == "FullSystemImage" ? null : JobScheduleCalculator.ComputeNextRunOn(_job);
        }

        /// <summary>
        /// Writes the encryption fields. It clears all key material when encryption is off, leaves
        /// the keys alone when an existing job's password fields are blank, re-wraps the current
        /// key under a new password when DPAPI can still unwrap it, and otherwise creates a new
        /// key.
        /// </summary>
        private void ApplyEncryptionFieldsToJob()
        {
            // Disabling clears every key and salt field, so only the password (or an exported
            // recovery key) can open the backups already written.
            if (!_encryptionEnabledCheckBox.Checked)
            {
                _job.EncryptionEnabled = false;
                _job.EncryptionAlgorithm = null;
                _job.EncryptionPasswordHashForVerification = null;
                _job.EncryptionKeySalt = null;
                _job.WrappedDekPassword = null;
                _job.DpapiEntropy = null;
                _job.WrappedDekDpapi = null;
                return;
            }

            string password = _encryptionPasswordBox.Text;
            // An existing DPAPI wrap needs both the wrapped key and its entropy; either one
            // missing means a new key is generated.
            bool hasExistingDpapiWrap = !string.IsNullOrEmpty(_job.WrappedDekDpapi) && !string.IsNullOrEmpty(_job.DpapiEntropy);

            _job.EncryptionEnabled = true;

            // Editing an already-encrypted job, leaving both password fields blank: keep the
            // existing DEK and its existing password wrap exactly as-is — neither field is
            // ever populated or displayed, so "left blank" really does mean "don't change it".
            if (password.Length == 0 && hasExistingDpapiWrap)
            {
                // Blank password fields on a job that already has a DPAPI wrap change nothing but
                // the algorithm label. The existing password wrap and salt stay.
                _job.EncryptionAlgorithm = "AES256-CBC-HMACSHA256";
                return;
            }

            // A new password on an already-encrypted job keeps the same data key when possible, so
            // backups written under the old key keep decrypting with it.
            if (hasExistingDpapiWrap)
            {
                // An existing DEK that DPAPI can still unwrap is kept and re-wrapped with the new password.
                byte[]? existingDek = BackupEncryptionService.TryUnwrapDekWithDpapi(_job.WrappedDekDpapi!, _job.DpapiEntropy!);
                // A null result means DPAPI can no longer unwrap the key here; the code then falls
                // through to a new key, and both wraps are replaced.
                if (existingDek != null)
                {
                    (string newSalt, string newWrappedDek) rewrap = BackupEncryptionService.WrapDekWithPassword(existingDek, password);
                    _job.EncryptionAlgorithm = "AES256-CBC-HMACSHA256";
                    _job.EncryptionPasswordHashForVerification = BackupEncryptionService.ComputePasswordVerificationHash(password);
                    _job.EncryptionKeySalt = rewrap.newSalt;
                    _job.WrappedDekPassword = rewrap.newWrappedDek;
                    // The key bytes are zeroed right after wrapping, so the plain key does not
                    // stay in this array. The DPAPI wrap is kept unchanged in this path.
                    Array.Clear(existingDek, 0, existingDek.Length);
                    return;
                }
                // DPAPI scope no longer matches (different account/machine) — fall through to
                // generating a fresh DEK, same as a first-ever enable would.
            }

            // First-time enable, or an unusable DPAPI wrap: a new data key is wrapped twice, once
            // with the password and once with DPAPI.
            byte[] dek = BackupEncryptionService.GenerateDek();
            (string salt, string wrappedDekPassword) = BackupEncryptionService.WrapDekWithPassword(dek, password);
            (string dpapiEntropy, string wrappedDekDpapi) = BackupEncryptionService.WrapDekWithDpapi(dek);

            _job.EncryptionAlgorithm = "AES256-CBC-HMACSHA256";
            _job.EncryptionPasswordHashForVerification = BackupEncryptionService.ComputePasswordVerificationHash(password);
            _job.EncryptionKeySalt = salt;
            _job.WrappedDekPassword = wrappedDekPassword;
            _job.DpapiEntropy = dpapiEntropy;
            _job.WrappedDekDpapi = wrappedDekDpapi;
            // The new key's bytes are zeroed once both wraps and the verification hash are stored
            // on `_job`.
            Array.Clear(dek, 0, dek.Length);
        }
    }
}
