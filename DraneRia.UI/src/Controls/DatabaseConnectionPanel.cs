/*
 * Collects database connection settings in a stacked form and lets the user probe them before they
 * are used. The probe job type decides which fields show: port-based types swap the
 * Windows/Database authentication radios for a Port row, and the Port property returns null for
 * other types. The Test Connection button builds a Job from the public properties and passes it,
 * with the password, to the injected tester. It then updates the status badge and
 * IsConnectionTested and raises ConnectionTested. BuildLayout must run before anything touches the
 * child-control fields, which stay null until it creates them.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DraneRia.Core.Models;
using DraneRia.Core.Services;
using DraneRia.UI.Theme;

namespace DraneRia.UI.Controls;

public sealed class DatabaseConnectionPanel : FlowLayoutPanel
{
    /// <summary>
    /// Injected tester that performs the actual probe; the panel only shapes its input and shows
    /// its result.
    /// </summary>
    private readonly IDatabaseConnectionTester _databaseConnectionTester;
    private readonly LocalizationService _localizationService;

    /// <summary>
    /// Declared non-null with null! because BuildLayout, called from the constructor, assigns each
    /// of these before any other member reads them.
    /// </summary>
    private TextBox _serverNameBox = null!;
    private FlowLayoutPanel _portRow = null!;
    private NumericUpDown _portNumeric = null!;
    private Label _logonServerLabel = null!;
    private RadioButton _windowsAuthRadio = null!;
    private RadioButton _databaseAuthRadio = null!;
    private TextBox _usernameBox = null!;
    private TextBox _passwordBox = null!;
    private Button _testConnectionButton = null!;
    private Label _connectionStatusLabel = null!;

    /// <summary>
    /// Current job type string; the ProbeJobType setter reruns UpdateFieldsForJobType so the
    /// visible fields follow it.
    /// </summary>
    private string _probeJobType;

    /// <summary>
    /// Raised after every completed probe, success or failure, once the status badge and any
    /// failure message box have been shown.
    /// </summary>
    public event EventHandler<DatabaseConnectionTestResult>? ConnectionTested;

    public DatabaseConnectionPanel(
        IDatabaseConnectionTester databaseConnectionTester,
        string initialProbeJobType,
        LocalizationService localizationService,
        int fieldWidth = 700)
    {
        _databaseConnectionTester = databaseConnectionTester;
        _probeJobType = initialProbeJobType;
        _localizationService = localizationService;

        FlowDirection = FlowDirection.TopDown;
        AutoSize = true;
        WrapContents = false;
        BackColor = Color.White;

        // Must come first: the lines after it dereference controls that only exist once
        // BuildLayout has created them.
        BuildLayout(fieldWidth);

        // Checking this raises CheckedChanged, which enables the username and password boxes that
        // BuildLayout left disabled while neither radio was checked.
        _databaseAuthRadio.Checked = true;
        UpdateFieldsForJobType();
    }

    private void BuildLayout(int fieldWidth)
    {
        Controls.Add(CreateFieldLabel("Server Name"));
        _serverNameBox = new TextBox { Width = fieldWidth, Margin = new Padding(0, 0, 0, 10) };
        Controls.Add(_serverNameBox);

        // Hidden until UpdateFieldsForJobType finds a port-based type.
        _portRow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0, 0, 0, 10),
            Visible = false
        };
        _portRow.Controls.Add(CreateFieldLabel("Port"));
        // The 1–65535 range is the TCP port range, and the Port setter clamps values into it.
        _portNumeric = new NumericUpDown { Width = 100, Minimum = 1, Maximum = 65535 };
        _portRow.Controls.Add(_portNumeric);
        Controls.Add(_portRow);

        _logonServerLabel = CreateFieldLabel("Logon Server");
        Controls.Add(_logonServerLabel);

        // Both radios have this panel as their parent, so WinForms groups them and checking one
        // unchecks the other.
        _windowsAuthRadio = new RadioButton { Text = "Use Windows Authentication", AutoSize = true, Margin = new Padding(0, 2, 0, 2) };
        _databaseAuthRadio = new RadioButton { Text = "Use Database Authentication", AutoSize = true, Margin = new Padding(0, 2, 0, 10) };
        _windowsAuthRadio.CheckedChanged += (_, _) => UpdateAuthFieldsEnabled();
        _databaseAuthRadio.CheckedChanged += (_, _) => UpdateAuthFieldsEnabled();
        Controls.Add(_windowsAuthRadio);
        Controls.Add(_databaseAuthRadio);

        var credentialRow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0, 0, 0, 10)
        };

        var usernameStack = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 24, 0) };
        usernameStack.Controls.Add(CreateFieldLabel("Username"));
        _usernameBox = new TextBox { Width = 300 };
        usernameStack.Controls.Add(_usernameBox);

        var passwordStack = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        passwordStack.Controls.Add(CreateFieldLabel("Password"));
        _passwordBox = new TextBox { Width = 300, UseSystemPasswordChar = true };
        passwordStack.Controls.Add(_passwordBox);

        credentialRow.Controls.Add(usernameStack);
        credentialRow.Controls.Add(passwordStack);
        Controls.Add(credentialRow);

        var connectionRow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0, 0, 0, 10)
        };
        _testConnectionButton = new Button
        {
            Text = _localizationService.Get("Btn.TestConnection", "Test Connection"),
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            ForeColor = AppColors.PrimaryAccent,
            Margin = new Padding(0, 0, 12, 0)
        };
        _testConnectionButton.FlatAppearance.BorderColor = AppColors.PrimaryAccent;
        // The async lambda keeps the UI thread free while the probe is awaited.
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

        // Runs while neither radio is checked yet, so the credential boxes start disabled.
        UpdateAuthFieldsEnabled();
    }

    private static Label CreateFieldLabel(string text) => new()
    {
        Text = text,
        Font = AppFonts.Bold(9F),
        ForeColor = AppColors.BodyText,
        AutoSize = true,
        Margin = new Padding(0, 4, 0, 2)
    };

    private void UpdateAuthFieldsEnabled()
    {
        // Credentials are editable only for database authentication, because Windows
        // authentication sends none.
        var enabled = _databaseAuthRadio.Checked;
        _usernameBox.Enabled = enabled;
        _passwordBox.Enabled = enabled;
    }

    // Port-based database types hide the Windows/Database authentication choice and show the Port row instead.
    private void UpdateFieldsForJobType()
    {
        var showsAuthChoice = !JobTypes.PortBasedDatabaseTypes.Contains(_probeJobType);

        _logonServerLabel.Visible = showsAuthChoice;
        _windowsAuthRadio.Visible = showsAuthChoice;
        _databaseAuthRadio.Visible = showsAuthChoice;
        if (!showsAuthChoice)
        {
            // Port-based types offer no Windows authentication here, so the hidden choice is
            // forced to database authentication, which also keeps the credential boxes enabled.
            _databaseAuthRadio.Checked = true;
        }

        var showPort = JobTypes.PortBasedDatabaseTypes.Contains(_probeJobType);
        _portRow.Visible = showPort;
        if (showPort)
        {
            // MySQL defaults to 3306 and any other port-based type to 5432. This runs on each job
            // type change and overwrites a port set earlier, so callers restoring saved settings
            // should set ProbeJobType before Port.
            _portNumeric.Value = _probeJobType == "MySQL" ? 3306 : 5432;
        }
    }

    private async Task OnTestConnectionClickedAsync()
    {
        // Checked before the button is disabled, so an empty or blank server name never reaches
        // the tester.
        if (string.IsNullOrWhiteSpace(_serverNameBox.Text))
        {
            MessageBox.Show(FindForm(), "Enter a Server Name first.", "Test Connection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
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
            // Built from the public properties rather than the controls, so trimming and the null
            // Port for non-port types apply here too. Username is left null under Windows
            // authentication.
            var job = new Job
            {
                JobType = ProbeJobType,
                ServerName = ServerName,
                DbPort = Port,
                UseWindowsAuth = UseWindowsAuth,
                DbUsername = UseWindowsAuth ? null : Username
            };

            // The password travels separately from the Job and is null under Windows
            // authentication; it is not trimmed, so leading or trailing spaces are kept.
            var password = UseWindowsAuth ? null : Password;
            var result = await _databaseConnectionTester.TestConnectionAsync(job, password);

            // A failed probe clears any earlier success, and the badge falls back to "Not Tested".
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
    /// True only after a successful probe or MarkAsPreviouslyVerified. Editing a field does not
    /// clear it; ResetConnectionState does.
    /// </summary>
    public bool IsConnectionTested { get; private set; }

    public string ProbeJobType
    {
        get => _probeJobType;
        set
        {
            _probeJobType = value;
            UpdateFieldsForJobType();
        }
    }

    public string ServerName { get => _serverNameBox.Text.Trim(); set => _serverNameBox.Text = value; }

    public int? Port
    {
        // Returns null for types that are not port-based, even though the numeric still holds a
        // value.
        get => JobTypes.PortBasedDatabaseTypes.Contains(ProbeJobType) ? (int)_portNumeric.Value : null;
        // Null is ignored. Other values are clamped, so 70000 becomes 65535 and 0 becomes 1.
        set { if (value.HasValue) _portNumeric.Value = Math.Min(Math.Max(value.Value, _portNumeric.Minimum), _portNumeric.Maximum); }
    }

    /// <summary>
    /// Sets both radios so the pair always disagrees; their CheckedChanged handlers then refresh
    /// the credential boxes.
    /// </summary>
    public bool UseWindowsAuth { get => _windowsAuthRadio.Checked; set { _windowsAuthRadio.Checked = value; _databaseAuthRadio.Checked = !value; } }
    public string Username { get => _usernameBox.Text.Trim(); set => _usernameBox.Text = value; }
    public string Password { get => _passwordBox.Text; set => _passwordBox.Text = value; }

    /// <summary>
    /// Gives the same flag and badge as a successful test without running a probe.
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
