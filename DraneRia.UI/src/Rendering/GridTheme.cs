using System.Drawing;
using System.Windows.Forms;
using DraneRia.UI.Theme;

namespace DraneRia.UI.Rendering
{
    internal static class GridTheme
    {
        public static void Apply(DataGridView grid)
        {
            // Selection: light brand-green tint background + dark text.
            grid.DefaultCellStyle.SelectionBackColor = AppColors.TealTint;
            // Selected rows take these colours from the default style, so the per-row hover tint
            // below never shows on them.
            grid.DefaultCellStyle.SelectionForeColor = AppColors.Ink70;
            // Windows draws a cell style without a font in the grid's font; Mono throws instead.
            grid.DefaultCellStyle.Font ??= grid.Font;

            // Subtle full-row hover tint — independent of selection, so the user sees a
            // light wash when the pointer lingers over a non-selected row.
            new RowHoverTracker(grid);
        }

        /// <summary>
        /// Lightweight hover tracker that paints every cell of the pointed row with
        /// <see cref="AppColors.RowHover"/>. It is kept alive by the grid's event
        /// subscriptions, so it is collected together with the grid.
        /// </summary>
        private sealed class RowHoverTracker
        {
            private readonly DataGridView _grid;
            /// <summary>
            /// -1 means no row is tinted.
            /// </summary>
            private int _hoveredRow = -1;

            public RowHoverTracker(DataGridView grid)
            {
                _grid = grid;

                grid.CellMouseEnter += OnCellMouseEnter;
                grid.CellMouseLeave += OnCellMouseLeave;
                grid.MouseLeave += (_, _) => ClearHover();
                // Adding, removing or rebinding rows shifts indexes, so the stored index is
                // forgotten rather than cleared on a row that may now be different.
                grid.RowsRemoved += (_, _) => _hoveredRow = -1;
                grid.RowsAdded += (_, _) => _hoveredRow = -1;
                grid.DataBindingComplete += (_, _) => _hoveredRow = -1;
            }

            private void OnCellMouseEnter(object? sender, DataGridViewCellEventArgs e)
            {
                // Header row (-1) is ignored, and re-entering another cell of the same row does
                // nothing.
                if (e.RowIndex < 0 || e.RowIndex == _hoveredRow) return;
                // The previous row's tint is cleared before recording the new one, so at most one
                // row is tinted.
                ClearHover();
                _hoveredRow = e.RowIndex;
                // Only repaint rows that are not currently selected — the selection tint
                // already owns the surface for selected rows.
                if (_hoveredRow < _grid.Rows.Count && !_grid.Rows[_hoveredRow].Selected)
                    _grid.Rows[_hoveredRow].DefaultCellStyle.BackColor = AppColors.RowHover;
            }

            private void OnCellMouseLeave(object? sender, DataGridViewCellEventArgs e)
            {
                // Leaving a cell fires before entering the next; the enter handler retints if the
                // pointer stays in the row.
                if (e.RowIndex >= 0 && e.RowIndex == _hoveredRow) ClearHover();
            }

            private void ClearHover()
            {
                // The bounds check covers rows deleted since the tint was set.
                if (_hoveredRow >= 0 && _hoveredRow < _grid.Rows.Count)
                    _grid.Rows[_hoveredRow].DefaultCellStyle.BackColor = Color.Empty;
                _hoveredRow = -1;
            }
        }
    }
}
