/*
 * Owns the notification-area icon and its context menu, turning menu clicks, double-clicks and
 * balloon clicks into actions on the application window, the job scheduler and exit. Alerts,
 * discovery counts and badge updates may arrive from other threads. They are moved onto the UI
 * thread through a hidden control whose handle the constructor creates, so the constructor must
 * run on the UI thread. Each balloon records which view its click should open, and the click
 * handler reads that record after bringing the window forward. The tray image is drawn from an
 * embedded PNG recoloured white, and a numbered badge variant replaces it while discovery
 * suggestions are pending, with each replaced badge icon freed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;
using DraneRia.Core.Services;
using DraneRia.Core.Services.Licensing;
using DraneRia.UI.Theme;

namespace DraneRia.UI.Forms;

#pragma warning disable CA1416
/// <summary>
/// Open, About, Exit and balloon navigation act on the form passed to SetCurrentTopLevelForm; until
/// one is set, they only raise OpenRequested or show owner-less dialogs.
/// </summary>
public sealed class TrayIconController : IDisposable
{
    /// <summary>
    /// Raised on every Open, double-click or actionable balloon click, after any registered
    /// top-level form has been restored.
    /// </summary>
    public event EventHandler? OpenRequested;

    private readonly IJobRepository _jobRepository;
    private readonly JobSchedulerService _jobSchedulerService;
    private readonly LicenseStateService _licenseStateService;
    private readonly FileLogger _fileLogger;
    private readonly NotifyIcon _trayIcon;
    private readonly Icon _plainTrayIcon;
    /// <summary>
    /// Used only for InvokeRequired and BeginInvoke, so the public notification methods can be
    /// called from any thread.
    /// </summary>
    private readonly Control _uiThreadMarshaller;
    /// <summary>
    /// The badge icon now on the tray, or null while the plain icon shows; it is freed when
    /// replaced and in Dispose.
    /// </summary>
    private Icon? _currentBadgeIcon;
    /// <summary>
    /// A click event does not say which balloon was clicked, so the most recently shown balloon
    /// decides where a click goes. Every ShowBalloon call overwrites it, and informational notices
    /// set it to None.
    /// </summary>
    private BalloonTarget _lastBalloonTarget = BalloonTarget.None;
    private Form? _currentTopLevelForm;

    private enum BalloonTarget { None, IntelliDiscovery, DataGuardian }

    // DestroyIcon releases the GDI handle that Icon.Dispose() never frees on its own for
    // icons created with Icon.FromHandle.
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);

    /// <summary>Without user32 (Mono) there is no handle to destroy apart from what Dispose frees.</summary>
    private static void DestroyIconHandle(IntPtr handle)
    {
        try
        {
            DestroyIcon(handle);
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
        }
    }

    /// <summary>
    /// Becomes true only after the user confirms Exit, just before Application.Exit is called.
    /// </summary>
    public bool ExitRequested { get; private set; }

    public TrayIconController(
        IJobRepository jobRepository,
        JobSchedulerService jobSchedulerService,
        LicenseStateService licenseStateService,
        FileLogger fileLogger)
    {
        _jobRepository = jobRepository;
        _jobSchedulerService = jobSchedulerService;
        _licenseStateService = licenseStateService;
        _fileLogger = fileLogger;
        _uiThreadMarshaller = new Control();
        // Without a handle, InvokeRequired reports false on every thread, so background callers
        // would touch the tray icon directly instead of posting to this thread.
        _ = _uiThreadMarshaller.Handle; // force handle creation on the UI thread

        _plainTrayIcon = CreatePlainTrayIcon();

        var contextMenu = new ContextMenuStrip();
        contextMenu.Items.Add("Open", null, (_, _) => RaiseOpenRequested());
        // The async lambda returns to the menu at its first await while the jobs keep running on
        // the UI thread's context.
        contextMenu.Items.Add("Execute All Jobs", null, async (_, _) => await ExecuteAllJobsAsync());
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add("About DORRAREL", null, (_, _) => ShowAboutDialog());
        contextMenu.Items.Add("Exit", null, (_, _) => OnExitClicked());

        _trayIcon = new NotifyIcon
        {
            Icon = _plainTrayIcon,
            Text = "DORRAREL",
            ContextMenuStrip = contextMenu,
            Visible = true
        };

        _trayIcon.DoubleClick += (_, _) => RaiseOpenRequested();
        _trayIcon.BalloonTipClicked += (_, _) => OnBalloonTipClicked();
    }

    public void SetCurrentTopLevelForm(Form form) => _currentTopLevelForm = form;

    private void RaiseOpenRequested()
    {
        // A disposed form is skipped, leaving the event as the only signal that opening was
        // requested.
        if (_currentTopLevelForm != null && !_currentTopLevelForm.IsDisposed)
        {
            _currentTopLevelForm.Show();
            // Setting Normal after Show undoes a minimized state, and Activate then brings the
            // window to the front.
            _currentTopLevelForm.WindowState = FormWindowState.Normal;
            _currentTopLevelForm.Activate();
        }

        OpenRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ShowAboutDialog()
    {
        using var dialog = new AboutDialog();

        // Only prefer the currently-visible top-level form as owner when it genuinely exists;
        // otherwise, fall back to a plain owner-less ShowDialog so the dialog always appears.
        Form? owner = _currentTopLevelForm is { IsDisposed: false, Visible: true } form ? form : null;

        if (owner != null)
        {
            dialog.ShowDialog(owner);
        }
        else
        {
            dialog.ShowDialog();
        }
    }

    private async Task ExecuteAllJobsAsync()
    {
        // The license check runs first: a blocking state ends the command with a warning balloon
        // and no job runs.
        if (_licenseStateService.Evaluate().IsBlocking)
        {
            ShowBalloon("Backups are stopped until the license issue is resolved. Open the application to activate/renew.", ToolTipIcon.Warning, isDiscoveryNotification: false);
            return;
        }

        // Only jobs whose Status equals "Active" exactly, with case respected, are run.
        var activeJobs = _jobRepository.GetAll().Where(j => j.Status == "Active").ToList();

        if (activeJobs.Count == 0)
        {
            ShowBalloon("There are no active jobs to execute.", ToolTipIcon.Info, isDiscoveryNotification: false);
            return;
        }

        var succeeded = 0;
        foreach (var job in activeJobs)
        {
            // Each job is awaited before the next starts, so the summary appears only after all of
            // them finish.
            var result = await _jobSchedulerService.ExecuteJobAsync(job, true);

            if (result.Success)
            {
                succeeded++;
            }
        }

        // Example: 5 active jobs with 3 successful results gives "Executed 5 active job(s): 3
        // succeeded, 2 failed."
        var summary = $"Executed {activeJobs.Count} active job(s): {succeeded} succeeded, {activeJobs.Count - succeeded} failed.";
        _fileLogger.Log($"Tray 'Execute All Jobs': {summary}");
        ShowBalloon(summary, ToolTipIcon.Info, isDiscoveryNotification: false);
    }

    private void OnExitClicked()
    {
        // Any answer other than Yes, including closing the box, cancels the exit and leaves
        // everything running.
        if (MessageBox.Show(
                "Exiting will stop all scheduled backups until the application is started again. Continue?",
                "Confirm Exit",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        ExitRequested = true;
        // The main shell is prepared while the message loop is still running, before
        // Application.Exit ends it.
        if (_currentTopLevelForm is MainShell mainShell)
        {
            mainShell.PrepareForApplicationExit();
        }

        // Hiding the icon before exit keeps a stale icon from remaining in the notification area
        // after the process ends.
        _trayIcon.Visible = false;
        Application.Exit();
    }

    /// <summary>
    /// Plain notices use a fixed title; the target is IntelliDiscovery only when the flag is set,
    /// otherwise None, so clicking them does nothing.
    /// </summary>
    private void ShowBalloon(string message, ToolTipIcon icon, bool isDiscoveryNotification) =>
        ShowBalloon("DORRAREL", message, icon, isDiscoveryNotification ? BalloonTarget.IntelliDiscovery : BalloonTarget.None);

    private void ShowBalloon(string title, string message, ToolTipIcon icon, BalloonTarget target)
    {
        _lastBalloonTarget = target;
        // Informational balloons ask for 4000 ms and actionable ones for 6000 ms; Windows treats
        // this timeout only as a hint.
        _trayIcon.ShowBalloonTip(target == BalloonTarget.None ? 4000 : 6000, title, message, icon);
    }

    public void ShowDataGuardianAlertBalloon(string alertType, string severity, string jobTitle)
    {
        // When called off the UI thread, the method re-posts itself there and returns at once, so
        // the balloon appears asynchronously.
        if (_uiThreadMarshaller.InvokeRequired)
        {
            _uiThreadMarshaller.BeginInvoke(() => ShowDataGuardianAlertBalloon(alertType, severity, jobTitle));
            return;
        }

        // Only the exact string "Critical" selects the error icon and critical title; any other
        // severity gets the warning form.
        var isCritical = severity == "Critical";
        var title = isCritical ? "DORRAREL — Critical ransomware alert" : "DORRAREL — Data Guardian warning";
        // Example: a job title of "Docs" gives "'Docs'", while a blank or null title gives the
        // generic folder phrase.
        var location = string.IsNullOrWhiteSpace(jobTitle) ? "a monitored folder" : $"'{jobTitle}'";
        var message = $"{DataGuardianAlertTypes.DisplayName(alertType)} detected on {location}. Click to review. No automatic action has been taken.";

        ShowBalloon(title, message, isCritical ? ToolTipIcon.Error : ToolTipIcon.Warning, BalloonTarget.DataGuardian);
    }

    public void ShowNewDiscoverySuggestionsBalloon(int genuinelyNewCount)
    {
        if (_uiThreadMarshaller.InvokeRequired)
        {
            _uiThreadMarshaller.BeginInvoke(() => ShowNewDiscoverySuggestionsBalloon(genuinelyNewCount));
            return;
        }

        // Example: 1 gives "1 new backup suggestion found", while 0 or 3 take the plural
        // "suggestions".
        var noun = genuinelyNewCount == 1 ? "suggestion" : "suggestions";
        ShowBalloon($"{genuinelyNewCount} new backup {noun} found — click to review.", ToolTipIcon.Info, isDiscoveryNotification: true);
    }

    private void OnBalloonTipClicked()
    {
        // Both balloon kinds bring the app window forward first, then navigate to the matching view.
        var target = _lastBalloonTarget;
        // Balloons with the None target, such as license and job-summary notices, are
        // informational, so clicks on them are ignored.
        if (target == BalloonTarget.None)
        {
            return;
        }

        RaiseOpenRequested();

        // Navigation happens only when the registered form is the main shell; any other form is
        // just brought forward.
        if (_currentTopLevelForm is MainShell mainShell)
        {
            if (target == BalloonTarget.DataGuardian)
            {
                mainShell.NavigateToDataGuardian();
            }
            else
            {
                mainShell.NavigateToIntelliDiscovery();
            }
        }
    }

    public void UpdateDiscoveryBadge(int newCount)
    {
        if (_uiThreadMarshaller.InvokeRequired)
        {
            _uiThreadMarshaller.BeginInvoke(() => UpdateDiscoveryBadge(newCount));
            return;
        }

        // The old icon is kept until its replacement is on the tray, so the tray never refers to a
        // freed icon.
        var previousBadgeIcon = _currentBadgeIcon;

        // A zero or negative count restores the shared plain icon, which this method never frees.
        if (newCount <= 0)
        {
            _trayIcon.Icon = _plainTrayIcon;
            _currentBadgeIcon = null;
        }
        else
        {
            _currentBadgeIcon = CreateBadgedTrayIcon(newCount);
            _trayIcon.Icon = _currentBadgeIcon;
        }

        if (previousBadgeIcon is not null)
        {
            // This runs only after the tray shows the new icon or the plain one.
            DestroyIconHandle(previousBadgeIcon.Handle);
            previousBadgeIcon.Dispose();
        }
    }

    /// <summary>
    /// Called once, through the static BrandMark field.
    /// </summary>
    private static Image LoadBrandMark()
    {
        using var rawStream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("DraneRia.UI.Assets.dorrarel-icon.png")
            ?? throw new InvalidOperationException("Embedded brand mark 'DraneRia.UI.Assets.dorrarel-icon.png' was not found.");

        // The decoded image is copied into a Bitmap so later drawing does not depend on the
        // stream, which is closed when the method returns.
        using var source = new Bitmap(Image.FromStream(rawStream));
        var bitmap = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            // Under GDI+ matrix rules, this zeroes each colour channel's input, keeps alpha, and
            // adds 1 to red, green and blue. Every pixel becomes white at its original opacity.
            var matrix = new ColorMatrix(new[]
            {
                new[] { 0f, 0f, 0f, 0f, 0f },
                new[] { 0f, 0f, 0f, 0f, 0f },
                new[] { 0f, 0f, 0f, 0f, 0f },
                new[] { 0f, 0f, 0f, 1f, 0f },
                new[] { 1f, 1f, 1f, 0f, 1f }
            });

            using var attributes = new ImageAttributes();
            attributes.SetColorMatrix(matrix);
            graphics.DrawImage(source, new Rectangle(0, 0, bitmap.Width, bitmap.Height), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
        }

        return bitmap;
    }

    private static Icon CreateBadgedTrayIcon(int count)
    {
        using var bitmap = new Bitmap(32, 32);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.DrawImage(BrandMark, new Rectangle(0, 0, 32, 32));

        // Counts above 9 collapse to "9+" so the text fits the small badge; for example, 12 shows
        // "9+" and 4 shows "4".
        var badgeText = count > 9 ? "9+" : count.ToString();
        // The bottom-right 16x16 quarter of the 32x32 icon.
        var badgeBounds = new Rectangle(16, 16, 16, 16);

        using var badgeBrush = new SolidBrush(AppColors.Teal);
        graphics.FillEllipse(badgeBrush, badgeBounds);

        using var outlinePen = new Pen(Color.White, 1.5f);
        graphics.DrawEllipse(outlinePen, badgeBounds);

        using var badgeFont = AppFonts.Bold(7.5f, FontStyle.Regular);
        using var textBrush = new SolidBrush(Color.White);
        var textSize = graphics.MeasureString(badgeText, badgeFont);
        // Centres the measured text in the badge; a 10-pixel-wide string starts at x = 16 + (16 -
        // 10) / 2 = 19.
        var textOrigin = new PointF(
            badgeBounds.Left + (badgeBounds.Width - textSize.Width) / 2f,
            badgeBounds.Top + (badgeBounds.Height - textSize.Height) / 2f);
        graphics.DrawString(badgeText, badgeFont, textBrush, textOrigin);

        // GetHicon creates a new icon handle that outlives the bitmap disposed here, and the
        // caller becomes responsible for destroying it.
        return Icon.FromHandle(bitmap.GetHicon());
    }

    private static Icon CreatePlainTrayIcon()
    {
        // Renders the brand mark at 32x32 with no badge; the constructor calls this once.
        using var bitmap = new Bitmap(32, 32);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.DrawImage(BrandMark, new Rectangle(0, 0, 32, 32));

        return Icon.FromHandle(bitmap.GetHicon());
    }

    public void Dispose()
    {
        // The tray icon is released first so it no longer refers to the icons disposed next.
        _trayIcon.Dispose();
        _plainTrayIcon.Dispose();
        if (_currentBadgeIcon is not null)
        {
            DestroyIconHandle(_currentBadgeIcon.Handle);
            _currentBadgeIcon.Dispose();
        }

        _uiThreadMarshaller.Dispose();
    }

    /// <summary>
    /// Loaded once per process when the type is first used; a missing resource makes that first use
    /// throw a type initialization error.
    /// </summary>
    private static readonly Image BrandMark = LoadBrandMark();
}
#pragma warning restore CA1416
