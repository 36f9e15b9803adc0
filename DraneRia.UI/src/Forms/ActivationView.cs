/*
 * Shows the license state and lets the user either produce a Machine Request Code or activate with
 * a pasted License Key. The constructor sizes the window, builds a fixed header row above a
 * scrollable body card, and then loads the saved company name and machine label from the settings
 * repository. Those two boxes write back to the same settings keys on every edit. The three
 * request-code buttons each regenerate the code from the trimmed field values, show it, and
 * deliver it by clipboard, file or email, reporting success in one shared status label. Activate
 * validates the trimmed key; on success it stores and logs the key, sets LicenseActivated, and
 * closes with DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Services;
using DraneRia.Core.Services.Licensing;
using DraneRia.UI.Controls;
using DraneRia.UI.Services;
using DraneRia.UI.Theme;

namespace DraneRia.UI.Forms;

/// <summary>
/// The License &amp; Activation dialog — a normal, resizable dialog with minimize, maximize
/// and close buttons. It shows the current license state, generates a Machine Request Code
/// (copy, save to file or email) and validates and stores a pasted License Key.
/// </summary>
public sealed class ActivationView : DorrarelDialog
{
    /// <summary>
    /// Read once in the constructor, then written with "LicenseTo" and "MachineLabel" on every
    /// keystroke and with "LicenseKey" on a successful activation.
    /// </summary>
    private readonly IAppSettingsRepository _appSettingsRepository;
    /// <summary>
    /// Used only by GetHeaderText to pick the heading and subtitle; the dialog never re-evaluates
    /// the license state after construction.
    /// </summary>
    private readonly LicenseStateResult _currentState;
    private readonly FileLogger _fileLogger;

    /// <summary>
    /// These null! fields are created in BuildBody, which the constructor reaches through
    /// BuildLayout before it first touches them; reading them any earlier would throw
    /// NullReferenceException.
    /// </summary>
    private TextBox _companyNameBox = null!;
    private TextBox _machineLabelBox = null!;
    private Label _copyStatusLabel = null!;
    private TextBox _requestCodeOutputBox = null!;
    private TextBox _licenseKeyBox = null!;
    private Label _errorLabel = null!;

    // The company-name and machine-label fields save as you type (see SaveIfNotLoading);
    // this flag keeps the initial field population from being written back.
    private bool _isLoadingFields;

    /// <summary>
    /// Becomes true only in OnActivateClicked, after the key is validated and stored, so callers
    /// can read it once the dialog has closed.
    /// </summary>
    public bool LicenseActivated { get; private set; }

    public ActivationView(
        IAppSettingsRepository appSettingsRepository,
        LicenseStateResult currentState,
        FileLogger fileLogger)
    {
        _appSettingsRepository = appSettingsRepository;
        _currentState = currentState;
        _fileLogger = fileLogger;

        Text = "DORRAREL — License";
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = AppColors.Workspace;
        Font = AppFonts.Regular(9.5f);
        ShowIcon = false;
        MinimizeBox = true;
        MaximizeBox = true;

        // Size derives from the current screen's working area, capped at 1100x800, with a
        // 700x600 minimum so the request code and License Key fields stay reachable.
        var workingArea = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Example: a 1366x728 working area gives Math.Min(1100, 1326) = 1100 wide and
        // Math.Min(800, 688) = 688 high.
        Size = new Size(
            Math.Min(1100, workingArea.Width - 40),
            Math.Min(800, workingArea.Height - 40));
        // Because this is set after Size, WinForms enlarges the form if the computed size falls
        // below 700x600.
        MinimumSize = new Size(700, 600);

        // Must run before the two Text assignments below, since it is what creates _companyNameBox
        // and _machineLabelBox.
        BuildLayout();

        // Assigning Text raises TextChanged, which would otherwise write the just-read value
        // straight back to the repository; a missing setting (null) shows as an empty box.
        _isLoadingFields = true;
        _companyNameBox.Text = _appSettingsRepository.Get("LicenseTo") ?? string.Empty;
        _machineLabelBox.Text = _appSettingsRepository.Get("MachineLabel") ?? string.Empty;
        // Cleared after population so that later user edits do save.
        _isLoadingFields = false;
    }

    private void BuildLayout()
    {
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2
        };
        // Row 0 is a fixed 96px header and row 1 takes all remaining height for the scroll host.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        root.Controls.Add(BuildHeader(), 0, 0);
        root.Controls.Add(BuildBody(), 0, 1);

        Controls.Add(root);
    }

    private Control BuildHeader()
    {
        var headerPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = AppColors.Midnight
        };

        // Header children use absolute pixel positions: the 48px icon at y=24 leaves 24px below it
        // inside the 96px row.
        var headerIcon = new BrandIconTile
        {
            Size = new Size(48, 48),
            Location = new Point(24, 24)
        };

        // x=84 places the title 12px to the right of the icon's edge (24 + 48).
        var titleLabel = new SpacedCapsLabel
        {
            Text = "DORRAREL",
            Font = AppFonts.ExtraBold(15f),
            LetterSpacingEm = 0.15f,
            ForeColor = Color.White,
            Location = new Point(84, 22)
        };

        var subTitleLabel = new Label
        {
            Text = "LICENSE ACTIVATION",
            Font = AppFonts.Regular(8.25f),
            ForeColor = AppColors.HeaderTaglineSub,
            AutoSize = true,
            Location = new Point(86, 50),
            BackColor = Color.Transparent
        };

        headerPanel.Controls.Add(headerIcon);
        headerPanel.Controls.Add(titleLabel);
        headerPanel.Controls.Add(subTitleLabel);

        // Header chrome stays in its own fixed 96px row, above the scroll host —
        // always visible regardless of how much content the body below needs.
        return headerPanel;
    }

    private Control BuildBody()
    {
        // The whole body sits inside its own vertically-scrollable host, so long validation
        // messages never push the fields or the Activate button out of reach.
        var scrollHost = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = AppColors.Workspace,
            Padding = new Padding(0, 32, 0, 32)
        };

        // The 496px used for every field and label equals this 560px width minus the 32px left and
        // right padding; AutoSize lets the card's height follow the flow panel's content.
        var card = new Panel
        {
            Width = 560,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            Padding = new Padding(32, 28, 32, 28),
            Anchor = AnchorStyles.Top,
            Location = new Point(0, 0)
        };

        // TopDown flow with WrapContents off keeps every control in one column, and AutoSize lets
        // it grow as labels wrap or appear.
        var flow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            WrapContents = false
        };

        var (heading, subtitle) = GetHeaderText();

        // MaximumSize with height 0 caps only the width, so an auto-sized label wraps at the field
        // width instead of widening the card.
        var headingLabel = new Label
        {
            Text = heading,
            Font = AppFonts.Bold(16f),
            ForeColor = AppColors.Ink,
            AutoSize = true,
            MaximumSize = new Size(496, 0),
            Margin = new Padding(0, 0, 0, 8)
        };

        flow.Controls.Add(headingLabel);

        // The subtitle label is left out entirely when the chosen text is null or whitespace, for
        // example an empty FailureDetail in the LicenseKeyInvalid case.
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            flow.Controls.Add(new Label
            {
                Text = subtitle,
                ForeColor = AppColors.MutedText,
                AutoSize = true,
                MaximumSize = new Size(496, 0),
                Margin = new Padding(0, 0, 0, 20)
            });
        }

        flow.Controls.Add(CreateFieldLabel("Company Name"));

        _companyNameBox = new TextBox
        {
            Width = 496,
            Margin = new Padding(0, 0, 0, 12)
        };
        // The setting is stored untrimmed, while the request-code actions trim the same text
        // before using it.
        _companyNameBox.TextChanged += (_, _) => SaveIfNotLoading(() =>
            _appSettingsRepository.Set("LicenseTo", _companyNameBox.Text));
        flow.Controls.Add(_companyNameBox);

        flow.Controls.Add(CreateFieldLabel("Machine Label (e.g. \"Accounting PC\")"));

        _machineLabelBox = new TextBox
        {
            Width = 496,
            Margin = new Padding(0, 0, 0, 12)
        };
        _machineLabelBox.TextChanged += (_, _) => SaveIfNotLoading(() =>
            _appSettingsRepository.Set("MachineLabel", _machineLabelBox.Text));
        flow.Controls.Add(_machineLabelBox);

        // Two-tone action row: "Copy Machine Request Code" is the primary-colored action,
        // with "Save to File..." and "Email" as secondary-colored buttons beside it.
        var requestCodeActionRow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            WrapContents = true,
            MaximumSize = new Size(496, 0),
            Margin = new Padding(0, 0, 0, 8)
        };

        // Each button regenerates the code independently, so none of them relies on an earlier
        // click.
        var copyButton = BuildRequestCodeActionButton("Copy Machine Request Code", primary: true);
        copyButton.Click += (_, _) => OnCopyMachineRequestCodeClicked();

        var saveButton = BuildRequestCodeActionButton("Save to File...", primary: false);
        saveButton.Click += (_, _) => OnSaveMachineRequestCodeClicked();

        var emailButton = BuildRequestCodeActionButton("Email", primary: false);
        emailButton.Click += (_, _) => OnEmailMachineRequestCodeClicked();

        requestCodeActionRow.Controls.Add(copyButton);
        requestCodeActionRow.Controls.Add(saveButton);
        requestCodeActionRow.Controls.Add(emailButton);
        flow.Controls.Add(requestCodeActionRow);

        // This label is shared by Copy, Save and Email, and each success overwrites its text; once
        // shown it stays visible, and a later failed action does not clear it.
        _copyStatusLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(496, 0),
            ForeColor = AppColors.StatusSuccessText,
            Visible = false,
            Margin = new Padding(0, 0, 0, 8)
        };
        flow.Controls.Add(_copyStatusLabel);

        flow.Controls.Add(CreateFieldLabel("Generated Machine Request Code"));

        // Read-only; it is filled only by GenerateAndDisplayRequestCode, and after a failed
        // generation it keeps the previous code.
        _requestCodeOutputBox = new TextBox
        {
            Width = 496,
            Height = 50,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Margin = new Padding(0, 0, 0, 16)
        };
        flow.Controls.Add(_requestCodeOutputBox);

        var divider = new Panel
        {
            Height = 1,
            Width = 496,
            BackColor = AppColors.BorderDivider,
            Margin = new Padding(0, 0, 0, 20)
        };
        flow.Controls.Add(divider);

        flow.Controls.Add(CreateFieldLabel("License Key"));

        _licenseKeyBox = new TextBox
        {
            Width = 496,
            Height = 80,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            Margin = new Padding(0, 0, 0, 8)
        };
        flow.Controls.Add(_licenseKeyBox);

        // Set and shown by ShowError; nothing hides it again, because a successful activation
        // closes the dialog.
        _errorLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(496, 0),
            ForeColor = AppColors.StatusFailedText,
            Visible = false,
            Margin = new Padding(0, 0, 0, 12)
        };
        flow.Controls.Add(_errorLabel);

        var activateButton = new Button
        {
            Text = "Activate",
            AutoSize = true,
            Padding = new Padding(24, 8, 24, 8),
            FlatStyle = FlatStyle.Flat,
            BackColor = AppColors.PrimaryAccent,
            ForeColor = Color.White,
            Margin = new Padding(0, 4, 0, 0)
        };
        activateButton.Click += (_, _) => OnActivateClicked();
        flow.Controls.Add(activateButton);

        // Because the multiline License Key box keeps the default AcceptsReturn = false, pressing
        // Enter in it triggers Activate instead of inserting a newline.
        AcceptButton = activateButton;

        card.Controls.Add(flow);

        // The card's X position is recomputed in centerCardX() on every Resize, since
        // AnchorStyles.Top alone doesn't keep it centered once the scrollbar's presence
        // changes the host's client width.
        void centerCardX() => card.Location = new Point(
            Math.Max(0, (scrollHost.ClientSize.Width - card.Width) / 2), 0);

        // Example: a client width of 700 with a 560-wide card gives x = 70; when the host is
        // narrower than the card, Math.Max clamps x to 0 so the left edge stays visible and
        // scrolling reaches the rest.
        scrollHost.Resize += (_, _) => centerCardX();
        // Sets the initial position, because Resize may not fire until the host is laid out.
        centerCardX();
        scrollHost.Controls.Add(card);

        return scrollHost;
    }

    /// <summary>
    /// Distinct heading + subtitle per LicenseState.
    /// </summary>
    private (string heading, string? subtitle) GetHeaderText()
    {
        // Days after expiry at which the grace period ends and scheduled backups stop.
        const int gateCompleteExpiredDays = 7;

        // Each arm reads only the counter that belongs to its state (TrialDaysRemaining,
        // ExpiringSoonDaysRemaining or DaysPastExpiry); LicenseKeyInvalid prefers the stored
        // validation detail and falls back to generic text.
        return _currentState.State switch
        {
            LicenseState.LicenseExpiredBlocked =>
                ("Renew Your License",
                    $"Your license expired and the {gateCompleteExpiredDays}-day grace period has ended — " +
                    "scheduled backups have stopped running. Paste a new License Key " +
                    "below to resume, or generate a Machine Request Code if you need a new one."),

            LicenseState.LicenseKeyInvalid =>
                ("License Error",
                    _currentState.ValidationResult?.FailureDetail ??
                    "The stored License Key could not be validated. Paste a corrected License Key below, " +
                    "or generate a new Machine Request Code."),

            LicenseState.TrialActive =>
                ("Activate DORRAREL",
                    $"You're on the {14}-day trial with {_currentState.TrialDaysRemaining} day(s) remaining. " +
                    "Paste a License Key below to activate now, or use \"Copy Machine Request Code\" " +
                    "to request one from Teltalix Solutions Global."),

            LicenseState.LicenseExpiringSoon =>
                ("Renew Your License",
                    $"Your license expires in {_currentState.ExpiringSoonDaysRemaining} day(s). " +
                    "Paste a renewed License Key below, or generate a Machine Request Code if you need one."),

            LicenseState.LicenseExpiredInGracePeriod =>
                ("Renew Your License",
                    $"Your license expired {_currentState.DaysPastExpiry} day(s) ago and is in the " +
                    "renewal grace period. Paste a renewed License Key below to restore full licensing."),

            // Trial expired, and any other state.
            _ =>
                ("Activate DORRAREL",
                    $"Your {14}-day trial has ended. Paste a License Key below to activate, or use " +
                    "\"Copy Machine Request Code\" below to request one from Teltalix Solutions Global.")
        };
    }

    /// <summary>
    /// Static factory giving every field caption the same bold font, color and 4px top and bottom
    /// margin.
    /// </summary>
    private static Label CreateFieldLabel(string text) => new()
    {
        Text = text,
        Font = AppFonts.Bold(9f),
        ForeColor = AppColors.BodyText,
        AutoSize = true,
        Margin = new Padding(0, 4, 0, 4)
    };

    /// <summary>
    /// Guards a save-as-you-type (TextChanged) write against the load-time field population —
    /// see the _isLoadingFields comment on the field declaration.
    /// </summary>
    private void SaveIfNotLoading(Action save)
    {
        // Called from both TextChanged handlers; while the constructor populates the fields this
        // returns without invoking the write.
        if (_isLoadingFields)
        {
            return;
        }

        save();
    }

    /// <summary>
    /// Uniform height/padding for all three Machine Request Code action buttons, so the
    /// buttons in the same action row line up.
    /// </summary>
    private static Button BuildRequestCodeActionButton(string text, bool primary) => new()
    {
        Text = text,
        AutoSize = true,
        Padding = new Padding(14, 6, 14, 6),
        FlatStyle = FlatStyle.Flat,
        ForeColor = primary ? AppColors.PrimaryAccent : AppColors.BodyText,
        Margin = new Padding(0, 0, 12, 8),
        FlatAppearance =
        {
            BorderColor = primary ? AppColors.PrimaryAccent : AppColors.BorderDivider
        }
    };

    /// <summary>
    /// Generates the Machine Request Code from current field values (Company Name,
    /// Machine Label), shows it in the on-screen output box, and returns it for the caller's
    /// own delivery action (copy/save/email). Returns null if generation failed.
    /// </summary>
    private MachineRequestCodeResult? GenerateAndDisplayRequestCode()
    {
        // The fields are trimmed here, so "  Accounting PC " is passed as "Accounting PC"; a null
        // result means nothing was generated.
        var result = MachineRequestCodeActions.TryGenerate(
            this,
            _companyNameBox.Text.Trim(),
            _machineLabelBox.Text.Trim(),
            _fileLogger);

        if (result is not null)
        {
            // The box is updated only on success, so after a failure it still shows the last good
            // code.
            _requestCodeOutputBox.Text = result.RequestCode;
        }

        return result;
    }

    private void OnCopyMachineRequestCodeClicked()
    {
        // The copy proceeds only when generation succeeded; otherwise the status label is left
        // unchanged.
        var result = GenerateAndDisplayRequestCode();
        if (result is null)
        {
            return;
        }

        Clipboard.SetText(result.RequestCode);

        _copyStatusLabel.Text = "Copied to clipboard.";
        _copyStatusLabel.Visible = true;
    }

    /// <summary>
    /// Generates the Code from the current fields rather than assuming Copy was clicked
    /// first, then saves it to a file.
    /// </summary>
    private void OnSaveMachineRequestCodeClicked()
    {
        var result = GenerateAndDisplayRequestCode();
        if (result is null)
        {
            return;
        }

        // The trimmed field values are passed again alongside the code; a null path means no save
        // was reported, and the status label is left unchanged.
        var savedPath = MachineRequestCodeActions.SaveToFile(
            this,
            result.RequestCode,
            _companyNameBox.Text.Trim(),
            _machineLabelBox.Text.Trim());
        if (savedPath is null)
        {
            return;
        }

        _copyStatusLabel.Text = $"Saved to '{savedPath}'.";
        _copyStatusLabel.Visible = true;
    }

    private void OnEmailMachineRequestCodeClicked()
    {
        var result = GenerateAndDisplayRequestCode();
        if (result is null)
        {
            return;
        }

        // Only a true return updates the status label; on false the dialog shows nothing further.
        if (MachineRequestCodeActions.SendByEmail(this, result.RequestCode))
        {
            _copyStatusLabel.Text = "Opened your default email client.";
            _copyStatusLabel.Visible = true;
        }
    }

    private void OnActivateClicked()
    {
        // The same trimmed string is both validated and stored, so the saved key is exactly the
        // one that passed validation.
        var licenseKey = _licenseKeyBox.Text.Trim();
        var result = LicenseService.ValidateLicense(licenseKey, _fileLogger);

        if (!result.IsValid)
        {
            // The method returns early on failure: the key is not stored and the dialog stays open
            // so the user can correct it.
            ShowError(GetFailureMessage(result));
            return;
        }

        // The key is persisted before logging and closing, so a successful close always means the
        // key is already saved.
        _appSettingsRepository.Set("LicenseKey", licenseKey);
        _fileLogger.Log(
            $"License activated: company '{result.CompanyName}', license ID '{result.LicenseId}', " +
            $"expires {result.ExpiryDateUtc:yyyy-MM-dd} (UTC).");

        // LicenseActivated and DialogResult are set before Close so that the caller sees both once
        // ShowDialog returns.
        LicenseActivated = true;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// MalformedLicenseKey and Expired append FailureDetail to fixed text, and a null detail
    /// concatenates as empty; SignatureMismatch and MachineMismatch use the detail in place of the
    /// default sentence when it is non-null; any other reason gets the generic line.
    /// </summary>
    private static string GetFailureMessage(LicenseValidationResult result) => result.FailureReason switch
    {
        LicenseFailureReason.MalformedLicenseKey => "This doesn't look like a valid License Key. " + result.FailureDetail,
        LicenseFailureReason.SignatureMismatch => result.FailureDetail ?? "This License Key's signature is invalid.",
        LicenseFailureReason.Expired => "This License Key has already expired. " + result.FailureDetail +
            " Contact Teltalix Solutions Global for a renewed key.",
        LicenseFailureReason.MachineMismatch => result.FailureDetail ?? "This License Key was issued for a different machine.",
        _ => "This License Key could not be validated."
    };

    /// <summary>
    /// Replaces any earlier error text, so only the latest failure is shown.
    /// </summary>
    private void ShowError(string message)
    {
        _errorLabel.Text = message;
        _errorLabel.Visible = true;
    }
}
