using System;
using System.Drawing;
using System.Windows.Forms;
using DraneRia.UI.Theme;

namespace DraneRia.UI.Rendering
{
    internal static class ButtonTheme
    {
        /// <summary>
        /// Walk the control tree once the parent handle is created and configure
        /// FlatAppearance hover state on every untouched flat Button. Buttons whose
        /// caller already set MouseOverBackColor are left alone.
        /// </summary>
        public static void InstallRecursively(Control root)
        {
            // A handle that already exists means HandleCreated will not fire again, so walk
            // immediately.
            if (root.IsHandleCreated) WalkAndInstall(root);
            else
            {
                EventHandler? handler = null;
                // The handler unsubscribes itself first, so recreating the handle later does not
                // re-run the walk.
                handler = (_, _) =>
                {
                    root.HandleCreated -= handler;
                    WalkAndInstall(root);
                };
                root.HandleCreated += handler;
            }
        }

        internal static void WalkAndInstall(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                // An unset MouseOverBackColor marks a button nobody styled; this also keeps
                // repeated walks from restyling buttons.
                if (child is Button b &&
                    b.FlatStyle == FlatStyle.Flat &&
                    b.FlatAppearance.MouseOverBackColor == Color.Empty)
                {
                    NormaliseBareSecondary(b);
                    ApplyHover(b);
                }
                // Recursion covers nested containers; every child is visited whether or not it is
                // a button.
                WalkAndInstall(child);
            }
        }

        private static void NormaliseBareSecondary(Button button)
        {
            // Flat buttons that never received a BackColor and whose BorderColor was left
            // unset (Color.Empty, the Control fallback, or Color.Black) are promoted to the
            // canonical secondary style. Buttons whose caller already committed to a
            // distinctive colour are skipped.
            bool bgUnset     = button.BackColor == SystemColors.Control || button.BackColor == Color.Empty;
            bool borderUnset = button.FlatAppearance.BorderColor == Color.Empty
                            || button.FlatAppearance.BorderColor == SystemColors.Control
                            || button.FlatAppearance.BorderColor == Color.Black;
            // Both background and border must look unset; one committed value keeps the button as
            // is.
            if (!bgUnset || !borderUnset) return;

            button.BackColor = AppColors.Surface;
            button.ForeColor = AppColors.Teal;
            button.FlatAppearance.BorderSize  = 1;
            button.FlatAppearance.BorderColor = AppColors.SecondaryButtonBorder;
            // Only the default cursor is replaced, so a caller-chosen cursor survives.
            if (button.Cursor == System.Windows.Forms.Cursors.Default)
                button.Cursor = System.Windows.Forms.Cursors.Hand;
        }

        /// <summary>
        /// Sets FlatAppearance hover/press backfills appropriate for the button's base fill.
        /// Teal-filled primaries take a brand-green tint (TealDark/TealPressed);
        /// white/pale secondaries take a subtle tint (RowHover/Border).
        /// </summary>
        public static void ApplyHover(Button button)
        {
            // Hover shades follow the current BackColor, so call this after the fill is final.
            ApplyHover(button, button.BackColor);
        }

        public static void ApplyHover(Button button, Color fill)
        {
            // Exact colour equality; a fill near but not equal to Teal falls to the secondary
            // branch.
            if (fill == AppColors.Teal)
            {
                // Brand-green primary: hover/press in green tints.
                button.FlatAppearance.MouseOverBackColor = AppColors.TealDark;
                button.FlatAppearance.MouseDownBackColor = AppColors.TealPressed;
            }
            else if (fill == AppColors.UpgradeGreen)
            {
                // Upgrade primary: its own hover/press shades, mirroring the teal pair above.
                button.FlatAppearance.MouseOverBackColor = AppColors.UpgradeGreenHover;
                button.FlatAppearance.MouseDownBackColor = AppColors.UpgradeGreenPressed;
            }
            else
            {
                // White/pale secondary: a light RowHover tint on hover, a touch deeper on press.
                button.FlatAppearance.MouseOverBackColor = AppColors.RowHover;
                button.FlatAppearance.MouseDownBackColor = AppColors.Border;
            }
        }
    }
}
