using DraneRia.Core.Models;

namespace DraneRia.Core.Data.Repositories;

public interface ITranslationRepository
{
    /// <summary>Resource key to text, for one language.</summary>
    IReadOnlyDictionary<string, string> GetForLanguage(string languageCode);
    void Upsert(Translation translation);
}
