using DraneRia.Core.Models;

namespace DraneRia.Core.Data.Repositories;

public interface IDiscoveredItemRepository
{
    int Add(DiscoveredItem item);
    void Update(DiscoveredItem item);
    IReadOnlyList<DiscoveredItem> GetAll();
    DiscoveredItem? GetByTypeAndPath(string itemType, string pathOrServerInstance);
    DiscoveredItem? GetByTypeAndPathAndDatabase(string itemType, string pathOrServerInstance, string databaseName);
    void MarkDismissed(int itemId);
    void MarkJobCreated(int itemId, int linkedJobId);
    /// <summary>Deletes the dismissed items, so a later analysis can suggest them again; returns how many.</summary>
    int ClearDismissed();
}
