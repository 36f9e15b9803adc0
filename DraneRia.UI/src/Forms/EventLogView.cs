/*
 * Builds a filterable, paged event-log screen: a header with a summary line and CSV export, a
 * filter card, event-type tabs with counts, a custom-painted grid and a pager. Every filter, tab,
 * page-size and pager action ends in Reload, which builds an EventLogListQuery from the controls
 * and the current page. It asks IEventLogListService first for per-type counts, which drive the
 * tabs and summary, and then for one page of rows. The grid painters and the click handler share
 * two row-indexed dictionaries that PopulateGrid resets, so a 'View Full Log' link can be
 * hit-tested and opened.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;
using DraneRia.Core.Services;
using DraneRia.UI.Rendering;
using DraneRia.UI.Services;
using DraneRia.UI.Theme;

namespace DraneRia.UI.Forms
{
    /// <summary>
    /// A control that fills its host and owns its whole layout; the constructor wires everything
    /// and runs the first load, so no setup call is needed after it is created.
    /// </summary>
    public sealed class EventLogView : UserControl
    {
        // Sentinel value for the combo boxes' "no restriction" entry (Job, Event Type, Operation).
        private const string AllOption = "All";
        /// <summary>
        /// Restored on every successful Reload, because the catch block in Reload puts an error
        /// message into the same label.
        /// </summary>
        private const string EmptyStateDefaultText = "No events match the current filters.";

        /// <summary>
        /// These strings are the keys of _tabButtons, which UpdateTabs indexes by name, and they
        /// match the event-type combo items, so a tab click can select its combo entry directly;
        /// the first entry equals AllOption.
        /// </summary>
        private static readonly string[] TabEventTypes = { "All", "Successful", "Warning", "Error", "Other" };

        /// <summary>
        /// Keeps the layout from collapsing on short windows; the AutoScroll wrapper then scrolls
        /// instead of clipping.
        /// </summary>
        private const int RootMinHeight = 470;
        private readonly IEventLogRepository _eventLogRepository;
        private readonly IEventLogListService _eventLogListService;
        private readonly IJobRepository _jobRepository;
        private readonly IAppSettingsRepository _appSettingsRepository;
        private readonly Core.Services.LocalizationService _localizationService;

        /// <summary>
        /// Starting row height from the row template; AllCells row auto-sizing grows rows beyond it
        /// when wrapped text needs more room.
        /// </summary>
        private const int RowBaseHeight = 44;
        private const int NoColumnWidth = 68;
        private const int DateTimeColumnWidth = 128;
        private const int OperationColumnWidth = 104;
        private const int EventTypeColumnWidth = 118;

        private readonly TableLayoutPanel _root;
        private Label _summaryLabel;
        private Button _exportCsvButton;
        private ComboBox _jobsCombo;
        private ComboBox _eventTypeCombo;
        private ComboBox _operationTypeCombo;
        private DateTimePicker _startDatePicker;
        private DateTimePicker _endDatePicker;
        private readonly FlowLayoutPanel _tabControl;
        private readonly ComboBox _pageSizeCombo;
        private readonly DataGridView _grid;
        private readonly Label _emptyStateLabel;
        private Label _loadingLabel;
        private readonly Label _showingLabel;
        private readonly Button _previousButton;
        private readonly Button _nextButton;
        /// <summary>
        /// Maps the titles shown in the jobs combo back to job ids; replaced wholesale by
        /// RefreshJobsList.
        /// </summary>
        private Dictionary<string, int> _jobIdsByTitle = new Dictionary<string, int>();
        /// <summary>
        /// Filled once by BuildTabControl, so any key read in UpdateTabs must come from
        /// TabEventTypes.
        /// </summary>
        private readonly Dictionary<string, Button> _tabButtons = new Dictionary<string, Button>();
        /// <summary>
        /// The EventType of the last query Reload built, null for "All"; UpdateTabs reads it to
        /// highlight the matching tab.
        /// </summary>
        private string _activeEventType;
        /// <summary>
        /// One-based; Previous keeps it at 1 or above, and Reload replaces it with the page number
        /// the service returns.
        /// </summary>
        private int _currentPage = 1;

        // Row index -> detail log path, recorded in PopulateGrid for rows whose
        // Event Details end with a clickable 'View Full Log' link.
        private readonly Dictionary<int, string> _syncLogPathByRow = new Dictionary<int, string>();

        // Row index -> link rectangle in cell-relative coordinates, recorded by the
        // EventDetails cell painter and consumed by the grid's CellMouseClick hit test.
        private readonly Dictionary<int, Rectangle> _syncLogLinkRectByRow = new Dictionary<int, Rectangle>();
        private const string SyncLogLinkText = "View Full Log";

        public EventLogView(
            IEventLogRepository eventLogRepository,
            IEventLogListService eventLogListService,
            IJobRepository jobRepository,
            IAppSettingsRepository appSettingsRepository,
            Core.Services.LocalizationService localizationService)
        {
            _eventLogRepository = eventLogRepository;
            _eventLogListService = eventLogListService;
            _jobRepository = jobRepository;
            _appSettingsRepository = appSettingsRepository;
            _localizationService = localizationService;

            // Workspace colour is repeated on every panel below so nothing shows a different
            // background between sections.
            Dock = DockStyle.Fill;
            BackColor = AppColors.Workspace;

            _root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                BackColor = AppColors.Workspace,
                MinimumSize = new Size(0, RootMinHeight)
            };
            // Five rows: fixed header, auto-sized filter card, fixed toolbar, a percent row that
            // takes all leftover height for the grid, and a fixed pager.
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));   // header
            _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));       // filter card auto-grows when its controls wrap
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));   // tabs and show-N selector
            _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));   // grid
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));   // footer pager

            _root.Controls.Add(BuildHeaderRow(), 0, 0);
            _root.Controls.Add(BuildFilterCard(), 0, 1);

            // Both the tab track and the page-size combo are created here, before BuildToolbarRow,
            // because that method places these already-built fields into the toolbar row.
            _tabControl = BuildTabControl();
            _pageSizeCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = AppFonts.Regular(9.5f),
                Width = 66
            };
            // The combo holds boxed ints, which SelectedPageSize unboxes with an "is int" pattern.
            foreach (int option in JobListPaging.PageSizeOptions)
                _pageSizeCombo.Items.Add(option);
            // If the stored value cannot be matched to an item, SelectedIndex stays at -1 and the
            // next line falls back to the first option.
            _pageSizeCombo.SelectedItem = JobListPaging.Resolve(_appSettingsRepository.Get("JobListPageSize"));
            if (_pageSizeCombo.SelectedIndex < 0) _pageSizeCombo.SelectedIndex = 0;
            // Subscribed only after the initial selection so that choosing the stored size during
            // construction neither writes the setting back nor triggers a reload.
            _pageSizeCombo.SelectedIndexChanged += OnPageSizeChanged;
            _root.Controls.Add(BuildToolbarRow(), 0, 2);

            _grid = BuildGrid();
            // CellFormatting styles the Action Required column, CellPainting draws four columns by
            // hand, and CellMouseClick hit-tests the link rectangles that painting records.
            _grid.CellPainting += OnCellPainting;
            _grid.CellMouseClick += OnCellMouseClick;
            _grid.CellFormatting += OnCellFormatting;

            _emptyStateLabel = new Label
            {
                Text = EmptyStateDefaultText,
                Font = AppFonts.Regular(10f),
                ForeColor = AppColors.Ink50,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Visible = false
            };

            _loadingLabel = new Label
            {
                Text = "Loading events…",
                Font = AppFonts.Regular(10f),
                ForeColor = AppColors.Ink50,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Visible = false
            };

            // The grid, empty-state label and loading label all fill the same panel and overlap;
            // SetLoadingState and Reload keep only one of them visible at a time.
            var gridArea = new Panel { Dock = DockStyle.Fill, Padding = new Padding(28, 0, 28, 0), BackColor = AppColors.Workspace };
            gridArea.Controls.Add(_grid);
            gridArea.Controls.Add(_emptyStateLabel);
            gridArea.Controls.Add(_loadingLabel);
            _root.Controls.Add(gridArea, 0, 3);

            _showingLabel = new Label
            {
                Font = AppFonts.Regular(9f),
                ForeColor = AppColors.Ink50,
                AutoSize = true,
                BackColor = AppColors.Workspace,
                Dock = DockStyle.Left
            };
            _previousButton = MakePagerButton("Previous");
            // The guard keeps the page at 1 or above; Next needs no guard here because Reload
            // disables it on the last page.
            _previousButton.Click += (_, _) => { if (_currentPage > 1) { _currentPage--; Reload(); } };
            _nextButton = MakePagerButton("Next");
            _nextButton.Click += (_, _) => { _currentPage++; Reload(); };
            var pagerButtons = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Workspace,
                Dock = DockStyle.Right
            };
            pagerButtons.Controls.Add(_previousButton);
            pagerButtons.Controls.Add(_nextButton);
            var pagerArea = new Panel { Dock = DockStyle.Fill, BackColor = AppColors.Workspace, Padding = new Padding(28, 10, 28, 10) };
            pagerArea.Controls.Add(pagerButtons);
            pagerArea.Controls.Add(_showingLabel);
            _root.Controls.Add(pagerArea, 0, 4);

            // AutoScroll wrapper: scrolls the content instead of clipping it
            // below the minimum height (plain UserControls do not auto-scroll).
            var scroller = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = AppColors.Workspace };
            scroller.Controls.Add(_root);
            Controls.Add(scroller);
            // Must run last: it triggers Reload, which touches the grid, tabs, labels and pager
            // buttons created above.
            RefreshJobsList();
        }

        /// <summary>
        /// Builds the heading row: title and summary label stacked on the left, Export CSV on the
        /// right.
        /// </summary>
        private Control BuildHeaderRow()
        {
            var outer = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = AppColors.Workspace,
                Padding = new Padding(28, 14, 28, 0)
            };
            var left = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Workspace,
                Dock = DockStyle.Left
            };
            left.Controls.Add(new Label
            {
                Text = _localizationService.Get("Heading.EventManagement", "Event Management"),
                Font = AppFonts.Bold(18f),
                ForeColor = AppColors.Ink,
                AutoSize = true,
                BackColor = AppColors.Workspace,
                Margin = new Padding(0, 0, 0, 3)
            });
            // Stays empty until UpdateSummaryLine fills it during the first Reload.
            _summaryLabel = new Label
            {
                Text = string.Empty,
                Font = AppFonts.Regular(9.5f),
                ForeColor = AppColors.Ink50,
                AutoSize = true,
                BackColor = AppColors.Workspace,
                Margin = Padding.Empty
            };
            left.Controls.Add(_summaryLabel);

            _exportCsvButton = MakeGhostButton("Export CSV", IconPainter.DrawDownload);
            _exportCsvButton.Margin = new Padding(0, 8, 0, 0);
            _exportCsvButton.Click += (_, _) => OnExportCsvClicked();

            var right = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Workspace,
                Dock = DockStyle.Right
            };
            right.Controls.Add(_exportCsvButton);

            outer.Controls.Add(right);
            outer.Controls.Add(left);
            return outer;
        }

        /// <summary>
        /// Builds the white filter card. The combos and pickers here have no change handlers, so
        /// their values take effect only on Search, Reset, a tab click, a page-size change or
        /// paging.
        /// </summary>
        private Control BuildFilterCard()
        {
            var band = new Panel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Workspace,
                Padding = new Padding(28, 4, 28, 12)
            };

            var card = new Panel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.White,
                Padding = new Padding(16, 12, 16, 12)
            };
            // The border is drawn at Width - 1 and Height - 1 so its right and bottom edges fall
            // inside the panel.
            card.Paint += (_, e) =>
            {
                using (var pen = new Pen(AppColors.Border))
                    e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
            };

            // WrapContents lets the filter columns flow onto extra lines on narrow widths; the
            // AutoSize chain up to the root row makes the card taller to fit.
            var row = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.White
            };

            // Items are filled by RefreshJobsList from the job repository, not here.
            _jobsCombo = new ComboBox { Width = 190, DropDownStyle = ComboBoxStyle.DropDownList, Font = AppFonts.Regular(9.5f) };
            row.Controls.Add(BuildLabeledColumn("JOBS", _jobsCombo));

            _eventTypeCombo = new ComboBox { Width = 150, DropDownStyle = ComboBoxStyle.DropDownList, Font = AppFonts.Regular(9.5f) };
            // These strings must match the event-type values in the data and the tab keys, since
            // BuildQuery passes them straight through as the filter.
            _eventTypeCombo.Items.AddRange(new object[] { AllOption, "Successful", "Warning", "Error", "Other" });
            _eventTypeCombo.SelectedItem = AllOption;
            row.Controls.Add(BuildLabeledColumn("EVENT TYPE", _eventTypeCombo));

            _operationTypeCombo = new ComboBox { Width = 140, DropDownStyle = ComboBoxStyle.DropDownList, Font = AppFonts.Regular(9.5f) };
            _operationTypeCombo.Items.AddRange(new object[] { AllOption, "Backup", "Restore" });
            _operationTypeCombo.SelectedItem = AllOption;
            row.Controls.Add(BuildLabeledColumn("OPERATION", _operationTypeCombo));

            _startDatePicker = new DateTimePicker
            {
                Width = 140, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd",
                Font = AppFonts.Regular(9.5f), Value = DefaultStartDate
            };
            row.Controls.Add(BuildLabeledColumn("START DATE", _startDatePicker));

            _endDatePicker = new DateTimePicker
            {
                Width = 140, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd",
                Font = AppFonts.Regular(9.5f), Value = DefaultEndDate
            };
            row.Controls.Add(BuildLabeledColumn("END DATE", _endDatePicker));

            // The leading spaces push the right-aligned text away from the glyph that
            // MakePrimaryButton paints at the left padding.
            var searchButton = MakePrimaryButton("  " + _localizationService.Get("Btn.Search", "Search"), IconPainter.DrawSearch);
            // Top margin of 20 lines the button up with the inputs, which sit under their caption
            // labels.
            searchButton.Margin = new Padding(4, 20, 0, 0);
            searchButton.Click += (_, _) => ApplyFilters();
            row.Controls.Add(searchButton);

            var resetButton = MakeGhostButton("Reset", null);
            resetButton.Margin = new Padding(6, 20, 0, 0);
            resetButton.Click += (_, _) => ResetFilters();
            row.Controls.Add(resetButton);

            card.Controls.Add(row);
            band.Controls.Add(card);
            return band;
        }

        /// <summary>
        /// Stacks a small caption above an input and returns the pair as one flow item for the
        /// filter row.
        /// </summary>
        private static Control BuildLabeledColumn(string labelText, Control input)
        {
            var column = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Margin = new Padding(0, 0, 18, 0),
                BackColor = Color.White
            };
            column.Controls.Add(new Label
            {
                Text = labelText,
                Font = AppFonts.Bold(8f),
                ForeColor = AppColors.Ink50,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 4)
            });
            // Cleared so the input sits directly under the caption's 4-pixel bottom margin.
            input.Margin = Padding.Empty;
            column.Controls.Add(input);
            return column;
        }

        /// <summary>
        /// Builds the toolbar row: the tab track on the left and the "Show N" page-size selector on
        /// the right.
        /// </summary>
        private Control BuildToolbarRow()
        {
            var outer = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = AppColors.Workspace,
                Padding = new Padding(28, 2, 28, 10)
            };
            var left = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Workspace,
                Dock = DockStyle.Left
            };
            _tabControl.Margin = new Padding(0, 4, 0, 0);
            left.Controls.Add(_tabControl);

            var right = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.Workspace,
                Dock = DockStyle.Right
            };
            right.Controls.Add(new Label
            {
                Text = "Show",
                Font = AppFonts.Regular(9f),
                ForeColor = AppColors.Ink35,
                AutoSize = true,
                BackColor = AppColors.Workspace,
                Margin = new Padding(0, 9, 8, 0)
            });
            _pageSizeCombo.Margin = new Padding(0, 6, 0, 0);
            right.Controls.Add(_pageSizeCombo);

            outer.Controls.Add(right);
            outer.Controls.Add(left);
            return outer;
        }

        /// <summary>
        /// Builds the segmented control: a rounded track holding one rounded button per entry in
        /// TabEventTypes, each reloading with its type when clicked.
        /// </summary>
        private FlowLayoutPanel BuildTabControl()
        {
            var track = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = AppColors.SegmentedControlTrack,
                Padding = new Padding(3)
            };
            // The region is reapplied on every resize because auto-sizing changes the track's size
            // as tab labels change.
            track.Resize += (_, _) => ApplyRoundedRegion(track, 9);

            foreach (string t in TabEventTypes)
            {
                var tabType = t;
                var button = new Button
                {
                    Text = TabLabel(tabType, 0),
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    FlatStyle = FlatStyle.Flat,
                    Font = AppFonts.SemiBold(9f),
                    Padding = new Padding(12, 7, 12, 7),
                    Margin = new Padding(2, 0, 2, 0),
                    Cursor = Cursors.Hand,
                    TabStop = false
                };
                button.FlatAppearance.BorderSize = 0;
                var capturedButton = button;
                button.Resize += (_, _) => ApplyRoundedRegion(capturedButton, 7);
                // Each handler captures its own tabType copy, so each button reloads with its own
                // type.
                button.Click += (_, _) => OnTabClicked(tabType);
                _tabButtons[tabType] = button;
                track.Controls.Add(button);
            }

            return track;
        }

        /// <summary>
        /// Example: ("Error", 3) gives "Error 3".
        /// </summary>
        private static string TabLabel(string type, int count)
        {
            return $"{type} {count}";
        }

        /// <summary>
        /// Clips a control to a rounded rectangle of the given radius.
        /// </summary>
        private static void ApplyRoundedRegion(Control control, int radius)
        {
            // Skips zero or negative sizes, which occur before layout, so no empty rounded path is
            // built.
            if (control.Width <= 0 || control.Height <= 0) return;
            // The previous region is kept and disposed only after the new one is assigned, so the
            // control never holds a disposed region.
            var oldRegion = control.Region;
            using (var path = GraphicsPathHelpers.RoundedRect(new Rectangle(0, 0, control.Width, control.Height), radius))
            control.Region = new Region(path);
            oldRegion?.Dispose();
        }

        /// <summary>
        /// Creates the read-only grid with seven columns; four have fixed widths and the three
        /// text-heavy ones share the remaining width.
        /// </summary>
        private DataGridView BuildGrid()
        {
            // Fixed-width columns opt out of Fill auto-sizing, so only the columns with FillWeight
            // stretch.
            DataGridViewTextBoxColumn Fixed(string name, string header, int width) =>
                new DataGridViewTextBoxColumn
                {
                    Name = name,
                    HeaderText = header,
                    AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                    Width = width,
                    ReadOnly = true,
                    Resizable = DataGridViewTriState.False
                };

            // Selection, editing and user resizing are all off, so row order and row indexes stay
            // exactly as PopulateGrid added them; the painters and link dictionaries rely on that.
            var grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                GridColor = AppColors.RowRule,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AllowUserToResizeColumns = false,
                AllowUserToOrderColumns = false,
                ReadOnly = true,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 38,
                EnableHeadersVisualStyles = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                // Rows grow to fit wrapped detail text that a fixed row height would clip.
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
                Font = AppFonts.Regular(9.5f),
                RowTemplate = { Height = RowBaseHeight }
            };

            grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = AppColors.Workspace,
                ForeColor = AppColors.Ink50,
                Font = AppFonts.Bold(8f),
                Alignment = DataGridViewContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0)
            };
            grid.DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.White,
                SelectionBackColor = AppColors.TealTint,
                SelectionForeColor = AppColors.Ink70,
                ForeColor = AppColors.Ink70,
                Alignment = DataGridViewContentAlignment.MiddleLeft,
                Padding = new Padding(8, 6, 8, 6),
                WrapMode = DataGridViewTriState.False
            };

            grid.Columns.Add(Fixed("No", "Event ID", NoColumnWidth));
            grid.Columns.Add(Fixed("DateTime", "Date / Time", DateTimeColumnWidth));
            // JobName, EventDetails and ActionRequired split the leftover width by weight
            // 60:150:135; for example 690 spare pixels give 120, 300 and 270.
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "JobName",
                HeaderText = "Job Name",
                FillWeight = 60,
                ReadOnly = true
            });
            grid.Columns.Add(Fixed("Operation", "Operation", OperationColumnWidth));
            grid.Columns.Add(Fixed("EventType", "Event Type", EventTypeColumnWidth));

            // Event Details and Action Required wrap their text in the cell.
            var detailsColumn = new DataGridViewTextBoxColumn
            {
                Name = "EventDetails",
                HeaderText = "Event Details",
                FillWeight = 150,
                ReadOnly = true
            };
            // Wrapping lets AllCells row auto-sizing count every line, including the extra line
            // for the link text that PopulateGrid appends.
            detailsColumn.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.Columns.Add(detailsColumn);

            var actionColumn = new DataGridViewTextBoxColumn
            {
                Name = "ActionRequired",
                HeaderText = "Action Required",
                FillWeight = 135,
                ReadOnly = true
            };
            actionColumn.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.Columns.Add(actionColumn);

            // Date / Time cells hold "yyyy-MM-dd\nHH:mm".
            grid.Columns["DateTime"].DefaultCellStyle.WrapMode = DataGridViewTriState.True;

            GridTheme.Apply(grid);
            return grid;
        }

        /// <summary>
        /// Makes a teal filled button; when a glyph is given it is drawn over the button in a 13x13
        /// box at the left padding, vertically centred, white when enabled and Ink35 when disabled.
        /// </summary>
        private static Button MakePrimaryButton(string text, Action<Graphics, Rectangle, Color> glyph)
        {
            var button = new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                BackColor = AppColors.Teal,
                ForeColor = Color.White,
                Font = AppFonts.Bold(9.5f),
                Padding = new Padding(16, 8, 16, 8),
                TextAlign = ContentAlignment.MiddleRight,
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = AppColors.TealDark;
            button.FlatAppearance.MouseDownBackColor = AppColors.TealPressed;
            if (glyph != null)
            {
                button.Paint += (_, e) =>
                {
                    // For example, with the 16-pixel left padding and a 36-pixel-high button, the
                    // glyph box starts at x 14 and y 11.
                    var r = new Rectangle(button.Padding.Left - 2, (button.Height - 13) / 2, 13, 13);
                    glyph(e.Graphics, r, button.Enabled ? Color.White : AppColors.Ink35);
                };
            }
            return button;
        }

        /// <summary>
        /// Makes a white outlined button; with a glyph it prepends three spaces, widens the left
        /// padding to 16 and right-aligns the text so the painted glyph has room.
        /// </summary>
        private static Button MakeGhostButton(string text, Action<Graphics, Rectangle, Color> glyph)
        {
            var button = new Button
            {
                Text = glyph == null ? text : "   " + text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = AppColors.Ink,
                Font = AppFonts.SemiBold(9f),
                Padding = new Padding(glyph == null ? 14 : 16, 8, 14, 8),
                TextAlign = glyph == null ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleRight,
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = AppColors.SecondaryButtonBorder;
            button.FlatAppearance.MouseOverBackColor = AppColors.RowHover;
            button.FlatAppearance.MouseDownBackColor = AppColors.Border;
            if (glyph != null)
            {
                button.Paint += (_, e) =>
                {
                    var r = new Rectangle(button.Padding.Left - 3, (button.Height - 13) / 2, 13, 13);
                    glyph(e.Graphics, r, button.Enabled ? AppColors.Ink : AppColors.Ink35);
                };
            }
            return button;
        }

        /// <summary>
        /// Outlined button used for Previous and Next; the nested FlatAppearance initializer sets
        /// properties on the button's existing appearance object.
        /// </summary>
        private static Button MakePagerButton(string text) => new Button
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
            ForeColor = AppColors.Ink,
            Font = AppFonts.SemiBold(9f),
            Padding = new Padding(14, 6, 14, 6),
            Margin = new Padding(8, 0, 0, 0),
            Cursor = Cursors.Hand,
            FlatAppearance =
            {
                BorderSize = 1,
                BorderColor = AppColors.SecondaryButtonBorder,
                MouseOverBackColor = AppColors.RowHover,
                MouseDownBackColor = AppColors.Border
            }
        };

        /// <summary>
        /// Reloads the job list into the combo, keeps the current job selected if its title still
        /// exists, otherwise falls back to "All", and then reloads the grid. Titles become
        /// dictionary keys, so ToDictionary throws if two jobs share a title.
        /// </summary>
        public void RefreshJobsList()
        {
            // Read before the items are cleared, since clearing drops the selection; on the first
            // call from the constructor nothing is selected yet, so this yields AllOption.
            string previousTitle = _jobsCombo.SelectedItem as string ?? AllOption;

            _jobIdsByTitle = _jobRepository.GetAll().ToDictionary(j => j.JobTitle, j => j.JobId);

            _jobsCombo.Items.Clear();
            _jobsCombo.Items.Add(AllOption);
            // Sorted case-insensitively by title; "All" always stays first because it is added
            // before the loop.
            foreach (string title in _jobIdsByTitle.Keys.OrderBy(t => t, StringComparer.OrdinalIgnoreCase))
                _jobsCombo.Items.Add(title);
            _jobsCombo.SelectedItem = _jobsCombo.Items.Contains(previousTitle) ? previousTitle : AllOption;

            Reload();
        }

        /// <summary>
        /// Computed on each access, so Reset and the fallbacks always use a window ending today;
        /// the default range covers the last 30 days.
        /// </summary>
        private static DateTime DefaultStartDate => DateTime.Today.AddDays(-30);
        private static DateTime DefaultEndDate => DateTime.Today;

        /// <summary>
        /// Falls back to JobListPaging.DefaultPageSize whenever the combo holds no int.
        /// </summary>
        private int SelectedPageSize => _pageSizeCombo.SelectedItem is int size ? size : JobListPaging.DefaultPageSize;

        /// <summary>
        /// Turns the control values into a query. "All" and missing selections become null, meaning
        /// no restriction; a job title that is not in _jobIdsByTitle also yields a null JobId.
        /// </summary>
        private EventLogListQuery BuildQuery()
        {
            int? jobId = _jobsCombo.SelectedItem is string title && title != AllOption && _jobIdsByTitle.TryGetValue(title, out int id) ? id : (int?)null;
            string eventType = _eventTypeCombo.SelectedItem as string;
            string operationType = _operationTypeCombo.SelectedItem as string;

            return new EventLogListQuery
            {
                JobId = jobId,
                EventType = eventType == null || eventType == AllOption ? null : eventType,
                OperationType = operationType == null || operationType == AllOption ? null : operationType,
                StartDate = _startDatePicker.Value.Date,
                EndDate = _endDatePicker.Value.Date,
                Page = _currentPage,
                PageSize = SelectedPageSize
            };
        }

        /// <summary>
        /// Any filter change starts again from page 1, so an old page number cannot point past the
        /// end of a smaller result set.
        /// </summary>
        private void ApplyFilters()
        {
            _currentPage = 1;
            Reload();
        }

        /// <summary>
        /// Setting the combos and pickers fires no reload of its own; the single reload comes from
        /// ApplyFilters.
        /// </summary>
        private void ResetFilters()
        {
            _jobsCombo.SelectedItem = AllOption;
            _eventTypeCombo.SelectedItem = AllOption;
            _operationTypeCombo.SelectedItem = AllOption;
            _startDatePicker.Value = DefaultStartDate;
            _endDatePicker.Value = DefaultEndDate;
            ApplyFilters();
        }

        /// <summary>
        /// Selecting a tab also changes the Event Type filter in the card, so the card and the tabs
        /// always show the same type after a reload.
        /// </summary>
        private void OnTabClicked(string type)
        {
            _eventTypeCombo.SelectedItem = type == AllOption ? AllOption : type;
            ApplyFilters();
        }

        // Persists the chosen page size, returns to page 1 and reloads the grid.
        private void OnPageSizeChanged(object sender, EventArgs e)
        {
            // Stored under the same key the constructor reads, so the choice survives into the
            // next session.
            if (_pageSizeCombo.SelectedItem is int size)
                _appSettingsRepository.Set("JobListPageSize", size.ToString());
            _currentPage = 1;
            Reload();
        }

        /// <summary>
        /// Runs synchronously on the UI thread: counts, then one page of rows, then the pager and
        /// visibility. Counts come first so the tabs and summary show even when the page has no
        /// rows.
        /// </summary>
        private void Reload()
        {
            SetLoadingState(true);

            // The loading label is in place and the grid is
            // hidden; flush the label's paint before the database work runs.
            _loadingLabel.Refresh();

            try
            {
                var query = BuildQuery();
                // Stored before UpdateTabs runs, because UpdateTabs reads it to choose the
                // highlighted tab.
                _activeEventType = query.EventType;

                EventLogTypeCounts counts = _eventLogListService.GetTypeCounts(query);
                UpdateTabs(counts);
                UpdateSummaryLine(query, counts);

                EventLogListPage page = _eventLogListService.GetPage(query);
                // The page number the service returns is adopted, so the pager and the Previous
                // and Next handlers use the same page the service used.
                _currentPage = page.Page;

                PopulateGrid(page.Rows);

                // Example: page 3, page size 25 and 60 events give "Showing 51–60 of 60 events",
                // because the upper bound is clamped to the total.
                int showingFrom = page.TotalCount == 0 ? 0 : (page.Page - 1) * page.PageSize + 1;
                int showingTo = Math.Min(page.Page * page.PageSize, page.TotalCount);
                _showingLabel.Text = page.TotalCount == 0
                    ? "No events"
                    : $"Showing {showingFrom}–{showingTo} of {page.TotalCount} event{(page.TotalCount == 1 ? "" : "s")}";
                _previousButton.Enabled = page.Page > 1;
                // Next is enabled only when pages remain, which keeps the unguarded increment in
                // the Next handler within range.
                _nextButton.Enabled = page.Page < page.TotalPages;

                bool hasRows = page.Rows.Count > 0;
                _grid.Visible = hasRows;
                _emptyStateLabel.Text = EmptyStateDefaultText;
                _emptyStateLabel.Visible = !hasRows;
            }
            catch (Exception)
            {
                // A failed reload must not strand the user on the loading label.
                _grid.Visible = false;
                // The catch hides any exception type and shows this text in the empty-state label
                // instead of the grid.
                _emptyStateLabel.Text = "Could not load events. Try again, or restart the application if this persists.";
                _emptyStateLabel.Visible = true;
            }
            finally
            {
                // Runs on both paths so the loading label is always hidden again.
                SetLoadingState(false);
            }
        }

        /// <summary>
        /// Showing the loading state hides the grid and the empty label; clearing it only hides the
        /// loading label and leaves the other two as Reload set them.
        /// </summary>
        private void SetLoadingState(bool isLoading)
        {
            _loadingLabel.Visible = isLoading;
            if (isLoading)
            { _grid.Visible = false; _emptyStateLabel.Visible = false; }
        }

        /// <summary>
        /// Writes the per-type counts into the tab labels and restyles every tab, giving the active
        /// one teal with bold white text.
        /// </summary>
        private void UpdateTabs(EventLogTypeCounts counts)
        {
            _tabButtons[AllOption].Text = TabLabel(AllOption, counts.Total);
            _tabButtons["Successful"].Text = TabLabel("Successful", counts.Successful);
            _tabButtons["Warning"].Text = TabLabel("Warning", counts.Warning);
            _tabButtons["Error"].Text = TabLabel("Error", counts.Error);
            _tabButtons["Other"].Text = TabLabel("Other", counts.Other);

            // A null active type means no event-type filter, which is the "All" tab.
            string active = _activeEventType ?? AllOption;
            foreach (var pair in _tabButtons)
            {
                bool isActive = pair.Key == active;
                var button = pair.Value;
                button.BackColor = isActive ? AppColors.Teal : AppColors.SegmentedControlTrack;
                button.ForeColor = isActive ? Color.White : AppColors.Ink50;
                button.Font = isActive ? AppFonts.Bold(9f) : AppFonts.SemiBold(9f);
                button.FlatAppearance.MouseOverBackColor = isActive ? AppColors.Teal : AppColors.SegmentedControlHover;
            }
        }

        /// <summary>
        /// Example: a Total of 1 with no warnings reads "1 event · 0 successful · 0 warnings ·
        /// ...", since Plural adds "s" for every count except 1.
        /// </summary>
        private void UpdateSummaryLine(EventLogListQuery query, EventLogTypeCounts counts)
        {
            // The query dates are nullable, so the defaults are used if none are set.
            string startText = (query.StartDate ?? DefaultStartDate).ToString("yyyy-MM-dd");
            string endText = (query.EndDate ?? DefaultEndDate).ToString("yyyy-MM-dd");
            _summaryLabel.Text =
                $"{startText} to {endText} · {counts.Total} event{Plural(counts.Total)} · " +
                $"{counts.Successful} successful · {counts.Warning} warning{Plural(counts.Warning)} · " +
                $"{counts.Error} error{Plural(counts.Error)} · {counts.Other} other";
        }

        private static string Plural(int count) => count == 1 ? string.Empty : "s";

        /// <summary>
        /// Rebuilds the rows and the link-path map from one page of entries. Row indexes come from
        /// Rows.Add on an emptied grid, so they equal the entries' list positions.
        /// </summary>
        private void PopulateGrid(IReadOnlyList<EventLogEntry> entries)
        {
            // Both maps are keyed by row index, so they are cleared together with the rows to keep
            // stale paths and rectangles from applying to new rows.
            _syncLogPathByRow.Clear();
            _syncLogLinkRectByRow.Clear();
            _grid.Rows.Clear();
            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                bool hasSyncLog = !string.IsNullOrWhiteSpace(entry.DetailLogFilePath);
                // Goes through the same CapForDisplay call that PaintEventDetailsCell makes, so
                // the text used for row sizing and the text painted match.
                string detailsText = EventLogFieldLimits.CapForDisplay(entry.EventDetails, EventLogFieldLimits.EventDetailsMaxLength);
                // The link text is appended to the cell value only so row auto-sizing reserves a
                // line for it; the painter draws the details and the link separately.
                string detailsCell = hasSyncLog
                    ? detailsText + "\n" + SyncLogLinkText
                    : detailsText;
                // Action Required is passed through CapForDisplay with a limit of 2000 here.
                string actionText = EventLogFieldLimits.CapForDisplay(
                    EventLogFormatting.ResolveActionRequired(entry),
                    2000);
                int r = _grid.Rows.Add(
                    entry.EventId,
                    entry.EventDateTime.ToString("yyyy-MM-dd") + "\n" + entry.EventDateTime.ToString("HH:mm"),
                    entry.JobName ?? string.Empty,
                    entry.OperationType,
                    entry.EventType,
                    detailsCell,
                    actionText);
                // The Tag holds the full entry, which PaintDateTimeCell and PaintEventDetailsCell
                // read instead of the cell value.
                _grid.Rows[r].Tag = entry;
                if (hasSyncLog)
                    _syncLogPathByRow[r] = entry.DetailLogFilePath;
            }
        }

        // Action Required: "None" is muted, anything else is emphasised.
        private void OnCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Header cells have a row index of -1 and are left to default formatting.
            if (e.RowIndex < 0 || e.CellStyle == null) return;
            if (_grid.Columns[e.ColumnIndex].Name != "ActionRequired") return;

            bool isNone = e.Value is string text && text == "None";
            // The fonts are shared static fields, not created per call, so nothing here needs
            // disposing.
            e.CellStyle.Font = isNone ? ActionNoneFont : ActionHintFont;
            e.CellStyle.ForeColor = isNone ? AppColors.Ink35 : AppColors.Ink70;
        }

        /// <summary>
        /// Hand-paints the No, DateTime, EventType and EventDetails columns; JobName, Operation and
        /// ActionRequired fall through to default painting with CellFormatting's styles.
        /// </summary>
        private void OnCellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.Graphics == null || e.CellStyle == null) return;
            switch (_grid.Columns[e.ColumnIndex].Name)
            {
                case "No":
                    // Passing true paints the selection background too, so selected rows keep
                    // their tint under the custom text.
                    e.PaintBackground(e.CellBounds, true);
                    PaintPlainText(e.Graphics, e.CellBounds, e.Value?.ToString() ?? string.Empty);
                    // Handled stops the grid from drawing its own content on top of the custom
                    // painting.
                    e.Handled = true;
                    break;
                case "DateTime":
                    e.PaintBackground(e.CellBounds, true);
                    PaintDateTimeCell(e.Graphics, e.CellBounds, e.RowIndex);
                    e.Handled = true;
                    break;
                case "EventType":
                    e.PaintBackground(e.CellBounds, true);
                    PaintEventTypeCell(e.Graphics, e.CellBounds, e.Value?.ToString() ?? string.Empty);
                    e.Handled = true;
                    break;
                case "EventDetails":
                    e.PaintBackground(e.CellBounds, true);
                    PaintEventDetailsCell(e.Graphics, e.CellBounds, e.RowIndex);
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Draws the Event ID vertically centred in Ink35; NoPrefix shows '&amp;' literally instead
        /// of treating it as a mnemonic marker.
        /// </summary>
        private static void PaintPlainText(Graphics g, Rectangle cell, string text)
        {
            TextRenderer.DrawText(g, text, NoCellFont,
                new Rectangle(cell.Left + 8, cell.Top, cell.Width - 12, cell.Height),
                AppColors.Ink35, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }

        // Date row semi-bold 9.5pt Ink at the content top,
        // time row regular 8.5pt Ink50 below it, both left at x=8 pad.
        private void PaintDateTimeCell(Graphics g, Rectangle cell, int rowIndex)
        {
            // Rows without an EventLogEntry Tag keep just the painted background.
            if (_grid.Rows[rowIndex].Tag is not EventLogEntry entry) return;

            // The 8-pixel left inset matches the cell style padding; the date line gets 16 pixels
            // and the time line starts 17 pixels below it.
            var content = new Rectangle(cell.Left + 8, cell.Top + 6, cell.Width - 12, cell.Height - 12);
            using (var dateFont = AppFonts.SemiBold(9.5f))
            using (var timeFont = AppFonts.Regular(8.5f))
            {
                TextRenderer.DrawText(g, entry.EventDateTime.ToString("yyyy-MM-dd"), dateFont,
                    new Rectangle(content.Left, content.Top, content.Width, 16), AppColors.Ink, TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(g, entry.EventDateTime.ToString("HH:mm"), timeFont,
                    new Rectangle(content.Left, content.Top + 17, content.Width, 15), AppColors.Ink50, TextFormatFlags.NoPrefix);
            }
        }

        // Rounded pill with a status dot and the event type text in status colours.
        private void PaintEventTypeCell(Graphics g, Rectangle cell, string eventType)
        {
            // An empty type draws no pill, leaving only the background.
            if (string.IsNullOrEmpty(eventType)) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            var (bg, fg) = GetEventTypeBadgeColors(eventType);
            using var textFont = AppFonts.SemiBold(8.5f);
            Size textSize = TextRenderer.MeasureText(g, eventType, textFont, Size.Empty, TextFormatFlags.NoPrefix);
            int dotSize = 6;
            // 9 pixels of inset, a 6-pixel dot and a 6-pixel gap give 21 before the text, plus 9
            // after it; a 50-pixel label gives an 80-pixel pill, clamped to the cell width minus
            // 12.
            int pillWidth = 21 + textSize.Width + 9;
            int pillHeight = textSize.Height + 8;
            var pill = new Rectangle(cell.Left + 8,
                cell.Top + (cell.Height - pillHeight) / 2,
                Math.Min(pillWidth, cell.Width - 12), pillHeight);

            using (var path = GraphicsPathHelpers.RoundedRect(pill, 3))
            using (var fill = new SolidBrush(bg))
                g.FillPath(fill, path);

            var dot = new Rectangle(pill.Left + 9, pill.Top + (pill.Height - dotSize) / 2, dotSize, dotSize);
            using (var dotBrush = new SolidBrush(fg))
                g.FillEllipse(dotBrush, dot);

            // The text area is the pill's right edge minus the text start minus 6, which for an
            // unclamped pill is 3 pixels wider than the measured text; EndEllipsis trims it when
            // the pill is clamped.
            TextRenderer.DrawText(g, eventType, textFont,
                new Rectangle(dot.Right + 6, pill.Top, pill.Right - (dot.Right + 6) - 6, pill.Height),
                fg, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }

        // Paints the wrapped event details and, below them, the 'View Full Log' link
        // for rows that have a detail log.
        private void PaintEventDetailsCell(Graphics g, Rectangle cell, int rowIndex)
        {
            if (_grid.Rows[rowIndex].Tag is not EventLogEntry entry) return;

            int left = cell.Left + 8;
            int detailsWidth = cell.Width - 16;
            string detailsText = EventLogFieldLimits.CapForDisplay(entry.EventDetails, EventLogFieldLimits.EventDetailsMaxLength);

            using (var detailsFont = AppFonts.Regular(9.5f))
            {
                // The height is measured with WordBreak at the drawing width so the link lands
                // right under the last wrapped line.
                int detailHeight = TextRenderer.MeasureText(g, detailsText, detailsFont,
                    new Size(detailsWidth, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
                TextRenderer.DrawText(g, detailsText, detailsFont,
                    new Rectangle(left, cell.Top + 6, detailsWidth, detailHeight),
                    AppColors.Ink70, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);

                // Removed first so a row without a log path never keeps a rectangle from an
                // earlier paint.
                _syncLogLinkRectByRow.Remove(rowIndex);
                if (!_syncLogPathByRow.ContainsKey(rowIndex)) return;

                // Link: SemiBold 9pt underlined, drawn after the details text.
                using var linkFont = AppFonts.SemiBold(9f, FontStyle.Underline);
                Size linkSize = TextRenderer.MeasureText(g, SyncLogLinkText, linkFont,
                    Size.Empty, TextFormatFlags.NoPrefix);
                int linkTopGap = 2;    // gap between the details text and the link
                int linkTop = cell.Top + 6 + detailHeight + linkTopGap;
                var linkBounds = new Rectangle(left, linkTop, linkSize.Width, linkSize.Height);
                TextRenderer.DrawText(g, SyncLogLinkText, linkFont, linkBounds, AppColors.Teal, TextFormatFlags.NoPrefix);

                // Mouse hit-testing works on cell-relative coordinates, so the remembered rect
                // drops the cell origin the painter draws at.
                _syncLogLinkRectByRow[rowIndex] = new Rectangle(
                    linkBounds.Left - cell.Left, linkBounds.Top - cell.Top,
                    linkBounds.Width, linkBounds.Height);
            }
        }

        /// <summary>
        /// Maps the three known types to status colours; "Other" and any unknown value use the
        /// inactive colours.
        /// </summary>
        private static (Color bg, Color fg) GetEventTypeBadgeColors(string eventType) => eventType switch
        {
            "Successful" => (AppColors.StatusSuccessBackground, AppColors.StatusSuccessText),
            "Warning" => (AppColors.StatusWarningBackground, AppColors.StatusWarningText),
            "Error" => (AppColors.StatusFailedBackground, AppColors.StatusFailedText),
            _ => (AppColors.StatusInactiveBackground, AppColors.StatusInactiveText)
        };

        /// <summary>
        /// Opens the detail log only when the click is in the Event Details column and inside the
        /// link rectangle recorded at the last paint of that row.
        /// </summary>
        private void OnCellMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.RowIndex < 0 || _grid.Columns[e.ColumnIndex].Name != "EventDetails") return;
            // e.Location is relative to the cell, matching the cell-relative rectangle stored by
            // PaintEventDetailsCell; a row that has not yet been painted has no rectangle, so
            // clicks on it do nothing.
            if (_syncLogLinkRectByRow.TryGetValue(e.RowIndex, out var linkRect)
                && linkRect.Contains(e.Location)
                && _syncLogPathByRow.TryGetValue(e.RowIndex, out var logPath))
            {
                OpenSyncLog(logPath);
            }
        }

        private void OpenSyncLog(string logPath) => DetailLogFileOpener.Open(this, logPath);

        /// <summary>
        /// Exports every entry matching the current filters, not just the visible page, as a UTF-8
        /// CSV to a file chosen in a save dialog.
        /// </summary>
        private void OnExportCsvClicked()
        {
            // Apply the current filters so the export matches the visible grid.
            ApplyFilters();

            // ApplyFilters resets the page and reloads, but the repository Search below takes only
            // the filters and ignores paging, so every matching entry is exported.
            var query = BuildQuery();
            var toExport = _eventLogRepository.Search(
                query.JobId, query.EventType, query.StartDate, query.EndDate, query.OperationType);

            // The file-name suggestion uses the stored machine name, or the Windows machine name
            // when that setting is blank.
            string machineName = _appSettingsRepository.Get("BackupPcName");
            if (string.IsNullOrWhiteSpace(machineName)) machineName = Environment.MachineName;
            string suggestedName = EventLogCsvExport.SuggestedFileName(
                machineName, query.StartDate ?? DefaultStartDate, query.EndDate ?? DefaultEndDate);

            using (var dialog = new SaveFileDialog
            {
                Title = "Export Event Log",
                Filter = "CSV file (*.csv)|*.csv",
                FileName = suggestedName,
                DefaultExt = "csv",
                AddExtension = true,
                OverwritePrompt = true
            })
            {
                // Cancelling the dialog writes nothing and shows no message.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;

                try
                {
                    // The encoder flag writes a UTF-8 byte-order mark at the start of the file.
                    File.WriteAllText(dialog.FileName, EventLogCsvExport.ToCsv(toExport), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
                    MessageBox.Show(this, $"Exported {toExport.Count} event{(toExport.Count == 1 ? "" : "s")} to:{Environment.NewLine}{dialog.FileName}", "Export Event Log", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
                {
                    MessageBox.Show(this, "Could not write the CSV file: " + ex.Message, "Export Event Log", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Shared for the life of the type, used by PaintPlainText and OnCellFormatting; unlike the
        /// per-paint fonts these are never disposed here.
        /// </summary>
        private static readonly Font NoCellFont = AppFonts.Regular(9.5f);
        private static readonly Font ActionNoneFont = AppFonts.Regular(9.5f);
        private static readonly Font ActionHintFont = AppFonts.SemiBold(9.5f);
    }
}
