/*
 * Shows a borderless modal dialog that creates a new user or edits an existing one, depending on
 * whether a user object is passed in. The constructor builds every control in code, then either
 * copies the existing user's values into the inputs or ticks Active for a new account. On Save,
 * the input values are copied onto the held user object and checked by UserValidator against the
 * repository. If any errors come back they are listed in a message box and the dialog stays open.
 * Otherwise a typed password is hashed, the user is added or updated through the repository, and
 * the dialog closes with OK.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;
using DraneRia.Core.Services;
using DraneRia.UI.Controls;
using DraneRia.UI.Theme;
namespace DraneRia.UI.Forms
{
    public sealed class UserAddEditDialog : DorrarelDialog
    {
        /// <summary>
        /// Passed to the validator when saving, and used to add the user in create mode or update
        /// it in edit mode.
        /// </summary>
        private readonly IUserRepository _userRepository;
        private readonly LocalizationService _localizationService;
        /// <summary>
        /// Either the caller's user, in edit mode, or a fresh one; OnSaveClicked writes the input
        /// values onto this same object.
        /// </summary>
        private readonly User _user;
        /// <summary>
        /// Fixed at construction from whether a user was passed in, and never changed afterwards.
        /// </summary>
        private readonly bool _isEditMode;
        private TextBox _usernameBox;
        private TextBox _passwordBox;
        private TextBox _confirmPasswordBox;
        private TextBox _fullNameBox;
        private TextBox _roleBox;
        private CheckBox _activeCheckBox;
        private CheckBox _showPasswordCheckBox;
        private static readonly Color HintColor = ColorTranslator.FromHtml("#8A949F");
        private static readonly Color RequiredColor = ColorTranslator.FromHtml("#B42318");
        private static readonly Color LabelColor = ColorTranslator.FromHtml("#38424E");
        private static readonly Color HairlineColor = ColorTranslator.FromHtml("#EEF1F3");
        private static readonly Color FooterFill = ColorTranslator.FromHtml("#F7F8F9");
        private static readonly Color FooterBorder = ColorTranslator.FromHtml("#E6E9EC");
        /// <summary>
        /// Left and right padding of the body, also used for the footer note and the footer
        /// buttons' right gap; with the 640-pixel client width this leaves 640 - 2*28 = 584 pixels,
        /// which is FieldWidth.
        /// </summary>
        private const int BodyLeft = 28;
        private const int FieldWidth = 584;
        /// <summary>
        /// Two half-width columns plus the 18-pixel right margin of the password column add up to
        /// the full field width: 283 + 18 + 283 = 584.
        /// </summary>
        private const int HalfFieldWidth = 283;
        public UserAddEditDialog(
            IUserRepository userRepository,
            User existingUser,
            LocalizationService localizationService)
        {
            _userRepository = userRepository;
            _localizationService = localizationService;
            _isEditMode = existingUser != null;
            // A new user starts with IsActive set, which matches the Active box that the else
            // branch below ticks.
            _user = existingUser ?? new User { IsActive = true };
            // Set before BuildLayout because the title bar created at the end of the layout reads
            // this text.
            Text = _isEditMode ? "User Edit" : "User Add";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.None;
            Font = AppFonts.Regular(9.5f);
            BackColor = Color.White;
            ClientSize = new Size(640, 540);
            BuildLayout();
            // Must run after BuildLayout, because both branches touch controls that only exist
            // once the layout is built.
            if (_isEditMode)
            {
                PopulateFieldsFromUser(_user);
            }
            else
            {
                _activeCheckBox.Checked = true;
            }
        }
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams createParamsValue = base.CreateParams;
                // ORs an extra class style bit into the window class parameters taken from the
                // base dialog.
                createParamsValue.ClassStyle |= 0x00020000;

                return createParamsValue;
            }
        }
        /// <summary>
        /// Builds the scrolling body as one top-down stack: username, a two-column password row,
        /// the show-password option, a divider, full name, role and the Active toggle. It then adds
        /// the footer and the title bar to the form.
        /// </summary>
        private void BuildLayout()
        {
            Panel contentPanel = new Panel()
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(BodyLeft, 22, BodyLeft, 18),
                AutoScroll = true
            };
            // Auto-sizes to its contents and docks to the top of the scrolling panel, so
            // AutoScroll shows a scroll bar only when the stack is taller than the space left.
            FlowLayoutPanel bodyStack = new FlowLayoutPanel()
            {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.White
            };
            // === Basic information ===
            bodyStack.Controls.Add(FieldLabelRow(
                label: "Username",
                required: true,
                rightHint: $"max {UserValidator.MaxUsernameLength} characters"));
            _usernameBox = MakeInput(FieldWidth);
            // The box's length cap uses the validator's own limit, so typed input cannot exceed
            // what validation allows; the hint above shows the same number.
            _usernameBox.MaxLength = UserValidator.MaxUsernameLength;
            bodyStack.Controls.Add(_usernameBox);
            bodyStack.Controls.Add(SubHint("Used to sign in.", new Padding(0, 4, 0, 14)));
            FlowLayoutPanel passwordRowPanel = new FlowLayoutPanel()
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.White,
                Margin = Padding.Empty
            };
            FlowLayoutPanel passwordColumn = new FlowLayoutPanel()
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.White,
                Margin = new Padding(0, 0, 18, 0)
            };
            passwordColumn.Controls.Add(FieldLabelRow(label: "Password", required: true, width: HalfFieldWidth));
            _passwordBox = MakeInput(HalfFieldWidth);
            // Both password boxes start masked; the show-password handler below switches masking
            // on both together.
            _passwordBox.UseSystemPasswordChar = true;
            _passwordBox.MaxLength = UserValidator.MaxPasswordLength;
            passwordColumn.Controls.Add(_passwordBox);
            passwordColumn.Controls.Add(SubHint(
                $"{UserValidator.MinPasswordLength}–{UserValidator.MaxPasswordLength} characters",
                new Padding(0, 4, 0, 0)));
            FlowLayoutPanel confirmColumn = new FlowLayoutPanel()
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.White,
                Margin = Padding.Empty
            };
            confirmColumn.Controls.Add(FieldLabelRow(label: "Confirm Password", required: true, width: HalfFieldWidth));
            _confirmPasswordBox = MakeInput(HalfFieldWidth);
            _confirmPasswordBox.UseSystemPasswordChar = true;
            _confirmPasswordBox.MaxLength = UserValidator.MaxPasswordLength;
            confirmColumn.Controls.Add(_confirmPasswordBox);
            confirmColumn.Controls.Add(SubHint("Must match the password above", new Padding(0, 4, 0, 0)));
            passwordRowPanel.Controls.Add(passwordColumn);
            passwordRowPanel.Controls.Add(confirmColumn);
            bodyStack.Controls.Add(passwordRowPanel);
            FlowLayoutPanel optionsPanel = new FlowLayoutPanel()
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.White,
                Margin = new Padding(0, 12, 0, 0)
            };
            _showPasswordCheckBox = new CheckBox()
            {
                Text = "Show password",
                AutoSize = true,
                Font = AppFonts.Regular(9.5f),
                ForeColor = LabelColor,
                Margin = new Padding(0, 0, 20, 0)
            };
            _showPasswordCheckBox.CheckedChanged += (sender, eventArgs) =>
            {
                // Ticked means visible, so masking is the inverse of Checked and is always applied
                // to both boxes at once.
                bool hidePassword = !_showPasswordCheckBox.Checked;
                _passwordBox.UseSystemPasswordChar = hidePassword;
                _confirmPasswordBox.UseSystemPasswordChar = hidePassword;
            };
            optionsPanel.Controls.Add(_showPasswordCheckBox);
            optionsPanel.Controls.Add(new Label()
            {
                Text = "Leave both blank when editing to keep the current password",
                Font = AppFonts.Regular(9f),
                ForeColor = HintColor,
                AutoSize = true,
                Margin = new Padding(0, 3, 0, 0)
            });
            bodyStack.Controls.Add(optionsPanel);
            // === Details ===
            bodyStack.Controls.Add(new Panel()
            {
                Height = 1,
                Width = FieldWidth,
                BackColor = HairlineColor,
                Margin = new Padding(0, 16, 0, 14)
            });
            bodyStack.Controls.Add(FieldLabelRow(label: "Full Name", required: true));
            _fullNameBox = MakeInput(FieldWidth);
            bodyStack.Controls.Add(_fullNameBox);
            bodyStack.Controls.Add(FieldLabelRow(
                label: "Role",
                required: false,
                rightHint: $"max {UserValidator.MaxRoleLength} characters",
                topMargin: 14));
            _roleBox = MakeInput(FieldWidth);
            _roleBox.MaxLength = UserValidator.MaxRoleLength;
            bodyStack.Controls.Add(_roleBox);
            // Sub-hints wrap at FieldWidth, so this long sentence flows onto more lines instead of
            // widening the stack.
            bodyStack.Controls.Add(SubHint("A note for your own reference. It does not grant anything — permissions are set under Access Rights.",
                new Padding(0, 4, 0, 12)));
            FlowLayoutPanel activeToggle = new FlowLayoutPanel()
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.White,
                Margin = new Padding(0, 2, 0, 0)
            };
            _activeCheckBox = new CheckBox()
            {
                Text = "Active",
                AutoSize = true,
                Font = AppFonts.Bold(9f),
                ForeColor = LabelColor,
                Margin = new Padding(0, 0, 14, 0)
            };
            activeToggle.Controls.Add(_activeCheckBox);
            activeToggle.Controls.Add(new Label()
            {
                Text = "Inactive accounts cannot sign in",
                Font = AppFonts.Regular(9f),
                ForeColor = HintColor,
                AutoSize = true,
                Margin = new Padding(0, 3, 0, 0)
            });
            bodyStack.Controls.Add(activeToggle);
            // The Fill panel is added before the footer and the title bar; WinForms docks the
            // last-added controls first, so the content takes only the space they leave.
            contentPanel.Controls.Add(bodyStack);
            Controls.Add(contentPanel);
            Controls.Add(BuildFooter());
            Controls.Add(new DialogTitleBar(this, this.Text));
        }
        /// <summary>
        /// Builds the footer bar with the required-fields note on the left and Cancel and Save on
        /// the right, and makes the two buttons the form's Accept and Cancel buttons.
        /// </summary>
        private Control BuildFooter()
        {
            Panel footerPanel = new Panel()
            {
                Dock = DockStyle.Bottom,
                Height = 56,
                BackColor = FooterFill
            };
            // Draws a one-pixel line in the border colour along the top edge of the footer to
            // separate it from the body.
            footerPanel.Paint += (sender, paintEventArgs) =>
            {
                using (Pen borderPen = new Pen(FooterBorder))
                {
                    paintEventArgs.Graphics.DrawLine(borderPen, 0, 0, footerPanel.Width, 0);
                }
            };
            Label requiredNoteLabel = new Label()
            {
                Text = "Fields marked * are required",
                Font = AppFonts.Regular(9f),
                ForeColor = HintColor,
                AutoSize = true,
                Location = new Point(BodyLeft, 20)
            };
            footerPanel.Controls.Add(requiredNoteLabel);
            FlowLayoutPanel buttons = new FlowLayoutPanel()
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.Transparent
            };
            Button cancelButton = MakeSecondaryButton(_localizationService.Get("Btn.Cancel", "Cancel"));
            // Sets Cancel and closes without touching the user object or the repository.
            cancelButton.Click += (sender, eventArgs) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            Button saveButton = MakePrimaryButton(_localizationService.Get("Btn.Save", "Save"));
            saveButton.Click += (sender, eventArgs) => OnSaveClicked();
            buttons.Controls.Add(cancelButton);
            buttons.Controls.Add(saveButton);
            footerPanel.Controls.Add(buttons);
            // Keeps the buttons right-aligned and vertically centred whenever the footer changes
            // size; with a 640-wide footer and a 180-wide button group, x = 640 - 28 - 180 = 432.
            footerPanel.Resize += (sender, eventArgs) =>
            {
                buttons.Location = new Point(
                    footerPanel.Width - BodyLeft - buttons.Width,
                    (footerPanel.Height - buttons.Height) / 2);
            };
            // Enter triggers Save and Escape triggers Cancel, so keyboard use follows the same
            // code paths as the buttons.
            AcceptButton = saveButton;
            CancelButton = cancelButton;
            return footerPanel;
        }
        /// <summary>
        /// Builds an 18-pixel-high label row with the field name in bold, an optional red asterisk
        /// just after it, and an optional hint pinned to the row's right edge.
        /// </summary>
        private static Control FieldLabelRow(string label, bool required, string rightHint = null, int width = FieldWidth, int topMargin = 0)
        {
            Panel row = new Panel()
            {
                Width = width,
                Height = 18,
                BackColor = Color.White,
                Margin = new Padding(0, topMargin, 0, 3)
            };
            Label nameLabel = new Label()
            {
                Text = label,
                Font = AppFonts.Bold(9f),
                ForeColor = LabelColor,
                AutoSize = true,
                Location = new Point(0, 0),
                BackColor = Color.White
            };
            row.Controls.Add(nameLabel);
            if (required)
            {
                row.Controls.Add(new Label()
                {
                    Text = "*",
                    Font = AppFonts.Bold(10f),
                    ForeColor = RequiredColor,
                    AutoSize = true,
                    Location = new Point(nameLabel.PreferredWidth + 3, -1),
                    BackColor = Color.White
                });
            }
            // Null and empty hints are both skipped, so rows such as Full Name get no right-hand
            // hint.
            if (!string.IsNullOrEmpty(rightHint))
            {
                Label hintLabel = new Label()
                {
                    Text = rightHint,
                    Font = AppFonts.Regular(8.5f),
                    ForeColor = HintColor,
                    AutoSize = true,
                    BackColor = Color.White,
                    Anchor = AnchorStyles.Top | AnchorStyles.Right
                };
                row.Controls.Add(hintLabel);
                // Repositions the hint from its laid-out width whenever the row is resized,
                // keeping it flush with the right edge.
                row.Resize += (sender, eventArgs) => hintLabel.Location = new Point(row.Width - hintLabel.Width, 1);
                // Initial position uses PreferredWidth because the label's Width is not final yet;
                // on a 584-wide row a 100-pixel hint starts at x = 484.
                hintLabel.Location = new Point(row.Width - hintLabel.PreferredWidth, 1);
            }
            return row;
        }
        private static Label SubHint(string text, Padding margin)
        {
            return new Label()
            {
                Text = text,
                Font = AppFonts.Regular(8.5f),
                ForeColor = HintColor,
                AutoSize = true,
                MaximumSize = new Size(FieldWidth, 0),
                BackColor = Color.White,
                Margin = margin
            };
        }
        /// <summary>
        /// Gives every input a flat single border and no margin, so the spacing between fields
        /// comes only from the label rows and hints.
        /// </summary>
        private static TextBox MakeInput(int width)
        {
            return new TextBox()
            {
                Width = width,
                Font = AppFonts.Regular(10f),
                BorderStyle = BorderStyle.FixedSingle,
                Margin = Padding.Empty
            };
        }
        private static Button MakeSecondaryButton(string text)
        {
            return new Button()
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = ColorTranslator.FromHtml("#5B6570"),
                Font = AppFonts.SemiBold(9.5f),
                Padding = new Padding(16, 7, 16, 7),
                Margin = new Padding(0, 0, 10, 0),
                Cursor = Cursors.Hand,
                FlatAppearance =
                {
                    BorderColor = ColorTranslator.FromHtml("#C3CCD6"),
                    MouseOverBackColor = ColorTranslator.FromHtml("#F2F8F9")
                }
            };
        }
        private static Button MakePrimaryButton(string text)
        {
            return new Button()
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                BackColor = AppColors.Teal,
                ForeColor = Color.White,
                Font = AppFonts.Bold(9.5f),
                Padding = new Padding(20, 7, 20, 7),
                Margin = Padding.Empty,
                Cursor = Cursors.Hand,
                FlatAppearance =
                {
                    BorderSize = 0,
                    MouseOverBackColor = AppColors.TealDark
                }
            };
        }
        /// <summary>
        /// Copies the stored values into the inputs and leaves the password boxes empty, so an
        /// untouched edit keeps the existing password.
        /// </summary>
        private void PopulateFieldsFromUser(User user)
        {
            _usernameBox.Text = user.Username;
            _fullNameBox.Text = user.FullName;
            // A null role becomes an empty box; on save, a blank box is stored back as null.
            _roleBox.Text = user.Role ?? string.Empty;
            _activeCheckBox.Checked = user.IsActive;
            // The username box of the built-in admin account is made read-only, so the trimmed
            // name saved back is the one already stored.
            if (UserAdminGuard.IsBuiltInAdmin(user))
            {
                _usernameBox.ReadOnly = true;
            }
        }
        /// <summary>
        /// Copies the inputs onto the user, validates, hashes a new password if one was typed, and
        /// stores the result. On validation errors it returns early with the dialog still open.
        /// </summary>
        private void OnSaveClicked()
        {
            // Values are written onto the user before validation because the validator checks the
            // user object itself; in edit mode this is the caller's own instance.
            _user.Username = _usernameBox.Text.Trim();
            _user.FullName = _fullNameBox.Text.Trim();
            // Whitespace-only role text is stored as null, and other text is trimmed: "  " becomes
            // null and " Clerk " becomes "Clerk".
            _user.Role = string.IsNullOrWhiteSpace(_roleBox.Text) ? null : _roleBox.Text.Trim();
            _user.IsActive = _activeCheckBox.Checked;
            // Passwords are read untrimmed, so leading and trailing spaces count as part of the
            // password and of its match with the confirmation.
            string plainPassword = _passwordBox.Text;
            string confirmation = _confirmPasswordBox.Text;
            // The fourth argument is true only when creating a user, which tells the validator
            // whether this is a new account.
            IReadOnlyList<string> validationErrors = UserValidator.Validate(_user, plainPassword, confirmation, !_isEditMode, _userRepository);
            if (validationErrors.Count > 0)
            {
                // All errors are joined into one message, one per line, so the user sees every
                // problem at once.
                MessageBox.Show(
                    this,
                    string.Join(Environment.NewLine, validationErrors),
                    "Please fix the following",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
                return;
            }
            // An empty password leaves the stored hash and salt unchanged, which is how an edit
            // keeps the current password; a new user only gets a hash here.
            if (!string.IsNullOrEmpty(plainPassword))
            {
                (string passwordHash, string salt) = PasswordHasher.HashPassword(plainPassword);
                _user.PasswordHash = passwordHash;
                _user.PasswordSalt = salt;
            }
            if (_isEditMode)
            {
                _userRepository.Update(_user);
            }
            else
            {
                _userRepository.Add(_user);
            }
            // Reached only after a successful add or update, so OK means the user was saved.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
