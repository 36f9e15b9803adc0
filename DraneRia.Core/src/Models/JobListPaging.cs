/*
 * Maps a stored page-size string to one of the allowed sizes, or to the default otherwise.
 */
using System.Collections.Generic;
using System.Linq;

namespace DraneRia.Core.Models;

/// <summary>Allowed job-list page sizes (stored in AppConfig as jobListPageSize).</summary>
public static class JobListPaging
{
    public const int DefaultPageSize = 10;

    public static readonly IReadOnlyList<int> PageSizeOptions = new[] { 10, 25, 50, 100 };

    public static int Resolve(string? storedValue)
    {
        // For example, "25" gives 25, while "30", "abc" or null give 10.
        return int.TryParse(storedValue, out int size) && PageSizeOptions.Contains(size)
            ? size
            : DefaultPageSize;
    }
}
