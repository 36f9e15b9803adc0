namespace DraneRia.Core;

/// <summary>
/// Central place to define the product name and the copyright line shown in About/UI footers.
/// </summary>
public static class AppInfo
{
    /// <summary>Short product name (ALL UPPERCASE) — used where the name stands alone (headings, captions, logo text).</summary>
    public const string Name = "DORRAREL";

    /// <summary>Product name with normal capitalization — the subject of the About sentence.</summary>
    public const string DisplayName = "Dorrarel";

    /// <summary>
    /// Company name, kept separate from the product name so either can change without touching the
    /// other.
    /// </summary>
    public const string Company = "Example Solutions Global";

    public const string Website = "backup-app.example";
    /// <summary>
    /// Same host as Website with only the first letter capitalized, for display text; WebsiteUrl is
    /// built from Website, not from this.
    /// </summary>
    public const string WebsiteDisplay = "Backup-app.example";
    
    /// <summary>
    /// Constant interpolation only works because Website is itself a const string; making it static
    /// readonly breaks this line.
    /// </summary>
    public const string WebsiteUrl = $"https://{Website}";

    public const string CompanySite = "www.vendor.example";
    public const string CompanySiteUrl = $"https://{CompanySite}";
    
    public const int CopyrightYear = 2026;
    public static string Copyright => $"{Name} © {CopyrightYear}";

    /// <summary>Same copyright line, but using the normal-case product name — for sentence-style footers.</summary>
    public static string CopyrightDisplay => $"{DisplayName} © {CopyrightYear}";
}
