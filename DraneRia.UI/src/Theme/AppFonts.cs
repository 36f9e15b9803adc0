using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace DraneRia.UI.Theme;

/// <summary>
/// Owns loading and access to the bundled Public Sans typeface family
/// (PublicSans-Regular / PublicSans-SemiBold / PublicSans-Bold /
/// PublicSans-ExtraBold .ttf embedded in the executable under
/// Assets/fonts/). The four weight files are loaded into one
/// <see cref="PrivateFontCollection"/> and are also registered for the
/// whole process. Loading is shared, guarded by a private gate, idempotent,
/// and degrades to the system <c>Segoe UI</c> family if an embedded resource
/// is missing or Public Sans fails to resolve (see <see cref="IsLoaded"/>).
/// </summary>
public static class AppFonts
{
    /// <summary>
    /// Manifest resource names are namespace-qualified and case-sensitive; renaming the folder or
    /// files breaks the lookup and sends loading to the Segoe UI fallback.
    /// </summary>
    private const string RegularResource = "DraneRia.UI.Assets.fonts.PublicSans-Regular.ttf";
    private const string SemiBoldResource = "DraneRia.UI.Assets.fonts.PublicSans-SemiBold.ttf";
    private const string BoldResource = "DraneRia.UI.Assets.fonts.PublicSans-Bold.ttf";
    private const string ExtraBoldResource = "DraneRia.UI.Assets.fonts.PublicSans-ExtraBold.ttf";
    private const string FallbackFamilyName = "Segoe UI";

    // Family names as the font files report them — use these strings with
    // FindFamily, not the file names above.
    private const string PublicSansFamilyName = "Public Sans";
    /// <summary>
    /// Weights beyond Bold appear as separate family names, not as styles of "Public Sans", so they
    /// need their own lookups.
    /// </summary>
    private const string PublicSansSemiBoldFamilyName = "Public Sans SemiBold";
    private const string PublicSansExtraBoldFamilyName = "Public Sans ExtraBold";
    private const string FallbackSemiBoldFamilyName = "Segoe UI Semibold";

    /// <summary>
    /// Lock object for the double-checked initialisation in EnsureLoaded.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// GDI registration so text drawn through GDI, not only GDI+, can find the family.
    /// </summary>
    [DllImport("gdi32.dll")]
    private static extern IntPtr AddFontMemResourceEx(IntPtr pbFont, uint cbFont, IntPtr pdv, out uint pcFonts);

    /// <summary>
    /// Set only after a load attempt, success or failure, so a failed load is not retried.
    /// </summary>
    private static bool _initialised;
    private static PrivateFontCollection? _collection;
    private static FontFamily? _regularFamily;
    private static FontFamily? _semiBoldFamily;
    private static FontFamily? _extraBoldFamily;
    private static bool _semiBoldDegraded;
    private static bool _extraBoldDegraded;

    /// <summary>
    /// True when the Public Sans family was resolved from the embedded font
    /// bundle. When false, <see cref="Regular"/> / <see cref="Bold"/> /
    /// <see cref="SemiBold"/> / <see cref="ExtraBold"/> degrade to
    /// <c>Segoe UI</c>.
    /// </summary>
    public static bool IsLoaded { get; private set; }

    /// <summary>
    /// Human-readable outcome of the last load attempt, handy for logging why the fallback was
    /// used.
    /// </summary>
    public static string Diagnostics { get; private set; } = "AppFonts: not initialised";

    /// <summary>
    /// Idempotent entry point called by every font accessor. The first check skips the lock once
    /// loaded; the second, inside the lock, stops two threads loading twice.
    /// </summary>
    public static void EnsureLoaded()
    {
        if (_initialised) { return; }
        lock (Gate)
        {
            if (_initialised) { return; }
            try
            {
                // Any exception here leaves IsLoaded false, and every accessor then returns Segoe
                // UI.
                TryLoadPublicSans();
            }
            catch (Exception ex)
            {
                IsLoaded = false;
                Diagnostics = "AppFonts: Public Sans load failed (" + ex.GetType().Name + ": " + ex.Message + ") — using Segoe UI fallback";
            }

            // Reached after both success and failure, so later calls return at once.
            _initialised = true;
        }
    }

