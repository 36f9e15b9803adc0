/*
 * Builds a two-part debug dialog in one scrolling column and wires each button to a handler that
 * rebuilds its output from the current box contents. The Generate path takes a fresh hardware
 * fingerprint and passes it, with the trimmed company and label text, to the request-code builder,
 * then writes a formatted report. The Validate path hands the trimmed pasted key to the license
 * validator. It then takes its own fingerprint reading so the two values can be compared by eye.
 * The settings repository is only read, to prefill the two boxes once during construction, and
 * neither handler writes anything back.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Services;
using DraneRia.Core.Services.Licensing;
using DraneRia.UI.Theme;

namespace DraneRia.UI.Forms
{
    /// <summary>
    /// A hidden, developer-only dialog that covers two separate tasks:
    /// (1) runs <see cref="LicenseCrypto.BuildMachineRequestCode"/> against whatever the
    /// Company Name / Machine Label boxes contain right now, and shows the hardware
    /// fingerprint, any missing WMI fields, the raw plaintext and the final wire value;
    /// (2) takes a pasted license key, runs <see cref="LicenseService.ValidateLicense"/>
    /// on it, and shows the validation result, the exact failure reason and detail,
    /// and every parsed payload field.
    /// </summary>
    public sealed class LicenseDebugForm : DorrarelDialog
    {
        /// <summary>
        /// Read only in BuildLayout, for the "LicenseTo" and "MachineLabel" prefill values; no
        /// handler uses it afterwards.
        /// </summary>
        private readonly IAppSettingsRepository _appSettingsRepository;
        /// <summary>
        /// Passed to every fingerprint and validation call, so their diagnostics all go to the same
        /// log.
        /// </summary>
        private readonly FileLogger _fileLogger;

        /// <summary>
        /// Assigned in BuildLayout, which the constructor calls, so all of these are set before any
        /// button can be clicked.
        /// </summary>
        private TextBox _companyNameBox;
        private TextBox _machineLabelBox;
        private TextBox _requestCodeOutputBox;
        private TextBox _licenseKeyInputBox;
        private TextBox _validationOutputBox;

        public LicenseDebugForm(IAppSettingsRepository appSettingsRepository, FileLogger fileLogger)
        {
            _appSettingsRepository = appSettingsRepository;
            _fileLogger = fileLogger;

            Text = "DORRAREL — License Debug Tool (hidden, --license-debug)";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(820, 760);
            BackColor = Color.White;
            Font = AppFonts.Regular(9.5f, FontStyle.Regular);

            // Must run after the field assignments above, because building the layout reads the
            // settings repository to prefill the text boxes.
            BuildLayout();
        }

        private void BuildLayout()
        {
            // TopDown flow with WrapContents off keeps every control in a single column, and
            // AutoScroll lets the fixed 820x760 client area scroll when the content is taller.
            var root = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(20)
            };

            // MaximumSize with a height of 0 caps only the width at 770, so AutoSize wraps the
            // text onto more lines instead of widening the label.
            root.Controls.Add(new Label
            {
                Text = "This tool is not part of the normal application UI — it exists only to "
                    + "cross-test against the live license portal (license-portal.example). "
                    + "Nothing here is saved except where explicitly noted.",
                AutoSize = true,
                MaximumSize = new Size(770, 0),
                ForeColor = AppColors.MutedText,
                Margin = new Padding(0, 0, 0, 16)
            });

            // ─── Branch (1): generate a machine request code ──────────────────
            root.Controls.Add(SectionHeading("1. Generate Machine Request Code"));
            root.Controls.Add(FieldLabel("Company Name"));
            // The ?? fallback turns a missing setting into an empty box rather than null, and
            // edits made here are never written back to settings.
            _companyNameBox = new TextBox
            {
                Width = 500,
                Text = _appSettingsRepository.Get("LicenseTo") ?? string.Empty,
                Margin = new Padding(0, 0, 0, 8)
            };
            root.Controls.Add(_companyNameBox);

            root.Controls.Add(FieldLabel("Machine Label"));
            _machineLabelBox = new TextBox
            {
                Width = 500,
                Text = _appSettingsRepository.Get("MachineLabel") ?? string.Empty,
                Margin = new Padding(0, 0, 0, 8)
            };
            root.Controls.Add(_machineLabelBox);

            var generateButton = new Button
            {
                Text = "Generate",
                AutoSize = true,
                Padding = new Padding(14, 6, 14, 6),
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(0, 0, 0, 8)
            };
            // The lambda ignores sender and args, and the handler reads the live box contents at
            // click time rather than values captured at build time.
            generateButton.Click += (sender, args) => OnGenerateClicked();
            root.Controls.Add(generateButton);

            root.Controls.Add(FieldLabel(
                "Output (fingerprint, missing fields, raw plaintext BEFORE encryption, and the final base64 wire value)"));
            // Read-only output in a fixed-width font, so the fingerprint and base64 characters
            // line up and can still be selected and copied.
            _requestCodeOutputBox = new TextBox
            {
                Width = 770,
                Height = 160,
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Font = new Font("Consolas", 9f),
                Margin = new Padding(0, 0, 0, 24)
            };
            root.Controls.Add(_requestCodeOutputBox);

            // Divider between the two branches.
            var sectionDivider = new Panel
            {
                Height = 1,
                Width = 770,
                BackColor = AppColors.BorderDivider,
                Margin = new Padding(0, 0, 0, 24)
            };
            root.Controls.Add(sectionDivider);

            // ─── Branch (2): validate a pasted license key ────────────────────
            root.Controls.Add(SectionHeading("2. Validate a License Key"));
            root.Controls.Add(FieldLabel("License Key (paste the value from the portal)"));
            // This box is multiline so a long key can wrap. It is the only editable box in branch
            // (2), and its text is trimmed before validation.
            _licenseKeyInputBox = new TextBox
            {
                Width = 770,
                Height = 70,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Margin = new Padding(0, 0, 0, 8)
            };
            root.Controls.Add(_licenseKeyInputBox);

            var validateButton = new Button
            {
                Text = "Validate",
                AutoSize = true,
                Padding = new Padding(14, 6, 14, 6),
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(0, 0, 0, 8)
            };
            validateButton.Click += (sender, args) => OnValidateClicked();
            root.Controls.Add(validateButton);

            root.Controls.Add(FieldLabel("Output (full result — IsValid, the exact FailureReason if not, and every parsed payload field)"));
            _validationOutputBox = new TextBox
            {
                Width = 770,
                Height = 180,
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Font = new Font("Consolas", 9f)
            };
            root.Controls.Add(_validationOutputBox);

            // Added after all of its children, and the Fill dock makes the column take the whole
            // client area.
            Controls.Add(root);
        }

        /// <summary>
        /// Builds the larger bold heading with 12 pixels of space below it. It is used once for
        /// each branch.
        /// </summary>
        private static Label SectionHeading(string text)
        {
            return new Label
            {
                Text = text,
                Font = AppFonts.Bold(12f),
                ForeColor = AppColors.Ink,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 12)
            };
        }

        /// <summary>
        /// Uses the same 770 width cap as the intro label, so the long output captions wrap instead
        /// of overflowing.
        /// </summary>
        private static Label FieldLabel(string text)
        {
            return new Label
            {
                Text = text,
                Font = AppFonts.Bold(9f),
                ForeColor = AppColors.BodyText,
                AutoSize = true,
                MaximumSize = new Size(770, 0),
                Margin = new Padding(0, 4, 0, 4)
            };
        }

        /// <summary>
        /// Each click takes a new fingerprint reading instead of reusing an earlier one, so
        /// hardware changes between clicks show up.
        /// </summary>
        private void OnGenerateClicked()
        {
            var fingerprintResult = HardwareFingerprintService.GetFingerprint(_fileLogger);
            // Both boxes are trimmed, so a name with leading or trailing spaces gives the same
            // request code as the name without them.
            var requestCode = LicenseCrypto.BuildMachineRequestCode(
                _companyNameBox.Text.Trim(),
                fingerprintResult.Fingerprint,
                _machineLabelBox.Text.Trim());

            // An empty list prints "(none)"; otherwise the names are joined with a comma and
            // space, so two missing fields A and B show as "A, B".
            string missingFieldsText = fingerprintResult.MissingFields.Count == 0
                ? "(none)"
                : string.Join(", ", fingerprintResult.MissingFields);

            // Each click replaces the previous report rather than appending to it. The text uses
            // \r\n because a multiline TextBox breaks lines on CRLF.
            _requestCodeOutputBox.Text =
                $"Hardware fingerprint: {fingerprintResult.Fingerprint}\r\n" +
                $"Missing WMI field(s): {missingFieldsText}\r\n\r\n" +
                $"Plaintext (before AES-256-CBC encryption):\r\n{requestCode.Plaintext}\r\n\r\n" +
                $"Machine Request Code (final base64 wire value — paste this into the portal's Generate flow):\r\n{requestCode.RequestCode}";
        }

        private void OnValidateClicked()
        {
            // The key is trimmed first, so stray spaces or a trailing newline picked up while
            // pasting do not reach the validator.
            var result = LicenseService.ValidateLicense(_licenseKeyInputBox.Text.Trim(), _fileLogger);
            // Read separately after validation, so the value shown is this machine's own reading
            // and not a field of the result.
            string localFingerprint = HardwareFingerprintService.GetFingerprint(_fileLogger).Fingerprint;

            // Null strings and empty nullable dates print placeholders. Dates that are present use
            // the round-trip "O" format, which shows full precision and the DateTime kind.
            // FailureReason is printed as-is even when IsValid is true.
            _validationOutputBox.Text =
                $"IsValid: {result.IsValid}\r\n" +
                $"FailureReason: {result.FailureReason}\r\n" +
                $"FailureDetail: {result.FailureDetail ?? "(none)"}\r\n\r\n" +
                $"Parsed payload fields (populated whenever the payload was successfully decoded, even on a failing result):\r\n" +
                $"  CompanyName: {result.CompanyName ?? "(not parsed)"}\r\n" +
                $"  LicenseId: {result.LicenseId ?? "(not parsed)"}\r\n" +
                $"  IssuedDateUtc: {(result.IssuedDateUtc.HasValue ? result.IssuedDateUtc.Value.ToString("O") : "(not parsed)")}\r\n" +
                $"  ExpiryDateUtc: {(result.ExpiryDateUtc.HasValue ? result.ExpiryDateUtc.Value.ToString("O") : "(not parsed)")}\r\n" +
                $"  HardwareFingerprint: {result.HardwareFingerprint ?? "(not parsed)"}\r\n\r\n" +
                $"This machine's current hardware fingerprint (compared against the payload's HardwareFingerprint field above):\r\n" +
                $"  {localFingerprint}";
        }
    }
}
