/*
 * Lists and adds UI languages; AppDatabaseInitializer adds English on each Initialize.
 */
using DraneRia.Core.Models;

namespace DraneRia.Core.Data.Repositories;

public interface ILanguageRepository
{
    IReadOnlyList<Language> GetAll();
    void Add(Language language);
}
