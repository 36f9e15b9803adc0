/*
 * Builds the restore page and runs a restore from it: a source card (job, backup run, restore
 * type, source path), a target card that switches between folder and database panels, and an
 * action row with button, progress and status. The constructor ends with RefreshJobsList, whose
 * selection fires OnJobChanged; that loads the job's runs, and selecting the first run fires
 * OnRunChanged, which fills the source path. On a click, OnRestoreClickedAsync checks the target,
 * asks before overwriting, unlocks an encrypted source, calls RunRestoreAsync for the chosen type
 * and shows the result. _jobs and _runs stay index-aligned with their combo boxes, and
 * _restoreRunning keeps the button disabled while a restore is in flight.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;
using DraneRia.Core.Services;
using DraneRia.Core.Services.Encryption;
using DraneRia.Core.Services.RestoreProviders;
using DraneRia.UI.Controls;
using DraneRia.UI.Rendering;
using DraneRia.UI.Services;
using DraneRia.UI.Theme;

namespace DraneRia.UI.Forms
{
    /// <summary>
    /// Restore: picks a job and one of its backup runs, or a backup file or folder browsed to, and
    /// restores it into a folder or, for a database backup, into a target server tested through
    /// DatabaseConnectionPanel. An encrypted source is unlocked first (this machine's DPAPI copy of
    /// the job's key, then DecryptBackupDialog); a restore that overwrites asks first.
    /// RestoreExecutionService records every attempt in the event log. Restoring needs the
    /// Restore / Execute right.
    /// </summary>
    public sealed class RestoreView : UserControl
    {
        /// <summary>
        /// Always item 0 of the job combo, so a job at combo index i is _jobs[i - 1].
        /// </summary>
        private const string NoJobOption = "(None: browse to a backup)";
        private const int FieldWidth = 560;

        /// <summary>
        /// The order shown in RESTORE AS. Only Folder leads to a folder target; every other entry
        /// is treated as a database type.
        /// </summary>
        private static readonly string[] RestoreTypes = { JobTypes.Folder, JobTypes.MsSqlServer, JobTypes.Oracle, JobTypes.MySql, JobTypes.PostgreSql };

        private readonly IJobRepository _jobRepository;
        private readonly IEventLogRepository _eventLogRepository;
        private readonly RestoreExecutionService _restoreExecutionService;
        private readonly CurrentUserSession _currentUserSession;
        private readonly LocalizationService _localizationService;

        /// <summary>
        /// Kept in the same filtered, sorted order as the job combo items after NoJobOption, so
        /// SelectedJob can index it directly.
        /// </summary>
        private List<Job> _jobs = new List<Job>();
        /// <summary>
        /// Parallel to _runCombo's items, so OnRunChanged reads the run at the combo's selected
        /// index.
        /// </summary>
        private IReadOnlyList<EventLogEntry> _runs = Array.Empty<EventLogEntry>();

        private readonly ComboBox _jobCombo;
        private readonly ComboBox _runCombo;
        private readonly ComboBox _typeCombo;
        private readonly TextBox _sourceBox;
        private readonly Label _sourceHintLabel;
        private readonly FlowLayoutPanel _folderTargetPanel;
        private readonly RadioButton _originalLocationRadio;
        private readonly RadioButton _otherFolderRadio;
        private readonly TextBox _targetFolderBox;
        private readonly FlowLayoutPanel _databaseTargetPanel;
        private readonly DatabaseConnectionPanel _connectionPanel;
        private readonly Label _databaseNameLabel;
        private readonly ComboBox _databaseNameCombo;
        private readonly RadioButton _newDatabaseRadio;
        private readonly RadioButton _overwriteDatabaseRadio;
        private readonly FlowLayoutPanel _newSchemaPasswordColumn;
        private readonly TextBox _newSchemaPasswordBox;
        private readonly Button _restoreButton;
        private readonly ProgressBar _progressBar;
        private readonly Label _statusLabel;
        private readonly LinkLabel _viewLogLink;
        /// <summary>
        /// Log of the last shown result; the View Full Log link opens this path.
        /// </summary>
        private string? _lastDetailLogFilePath;
        /// <summary>
        /// True from the confirmed start of a restore until its finally block, so ApplyRights keeps
        /// the button disabled and a second click cannot start another restore during the awaits.
        /// </summary>
        private bool _restoreRunning;

        public RestoreView(
            IJobRepository jobRepository,
            IEventLogRepository eventLogRepository,
            IDatabaseConnectionTester databaseConnectionTester,
            RestoreExecutionService restoreExecutionService,
            CurrentUserSession currentUserSession,
            LocalizationService localizationService)
        {
            _jobRepository = jobRepository;
            _eventLogRepository = eventLogRepository;
            _restoreExecutionService = restoreExecutionService;
            _currentUserSession = currentUserSession;
            _localizationService = localizationService;

            Dock = DockStyle.Fill;
            BackColor = AppColors.Workspace;

            var stack = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = AppColors.Workspace,
                Padding = new Padding(28, 14, 28, 20)
            };
            // The header reads CanExecute once here, so the view-only note reflects the rights
            // held when the view is built.
            stack.Controls.Add(BuildHeader());

            // ---- Source: a job and one of its runs, or a file or folder browsed to ----
            _jobCombo = new ComboBox { Width = 260, DropDownStyle = ComboBoxStyle.DropDownList, Font = AppFonts.Regular(9.5f) };
            // Handlers are wired before RefreshJobsList runs at the end of the constructor, so its
            // initial selection already drives OnJobChanged.
            _jobCombo.SelectedIndexChanged += (_, _) => OnJobChanged();
            _runCombo = new ComboBox { Width = 220, DropDownStyle = ComboBoxStyle.DropDownList, Font = AppFonts.Regular(9.5f) };
            // Fired when OnJobChanged selects the first run, which fills the source box from that
            // run.
            _runCombo.SelectedIndexChanged += (_, _) => OnRunChanged();
            _typeCombo = new ComboBox { Width = 150, DropDownStyle = ComboBoxStyle.DropDownList, Font = AppFonts.Regular(9.5f) };
            _typeCombo.Items.AddRange(RestoreTypes);
            // Switches the target card between the folder and database panels.
            _typeCombo.SelectedIndexChanged += (_, _) => OnRestoreTypeChanged();

            _sourceBox = new TextBox { Width = FieldWidth, Font = AppFonts.Regular(9.5f) };
            var browseFileButton = MakeButton("Browse File...", primary: false);
            browseFileButton.Click += (_, _) => OnBrowseSourceFile();
            var browseFolderButton = MakeButton("Browse Folder...", primary: false);
            browseFolderButton.Click += (_, _) => OnBrowseSourceFolder();
            _sourceHintLabel = new Label { AutoSize = true, MaximumSize = new Size(900, 0), Font = AppFonts.Regular(9f), ForeColor = AppColors.Ink50, Margin = new Padding(0, 6, 0, 0) };

            // MakeCard returns the inner content stack; its Parent is the card panel, which is
            // what gets added to the page.
            var sourceCard = MakeCard("Backup to restore");
            sourceCard.Controls.Add(MakeRow(LabeledColumn("JOB", _jobCombo), LabeledColumn("BACKUP RUN", _runCombo), LabeledColumn("RESTORE AS", _typeCombo)));
            sourceCard.Controls.Add(MakeRow(LabeledColumn("SOURCE FILE OR FOLDER", _sourceBox), browseFileButton, browseFolderButton));
            sourceCard.Controls.Add(_sourceHintLabel);
            stack.Controls.Add(sourceCard.Parent);

            // ---- Target: a folder, or a database server ----
            _originalLocationRadio = new RadioButton { Text = "Restore to the original location", AutoSize = true, Font = AppFonts.Regular(9.5f), Margin = new Padding(0, 2, 0, 2) };
            _otherFolderRadio = new RadioButton { Text = "Restore to another folder", AutoSize = true, Font = AppFonts.Regular(9.5f), Margin = new Padding(0, 2, 0, 6) };
            // The target folder box is editable only while "another folder" is chosen; the lambda
            // reads the field when it runs, after the box is assigned on the next line.
            _otherFolderRadio.CheckedChanged += (_, _) => _targetFolderBox.Enabled = _otherFolderRadio.Checked;
            _targetFolderBox = new TextBox { Width = FieldWidth, Font = AppFonts.Regular(9.5f) };
            var browseTargetButton = MakeButton("Browse...", primary: false);
            browseTargetButton.Margin = new Padding(8, 0, 0, 0);
            browseTargetButton.Click += (_, _) => OnBrowseTargetFolder();
            _folderTargetPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, BackColor = Color.White };
            // Both folder radios sit in the same panel, so checking one clears the other.
            _folderTargetPanel.Controls.Add(_originalLocationRadio);
            _folderTargetPanel.Controls.Add(_otherFolderRadio);
            _folderTargetPanel.Controls.Add(MakeRow(_targetFolderBox, browseTargetButton));

            // Starts probing as SQL Server; OnJobChanged and OnRestoreTypeChanged switch the probe
            // type to the job's or chosen type.
            _connectionPanel = new DatabaseConnectionPanel(databaseConnectionTester, JobTypes.MsSqlServer, localizationService, FieldWidth);
            // Existing databases on the tested server are offered for the overwrite choice.
            _connectionPanel.ConnectionTested += (_, result) =>
            {
                // Only names not yet listed are added, so repeated tests, or names already taken
                // from the job's database list, do not appear twice.
                foreach (string name in result.DatabaseNames.Where(n => !_databaseNameCombo.Items.Contains(n)))
                    _databaseNameCombo.Items.Add(name);
            };
            _databaseNameLabel = new Label { AutoSize = true, Font = AppFonts.Bold(8f), ForeColor = AppColors.Ink50, Margin = new Padding(0, 0, 0, 4) };
            // DropDown style lets a name be typed that is not on the list, such as a new database
            // to create.
            _databaseNameCombo = new ComboBox { Width = 300, DropDownStyle = ComboBoxStyle.DropDown, Font = AppFonts.Regular(9.5f), Margin = Padding.Empty };
            var databaseNameColumn = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = new Padding(0, 0, 18, 0) };
            databaseNameColumn.Controls.Add(_databaseNameLabel);
            databaseNameColumn.Controls.Add(_databaseNameCombo);
            _newSchemaPasswordBox = new TextBox { Width = 220, UseSystemPasswordChar = true, Font = AppFonts.Regular(9.5f) };
            // The cast holds because LabeledColumn builds a FlowLayoutPanel; the column is kept so
            // it can be hidden for non-Oracle types.
            _newSchemaPasswordColumn = (FlowLayoutPanel)LabeledColumn("NEW SCHEMA PASSWORD", _newSchemaPasswordBox);
            // Creating new is the default, so a database restore asks for confirmation only after
            // the user picks overwrite.
            _newDatabaseRadio = new RadioButton { AutoSize = true, Font = AppFonts.Regular(9.5f), Checked = true, Margin = new Padding(0, 2, 0, 2) };
            _overwriteDatabaseRadio = new RadioButton { AutoSize = true, Font = AppFonts.Regular(9.5f), Margin = new Padding(0, 2, 0, 2) };
            // The new schema password box is editable only while the create-new choice is checked.
            _newDatabaseRadio.CheckedChanged += (_, _) => _newSchemaPasswordBox.Enabled = _newDatabaseRadio.Checked;
            _databaseTargetPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, BackColor = Color.White };
            _databaseTargetPanel.Controls.Add(_connectionPanel);
            _databaseTargetPanel.Controls.Add(MakeRow(databaseNameColumn, _newSchemaPasswordColumn));
            _databaseTargetPanel.Controls.Add(_newDatabaseRadio);
            _databaseTargetPanel.Controls.Add(_overwriteDatabaseRadio);

            var targetCard = MakeCard("Restore to");
            targetCard.Controls.Add(_folderTargetPanel);
            targetCard.Controls.Add(_databaseTargetPanel);
            stack.Controls.Add(targetCard.Parent);

            // ---- Restore button, progress and the last result ----
            _restoreButton = MakeButton("  Restore", primary: true, IconPainter.DrawRestore);
            _restoreButton.Margin = new Padding(0, 0, 14, 0);
            _restoreButton.Click += async (_, _) => await OnRestoreClickedAsync();
            _progressBar = new ProgressBar { Width = 240, Height = 22, Visible = false, Style = ProgressBarStyle.Continuous, Margin = new Padding(0, 8, 14, 0) };
            _statusLabel = new Label { AutoSize = true, MaximumSize = new Size(760, 0), Font = AppFonts.Regular(9.5f), ForeColor = AppColors.Ink50, Margin = new Padding(0, 10, 14, 0) };
            _viewLogLink = new LinkLabel { Text = "View Full Log", AutoSize = true, Font = AppFonts.SemiBold(9f), LinkColor = AppColors.Teal, Visible = false, Margin = new Padding(0, 10, 0, 0) };
            // Opens only the log of the most recent result; the link is hidden whenever no such
            // path exists.
            _viewLogLink.LinkClicked += (_, _) => { if (_lastDetailLogFilePath != null) DetailLogFileOpener.Open(this, _lastDetailLogFilePath); };
            var actionRow = MakeRow(_restoreButton, _progressBar, _statusLabel, _viewLogLink);
            actionRow.BackColor = AppColors.Workspace;
            actionRow.Margin = new Padding(0, 4, 0, 0);
            stack.Controls.Add(actionRow);

            Controls.Add(stack);
            // The button state is set before jobs load; ApplyRights is called again around every
            // restore.
            ApplyRights();
            // Selects the "none" option on first load, which fires OnJobChanged and sets up every
            // dependent field.
            RefreshJobsList();
        }

        /// <summary>
        /// Evaluated on every read, so each check uses the session's current rights.
        /// </summary>
        private bool CanExecute => _currentUserSession.HasRight("Restore", "Execute");

        /// <summary>
        /// Index 0 (NoJobOption) or -1 gives null; otherwise the combo index minus one, e.g. index
        /// 3 gives _jobs[2].
        /// </summary>
        private Job? SelectedJob => _jobCombo.SelectedIndex > 0 ? _jobs[_jobCombo.SelectedIndex - 1] : null;

        /// <summary>
        /// Folder when nothing is selected, e.g. before the type combo has been set.
        /// </summary>
        private string SelectedRestoreType => _typeCombo.SelectedItem as string ?? JobTypes.Folder;

        private Control BuildHeader()
        {
            var header = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, BackColor = AppColors.Workspace, Margin = new Padding(0, 0, 0, 14) };
            header.Controls.Add(new Label
            {
                Text = _localizationService.Get("Heading.Restore", "Restore"),
                Font = AppFonts.Bold(18f),
                ForeColor = AppColors.Ink,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 3)
            });
            header.Controls.Add(new Label
            {
                Text = "Restore files, folders and databases from a job's backup run or from a backup file you browse to.",
                Font = AppFonts.Regular(9.5f),
                ForeColor = AppColors.Ink50,
                AutoSize = true,
                Margin = Padding.Empty
            });
            // The note is added once, when the header is built, and never removed.
            if (!CanExecute)
            {
                header.Controls.Add(new Label
                {
                    Text = "View only: restoring needs the Restore / Execute right.",
                    Font = AppFonts.SemiBold(9f),
                    ForeColor = AppColors.Ink35,
                    AutoSize = true,
                    Margin = new Padding(0, 6, 0, 0)
                });
            }
            return header;
        }

        /// <summary>
        /// Reloads the job list, keeping the selected job when it still exists.
        /// </summary>
        public void RefreshJobsList()
        {
            // The id is read before the list and combo are cleared, since SelectedJob depends on
            // both.
            int? previousJobId = SelectedJob?.JobId;
            // A system image is not restored from here, so those jobs are left out.
            _jobs = _jobRepository.GetAll()
                .Where(j => j.JobType != JobTypes.FullSystemImage)
                .OrderBy(j => j.JobTitle, StringComparer.OrdinalIgnoreCase)
                .ToList();
            _jobCombo.Items.Clear();
            _jobCombo.Items.Add(NoJobOption);
            foreach (Job job in _jobs)
                _jobCombo.Items.Add(job.JobTitle);
            // FindIndex gives -1 when the previous job is gone or none was selected (a null id
            // matches no job), so index + 1 becomes 0, the "none" option; a job found at position
            // 4 becomes combo index 5.
            int index = _jobs.FindIndex(j => j.JobId == previousJobId);
            _jobCombo.SelectedIndex = index + 1;
        }

        private void OnJobChanged()
        {
            Job? job = SelectedJob;
            // Clears the previous job's result and hides its log link.
            ShowStatus(string.Empty, AppColors.Ink50);
            _viewLogLink.Visible = false;
            // A job fixes the restore type to its own; only a browsed source lets the user choose.
            _typeCombo.Enabled = job == null;
            // With no job the type currently showing is re-selected, Folder if nothing is, so
            // clearing the job keeps the type that was last shown.
            _typeCombo.SelectedItem = job?.JobType ?? SelectedRestoreType;

            // Backup runs are the job's Successful and Warning Backup rows, newest first.
            _runs = job == null
                ? Array.Empty<EventLogEntry>()
                : _eventLogRepository.Search(job.JobId, null, null, null, "Backup")
                    .Where(e => e.EventType == "Successful" || e.EventType == "Warning")
                    .ToList();
            // The run combo is rebuilt in _runs order so combo index i names _runs[i]; each entry
            // shows the run time to the minute and its event type.
            _runCombo.Items.Clear();
            foreach (EventLogEntry run in _runs)
                _runCombo.Items.Add($"{run.EventDateTime:yyyy-MM-dd HH:mm}  {run.EventType}");
            // With no runs the combo is disabled and the source has to be browsed to.
            _runCombo.Enabled = _runs.Count > 0;

            // Original location is offered only for a job with a source folder; the null-forgiving
            // job! below holds because Enabled is true only when a job exists.
            _originalLocationRadio.Enabled = job != null && !string.IsNullOrWhiteSpace(job.SourceFolder);
            _originalLocationRadio.Text = _originalLocationRadio.Enabled ? $"Restore to the original location ({job!.SourceFolder})" : "Restore to the original location";
            // Prefers the original location when it is offered, otherwise "another folder"; the
            // box's enabled state is set explicitly as well, in case the radio's Checked value did
            // not change.
            _originalLocationRadio.Checked = _originalLocationRadio.Enabled;
            _otherFolderRadio.Checked = !_originalLocationRadio.Enabled;
            _targetFolderBox.Enabled = _otherFolderRadio.Checked;

            // The database name list and text are reset for every job change, so names from the
            // previous job or server are not carried over.
            _databaseNameCombo.Items.Clear();
            _databaseNameCombo.Text = string.Empty;
            // Only database jobs fill the connection panel; the password is blanked and the
            // panel's connection state is reset after its fields are refilled.
            if (job != null && JobTypes.DatabaseTypes.Contains(job.JobType))
            {
                _connectionPanel.ProbeJobType = job.JobType;
                _connectionPanel.ServerName = job.ServerName ?? string.Empty;
                _connectionPanel.Port = job.DbPort;
                _connectionPanel.UseWindowsAuth = job.UseWindowsAuth;
                _connectionPanel.Username = job.DbUsername ?? string.Empty;
                _connectionPanel.Password = string.Empty;
                _connectionPanel.ResetConnectionState();
                // Splits the CSV, trims each name, and drops blanks and "All"; " Sales, All ,HR,"
                // yields Sales and HR.
                foreach (string name in (job.DatabaseNamesCsv ?? string.Empty).Split(',').Select(n => n.Trim()).Where(n => n.Length > 0 && n != "All"))
                    _databaseNameCombo.Items.Add(name);
                // Preselects the first listed database as the target name.
                if (_databaseNameCombo.Items.Count > 0) _databaseNameCombo.SelectedIndex = 0;
            }

            if (_runs.Count > 0)
            {
                // Selects the first run, which fires OnRunChanged and fills the source box and
                // hint for it.
                _runCombo.SelectedIndex = 0;
            }
            else
            {
                // Without runs the source box is emptied and the hint says whether to browse to
                // any backup or that this job has no runs yet.
                _sourceBox.Text = string.Empty;
                _sourceHintLabel.Text = job == null
                    ? "Browse to a backup file (.zip, .genxenc, .sql, .backup, .bak, .dmp) or a same-structure backup folder."
                    : "This job has no successful backup runs yet. Browse to a backup file or folder instead.";
            }
        }

        private void OnRunChanged()
        {
            Job? job = SelectedJob;
            // Returns early when no job is selected or when the run combo has no selection, as
            // happens while its items are being cleared.
            if (job == null || _runCombo.SelectedIndex < 0) return;
            // The index is valid because _runs and the combo items are built together in
            // OnJobChanged.
            EventLogEntry run = _runs[_runCombo.SelectedIndex];
            // The resolver works from the job and the run's time; a null result leaves the source
            // box empty and the hint asks the user to browse.
            string? source = RestoreSourceResolver.ResolveSourcePath(job, run.EventDateTime);
            _sourceBox.Text = source ?? string.Empty;
            _sourceHintLabel.Text = source == null
                ? $"No single backup file of this run was found in '{job.DestinationFolder}'. Browse to it instead."
                : $"Backup written by the run at {run.EventDateTime:yyyy-MM-dd HH:mm}.";
        }

        private void OnRestoreTypeChanged()
        {
            string type = SelectedRestoreType;
            // Every type other than Folder is treated as a database restore.
            bool isDatabase = type != JobTypes.Folder;
            _folderTargetPanel.Visible = !isDatabase;
            _databaseTargetPanel.Visible = isDatabase;
            // For a folder restore the database labels are left as they were; the panel showing
            // them is hidden.
            if (!isDatabase) return;

            // The probe type is assigned only when it differs from the chosen type.
            if (_connectionPanel.ProbeJobType != type) _connectionPanel.ProbeJobType = type;
            bool isOracle = type == JobTypes.Oracle;
            // MySQL restores the named database of the dump under its own name; the others restore
            // into the database (or Oracle schema) named here.
            _databaseNameLabel.Text = type == JobTypes.MySql ? "DATABASE IN BACKUP" : isOracle ? "TARGET SCHEMA" : "TARGET DATABASE";
            // Oracle restores work on schemas, so the choice wording changes and only Oracle shows
            // the new schema password column.
            _newDatabaseRadio.Text = isOracle ? "Create it as a new schema" : "Create it as a new database";
            _overwriteDatabaseRadio.Text = isOracle ? "Import into the existing schema" : "Overwrite the existing database";
            _newSchemaPasswordColumn.Visible = isOracle;
        }

        private void OnBrowseSourceFile()
        {
            // The filter lists the backup extensions first, with an "All files" fallback.
            using var dialog = new OpenFileDialog
            {
                Title = "Select Backup File",
                Filter = "Backup files (*.zip;*.genxenc;*.sql;*.backup;*.bak;*.dmp)|*.zip;*.genxenc;*.sql;*.backup;*.bak;*.dmp|All files (*.*)|*.*"
            };
            // A cancelled dialog leaves the current source and hint unchanged.
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            _sourceBox.Text = dialog.FileName;
            _sourceHintLabel.Text = "Backup file browsed to.";
        }

        private void OnBrowseSourceFolder()
        {
            using var dialog = new FolderBrowserDialog { Description = "Select the backup folder to restore" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            _sourceBox.Text = dialog.SelectedPath;
            _sourceHintLabel.Text = "Backup folder browsed to.";
        }

        private void OnBrowseTargetFolder()
        {
            using var dialog = new FolderBrowserDialog { Description = "Select the folder to restore into" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            _targetFolderBox.Text = dialog.SelectedPath;
            // Browsing to a target also switches to "another folder", which enables the box
            // through its CheckedChanged handler.
            _otherFolderRadio.Checked = true;
        }

        private void ApplyRights()
        {
            // Disabled without the Restore / Execute right or while a restore is running.
            _restoreButton.Enabled = CanExecute && !_restoreRunning;
        }

        private async Task OnRestoreClickedAsync()
        {
            // Rights are checked again at click time, not only through the button state.
            if (!CanExecute) return;
            Job? job = SelectedJob;
            string type = SelectedRestoreType;
            string source = _sourceBox.Text.Trim();
            string databaseName = _databaseNameCombo.Text.Trim();
            // The job! holds because the original location can be checked only when a job with a
            // source folder is selected; database restores compute a destination but only the
            // folder restore uses it.
            string destination = _originalLocationRadio.Checked ? job!.SourceFolder! : _targetFolderBox.Text.Trim();

            bool overwrites;
            string overwriteWarning;
            if (type == JobTypes.Folder)
            {
                // Only an existing, non-empty folder counts as an overwrite; a missing or empty
                // folder is restored into without asking.
                overwrites = Directory.Exists(destination) && Directory.EnumerateFileSystemEntries(destination).Any();
                overwriteWarning = $"Files in '{destination}' with the same names as files in the backup will be overwritten.";
            }
            else
            {
                // A database restore is refused until the target server has passed Test
                // Connection.
                if (!_connectionPanel.IsConnectionTested)
                {
                    MessageBox.Show(this, "Click Test Connection to check the target server first.", "Restore", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // For databases the overwrite choice alone decides whether to ask; creating a new
                // database or schema never asks.
                overwrites = _overwriteDatabaseRadio.Checked;
                overwriteWarning = $"'{databaseName}' on '{_connectionPanel.ServerName}' will be overwritten with the backup's contents.";
            }
            // Declining returns before any state changes, so the button and status remain as they
            // were.
            if (overwrites && !RestoreConfirmationDialog.Confirm(FindForm(), "Confirm Restore", overwriteWarning + Environment.NewLine + Environment.NewLine + "This cannot be undone. Continue?"))
                return;

            // Marks the restore as running before the first await; the finally block below always
            // clears it and restores the button.
            _restoreRunning = true;
            ApplyRights();
            _viewLogLink.Visible = false;
            _statusLabel.ForeColor = AppColors.Ink50;
            _statusLabel.Text = "Restoring...";
            _progressBar.Visible = true;
            _progressBar.Style = ProgressBarStyle.Continuous;
            // The Progress<int> below is created on the UI thread, so it posts its callback back
            // there and the callback may update the progress bar.
            _progressBar.Value = 0;
            // -1 means the current phase has no measurable progress.
            var progress = new Progress<int>(percent =>
            {
                // Any negative value switches to a marquee; other values show continuous progress
                // capped at 100, so 130 shows as 100.
                _progressBar.Style = percent < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
                if (percent >= 0) _progressBar.Value = Math.Min(100, percent);
            });

            // Declared outside the try so the finally block can delete the decrypted temporary
            // file.
            string? decryptedPath = null;
            try
            {
                // Only sources ending in the encrypted extension, in any letter case, go through
                // unlocking.
                if (source.EndsWith(EncryptedRestoreCoordinator.EncryptedExtension, StringComparison.OrdinalIgnoreCase))
                {
                    _statusLabel.Text = "Unlocking the encrypted backup...";
                    // The DPAPI attempt needs a job; a browsed source with no job goes straight to
                    // the decrypt dialog.
                    if (job != null)
                        decryptedPath = await EncryptedRestoreCoordinator.TryDecryptWithDpapiAsync(job, source, progress);
                    // The dialog is the fallback when the DPAPI attempt returned null or was not
                    // tried.
                    if (decryptedPath == null)
                    {
                        using var dialog = new DecryptBackupDialog(job, source);
                        if (dialog.ShowDialog(FindForm()) == DialogResult.OK) decryptedPath = dialog.DecryptedFilePath;
                    }
                    // Still null means the dialog was cancelled; returning still runs the finally
                    // block, which hides progress and re-enables the button.
                    if (decryptedPath == null)
                    {
                        _statusLabel.Text = "Restore cancelled: the encrypted backup was not unlocked.";
                        return;
                    }
                    _statusLabel.Text = "Restoring...";
                }

                // The decrypted temporary file replaces the source when there is one. A null
                // result means the Oracle step already showed its own status.
                RestoreResult? result = await RunRestoreAsync(type, decryptedPath ?? source, destination, databaseName, job, progress);
                if (result != null) ShowResult(result);
            }
            finally
            {
                // The decrypted temporary file is deleted whether the restore succeeded, failed or
                // threw.
                if (decryptedPath != null) EncryptedRestoreCoordinator.CleanupDecryptedTempFile(decryptedPath);
                _progressBar.Visible = false;
                _restoreRunning = false;
                ApplyRights();
            }
        }

        /// <summary>
        /// Runs the restore of the chosen kind through RestoreExecutionService, which records it in
        /// the event log. Null when an Oracle backup's source schema could not be settled.
        /// </summary>
        private async Task<RestoreResult?> RunRestoreAsync(string type, string sourcePath, string destination, string databaseName, Job? job, IProgress<int> progress)
        {
            // Both are null for a browsed source with no job selected.
            int? jobId = job?.JobId;
            string? jobTitle = job?.JobTitle;
            // The connection panel supplies the server details; a folder restore ignores them.
            var server = _connectionPanel;
            // Read once, so every request below uses the same new-versus-overwrite choice.
            bool isNew = _newDatabaseRadio.Checked;
            // SQL Server and Oracle requests carry the Windows authentication flag and no port;
            // MySQL and PostgreSQL carry the port instead.
            switch (type)
            {
                case JobTypes.MsSqlServer:
                    return await _restoreExecutionService.RestoreSqlServerAsync(new SqlServerRestoreRequest
                    {
                        SourcePath = sourcePath, ServerName = server.ServerName, UseWindowsAuth = server.UseWindowsAuth, Username = server.Username,
                        PlainTextPassword = server.Password, TargetDatabaseName = databaseName, IsNewDatabase = isNew, JobDestinationFolder = job?.DestinationFolder
                    }, jobId, jobTitle, progress);
                case JobTypes.MySql:
                    // For MySQL the name from the combo is passed as the database inside the dump,
                    // matching the "DATABASE IN BACKUP" label.
                    return await _restoreExecutionService.RestoreMySqlAsync(new MySqlRestoreRequest
                    {
                        SourcePath = sourcePath, ServerName = server.ServerName, Port = server.Port, Username = server.Username,
                        PlainTextPassword = server.Password, SourceDatabaseInDump = databaseName, IsNewDatabase = isNew, JobDestinationFolder = job?.DestinationFolder
                    }, jobId, jobTitle, progress);
                case JobTypes.PostgreSql:
                    return await _restoreExecutionService.RestorePostgreSqlAsync(new PostgreSqlRestoreRequest
                    {
                        SourcePath = sourcePath, ServerName = server.ServerName, Port = server.Port, Username = server.Username,
                        PlainTextPassword = server.Password, TargetDatabaseName = databaseName, IsNewDatabase = isNew, JobDestinationFolder = job?.DestinationFolder
                    }, jobId, jobTitle, progress);
                case JobTypes.Oracle:
                    _statusLabel.Text = "Reading the schemas in the backup...";
                    // Detection runs first, as its own call without the job id, title or progress,
                    // so the source schema can be chosen before the restore.
                    OracleSchemaDetectionResult detection = await _restoreExecutionService.DetectOracleSchemasAsync(new OracleSchemaDetectionRequest
                    {
                        SourcePath = sourcePath, ServerName = server.ServerName, UseWindowsAuth = server.UseWindowsAuth, Username = server.Username,
                        PlainTextPassword = server.Password, JobDestinationFolder = job?.DestinationFolder
                    });
                    // A failed detection is reported here and no restore is attempted.
                    if (!detection.Success)
                    {
                        ShowStatus("Could not read the schemas in this backup: " + detection.ErrorMessage, AppColors.StatusFailedText);
                        return null;
                    }
                    // With one schema there is nothing to choose.
                    string? sourceSchema = detection.DetectedSchemas.Count == 1
                        ? detection.DetectedSchemas[0]
                        : OracleSchemaPickerDialog.PickSchema(FindForm(), detection.DetectedSchemas);
                    // The picker returns null when closed without a choice, which cancels the
                    // restore.
                    if (sourceSchema == null)
                    {
                        ShowStatus("Restore cancelled: no source schema was chosen.", AppColors.Ink50);
                        return null;
                    }
                    _statusLabel.Text = "Restoring...";
                    // The target schema comes from the database name combo; the new schema
                    // password is passed even when importing into an existing schema.
                    return await _restoreExecutionService.RestoreOracleAsync(new OracleRestoreRequest
                    {
                        SourcePath = sourcePath, ServerName = server.ServerName, UseWindowsAuth = server.UseWindowsAuth, Username = server.Username,
                        PlainTextPassword = server.Password, SourceSchemaInDump = sourceSchema, TargetSchemaName = databaseName, IsNewSchema = isNew,
                        NewSchemaPassword = _newSchemaPasswordBox.Text, JobDestinationFolder = job?.DestinationFolder
                    }, jobId, jobTitle, progress);
                // Folder, and any type not matched above, restores files into the destination
                // folder.
                default:
                    return await _restoreExecutionService.RestoreFolderAsync(new FolderRestoreRequest
                    {
                        SourcePath = sourcePath, DestinationFolder = destination
                    }, jobId, jobTitle, progress);
            }
        }

        private void ShowResult(RestoreResult result)
        {
            // Warning colour takes precedence, so a result flagged both successful and warning
            // shows in warning colour.
            Color color = result.IsWarning ? AppColors.StatusWarningText : result.Success ? AppColors.StatusSuccessText : AppColors.StatusFailedText;
            ShowStatus(result.Message, color);
            _lastDetailLogFilePath = result.DetailLogFilePath;
            // The link is shown only when the result carries a non-empty log path.
            _viewLogLink.Visible = !string.IsNullOrEmpty(result.DetailLogFilePath);
        }

        private void ShowStatus(string text, Color color)
        {
            // Long messages are capped at 600 characters before display.
            _statusLabel.Text = EventLogFieldLimits.CapForDisplay(text, 600);
            _statusLabel.ForeColor = color;
        }

        /// <summary>
        /// A white bordered card with a bold title; returns the stack its content goes into (the
        /// card itself is the stack's parent).
        /// </summary>
        private static FlowLayoutPanel MakeCard(string title)
        {
            // The card auto-sizes to its content; its border is drawn in Paint below.
            var card = new Panel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.White,
                Padding = new Padding(16, 12, 16, 14),
                Margin = new Padding(0, 0, 0, 14)
            };
            card.Paint += (_, e) =>
            {
                // Width - 1 and Height - 1 keep the right and bottom edges inside the panel, since
                // a one-pixel rectangle of size w spans w + 1 pixels.
                using (var pen = new Pen(AppColors.Border))
                    e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
            };
            // The content stack fills the card inside its padding and grows with its controls.
            var content = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.White
            };
            // The title label is always the first child, so content added later appears below it.
            content.Controls.Add(new Label { Text = title, Font = AppFonts.Bold(11f), ForeColor = AppColors.Ink, AutoSize = true, Margin = new Padding(0, 0, 0, 10) });
            card.Controls.Add(content);
            return content;
        }

        private static FlowLayoutPanel MakeRow(params Control[] controls)
        {
            var row = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.White,
                Margin = new Padding(0, 0, 0, 8)
            };
            // Controls are laid out left to right in the order passed.
            row.Controls.AddRange(controls);
            return row;
        }

        private static Control LabeledColumn(string labelText, Control input)
        {
            var column = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Margin = new Padding(0, 0, 18, 0),
                BackColor = Color.White
            };
            column.Controls.Add(new Label { Text = labelText, Font = AppFonts.Bold(8f), ForeColor = AppColors.Ink50, AutoSize = true, Margin = new Padding(0, 0, 0, 4) });
            // The input's margin is cleared so it lines up under its label.
            input.Margin = Padding.Empty;
            column.Controls.Add(input);
            return column;
        }

        /// <summary>
        /// With a glyph the text is right-aligned so it does not run over the icon painted on the
        /// left.
        /// </summary>
        private static Button MakeButton(string text, bool primary, Action<Graphics, Rectangle, Color>? glyph = null)
        {
            var button = new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? AppColors.Teal : Color.White,
                ForeColor = primary ? Color.White : AppColors.Ink,
                Font = primary ? AppFonts.Bold(9.5f) : AppFonts.SemiBold(9f),
                Padding = primary ? new Padding(16, 8, 16, 8) : new Padding(12, 4, 12, 4),
                Margin = new Padding(0, 18, 8, 0),
                TextAlign = glyph is null ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleRight,
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderSize = primary ? 0 : 1;
            // The border colour is set for both kinds, but primary buttons draw no border since
            // their size is 0.
            button.FlatAppearance.BorderColor = AppColors.SecondaryButtonBorder;
            ButtonTheme.ApplyHover(button);
            if (glyph != null)
            {
                button.Paint += (_, e) =>
                {
                    // A 13×13 square two pixels left of the left padding, centred vertically; for
                    // a primary button 38 high it starts at x 14, y (38 - 13) / 2 = 12.
                    var r = new Rectangle(button.Padding.Left - 2, (button.Height - 13) / 2, 13, 13);
                    // The glyph is white while enabled and dimmed while disabled, e.g. during a
                    // running restore.
                    glyph(e.Graphics, r, button.Enabled ? Color.White : AppColors.Ink35);
                };
            }
            return button;
        }
    }
}
