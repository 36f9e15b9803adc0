/*
 * Builds a fixed-size about box from two parts: a dark header strip, and a single column holding
 * text labels, a read-only licence box and two buttons. The licence text is read once, in the
 * constructor. It comes from an embedded resource, or else from a file beside the executable, or
 * else a fallback sentence is shown. The "Open licence file" button only looks for the file on
 * disk. If the text came from the resource and the file is missing, the button shows a message
 * instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using DraneRia.UI.Controls;
using DraneRia.UI.Services;
using DraneRia.UI.Theme;

namespace DraneRia.UI.Forms
{
    /// <summary>
    /// "About DORRAREL" — product, version, company, third-party attribution and the
    /// Public Sans Open Font License, with a link to the OFL file.
    /// </summary>
    internal sealed class AboutDialog : DorrarelDialog
    {
        /// <summary>
        /// Manifest resource name; if no embedded resource has exactly this name,
        /// GetManifestResourceStream returns null and reading moves on to the disk file.
        /// </summary>
        private const string OflResourceName = "DraneRia.UI.Assets.fonts.PublicSans-OFL.txt";
        /// <summary>
        /// File looked for in AppContext.BaseDirectory, both as the read fallback and as the target
        /// of the open button.
        /// </summary>
        private const string OflFileName = "PublicSans-OFL.txt";

        public AboutDialog()
        {
            Text = "About DORRAREL";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            ClientSize = new System.Drawing.Size(620, 560);
            BackColor = AppColors.Workspace;
            Font = AppFonts.Regular(9.5f);

            // The header has a fixed 84 px height, and its children use absolute locations, so
            // moving one label means changing its Point by hand.
            Panel header = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = AppColors.Midnight };
            header.Controls.Add(new BrandIconTile { Size = new System.Drawing.Size(44, 44), Location = new System.Drawing.Point(24, 20) });
            header.Controls.Add(new SpacedCapsLabel { Text = "DORRAREL", Font = AppFonts.ExtraBold(15f), LetterSpacingEm = 0.15f, ForeColor = System.Drawing.Color.White, Location = new System.Drawing.Point(80, 22) });
            header.Controls.Add(new Label { Text = "PROTECT. VERIFY. RECOVER.", Font = AppFonts.Regular(8.25f), ForeColor = AppColors.HeaderTaglineSub, AutoSize = true, BackColor = System.Drawing.Color.Transparent, Location = new System.Drawing.Point(82, 48) });

            // A top-down flow with wrapping off keeps every child in one column, in the order it
            // is added.
            FlowLayoutPanel body = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(24, 20, 24, 16),
                BackColor = AppColors.Workspace
            };

            // The last two numbers are the top and bottom margins; the larger bottom values (16,
            // 6, 8) make the gaps between groups of lines.
            body.Controls.Add(TextLabel("Version " + ApplicationVersion.Current, AppFonts.Bold(11.5f), AppColors.Ink, 0, 2));
            body.Controls.Add(TextLabel("Developed by Teltalix Solutions Global", AppFonts.Regular(9.5f), AppColors.Ink70, 0, 2));
            body.Controls.Add(TextLabel("backup-tool.example  ·  www.software-vendor.example", AppFonts.Regular(9.5f), AppColors.Ink50, 0, 16));
            body.Controls.Add(TextLabel("THIRD-PARTY COMPONENTS", AppFonts.Bold(8f), AppColors.Ink35, 0, 6));
            // A wrap width of 560 keeps this long label inside the 572 px left by the 620 px
            // client width minus the body's 24 px padding on each side.
            body.Controls.Add(TextLabel("Public Sans — © The Public Sans Project Authors (https://github.com/uswds/public-sans). Bundled with this application and used under the SIL Open Font License, Version 1.1. The full licence text is below.", AppFonts.Regular(9f), AppColors.Ink70, 0, 8, wrapWidth: 560));

            TextBox oflBox = new TextBox
            {
                Text = ReadOflText(),
                Multiline = true,
                ReadOnly = true,
                WordWrap = true,
                ScrollBars = ScrollBars.Vertical,
                Width = 560,
                Height = 250,
                BackColor = AppColors.Surface,
                ForeColor = AppColors.Ink70,
                Font = AppFonts.Regular(8.5f),
                Margin = new Padding(0, 0, 0, 10)
            };
            // Moving the caret to the start on focus stops the whole licence text showing as
            // highlighted when the box is tabbed into.
            oflBox.GotFocus += (_, _) => { oflBox.Select(0, 0); };
            body.Controls.Add(oflBox);

            FlowLayoutPanel actions = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false };
            Button openFileButton = SecondaryButton("Open licence file");
            openFileButton.Click += (_, _) => OpenOflFile();
            Button closeButton = SecondaryButton("Close");
            closeButton.Click += (_, _) => Close();
            actions.Controls.Add(openFileButton);
            actions.Controls.Add(closeButton);
            body.Controls.Add(actions);

            // The body is added before the header because WinForms docks controls in reverse order
            // of adding: the header takes the top edge first, and the Fill body gets only the
            // space below it.
            Controls.Add(body);
            Controls.Add(header);

            // Enter closes the dialog.
            AcceptButton = closeButton;
        }

        /// <summary>
        /// Builds an auto-sized, transparent label with vertical margins only; a positive wrapWidth
        /// sets MaximumSize with height 0 (no height limit), so AutoSize wraps the text onto more
        /// lines instead of growing wider.
        /// </summary>
        private static Label TextLabel(string text, System.Drawing.Font font, System.Drawing.Color color, int topMargin, int bottomMargin, int wrapWidth = 0)
        {
            Label label = new Label
            {
                Text = text,
                Font = font,
                ForeColor = color,
                AutoSize = true,
                BackColor = System.Drawing.Color.Transparent,
                Margin = new Padding(0, topMargin, 0, bottomMargin)
            };
            if (wrapWidth > 0)
            {
                label.MaximumSize = new System.Drawing.Size(wrapWidth, 0);
            }
            return label;
        }

        /// <summary>
        /// Flat button whose width follows its text; the 8 px right margin spaces the buttons
        /// within the action row.
        /// </summary>
        private static Button SecondaryButton(string text)
        {
            return new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(14, 6, 14, 6),
                Margin = new Padding(0, 0, 8, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = AppColors.Surface,
                ForeColor = AppColors.Teal,
                Font = AppFonts.Bold(9.5f),
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderColor = AppColors.SecondaryButtonBorder }
            };
        }

        /// <summary>
        /// Either source's text comes back with CRLF line endings; for example "a\nb" and "a\r\nb"
        /// both become "a\r\nb", because the first Replace folds CRLF to LF so the second cannot
        /// double it.
        /// </summary>
        private static string ReadOflText()
        {
            string raw = TryReadOflRaw();
            if (raw != null)
            {
                // Normalise line breaks so the TextBox shows the licence text as-is.
                return raw.Replace("\r\n", "\n").Replace("\n", "\r\n");
            }
            return "The Public Sans licence text could not be loaded. It is included with the application as 'PublicSans-OFL.txt'.";
        }

        /// <summary>
        /// Returns null when neither the resource nor the disk file gave any text; exceptions from
        /// either attempt are swallowed, so a failed resource read still tries the disk.
        /// </summary>
        private static string TryReadOflRaw()
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(OflResourceName))
                {
                    // A null stream means no resource by that name, and the method goes on to the
                    // disk lookup.
                    if (stream != null)
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Fall through to the loose file.
            }

            try
            {
                string diskPath = Path.Combine(AppContext.BaseDirectory, OflFileName);
                if (File.Exists(diskPath))
                {
                    return File.ReadAllText(diskPath);
                }
            }
            catch (Exception)
            {
                // Nothing more to try.
            }

            return null;
        }

        /// <summary>
        /// Opens the on-disk licence with the shell's default program; a missing file and a failed
        /// start both end in the information message.
        /// </summary>
        private void OpenOflFile()
        {
            string path = Path.Combine(AppContext.BaseDirectory, OflFileName);
            try
            {
                if (File.Exists(path))
                {
                    // Opening a document path needs UseShellExecute set to true; on .NET Core and
                    // later it defaults to false.
                    System.Diagnostics.Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                    return;
                }
            }
            catch (Exception)
            {
                // Fall through to the message below.
            }

            MessageBox.Show(this,
                "The licence file 'PublicSans-OFL.txt' was not found next to the application. Its full text is shown in this dialog.",
                "About DORRAREL", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
