/*
 * Collects what is needed to decrypt an encrypted backup source and hands the result back through
 * DecryptedFilePath, closing with DialogResult.OK once decryption succeeds. The constructor stores
 * the job and source path and then builds the controls, whose layout depends on whether a job is
 * present. Browsing imports a Recovery Key File into _importedRecoveryKey and first tries
 * TryDecryptWithDpapiAsync, which can close the dialog without a password. Clicking Unlock checks
 * the input and calls EncryptedRestoreCoordinator with either the imported key or the job. Callers
 * should read DecryptedFilePath only after an OK result.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using DraneRia.Core.Models;
using DraneRia.Core.Services.Encryption;
using DraneRia.UI.Theme;

namespace DraneRia.UI.Forms
{
    /// <summary>
    /// Asks for the password needed to unlock an encrypted backup source that could not be
    /// unlocked automatically. The password can be used with the job's saved encryption
    /// settings or with an imported Recovery Key File. When the file isn't linked to any job
    /// (job == null), only the Recovery Key File option is available.
    /// </summary>
    public sealed class DecryptBackupDialog : DorrarelDialog
    {
        /// <summary>
        /// Null when the file has no matching job; BuildLayout then omits the radio rows, and the
        /// job-password call is never reached.
        /// </summary>
        private readonly Job? _job;
        private readonly string _encryptedSourcePath;

        private RadioButton _useJobPasswordRadio = null!;
        private RadioButton _useRecoveryKeyFileRadio = null!;
        private TextBox _recoveryKeyFilePathBox = null!;
        private Button _browseRecoveryKeyButton = null!;
        private TextBox _passwordBox = null!;
        private CheckBox _showPasswordCheckBox = null!;
        private Label _statusLabel = null!;
        private Button _unlockButton = null!;
        private Button _cancelButton = null!;
        /// <summary>
        /// Set only by a successful import in the browse handler and cleared when an import fails;
        /// the recovery-key unlock path refuses to run while this is null.
        /// </summary>
        private RecoveryKeyFileData? _importedRecoveryKey;

        /// <summary>
        /// Assigned just before the dialog closes with OK, either by the automatic unlock after
        /// browsing or by a successful Unlock; it stays null after Cancel.
        /// </summary>
        public string? DecryptedFilePath { get; private set; }

        public DecryptBackupDialog(Job? job, string encryptedSourcePath)
        {
            _job = job;
            _encryptedSourcePath = encryptedSourcePath;
            Text = "Encrypted Backup — Password Required";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            // The no-job layout has no radio rows, so it is 40 pixels shorter (300 instead of
            // 340).
            ClientSize = new Size(480, job is null ? 300 : 340);
            BackColor = Color.White;
            Font = AppFonts.Regular(9.5f);

            // Must run after _job is assigned, because BuildLayout branches on it to decide which
            // controls exist.
            BuildLayout();
        }

        private void BuildLayout()
        {
            var stack = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(24)
            };

            stack.Controls.Add(new Label
            {
                Text = _job is null
                    ? "This backup file is encrypted, but it isn't linked to a job in this app's database. Browse to this job's exported Recovery Key File to unlock it."
                    : "This backup was encrypted on a different machine (or this machine's protection state has changed). Enter the password to continue.",
                AutoSize = true,
                MaximumSize = new Size(432, 0),
                ForeColor = AppColors.BodyText,
                Margin = new Padding(0, 0, 0, 16)
            });

            if (_job is not null)
            {
                _useJobPasswordRadio = new RadioButton
                {
                    Text = "Use this job's saved encryption settings",
                    AutoSize = true,
                    Checked = true,
                    Margin = new Padding(0, 0, 0, 4)
                };

                _useRecoveryKeyFileRadio = new RadioButton
                {
                    Text = "Restore using a Recovery Key File instead",
                    AutoSize = true,
                    Margin = new Padding(0, 0, 0, 8)
                };

                // Switching options fires CheckedChanged on both radios, so the update runs twice;
                // it only copies the checked state, so repeated calls are harmless.
                _useJobPasswordRadio.CheckedChanged += (_, _) => UpdateRecoveryKeyFileRowEnabled();
                _useRecoveryKeyFileRadio.CheckedChanged += (_, _) => UpdateRecoveryKeyFileRowEnabled();

                stack.Controls.Add(_useJobPasswordRadio);
                stack.Controls.Add(_useRecoveryKeyFileRadio);
            }
            else
            {
                // The only choice when no job could be matched to this file — keep a hidden, checked
                // radio so OnUnlockClickedAsync can use one code path regardless of whether the radio
                // row was actually shown.
                _useRecoveryKeyFileRadio = new RadioButton { Checked = true, Visible = false };
            }

            // This row is always added, but UpdateRecoveryKeyFileRowEnabled enables it only while
            // the recovery-key option is checked; with no job, the hidden radio is checked, so the
            // row stays enabled.
            var recoveryKeyFileRow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0, 0, 0, 12)
            };
            // Read-only, so its text only ever comes from the browse handler: either the path of
            // the currently imported file or empty after a failed import.
            _recoveryKeyFilePathBox = new TextBox
            {
                Width = 320,
                ReadOnly = true,
                Margin = new Padding(0, 0, 8, 0)
            };
            _browseRecoveryKeyButton = new Button
            {
                Text = "Browse...",
                AutoSize = true,
                FlatStyle = FlatStyle.Flat
            };
            _browseRecoveryKeyButton.Click += async (_, _) => await OnBrowseRecoveryKeyFileClickedAsync();
            recoveryKeyFileRow.Controls.Add(_recoveryKeyFilePathBox);
            recoveryKeyFileRow.Controls.Add(_browseRecoveryKeyButton);
            stack.Controls.Add(recoveryKeyFileRow);

            stack.Controls.Add(new Label
            {
                Text = "Password",
                Font = AppFonts.Bold(9.5f),
                AutoSize = true,
                ForeColor = AppColors.BodyText,
                Margin = new Padding(0, 0, 0, 4)
            });
            _passwordBox = new TextBox
            {
                Width = 300,
                UseSystemPasswordChar = true,
                Margin = new Padding(0, 0, 0, 4)
            };
            stack.Controls.Add(_passwordBox);

            _showPasswordCheckBox = new CheckBox
            {
                Text = "Show Password",
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 12)
            };
            // Unmasks the password while the box is ticked and masks it again when it is cleared.
            _showPasswordCheckBox.CheckedChanged += (_, _) => _passwordBox.UseSystemPasswordChar = !_showPasswordCheckBox.Checked;
            stack.Controls.Add(_showPasswordCheckBox);

            // Used for both errors and progress messages, so every writer sets ForeColor as well
            // as Text.
            _statusLabel = new Label
            {
                Text = string.Empty,
                AutoSize = true,
                MaximumSize = new Size(432, 0),
                ForeColor = AppColors.StatusFailedText,
                Margin = new Padding(0, 0, 0, 8)
            };
            stack.Controls.Add(_statusLabel);

            var buttonRow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                WrapContents = false
            };

            _unlockButton = new Button
            {
                Text = "Unlock",
                AutoSize = true,
                FlatStyle = FlatStyle.Flat,
                BackColor = AppColors.PrimaryAccent,
                ForeColor = Color.White,
                Margin = new Padding(0, 0, 8, 0)
            };
            _unlockButton.Click += async (_, _) => await OnUnlockClickedAsync();

            _cancelButton = new Button
            {
                Text = "Cancel",
                AutoSize = true,
                FlatStyle = FlatStyle.Flat
            };
            // DecryptedFilePath is left null here, so callers see Cancel with no decrypted file.
            _cancelButton.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

            buttonRow.Controls.Add(_unlockButton);
            buttonRow.Controls.Add(_cancelButton);
            stack.Controls.Add(buttonRow);

            Controls.Add(stack);
            // Brings the row's enabled state in line with the initial selection: with a job, the
            // job radio starts checked, so the row starts disabled.
            UpdateRecoveryKeyFileRowEnabled();
        }

        private void UpdateRecoveryKeyFileRowEnabled()
        {
            // The Recovery Key File row is only usable while that option is selected.
            _recoveryKeyFilePathBox.Enabled = _useRecoveryKeyFileRadio.Checked;
            _browseRecoveryKeyButton.Enabled = _useRecoveryKeyFileRadio.Checked;
        }

        private async Task OnBrowseRecoveryKeyFileClickedAsync()
        {
            using var dialog = new OpenFileDialog
            {
                Filter = "Recovery Key File (*.json)|*.json|All files (*.*)|*.*",
                Title = "Select Recovery Key File"
            };

            // Dismissing the picker leaves any previously imported key and path unchanged.
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            // TryImport returns null when the file can't be read as a Recovery Key File, and this
            // branch handles that case.
            var imported = RecoveryKeyFileService.TryImport(dialog.FileName);
            if (imported is null)
            {
                _statusLabel.ForeColor = AppColors.StatusFailedText;
                _statusLabel.Text = "Could not read this file as a valid Recovery Key File.";
                // Clearing both the path and the stored key keeps Unlock from using a key from an
                // earlier successful browse after a failed one.
                _recoveryKeyFilePathBox.Text = string.Empty;
                _importedRecoveryKey = null;
                return;
            }

            _importedRecoveryKey = imported;
            _recoveryKeyFilePathBox.Text = dialog.FileName;

            // A Recovery Key File may already unlock on this machine without a password, so try
            // that first; if it doesn't, the status is cleared and the password path is used.
            _statusLabel.ForeColor = AppColors.BodyText;
            _statusLabel.Text = "Checking whether this machine can unlock it automatically...";
            // Both actions are disabled during the await, so a second import or an unlock attempt
            // can't overlap this check; Cancel stays usable.
            _browseRecoveryKeyButton.Enabled = false;
            _unlockButton.Enabled = false;

            var dpapiPath = await EncryptedRestoreCoordinator.TryDecryptWithDpapiAsync(imported, _encryptedSourcePath);

            _browseRecoveryKeyButton.Enabled = true;
            _unlockButton.Enabled = true;

            // A non-null path means the key unlocked the file on this machine without a password,
            // so the dialog finishes at once.
            if (dpapiPath is not null)
            {
                DecryptedFilePath = dpapiPath;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            // Clears the progress message, leaving the user to enter the password and press Unlock
            // for the recovery-key path.
            _statusLabel.Text = string.Empty;
        }

        private async Task OnUnlockClickedAsync()
        {
            var password = _passwordBox.Text;
            // Runs before the mode check, so Unlock always needs a non-empty password, even with a
            // Recovery Key File selected.
            if (string.IsNullOrEmpty(password))
            {
                _statusLabel.ForeColor = AppColors.StatusFailedText;
                _statusLabel.Text = "Enter the password.";
                return;
            }

            // With no job, the hidden radio is always checked, so this is true. The job branch
            // below is therefore reached only when the visible job radio exists, which makes _job!
            // non-null there.
            bool useRecoveryKeyFile = _useRecoveryKeyFileRadio.Checked;
            if (useRecoveryKeyFile && _importedRecoveryKey is null)
            {
                _statusLabel.ForeColor = AppColors.StatusFailedText;
                _statusLabel.Text = "Select a Recovery Key File first.";
                return;
            }

            _unlockButton.Enabled = false;
            _statusLabel.ForeColor = AppColors.BodyText;
            _statusLabel.Text = "Unlocking...";

            // For example, with a job, the job radio selected and the password "x", this calls
            // TryDecryptWithPasswordAsync(job, path, "x"). After importing a key and switching
            // radios, the same input goes to TryDecryptWithRecoveryKeyFileAsync instead.
            var result = useRecoveryKeyFile
                ? await EncryptedRestoreCoordinator.TryDecryptWithRecoveryKeyFileAsync(_importedRecoveryKey!, _encryptedSourcePath, password)
                : await EncryptedRestoreCoordinator.TryDecryptWithPasswordAsync(_job!, _encryptedSourcePath, password);

            if (result.Success)
            {
                DecryptedFilePath = result.DecryptedFilePath;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            // The button is re-enabled only on failure, so the user can correct the password and
            // retry; on success the dialog has already closed.
            _unlockButton.Enabled = true;
            _statusLabel.ForeColor = AppColors.StatusFailedText;
            // Shows "Incorrect password." first when flagged, otherwise the coordinator's
            // FailureReason, and a generic message only when that reason is null.
            _statusLabel.Text = result.WasIncorrectPassword ? "Incorrect password." : result.FailureReason ?? "Could not unlock this backup.";
        }
    }
}
