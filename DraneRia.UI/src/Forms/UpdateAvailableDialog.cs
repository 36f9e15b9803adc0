/*
 * Shows the current version, the latest version and the release notes from an update check, and
 * lets the user download the package through UpdateService with the check's URL and SHA-256 value
 * while a progress bar tracks it. After a successful download, the dialog keeps the file path and
 * reveals a Restart to Apply button whose click raises RestartToApplyRequested with that path,
 * leaving the install to the subscriber. On failure, the reason is shown in red and the download
 * button is enabled again for a retry.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using DraneRia.Core.Models;
using DraneRia.Core.Services.Licensing;
using DraneRia.Core.Services.Updates;
using DraneRia.UI.Theme;

namespace DraneRia.UI.Forms;

public sealed class UpdateAvailableDialog : DorrarelDialog
{
    private readonly UpdateService _updateService;
    private readonly UpdateCheckResult _checkResult;
    /// <summary>
    /// Set only after a successful download; while it is null, Restart to Apply does nothing.
    /// </summary>
    private string? _downloadedFilePath;
    /// <summary>
    /// These controls are created in BuildLayout, which the constructor calls, so the
    /// null-forgiving uses in the handlers hold.
    /// </summary>
    private Button? _downloadButton;
    private Button? _restartToApplyButton;
    private Button? _closeButton;
    private ProgressBar? _downloadProgressBar;
    private Label? _statusLabel;

    // Raised with the downloaded file path when the user clicks "Restart to Apply".
    public event EventHandler<string>? RestartToApplyRequested;

    /// <summary>
    /// currentVersion is only displayed; no version comparison happens here.
    /// </summary>
    public UpdateAvailableDialog(UpdateService updateService, string currentVersion, UpdateCheckResult checkResult)
    {
        _updateService = updateService;
        _checkResult = checkResult;

        Text = "Update Available";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        ClientSize = new Size(520, 460);
        BackColor = Color.White;
        Font = AppFonts.Regular(9.5f, FontStyle.Regular);

        BuildLayout(currentVersion);
    }

    private void BuildLayout(string currentVersion)
    {
        var layout = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(24)
        };

        layout.Controls.Add(new Label
        {
            Text = $"Current Version: {currentVersion}",
            Font = AppFonts.Bold(9.5f, FontStyle.Regular),
            ForeColor = AppColors.BodyText,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 4)
        });

        layout.Controls.Add(new Label
        {
            Text = $"Latest Version: {_checkResult.LatestVersion}",
            Font = AppFonts.Bold(9.5f, FontStyle.Regular),
            ForeColor = AppColors.PrimaryAccent,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 12)
        });

        // A mandatory update only adds a red notice; the Close button stays available.
        if (_checkResult.Mandatory)
        {
            layout.Controls.Add(new Label
            {
                Text = "This update is mandatory.",
                Font = AppFonts.Bold(9.0f, FontStyle.Regular),
                ForeColor = AppColors.StatusFailedText,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 12)
            });
        }

        layout.Controls.Add(new Label
        {
            Text = "What's New:",
            Font = AppFonts.Bold(9.5f, FontStyle.Regular),
            ForeColor = AppColors.BodyText,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 4)
        });

        var releaseNotesBox = new TextBox
        {
            Text = (_checkResult.CombinedReleaseNotes ?? string.Empty).Replace("\n", "\r\n"),
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Width = 464,
            Height = 220,
            Margin = new Padding(0, 0, 0, 16)
        };
        layout.Controls.Add(releaseNotesBox);

        _statusLabel = new Label
        {
            Text = string.Empty,
            AutoSize = true,
            MaximumSize = new Size(464, 0),
            Margin = new Padding(0, 0, 0, 8)
        };
        layout.Controls.Add(_statusLabel);

        _downloadProgressBar = new ProgressBar
        {
            Width = 464,
            Height = 20,
            Visible = false,
            Margin = new Padding(0, 0, 0, 8)
        };
        layout.Controls.Add(_downloadProgressBar);

        // "Restart to Apply" is a separate, distinct button, revealed only after a successful download.
        var buttonRow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            WrapContents = false
        };

        _downloadButton = new Button
        {
            Text = "Download Update",
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(0, 0, 8, 0)
        };
        // The async lambda keeps the dialog responsive while the download is awaited.
        _downloadButton.Click += async (_, _) => await OnDownloadClickedAsync();

        _restartToApplyButton = new Button
        {
            Text = "Restart to Apply",
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            BackColor = AppColors.PrimaryAccent,
            ForeColor = Color.White,
            Margin = new Padding(0, 0, 8, 0),
            Visible = false
        };
        _restartToApplyButton.Click += (_, _) => OnRestartToApplyClicked();

        _closeButton = new Button
        {
            Text = "Close",
            AutoSize = true,
            FlatStyle = FlatStyle.Flat
        };
        _closeButton.Click += (_, _) => Close();

        buttonRow.Controls.Add(_downloadButton);
        buttonRow.Controls.Add(_restartToApplyButton);
        buttonRow.Controls.Add(_closeButton);
        layout.Controls.Add(buttonRow);

        Controls.Add(layout);
    }

    private async Task OnDownloadClickedAsync()
    {
        // Without both a URL and a hash, the click does nothing and shows no message.
        if (_checkResult.DownloadUrl is null || _checkResult.Sha256 is null)
        {
            return;
        }

        // Disabling the button keeps a second download from starting while this one is awaited.
        _downloadButton!.Enabled = false;
        _statusLabel!.ForeColor = AppColors.BodyText;
        _statusLabel.Text = "Downloading...";
        _downloadProgressBar!.Visible = true;
        _downloadProgressBar.Style = ProgressBarStyle.Continuous;
        _downloadProgressBar.Value = 0;

        // Progress created on the UI thread posts its callbacks back to that thread. Values are
        // clamped because ProgressBar.Value throws outside 0 to 100, so 105 becomes 100 and -3
        // becomes 0.
        var progress = new Progress<int>(percent => _downloadProgressBar.Value = Math.Min(Math.Max(percent, 0), 100));

        var downloadResult = await _updateService.DownloadUpdateAsync(_checkResult.DownloadUrl, _checkResult.Sha256, progress);

        // The bar is hidden whatever the outcome.
        _downloadProgressBar.Visible = false;

        if (downloadResult.Success)
        {
            _downloadedFilePath = downloadResult.DownloadedFilePath;
            _statusLabel.ForeColor = AppColors.StatusSuccessText;
            _statusLabel.Text = "Update downloaded and verified. Click \"Restart to Apply\" to install it now.";
            _restartToApplyButton!.Visible = true;
        }
        else
        {
            _statusLabel.ForeColor = AppColors.StatusFailedText;
            _statusLabel.Text = $"Download failed: {downloadResult.FailureReason}";
            // The button is re-enabled only on failure; after success it stays disabled so the
            // verified package is not fetched again.
            _downloadButton.Enabled = true;
        }
    }

    private void OnRestartToApplyClicked()
    {
        if (_downloadedFilePath is null)
        {
            return;
        }

        // The button is disabled before the event is raised, so repeated clicks cannot request the
        // restart twice, even when there is no subscriber.
        _restartToApplyButton!.Enabled = false;
        RestartToApplyRequested?.Invoke(this, _downloadedFilePath);
    }
}
