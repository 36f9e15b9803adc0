using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DraneRia.Core;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;
using DraneRia.Core.Services;
using DraneRia.UI.Controls;
using DraneRia.UI.Services;
using DraneRia.UI.Theme;

namespace DraneRia.UI.Forms
{
    /// <summary>
    /// Sign-in screen: a brand column on the left (mark tile, wordmark and tagline,
    /// statement, three capability lines and a "THIS DEVICE" / "VERSION" footer) and
    /// a flat form column on the right (heading, username and password fields with
    /// a reveal button, "Remember my username" option, message bar, full-width Teal
    /// "Log In" button with an arrow glyph, and a copyright / developer footer).
    /// </summary>
    public sealed class LoginForm : DorrarelDialog
    {
        // ====== Geometry (px at 96 dpi, no DPI scale) ======

        private const int BrandWidth = 352;     // brand column width
        private const int FormWidth = 528;      // form column width
        private const int ClientW = BrandWidth + FormWidth;   // 880
        private const int ClientH = 528;

        // Form column: 44px side padding, content width 440.
        private const int FormPadX = 44;
        private const int FormPadTop = 38;
        // Brand column: 30px side padding, 34px top padding.
        private const int BrandPadX = 30;
        private const int BrandPadTop = 34;
        private const int ContentWidth = 440;   // FormWidth - 2 * FormPadX

        private const string RevealTooltipShow = "Show password";
        private const string RevealTooltipHide = "Hide password";

        private const string RememberedUsernameKey = "RememberedUsername";

        // DWM window attributes for the native caption colors.
        private const int DwmwaCaptionColor = 35;
        private const int DwmwaTextColor = 36;

        // ===== Services / dependencies =====
        private readonly IAuthService _authService;
        private readonly IUserRepository _userRepository;
        private readonly IAppSettingsRepository _appSettingsRepository;
        private readonly LocalizationService _localizationService;

        // ===== Widgets =====
        private TextBox _usernameBox;
        private TextBox _passwordBox;
        private Button _revealButton;
        private CheckBox _rememberCheckBox;
        private Button _loginButton;
        private Panel _messagePanel;
        private Label _messageLabel;
        private bool _passwordRevealed;

        private Color _messageBorderColor = AppColors.NoticeBarBorder;
        private Color _messageGlyphColor = AppColors.NoticeBarText;
        private readonly ToolTip _toolTip = new ToolTip();

        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        public User AuthenticatedUser { get; private set; }

        public LoginForm(
            IAuthService authService,
            IUserRepository userRepository,
            IAppSettingsRepository appSettingsRepository,
            LocalizationService localizationService)
        {
            _authService = authService;
            _userRepository = userRepository;
            _appSettingsRepository = appSettingsRepository;
            _localizationService = localizationService;

            AutoScaleMode = AutoScaleMode.None;
            Font = AppFonts.Regular(9.75f, FontStyle.Regular);
            Text = "DORRAREL — Sign in";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;

            Icon appIcon = AppIcon.Shared;
            if (appIcon != null)
            {
                Icon = appIcon;
                ShowIcon = true;
            }
            else
            {
                ShowIcon = false;
            }

            BackColor = AppColors.Surface;
            ClientSize = new Size(ClientW, ClientH);
            MinimumSize = Size;
            MaximumSize = Size;

            BuildLayout();
            ApplyLoadState();
        }

        private void BuildLayout()
        {
            Control brand = BuildBrandColumn();
            brand.SetBounds(0, 0, BrandWidth, ClientH);
            Control form = BuildFormColumn();
            form.SetBounds(BrandWidth, 0, FormWidth, ClientH);
            Controls.Add(brand);
            Controls.Add(form);
        }

        // ===== Brand column =====

        private Control BuildBrandColumn()
        {
            var column = new Panel { BackColor = AppColors.Midnight };

            var stack = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Midnight,
                Padding = new Padding(BrandPadX, BrandPadTop, BrandPadX, 0)
            };

            var header = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Midnight,
                Margin = Padding.Empty
            };
            header.Controls.Add(new BrandIconTile
            {
                Size = new Size(56, 56),
                Margin = new Padding(0, 0, 14, 0)
            });

