namespace DraneRia.Core.Models;

/// <summary>A UI language offered in Settings; "en" is the fallback.</summary>
public sealed class Language
{
    public string LanguageCode { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}
