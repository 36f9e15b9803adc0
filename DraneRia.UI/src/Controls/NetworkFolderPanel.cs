/*
 * Stacks a UNC path box with a folder browser, a credentials radio pair, a username and password
 * row that is enabled only for "different credentials", and a test button with a status pill.
 * Hosts read and write the fields through the properties. A test click checks that a path was
 * entered, then disables the button and awaits the injected tester. It stores the outcome in
 * IsConnectionTested, updates the pill, shows a message box on failure and raises
 * ConnectionTested. Editing fields does not change the verified flag here; hosts drive it through
 * ResetConnectionState and MarkAsPreviouslyVerified.
 */
using System;
using System.Windows.Forms;
using DraneRia.Core.Services;
using DraneRia.UI.Theme;

namespace DraneRia.UI.Controls
{
    /// <summary>
    /// The reusable "network share" picker embedded wherever the app asks for a network folder (a Storage Target, or a job's
    /// directory): a Network Path (UNC) textbox with a Browse button, a Credentials radio pair (current Windows account,
    /// or a different Domain\Username + Password — disabled fields until "use different credentials" is chosen), and a
    /// Test Connection button that runs the host's supplied <see cref="INetworkFolderConnectionTester"/> against the current
    /// fields and fires <see cref="ConnectionTested"/> with the outcome — so the host form can show further messages.
    /// Flows top-down, so it can sit on its own.
    /// </summary>
    public sealed class NetworkFolderPanel : FlowLayoutPanel
    {
        /// <summary>
        /// Used only by the Test Connection click.
        /// </summary>
        private readonly INetworkFolderConnectionTester _connectionTester;

        /// <summary>
        /// These control fields are assigned in BuildLayout during construction, so the properties
        /// can use them afterwards.
        /// </summary>
        private TextBox _networkPathBox;
        private RadioButton _useCurrentCredentialsRadio;
        private RadioButton _useDifferentCredentialsRadio;
        private TextBox _usernameBox;
        private TextBox _passwordBox;
        private Button _testConnectionButton;
        private Label _connectionStatusLabel;

        /// <summary>Raised after a Test Connection attempt. A successful test automatically marks the connection as verified.</summary>
        public event EventHandler<NetworkFolderConnectionTestResult> ConnectionTested;

        /// <summary>True after a Test Connection attempt that reported success, or after the host marked the connection as previously verified.</summary>
        public bool IsConnectionTested { get; private set; }

        public string NetworkPath
        {
            // Trimmed, so spaces typed around the path never reach the tester; the setter stores
            // the value as given.
            get { return _networkPathBox.Text.Trim(); }
            set { _networkPathBox.Text = value; }
        }

        public bool UseCurrentCredentials
        {
            get { return _useCurrentCredentialsRadio.Checked; }
            set
            {
                _useCurrentCredentialsRadio.Checked = value;
                // Setting one radio to false does not check the other, so both are set explicitly
                // to keep exactly one checked.
                _useDifferentCredentialsRadio.Checked = !value;
            }
        }

        public string Username
        {
            get { return _usernameBox.Text.Trim(); }
            set { _usernameBox.Text = value; }
        }

        public string Password
        {
            // Returned as typed, unlike Username, so leading or trailing spaces are passed on.
            get { return _passwordBox.Text; }
            set { _passwordBox.Text = value; }
        }

        /// <summary>
        /// fieldWidth sizes the path box directly and the two credential boxes by half; the default
        /// 560 gives (560 − 24) / 2 = 268 each.
        /// </summary>
        public NetworkFolderPanel(INetworkFolderConnectionTester connectionTester, int fieldWidth = 560)
        {
            _connectionTester = connectionTester;

            FlowDirection = FlowDirection.TopDown;
            AutoSize = true;
            WrapContents = false;
            BackColor = System.Drawing.Color.White;

            BuildLayout(fieldWidth);
            // Raises CheckedChanged, which leaves the credential boxes disabled, so the panel
            // starts on the current Windows account.
            _useCurrentCredentialsRadio.Checked = true;
        }

        private void BuildLayout(int fieldWidth)
        {
            // --- Network Path (UNC) + Browse -------------------------------------------------
            Controls.Add(CreateFieldLabel("Network Path (UNC, e.g. \\\\server\\share\\folder)"));
            FlowLayoutPanel pathRow = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 10) };
            _networkPathBox = new TextBox { Width = fieldWidth, Margin = new Padding(0, 0, 8, 0) };
            Button browseButton = new Button { Text = "Browse...", AutoSize = true, FlatStyle = FlatStyle.Flat };
            browseButton.Click += delegate { BrowseForNetworkFolder(); };
            pathRow.Controls.Add(_networkPathBox);
            pathRow.Controls.Add(browseButton);
            Controls.Add(pathRow);

            // --- Credentials radio pair ------------------------------------------------------
            Controls.Add(CreateFieldLabel("Credentials"));
            _useCurrentCredentialsRadio = new RadioButton { Text = "Use current Windows account", AutoSize = true, Margin = new Padding(0, 2, 0, 2) };
            _useDifferentCredentialsRadio = new RadioButton { Text = "Use different credentials", AutoSize = true, Margin = new Padding(0, 2, 0, 10) };
            _useCurrentCredentialsRadio.CheckedChanged += delegate { UpdateCredentialFieldsEnabled(); };
            _useDifferentCredentialsRadio.CheckedChanged += delegate { UpdateCredentialFieldsEnabled(); };
            Controls.Add(_useCurrentCredentialsRadio);
            Controls.Add(_useDifferentCredentialsRadio);