            var wordmark = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Midnight,
                Anchor = AnchorStyles.None,
                Margin = Padding.Empty
            };
            wordmark.Controls.Add(new SpacedCapsLabel
            {
                Text = "DORRAREL",
                Font = AppFonts.ExtraBold(18f, FontStyle.Regular),
                LetterSpacingEm = 0.15f,
                ForeColor = Color.White,
                Margin = Padding.Empty
            });
            wordmark.Controls.Add(new SpacedCapsLabel
            {
                Text = "PROTECT. VERIFY. RECOVER.",
                Font = AppFonts.Regular(8f, FontStyle.Regular),
                LetterSpacingEm = 0.13f,
                ForeColor = AppColors.HeaderTaglineSub,
                Margin = new Padding(0, 4, 0, 0)
            });
            header.Controls.Add(wordmark);
            stack.Controls.Add(header);

            stack.Controls.Add(new Label
            {
                Text = "Intelligent backup, data protection and recovery for databases, servers and endpoints.",
                Font = AppFonts.Regular(11.25f, FontStyle.Regular),
                ForeColor = AppColors.LoginBrandStatementText,
                AutoSize = true,
                MaximumSize = new Size(BrandWidth - 2 * BrandPadX, 0),
                BackColor = AppColors.Midnight,
                Margin = new Padding(0, 30, 0, 0)
            });

            var capabilities = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Midnight,
                Margin = new Padding(0, 26, 0, 0)
            };
            capabilities.Controls.Add(CapabilityLine(DrawShieldCheckGlyph, "AES-256 encrypted, verified backup sets", true));
            capabilities.Controls.Add(CapabilityLine(DrawDatabaseGlyph, "MS SQL Server, Oracle, files and mailboxes", false));
            capabilities.Controls.Add(CapabilityLine(DrawClockGlyph, "Scheduled, unattended and point-in-time restore", false));
            stack.Controls.Add(capabilities);

            column.Controls.Add(stack);
            column.Controls.Add(BuildMachineFooter());
            return column;
        }

        private static Control CapabilityLine(Action<Graphics, Rectangle, Color> glyph, string text, bool first)
        {
            var line = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Midnight
            };
            line.Margin = new Padding(0, first ? 0 : 13, 0, 0);

            var icon = new Panel
            {
                Size = new Size(17, 17),
                BackColor = AppColors.Midnight,
                Margin = new Padding(0, 1, 10, 0)
            };
            icon.Paint += (sender, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                glyph(e.Graphics, new Rectangle(0, 0, 17, 17), AppColors.TealLightOnDark);
            };
            line.Controls.Add(icon);

            line.Controls.Add(new Label
            {
                Text = text,
                Font = AppFonts.Regular(9.5f, FontStyle.Regular),
                ForeColor = AppColors.LoginBrandCapabilityText,
                AutoSize = true,
                BackColor = AppColors.Midnight,
                Margin = new Padding(0, 1, 0, 0)
            });
            return line;
        }

        private Control BuildMachineFooter()
        {
            var footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 74,
                BackColor = AppColors.Midnight
            };

            int rightEdge = BrandWidth - BrandPadX;

            void AddCell(string caption, string value, bool right)
            {
                var captionLabel = new Label
                {
                    Text = caption,
                    Font = AppFonts.Regular(8f, FontStyle.Regular),
                    ForeColor = AppColors.LoginBrandFooterLabel,
                    AutoSize = true,
                    BackColor = AppColors.Midnight
                };
                var valueLabel = new Label
                {
                    Text = value,
                    Font = AppFonts.Bold(9.5f, FontStyle.Regular),
                    ForeColor = AppColors.LoginBrandFooterValue,
                    AutoSize = true,
                    BackColor = AppColors.Midnight
                };
                footer.Controls.Add(captionLabel);
                footer.Controls.Add(valueLabel);

                int left = right
                    ? rightEdge - Math.Max(captionLabel.PreferredWidth, valueLabel.PreferredWidth)
                    : BrandPadX;
                captionLabel.Location = new Point(right ? rightEdge - captionLabel.PreferredWidth : left, 12);
                valueLabel.Location = new Point(right ? rightEdge - valueLabel.PreferredWidth : left, 28);
            }

            footer.Controls.Add(new Panel
            {
                Bounds = new Rectangle(BrandPadX, 0, BrandWidth - 2 * BrandPadX, 1),
                BackColor = AppColors.LoginBrandFooterRule
            });
            AddCell("THIS DEVICE", Environment.MachineName, false);
            AddCell("VERSION", ApplicationVersion.Current, true);
            return footer;
        }

        // ===== Form column =====

        private Control BuildFormColumn()
        {
            var column = new Panel { BackColor = AppColors.Surface };

            var stack = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Surface,
                Padding = new Padding(FormPadX, FormPadTop, FormPadX, 0)
            };

            var heading = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Surface,
                Margin = Padding.Empty
            };
            heading.Controls.Add(new Label
            {
                Text = "Sign in",
                Font = AppFonts.Bold(18.75f, FontStyle.Regular),
                ForeColor = AppColors.Ink,
                AutoSize = true,
                BackColor = AppColors.Surface,
                Margin = Padding.Empty
            });
            heading.Controls.Add(new Label
            {
                Text = "Use your Dorrarel administrator credentials to continue.",
                Font = AppFonts.Regular(10f, FontStyle.Regular),
                ForeColor = AppColors.Ink50,
                AutoSize = true,
                BackColor = AppColors.Surface,
                Margin = new Padding(0, 6, 0, 0)
            });
            stack.Controls.Add(heading);

            _usernameBox = new TextBox
            {
                Font = AppFonts.Regular(10.5f, FontStyle.Regular),
                BorderStyle = BorderStyle.FixedSingle,
                TabIndex = 0
            };
            stack.Controls.Add(BuildFieldBlock("USERNAME", _usernameBox, DrawPersonGlyph, null, false, 26));

            _passwordBox = new TextBox
            {
                Font = AppFonts.Regular(10.5f, FontStyle.Regular),
                BorderStyle = BorderStyle.FixedSingle,
                UseSystemPasswordChar = true,
                TabIndex = 1
            };

            _revealButton = new Button
            {
                Size = new Size(30, 24),
                FlatStyle = FlatStyle.Flat,
                BackColor = AppColors.Surface,
                TabStop = true,
                TabIndex = 2,
                Cursor = Cursors.Hand
            };
            _revealButton.FlatAppearance.BorderSize = 0;
            _revealButton.FlatAppearance.MouseOverBackColor = AppColors.Surface;
            _revealButton.FlatAppearance.MouseDownBackColor = AppColors.Surface;
            _revealButton.Paint += (sender, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                bool hovered = _revealButton.ClientRectangle.Contains(_revealButton.PointToClient(Cursor.Position));
                Color color = _revealButton.Focused
                    ? AppColors.Teal
                    : hovered ? AppColors.LoginEyeHover : AppColors.LoginInputGlyph;
                DrawEyeGlyph(
                    e.Graphics,
                    new Rectangle((_revealButton.Width - 17) / 2, (_revealButton.Height - 17) / 2, 17, 17),
                    color,
                    _passwordRevealed);
            };
            _revealButton.MouseEnter += (sender, e) => _revealButton.Invalidate();
            _revealButton.MouseLeave += (sender, e) => _revealButton.Invalidate();
            _revealButton.GotFocus += (sender, e) => _revealButton.Invalidate();
            _revealButton.LostFocus += (sender, e) => _revealButton.Invalidate();
            _revealButton.Click += (sender, e) => TogglePasswordReveal();
            _toolTip.SetToolTip(_revealButton, RevealTooltipShow);

            stack.Controls.Add(BuildFieldBlock("PASSWORD", _passwordBox, DrawPadlockGlyph, _revealButton, true, 16));

            _rememberCheckBox = new CheckBox
            {
                Text = "Remember my username on " + Environment.MachineName,
                Font = AppFonts.Regular(9.75f, FontStyle.Regular),
                ForeColor = AppColors.Ink70,
                BackColor = AppColors.Surface,
                AutoSize = true,
                FlatStyle = FlatStyle.Flat,
                TabIndex = 4,
                Margin = new Padding(0, 16, 0, 0)
            };
            stack.Controls.Add(_rememberCheckBox);

            _messagePanel = new Panel
            {
                Width = ContentWidth,
                Height = 40,
                BackColor = AppColors.TealTint,
                Visible = false,
                Margin = new Padding(0, 16, 0, 0)
            };
            _messagePanel.Paint += (sender, e) =>
            {
                using (var border = new Pen(_messageBorderColor))
                {
                    e.Graphics.DrawRectangle(border, 0, 0, _messagePanel.Width - 1, _messagePanel.Height - 1);
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    DrawInfoGlyph(e.Graphics, new Rectangle(13, 12, 15, 15), _messageGlyphColor);
                }
            };
            _messageLabel = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(391, 0),
                Location = new Point(36, 11),
                Font = AppFonts.Regular(9.5f, FontStyle.Regular),
                ForeColor = AppColors.NoticeBarText,
                BackColor = AppColors.TealTint
            };
            _messagePanel.Controls.Add(_messageLabel);
            stack.Controls.Add(_messagePanel);

            _loginButton = new Button
            {
                Text = _localizationService.Get("Btn.LogIn", "Log In"),
                Size = new Size(ContentWidth, 46),
                FlatStyle = FlatStyle.Flat,
                BackColor = AppColors.Teal,
                ForeColor = Color.White,
                Font = AppFonts.Bold(10.5f, FontStyle.Regular),
                TextAlign = ContentAlignment.MiddleCenter,
                Cursor = Cursors.Hand,
                TabIndex = 5,
                Margin = new Padding(0, 16, 0, 0)
            };
            _loginButton.FlatAppearance.BorderSize = 0;
            _loginButton.FlatAppearance.MouseOverBackColor = AppColors.TealDark;
            _loginButton.FlatAppearance.MouseDownBackColor = AppColors.TealPressed;
            _loginButton.Paint += (sender, e) =>
            {
                int textWidth = TextRenderer.MeasureText(e.Graphics, _loginButton.Text, _loginButton.Font).Width;
                int arrowX = (_loginButton.Width + textWidth) / 2 + 9;
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                DrawArrowGlyph(e.Graphics, new Rectangle(arrowX, (_loginButton.Height - 14) / 2, 16, 14), Color.White);
            };
            _loginButton.Click += (sender, e) => OnLoginClicked();
            stack.Controls.Add(_loginButton);
            AcceptButton = _loginButton;

            column.Controls.Add(stack);
            column.Controls.Add(BuildColumnFooter());
            return column;
        }

        private Control BuildFieldBlock(
            string labelText,
            TextBox box,
            Action<Graphics, Rectangle, Color> glyph,
            Control trailing,
            bool forgotLink,
            int topGap)
        {
            var block = new Panel
            {
                Width = ContentWidth,
                Height = 65,
                BackColor = AppColors.Surface,
                Margin = new Padding(0, topGap, 0, 0)
            };
            block.Controls.Add(new Label
            {
                Text = labelText,
                Font = AppFonts.SemiBold(9f, FontStyle.Regular),
                ForeColor = AppColors.LoginFieldLabel,
                AutoSize = true,
                BackColor = AppColors.Surface,
                Location = new Point(0, 1)
            });

            if (forgotLink)
            {
                var link = new LinkLabel
                {
                    Text = "Forgot password?",
                    Font = AppFonts.SemiBold(9f, FontStyle.Regular),
                    LinkColor = AppColors.Teal,
                    ActiveLinkColor = AppColors.TealDark,
                    LinkBehavior = LinkBehavior.HoverUnderline,
                    AutoSize = true,
                    TabIndex = 3,
                    BackColor = AppColors.Surface
                };
                link.LinkClicked += (sender, e) =>
                {
                    MessageBox.Show(
                        this,
                        "Contact your Dorrarel administrator to reset your password.",
                        "Forgot password",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Asterisk);
                };
                block.Controls.Add(link);
                link.Location = new Point(ContentWidth - link.PreferredWidth, 0);
            }

            int inputTop = 25;
            box.Width = 414 - (trailing == null ? 0 : 34);
            box.Location = new Point(26, inputTop + Math.Max(0, (40 - box.PreferredHeight) / 2));
            block.Controls.Add(box);

            block.Paint += (sender, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                Color color = box.Focused ? AppColors.Teal : AppColors.LoginInputGlyph;
                glyph(e.Graphics, new Rectangle(2, inputTop + 12, 16, 16), color);
            };
            box.GotFocus += (sender, e) => block.Invalidate();
            box.LostFocus += (sender, e) => block.Invalidate();
            box.Enter += (sender, e) => block.Invalidate();
            box.Leave += (sender, e) => block.Invalidate();

            if (trailing != null)
            {
                trailing.Location = new Point(ContentWidth - trailing.Width, inputTop + (40 - trailing.Height) / 2);
                block.Controls.Add(trailing);
            }
            return block;
        }

        private Control BuildColumnFooter()
        {
            var footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 52,
                BackColor = AppColors.Surface
            };
            footer.Controls.Add(new Panel
            {
                Bounds = new Rectangle(FormPadX, 0, ContentWidth, 1),
                BackColor = AppColors.NavHover
            });

            var left = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Surface,
                Location = new Point(FormPadX, 16)
            };
            left.Controls.Add(new Label
            {
                Text = AppInfo.CopyrightDisplay + " · ",
                Font = AppFonts.Regular(8.5f, FontStyle.Regular),
                ForeColor = AppColors.Ink50,
                AutoSize = true,
                BackColor = AppColors.Surface,
                Margin = Padding.Empty
            });
            var siteLink = new LinkLabel
            {
                Text = "Dorrarel.example",
                Font = AppFonts.SemiBold(8.5f, FontStyle.Regular),
                LinkColor = AppColors.Teal,
                ActiveLinkColor = AppColors.TealDark,
                LinkBehavior = LinkBehavior.HoverUnderline,
                AutoSize = true,
                BackColor = AppColors.Surface,
                Margin = Padding.Empty
            };
            siteLink.LinkClicked += (sender, e) => OpenUrl("https://dorrarel.example");
            left.Controls.Add(siteLink);
            footer.Controls.Add(left);

            var right = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Surface
            };
            var developedBy = new Label
            {
                Text = "Developed by ",
                Font = AppFonts.Regular(8.5f, FontStyle.Regular),
                ForeColor = AppColors.Ink50,
                AutoSize = true,
                BackColor = AppColors.Surface,
                Margin = Padding.Empty
            };
            var developer = new Label
            {
                Text = "Teltalix Solutions Global",
                Font = AppFonts.SemiBold(8.5f, FontStyle.Regular),
                ForeColor = AppColors.LoginFieldLabel,
                AutoSize = true,
                BackColor = AppColors.Surface,
                Margin = Padding.Empty
            };
            right.Controls.Add(developedBy);
            right.Controls.Add(developer);
            footer.Controls.Add(right);
            right.Location = new Point(FormPadX + ContentWidth - (developedBy.PreferredWidth + developer.PreferredWidth), 16);
            return footer;
        }

        // ===== State / behavior =====

        private void ApplyLoadState()
        {
            bool showGuidance = ShouldShowDefaultAdminGuidance();
            string stored = _appSettingsRepository.Get(RememberedUsernameKey);
            string remembered = string.IsNullOrWhiteSpace(stored) ? null : stored.Trim();

            if (showGuidance)
            {
                _usernameBox.Text = "admin";
                _rememberCheckBox.Checked = string.Equals(remembered, "admin", StringComparison.Ordinal);
                ShowInfoMessage("Default username is admin with no password. You can change this or create new users and passwords after signing in.");
                return;
            }

            if (remembered != null)
            {
                _usernameBox.Text = remembered;
                _rememberCheckBox.Checked = true;
            }
        }

        private bool ShouldShowDefaultAdminGuidance()
        {
            try
            {
                return DefaultAdminAccount.IsUnconfigured(_userRepository.GetAll());
            }
            catch (Exception)
            {
                return false;
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            TryTintNativeCaption(Handle);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Activate();
            if (string.IsNullOrEmpty(_usernameBox.Text))
            {
                _usernameBox.Focus();
                return;
            }
            _passwordBox.Focus();
        }

        private void OnLoginClicked()
        {
            string username = _usernameBox.Text.Trim();
            User user = _authService.Authenticate(username, _passwordBox.Text);
            if (user == null)
            {
                ShowErrorMessage("Invalid username or password.");
                _passwordBox.Clear();
                _passwordBox.Focus();
                return;
            }

            _appSettingsRepository.Set(RememberedUsernameKey, _rememberCheckBox.Checked ? username : string.Empty);
            AuthenticatedUser = user;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void TogglePasswordReveal()
        {
            _passwordRevealed = !_passwordRevealed;
            _passwordBox.UseSystemPasswordChar = !_passwordRevealed;
            _toolTip.SetToolTip(_revealButton, _passwordRevealed
                ? RevealTooltipHide
                : RevealTooltipShow);
            _revealButton.Invalidate();
        }

        private void ShowInfoMessage(string text)
        {
            _messagePanel.BackColor = AppColors.TealTint;
            _messageLabel.BackColor = AppColors.TealTint;
            _messageBorderColor = AppColors.NoticeBarBorder;
            _messageGlyphColor = AppColors.NoticeBarText;
            _messageLabel.Font = AppFonts.Regular(9.5f, FontStyle.Regular);
            _messageLabel.ForeColor = AppColors.NoticeBarText;
            _messageLabel.Text = text;
            SizeMessagePanelToContent();
            _messagePanel.Visible = true;
            _messagePanel.Invalidate();
        }

        private void ShowErrorMessage(string text)
        {
            _messagePanel.BackColor = AppColors.StatusFailedBackground;
            _messageLabel.BackColor = AppColors.StatusFailedBackground;
            _messageBorderColor = AppColors.LoginErrorBorder;
            _messageGlyphColor = AppColors.StatusFailedText;
            _messageLabel.Font = AppFonts.SemiBold(9.5f, FontStyle.Regular);
            _messageLabel.ForeColor = AppColors.LoginErrorTextStrong;
            _messageLabel.Text = text;
            SizeMessagePanelToContent();
            _messagePanel.Visible = true;
            _messagePanel.Invalidate();
        }

        private void SizeMessagePanelToContent()
        {
            _messagePanel.Height = Math.Max(40, _messageLabel.Location.Y + _messageLabel.PreferredHeight + 11);
        }

        private static void OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
            {
            }
        }

        private static void TryTintNativeCaption(IntPtr handle)
        {
            try
            {
                int captionColor = ColorRef(AppColors.TitleBarBackground);
                int textColor = ColorRef(AppColors.TitleBarText);
                DwmSetWindowAttribute(handle, DwmwaCaptionColor, ref captionColor, 4);
                DwmSetWindowAttribute(handle, DwmwaTextColor, ref textColor, 4);
            }
            catch (Exception)
            {
            }
        }

        private static int ColorRef(Color c)
        {
            return c.R | (c.G << 8) | (c.B << 16);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _toolTip.Dispose();
            }
            base.Dispose(disposing);
        }

        // ===== Glyphs =====

        private static void DrawShieldCheckGlyph(Graphics g, Rectangle r, Color color)
        {
            using (var pen = new Pen(color, 1.6f)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            })
            {
                int w = r.Width;
                using (var path = new GraphicsPath())
                {
                    path.AddLine(r.Left + w * 0.5f, r.Top + 1, r.Right - 2, r.Top + w * 0.22f);
                    path.AddLine(r.Right - 2, r.Top + w * 0.22f, r.Right - 2, r.Top + w * 0.5f);
                    path.AddBezier(
                        r.Right - 2, r.Top + w * 0.5f,
                        r.Right - 2, r.Bottom - w * 0.2f,
                        r.Left + w * 0.5f, r.Bottom,
                        r.Left + w * 0.5f, r.Bottom);
                    path.AddBezier(
                        r.Left + w * 0.5f, r.Bottom,
                        r.Left + w * 0.5f, r.Bottom,
                        r.Left + 2, r.Bottom - w * 0.2f,
                        r.Left + 2, r.Top + w * 0.5f);
                    path.AddLine(r.Left + 2, r.Top + w * 0.5f, r.Left + 2, r.Top + w * 0.22f);
                    path.CloseFigure();
                    g.DrawPath(pen, path);
                }
                g.DrawLines(pen, new[]
                {
                    new PointF(r.Left + w * 0.32f, r.Top + w * 0.5f),
                    new PointF(r.Left + w * 0.45f, r.Top + w * 0.63f),
                    new PointF(r.Left + w * 0.68f, r.Top + w * 0.36f)
                });
            }
        }

        private static void DrawDatabaseGlyph(Graphics g, Rectangle r, Color color)
        {
            using (var pen = new Pen(color, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                var top = new RectangleF(r.Left + 1, r.Top + 1, r.Width - 2, r.Height * 0.32f);
                g.DrawEllipse(pen, top);
                g.DrawLine(pen, r.Left + 1, r.Top + 1 + top.Height / 2f, r.Left + 1, r.Bottom - top.Height / 2f);
                g.DrawLine(pen, r.Right - 1, r.Top + 1 + top.Height / 2f, r.Right - 1, r.Bottom - top.Height / 2f);
                g.DrawArc(pen, r.Left + 1, r.Top + r.Height * 0.33f, r.Width - 2, top.Height, 0f, 180f);
                g.DrawArc(pen, r.Left + 1, r.Bottom - top.Height - 1f, r.Width - 2, top.Height, 0f, 180f);
            }
        }

        private static void DrawClockGlyph(Graphics g, Rectangle r, Color color)
        {
            using (var pen = new Pen(color, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                g.DrawEllipse(pen, r.Left + 1, r.Top + 1, r.Width - 2, r.Height - 2);
                float cx = r.Left + r.Width / 2f;
                float cy = r.Top + r.Height / 2f;
                g.DrawLine(pen, cx, cy, cx, cy - r.Height * 0.27f);
                g.DrawLine(pen, cx, cy, cx + r.Width * 0.2f, cy + r.Height * 0.08f);
            }
        }

        private static void DrawPersonGlyph(Graphics g, Rectangle r, Color color)
        {
            using (var pen = new Pen(color, 1.7f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                float head = r.Width * 0.42f;
                g.DrawEllipse(pen, r.Left + (r.Width - head) / 2f, r.Top + 1, head, head);
                g.DrawArc(pen, r.Left + 1, r.Top + r.Height * 0.55f, r.Width - 2, r.Height * 0.9f, 200f, 140f);
            }
        }

        private static void DrawPadlockGlyph(Graphics g, Rectangle r, Color color)
        {
            using (var pen = new Pen(color, 1.7f)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            })
            {
                float bodyTop = r.Top + r.Height * 0.42f;
                g.DrawArc(pen, r.Left + r.Width * 0.22f, r.Top + 1, r.Width * 0.56f, r.Height * 0.6f, 180f, 180f);
                using (GraphicsPath body = GraphicsPathRounded(
                    new RectangleF(r.Left + r.Width * 0.12f, bodyTop, r.Width * 0.76f, r.Height * 0.5f), 2f))
                {
                    g.DrawPath(pen, body);
                }
            }
        }

        private static void DrawEyeGlyph(Graphics g, Rectangle r, Color color, bool revealed)
        {
            using (var pen = new Pen(color, 1.7f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                float cx = r.Left + r.Width / 2f;
                float cy = r.Top + r.Height / 2f;
                using (var path = new GraphicsPath())
                {
                    path.AddBezier(r.Left + 1, cy, cx, r.Top + 2, cx, r.Top + 2, r.Right - 1, cy);
                    path.AddBezier(r.Right - 1, cy, cx, r.Bottom - 2, cx, r.Bottom - 2, r.Left + 1, cy);
                    g.DrawPath(pen, path);
                    g.DrawEllipse(pen, cx - 2.2f, cy - 2.2f, 4.4f, 4.4f);
                    if (revealed)
                    {
                        g.DrawLine(pen, r.Left + 1, r.Bottom - 1, r.Right - 1, r.Top + 1);
                    }
                }
            }
        }

        private static void DrawArrowGlyph(Graphics g, Rectangle r, Color color)
        {
            using (var pen = new Pen(color, 2.1f)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            })
            {
                float cy = r.Top + r.Height / 2f;
                g.DrawLine(pen, r.Left, cy, r.Right - 1, cy);
                g.DrawLine(pen, r.Right - 5, cy - 4f, r.Right - 1, cy);
                g.DrawLine(pen, r.Right - 5, cy + 4f, r.Right - 1, cy);
            }
        }

        private static void DrawInfoGlyph(Graphics g, Rectangle r, Color color)
        {
            using (var pen = new Pen(color, 1.7f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                g.DrawEllipse(pen, r.Left + 1, r.Top + 1, r.Width - 2, r.Height - 2);
                float cx = r.Left + r.Width / 2f;
                g.DrawLine(pen, cx, r.Top + r.Height * 0.44f, cx, r.Bottom - r.Height * 0.24f);
                using (var brush = new SolidBrush(color))
                {
                    g.FillEllipse(brush, cx - 0.9f, r.Top + r.Height * 0.24f, 1.8f, 1.8f);
                }
            }
        }

        private static GraphicsPath GraphicsPathRounded(RectangleF r, float radius)
        {
            float d = radius * 2f;
            var path = new GraphicsPath();
            path.AddArc(r.Left, r.Top, d, d, 180f, 90f);
            path.AddArc(r.Right - d, r.Top, d, d, 270f, 90f);
            path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
            path.AddArc(r.Left, r.Bottom - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }
    }
}
