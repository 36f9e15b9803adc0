using DraneRia.Core.Data.Repositories;

namespace DraneRia.Core.Services;

/// <summary>
/// The UI's texts in the language of the "Language" setting, read from the Translations table
/// once at start (a language change applies after a restart). A key missing from that language
/// falls back to English, then to the caller's own English text.
/// </summary>
public sealed class LocalizationService
{
    public const string FallbackLanguageCode = "en";

    private readonly IReadOnlyDictionary<string, string> _texts;
    private readonly IReadOnlyDictionary<string, string> _fallbackTexts;

    public LocalizationService(IAppSettingsRepository appSettingsRepository, ITranslationRepository translationRepository)
    {
        string? stored = appSettingsRepository.Get("Language");
        LanguageCode = string.IsNullOrWhiteSpace(stored) ? FallbackLanguageCode : stored!;
        _fallbackTexts = translationRepository.GetForLanguage(FallbackLanguageCode);
        _texts = LanguageCode == FallbackLanguageCode ? _fallbackTexts : translationRepository.GetForLanguage(LanguageCode);
    }

    public string LanguageCode { get; }

    public string Get(string key, string fallback)
    {
        if (_texts.TryGetValue(key, out string? text) && !string.IsNullOrEmpty(text))
            return text;
        if (_fallbackTexts.TryGetValue(key, out text) && !string.IsNullOrEmpty(text))
            return text;
        return fallback;
    }
}
