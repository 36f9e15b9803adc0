namespace DraneRia.Core.Models;

/// <summary>One UI text of one language, looked up by its resource key.</summary>
public sealed class Translation
{
    public string LanguageCode { get; set; } = string.Empty;
    public string ResourceKey { get; set; } = string.Empty;
    public string ResourceValue { get; set; } = string.Empty;
}