            // --- Domain\Username + Password --------------------------------------------------
            int half = System.Math.Max(180, (fieldWidth - 24) / 2);
            FlowLayoutPanel usernameLabeled = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 24, 0) };
            usernameLabeled.Controls.Add(CreateFieldLabel("Domain\\Username"));
            _usernameBox = new TextBox { Width = half };
            usernameLabeled.Controls.Add(_usernameBox);

            FlowLayoutPanel passwordLabeled = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
            passwordLabeled.Controls.Add(CreateFieldLabel("Password"));
            _passwordBox = new TextBox { Width = half, UseSystemPasswordChar = true };
            passwordLabeled.Controls.Add(_passwordBox);

            FlowLayoutPanel credentialsRow = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 10) };
            credentialsRow.Controls.Add(usernameLabeled);
            credentialsRow.Controls.Add(passwordLabeled);
            Controls.Add(credentialsRow);

            // --- Test Connection + status ----------------------------------------------------
            FlowLayoutPanel connectionRow = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 10) };
            _testConnectionButton = new Button { Text = "Test Connection", AutoSize = true, FlatStyle = FlatStyle.Flat, ForeColor = AppColors.PrimaryAccent, Margin = new Padding(0, 0, 12, 0) };
            _testConnectionButton.FlatAppearance.BorderColor = AppColors.PrimaryAccent;
            // Awaited so the UI stays responsive while the tester runs; the button is disabled
            // meanwhile, which prevents overlapping tests.
            _testConnectionButton.Click += async delegate { await OnTestConnectionClickedAsync(); };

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

            // Runs while neither radio is checked yet, so both boxes start disabled until the
            // constructor checks the first radio.
            UpdateCredentialFieldsEnabled();
        }

        private static Label CreateFieldLabel(string text)
        {
            return new Label
            {
                Text = text,
                Font = AppFonts.Bold(9f),
                ForeColor = AppColors.BodyText,
                AutoSize = true,
                Margin = new Padding(0, 4, 0, 2)
            };
        }

        /// <summary>
        /// Both radios call this because each toggle raises CheckedChanged on both of them.
        /// </summary>
        private void UpdateCredentialFieldsEnabled()
        {
            bool differentCredentialsSelected = _useDifferentCredentialsRadio.Checked;
            _usernameBox.Enabled = differentCredentialsSelected;
            _passwordBox.Enabled = differentCredentialsSelected;
        }

        private void BrowseForNetworkFolder()
        {
            using (FolderBrowserDialog folderDialog = new FolderBrowserDialog())
            {
                if (!string.IsNullOrWhiteSpace(_networkPathBox.Text))
                {
                    // Seeds the dialog with the current text; if the dialog is cancelled, the box
                    // keeps its old value.
                    folderDialog.SelectedPath = _networkPathBox.Text;
                }

                if (folderDialog.ShowDialog(FindForm()) == DialogResult.OK)
                {
                    _networkPathBox.Text = folderDialog.SelectedPath;
                }
            }
        }

        private async System.Threading.Tasks.Task OnTestConnectionClickedAsync()
        {
            // Whitespace-only input counts as empty, matching a trimmed NetworkPath of "". No
            // tester call is made and no event is raised.
            if (string.IsNullOrWhiteSpace(_networkPathBox.Text))
            {
                MessageBox.Show(FindForm(), "Enter a Network Path first.", "Test Connection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _testConnectionButton.Enabled = false;
            _connectionStatusLabel.Text = "Testing...";
            _connectionStatusLabel.BackColor = AppColors.SidebarBackground;
            _connectionStatusLabel.ForeColor = AppColors.MutedText;

            try
            {
                // When the current account is chosen, null credentials are sent, so leftover text
                // in the disabled boxes is ignored.
                string password = UseCurrentCredentials ? null : Password;
                string username = UseCurrentCredentials ? null : Username;
                NetworkFolderConnectionTestResult result = await _connectionTester.TestConnectionAsync(NetworkPath, UseCurrentCredentials, username, password);

                // A failure clears a previous verification. The pill then returns to "Not Tested",
                // since there is no separate failed state.
                IsConnectionTested = result.Success;
                SetConnectionStatus(result.Success);

                if (!result.Success)
                {
                    // The message box is modal, so ConnectionTested handlers run only after the
                    // user dismisses it.
                    MessageBox.Show(FindForm(), result.Message, "Connection Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                // The delegate is copied to a local first, so an unsubscribe between the check and
                // the call cannot make it null.
                EventHandler<NetworkFolderConnectionTestResult> handler = ConnectionTested;
                if (handler != null)
                {
                    handler(this, result);
                }
            }
            finally
            {
                // Runs even if the tester throws, so the button is never left disabled.
                _testConnectionButton.Enabled = true;
            }
        }

        /// <summary>Flags the connection as already verified, e.g. when it was previously tested and stored in the database.</summary>
        public void MarkAsPreviouslyVerified()
        {
            IsConnectionTested = true;
            SetConnectionStatus(true);
        }

        /// <summary>Resets to the not-tested state — e.g. when the network path or credentials are edited.</summary>
        public void ResetConnectionState()
        {
            IsConnectionTested = false;
            SetConnectionStatus(false);
        }

        private void SetConnectionStatus(bool connected)
        {
            // false maps to "Not Tested" for both a reset and a failed test.
            _connectionStatusLabel.Text = connected ? "Connected" : "Not Tested";
            _connectionStatusLabel.BackColor = connected ? AppColors.StatusSuccessBackground : AppColors.SidebarBackground;
            _connectionStatusLabel.ForeColor = connected ? AppColors.StatusSuccessText : AppColors.MutedText;
        }
    }
}
