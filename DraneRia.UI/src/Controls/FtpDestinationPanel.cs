/*
 * Collects FTP, FTPS or SFTP destination settings and lets the user probe them. Changing the
 * protocol shows a warning for plain FTP, disables passive mode for SFTP and resets the port to 22
 * for SFTP or 21 otherwise. The Test Connection button passes the property values to the injected
 * tester, then updates the status badge and IsConnectionTested and raises ConnectionTested.
 * BuildLayout must run before any member reads the child-control fields, which stay null until
 * then.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using DraneRia.Core.Services;
using DraneRia.UI.Theme;

namespace DraneRia.UI.Controls;

public sealed class FtpDestinationPanel : FlowLayoutPanel
{
    private readonly IFtpConnectionTester _connectionTester;

    private ComboBox _protocolCombo = null!;
    private Label _plainFtpWarningLabel = null!;
    private TextBox _hostBox = null!;
    private NumericUpDown _portNumeric = null!;
    private TextBox _usernameBox = null!;
    private TextBox _passwordBox = null!;
    private TextBox _remotePathBox = null!;
    private CheckBox _passiveModeCheckBox = null!;
    private Button _testConnectionButton = null!;
    private Label _connectionStatusLabel = null!;

    /// <summary>
    /// Raised after every completed probe, success or failure, once the badge and any failure
    /// message box have been shown.
    /// </summary>
    public event EventHandler<FtpConnectionTestResult>? ConnectionTested;

    public FtpDestinationPanel(IFtpConnectionTester connectionTester, int fieldWidth = 560)
    {
        _connectionTester = connectionTester;

        FlowDirection = FlowDirection.TopDown;
        AutoSize = true;
        WrapContents = false;
        BackColor = Color.White;

        // Must run first, because the lines below use controls that BuildLayout creates.
        BuildLayout(fieldWidth);

        // Selecting SFTP raises SelectedIndexChanged, which sets the port to 22.
        _protocolCombo.SelectedItem = "SFTP";
        _passiveModeCheckBox.Checked = true;
        UpdateProtocolDependentFields();
    }

    private void BuildLayout(int fieldWidth)
    {
        Controls.Add(CreateFieldLabel("Protocol"));
        _protocolCombo = new ComboBox
        {
            Width = 160,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Margin = new Padding(0, 0, 0, 4)
        };
        // These three strings are the values Protocol returns and the values the comparisons in
        // this class check.
        _protocolCombo.Items.AddRange(["SFTP", "FTPS", "FTP"]);
        _protocolCombo.SelectedIndexChanged += (_, _) =>
        {
            UpdateProtocolDependentFields();
            // Runs on every protocol change and overwrites any custom port, so callers restoring
            // saved settings should set Protocol before Port. FTPS and FTP both get 21.
            Port = Protocol == "SFTP" ? 22 : 21;
        };
        Controls.Add(_protocolCombo);

        // MaximumSize with a height of 0 lets the label wrap at the field width and grow downward.
        _plainFtpWarningLabel = new Label
        {
            Text = "Plain FTP transmits your username, password, and files unencrypted. Use SFTP or FTPS unless this is a fully trusted local network.",
            AutoSize = true,
            MaximumSize = new Size(fieldWidth, 0),
            Visible = false,
            Padding = new Padding(8, 4, 8, 4),
            Margin = new Padding(0, 0, 0, 8),
            BackColor = AppColors.StatusWarningBackground,
            ForeColor = AppColors.StatusWarningText
        };
        Controls.Add(_plainFtpWarningLabel);

        Controls.Add(CreateFieldLabel("Host"));
        _hostBox = new TextBox { Width = fieldWidth, Margin = new Padding(0, 0, 0, 8) };
        Controls.Add(_hostBox);

        Controls.Add(CreateFieldLabel("Port"));
        _portNumeric = new NumericUpDown { Minimum = 1, Maximum = 65535, Width = 100, Margin = new Padding(0, 0, 0, 8) };
        Controls.Add(_portNumeric);

        // Splits the field width between the two credential boxes after the 24-pixel right margin
        // of the username stack, with a floor of 180. A width of 560 gives (560 - 24) / 2 = 268,
        // while any width below 384 gives 180.
        var halfWidth = Math.Max(180, (fieldWidth - 24) / 2);
        var credentialRow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0, 0, 0, 8)
        };

        var usernameStack = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 24, 0) };
        usernameStack.Controls.Add(CreateFieldLabel("Username"));
        _usernameBox = new TextBox { Width = halfWidth };
        usernameStack.Controls.Add(_usernameBox);

        var passwordStack = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        passwordStack.Controls.Add(CreateFieldLabel("Password"));
        _passwordBox = new TextBox { Width = halfWidth, UseSystemPasswordChar = true };
        passwordStack.Controls.Add(_passwordBox);

        credentialRow.Controls.Add(usernameStack);
        credentialRow.Controls.Add(passwordStack);
        Controls.Add(credentialRow);

        Controls.Add(CreateFieldLabel("Remote Folder Path"));
        _remotePathBox = new TextBox { Width = fieldWidth, Margin = new Padding(0, 0, 0, 8) };
        Controls.Add(_remotePathBox);

        _passiveModeCheckBox = new CheckBox { Text = "Passive Mode", AutoSize = true, Margin = new Padding(0, 0, 0, 8) };
        Controls.Add(_passiveModeCheckBox);

        var connectionRow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0, 0, 0, 8)
        };

        _testConnectionButton = new Button
        {
            Text = "Test Connection",
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            ForeColor = AppColors.PrimaryAccent,
            Margin = new Padding(0, 0, 12, 0)
        };
        _testConnectionButton.FlatAppearance.BorderColor = AppColors.PrimaryAccent;
        _testConnectionButton.Click += async (_, _) => await OnTestConnectionClickedAsync();

        _connectionStatusLabel = new Label
        {
            Text = "Not Tested",
            AutoSize = true,
            Padding = new Padding(10, 3, 10, 3),
            BackColor = AppColors.SidebarBackground,
            ForeColor = AppColors.MutedText,
            Margin = new Padding(0, 4, 0, 0)
        };

        connectionRow.Controls.Add(_testConnectionButton);
        connectionRow.Controls.Add(_connectionStatusLabel);
        Controls.Add(connectionRow);
    }

    private static Label CreateFieldLabel(string text) => new()
    {
        Text = text,
        Font = AppFonts.Bold(9F),
        ForeColor = AppColors.BodyText,
        AutoSize = true,
        Margin = new Padding(0, 4, 0, 2)
    };

    private void UpdateProtocolDependentFields()
    {
        _plainFtpWarningLabel.Visible = Protocol == "FTP";
        // Passive mode applies only to FTP and FTPS. For SFTP the box is disabled but keeps its
        // checked value, which is still passed to the tester.
        _passiveModeCheckBox.Enabled = Protocol != "SFTP";
    }

    private async Task OnTestConnectionClickedAsync()
    {
        // Checked before the button is disabled, so an empty or blank host never reaches the
        // tester.
        if (string.IsNullOrWhiteSpace(_hostBox.Text))
        {
            MessageBox.Show(FindForm(), "Enter a Host first.", "Test Connection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The button stays disabled for the whole probe to prevent overlapping tests; the finally
        // block re-enables it even if the tester throws.
        _testConnectionButton.Enabled = false;
        _connectionStatusLabel.Text = "Testing...";
        _connectionStatusLabel.BackColor = AppColors.SidebarBackground;
        _connectionStatusLabel.ForeColor = AppColors.MutedText;

        try
        {
            // Values go through the properties, so host, username and remote path are trimmed
            // while the password is kept as typed.
            var result = await _connectionTester.TestConnectionAsync(Protocol, Host, Port, Username, Password, RemotePath, PassiveMode);
            // A failed probe clears any earlier success, and the badge reverts to "Not Tested".
            IsConnectionTested = result.Success;
            SetConnectionStatus(result.Success);
            if (!result.Success)
            {
                MessageBox.Show(FindForm(), result.Message, "Connection Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            ConnectionTested?.Invoke(this, result);
        }
        finally
        {
            _testConnectionButton.Enabled = true;
        }
    }

    /// <summary>
    /// True only after a successful probe or MarkAsPreviouslyVerified. Editing fields does not
    /// clear it; ResetConnectionState does.
    /// </summary>
    public bool IsConnectionTested { get; private set; }

    /// <summary>
    /// Falls back to "SFTP" when nothing is selected.
    /// </summary>
    public string Protocol { get => (string)(_protocolCombo.SelectedItem ?? "SFTP"); set => _protocolCombo.SelectedItem = value; }
    public string Host { get => _hostBox.Text.Trim(); set => _hostBox.Text = value; }
    /// <summary>
    /// Clamps into 1–65535 before assigning, because NumericUpDown rejects out-of-range values; 0
    /// becomes 1 and 70000 becomes 65535.
    /// </summary>
    public int Port { get => (int)_portNumeric.Value; set => _portNumeric.Value = Math.Min(Math.Max(value, (int)_portNumeric.Minimum), (int)_portNumeric.Maximum); }
    public string Username { get => _usernameBox.Text.Trim(); set => _usernameBox.Text = value; }
    public string Password { get => _passwordBox.Text; set => _passwordBox.Text = value; }
    public string RemotePath { get => _remotePathBox.Text.Trim(); set => _remotePathBox.Text = value; }
    public bool PassiveMode { get => _passiveModeCheckBox.Checked; set => _passiveModeCheckBox.Checked = value; }

    /// <summary>
    /// Sets the flag and shows the connected badge without running a probe.
    /// </summary>
    public void MarkAsPreviouslyVerified()
    {
        IsConnectionTested = true;
        SetConnectionStatus(true);
    }

    public void ResetConnectionState()
    {
        IsConnectionTested = false;
        SetConnectionStatus(false);
    }

    /// <summary>
    /// Only the two resting states come from here; "Testing..." is set directly by the click
    /// handler.
    /// </summary>
    private void SetConnectionStatus(bool connected)
    {
        _connectionStatusLabel.Text = connected ? "Connected" : "Not Tested";
        _connectionStatusLabel.BackColor = connected ? AppColors.StatusSuccessBackground : AppColors.SidebarBackground;
        _connectionStatusLabel.ForeColor = connected ? AppColors.StatusSuccessText : AppColors.MutedText;
    }
}