    private static void TryLoadPublicSans()
    {
        PrivateFontCollection collection = new();
        Assembly assembly = Assembly.GetExecutingAssembly();

        // ExtraBold is loaded first on purpose; the load order is kept as shipped.
        foreach (string resourceName in new[] { ExtraBoldResource, SemiBoldResource, RegularResource, BoldResource })
        {
            // Throws if a resource is missing, which aborts the whole load into the fallback
            // branch.
            byte[] bytes = ReadResourceBytes(assembly, resourceName);
            // The co-task memory is never freed here; the collection keeps reading from it, so it
            // must outlive the collection.
            IntPtr nativeFontPointer = Marshal.AllocCoTaskMem(bytes.Length);
            Marshal.Copy(bytes, 0, nativeFontPointer, bytes.Length);
            // AddMemoryFont takes the pointer, not a copy of the array, which is why unmanaged
            // memory is used.
            collection.AddMemoryFont(nativeFontPointer, bytes.Length);

            // Second registration of the same bytes as a process-wide GDI
            // font resource, so text rendered through GDI also finds the family.
            nint fontResourcePointer = Marshal.AllocCoTaskMem(bytes.Length);
            // A separate buffer from the one given to the collection, so the two registrations do
            // not share memory.
            Marshal.Copy(bytes, 0, fontResourcePointer, bytes.Length);
            AddFontMemResourceEx(fontResourcePointer, (uint)bytes.Length, IntPtr.Zero, out _);
        }

        // Building a font from each family before any lookup.
        SettleCollection(collection);

        // Family names are matched case-insensitively against what the font files report.
        _regularFamily = FindFamily(collection, PublicSansFamilyName);
        if (_regularFamily == null)
        {
            // Lists the families that did load, so Diagnostics shows what was found, for example
            // "[Public Sans SemiBold, Public Sans ExtraBold]".
            string observed = string.Join(", ", Array.ConvertAll(collection.Families, f => f.Name));
            IsLoaded = false;
            Diagnostics = "AppFonts: base 'Public Sans' family did not resolve (found: [" + observed + "]) — using Segoe UI fallback";
            return;
        }

        // A missing SemiBold or ExtraBold is not fatal; that weight alone degrades to synthetic
        // Bold on the regular family.
        FontFamily? semiBoldFamily = FindFamily(collection, PublicSansSemiBoldFamilyName);
        FontFamily? extraBoldFamily = FindFamily(collection, PublicSansExtraBoldFamilyName);
        if (semiBoldFamily == null || extraBoldFamily == null)
        {
            // A second settle round over the registered families before
            // deciding to degrade.
            SettleCollection(collection);
            if (semiBoldFamily == null) { semiBoldFamily = FindFamily(collection, PublicSansSemiBoldFamilyName); }
            if (extraBoldFamily == null) { extraBoldFamily = FindFamily(collection, PublicSansExtraBoldFamilyName); }
        }

        _semiBoldFamily = semiBoldFamily ?? _regularFamily;
        _extraBoldFamily = extraBoldFamily ?? _regularFamily;
        // The degraded flags record which weights fell back and decide the Bold style used for
        // them later.
        _semiBoldDegraded = semiBoldFamily == null;
        _extraBoldDegraded = extraBoldFamily == null;

        // One construction per weight so each family's faces are resolved
        // before the first real caller asks for them.
        using (new Font(_regularFamily, 9f, FontStyle.Regular))
        using (new Font(_regularFamily, 9f, FontStyle.Bold))
        using (new Font(_semiBoldFamily, 9f, _semiBoldDegraded ? FontStyle.Bold : FontStyle.Regular))
        using (new Font(_extraBoldFamily, 9f, _extraBoldDegraded ? FontStyle.Bold : FontStyle.Regular))
        {
        }

        // Published only after every family is resolved, so accessors never see a half-built
        // state.
        _collection = collection;
        IsLoaded = true;
        // For example, both missing gives " (degraded: SemiBold+ExtraBold -> Bold)".
        string degradationNote = _semiBoldDegraded || _extraBoldDegraded
            ? " (degraded: " + (_semiBoldDegraded ? "SemiBold" : "") + (_semiBoldDegraded && _extraBoldDegraded ? "+" : "") + (_extraBoldDegraded ? "ExtraBold" : "") + " -> Bold)"
            : string.Empty;
        Diagnostics = "AppFonts: Public Sans loaded" + degradationNote;
    }

