namespace DraneRia.Core.Data.Repositories;

/// <summary>Key/value settings of the AppSettings table; Get returns null for a missing key.</summary>
public interface IAppSettingsRepository
{
    string Get(string key);
    IReadOnlyDictionary<string, string> GetAll();
    void Set(string key, string value);
}