    /// <summary>
    /// Enumerates <paramref name="collection"/>'s families and builds a
    /// throwaway font from each (best-effort, fully guarded).
    /// </summary>
    private static void SettleCollection(PrivateFontCollection collection)
    {
        // Uses Regular when the family offers it, otherwise Bold, since GDI+ rejects a style the
        // family lacks.
        foreach (FontFamily family in collection.Families)
        {
            try
            {
                FontStyle style = family.IsStyleAvailable(FontStyle.Regular) ? FontStyle.Regular : FontStyle.Bold;
                using Font settleProbe = new(family, 8f, style);
            }
            catch (ArgumentException)
            {
                // GDI+ can refuse to build a font from a family it lists;
                // that family is simply skipped.
            }
        }
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked; a zero read ends early, leaving
    /// the rest of the buffer zeroed.
    /// </summary>
    private static byte[] ReadResourceBytes(Assembly assembly, string resourceName)
    {
        using Stream? stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("Embedded font resource '" + resourceName + "' was not found in " + assembly.FullName + ".");
        byte[] bytes = new byte[stream.Length];
        int read = 0;
        while (read < bytes.Length)
        {
            int chunk = stream.Read(bytes, read, bytes.Length - read);
            if (chunk == 0) { break; }
            read += chunk;
        }

        return bytes;
    }

    /// <summary>
    /// Returns the first case-insensitive name match, or null when no family has that name.
    /// </summary>
    private static FontFamily? FindFamily(PrivateFontCollection collection, string name)
    {
        foreach (FontFamily family in collection.Families)
        {
            if (string.Equals(family.Name, name, StringComparison.OrdinalIgnoreCase)) { return family; }
        }

        return null;
    }

    /// <summary>
    /// Resolves Public Sans Regular. <paramref name="sizePoints"/> is in
    /// points per WinForms convention; <paramref name="extraStyle"/> lets a
    /// caller add a style on top of the weight.
    /// </summary>
    public static Font Regular(float sizePoints, FontStyle extraStyle = FontStyle.Regular)
    {
        // Both IsLoaded and a non-null family are checked before using Public Sans; otherwise
        // Segoe UI is returned.
        EnsureLoaded();
        return IsLoaded && _regularFamily is not null
            ? new Font(_regularFamily, sizePoints, extraStyle)
            : new Font(FallbackFamilyName, sizePoints, extraStyle);
    }

    /// <summary>
    /// Resolves Public Sans SemiBold (600). Degrades to Bold 700 when the
    /// SemiBold family could not be resolved from the bundle, and to
    /// <c>Segoe UI Semibold</c> (then bold <c>Segoe UI</c>) when Public Sans
    /// did not load.
    /// </summary>
    public static Font SemiBold(float sizePoints, FontStyle extraStyle = FontStyle.Regular)
    {
        // With Public Sans loaded, a degraded SemiBold becomes synthetic Bold on the regular
        // family.
        EnsureLoaded();
        if (IsLoaded)
        {
            if (!_semiBoldDegraded && _semiBoldFamily is not null)
            {
                return new Font(_semiBoldFamily, sizePoints, extraStyle);
            }

            return new Font(_regularFamily!, sizePoints, extraStyle | FontStyle.Bold);
        }

        try
        {
            // GDI+ silently substitutes a missing family, so the created font's Name is compared
            // to tell a real Segoe UI Semibold from a substitute.
            Font candidate = new(FallbackSemiBoldFamilyName, sizePoints, extraStyle);
            if (string.Equals(candidate.Name, FallbackSemiBoldFamilyName, StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }

            // Discards the substitute font before falling back to bold Segoe UI.
            candidate.Dispose();
        }
        catch (ArgumentException)
        {
            // Treated as "cannot provide": fall through to the bold fallback below.
        }

        return new Font(FallbackFamilyName, sizePoints, extraStyle | FontStyle.Bold);
    }

    /// <summary>
    /// Public Sans Bold (700). Degrades to bold <c>Segoe UI</c> when Public
    /// Sans did not load.
    /// </summary>
    public static Font Bold(float sizePoints, FontStyle extraStyle = FontStyle.Regular)
    {
        EnsureLoaded();
        return IsLoaded && _regularFamily is not null
            ? new Font(_regularFamily, sizePoints, extraStyle | FontStyle.Bold)
            : new Font(FallbackFamilyName, sizePoints, extraStyle | FontStyle.Bold);
    }

    /// <summary>
    /// Resolves Public Sans ExtraBold (800) via its own embedded family name.
    /// Degrades to Bold 700 when the ExtraBold family could not be resolved,
    /// and to bold <c>Segoe UI</c> when Public Sans did not load.
    /// </summary>
    public static Font ExtraBold(float sizePoints, FontStyle extraStyle = FontStyle.Regular)
    {
        // Falls back to bold Segoe UI when Public Sans did not load.
        EnsureLoaded();
        if (!IsLoaded)
        {
            return new Font(FallbackFamilyName, sizePoints, extraStyle | FontStyle.Bold);
        }

        // Holds the regular family when ExtraBold was not found, so Bold is added only in that
        // case.
        return new Font(_extraBoldFamily!, sizePoints, _extraBoldDegraded ? extraStyle | FontStyle.Bold : extraStyle);
    }
}
