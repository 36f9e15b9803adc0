/*
 * One users-list row in a UsersListPage: a User's display fields plus RowNumber.
 */
namespace DraneRia.Core.Models;

public sealed class UsersListRow
{
    public int UserId { get; set; }
    /// <summary>Display position, continuing across pages.</summary>
    public int RowNumber { get; set; }
    public string Username { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    /// <summary>
    /// A non-null string here, though User.Role is nullable.
    /// </summary>
    public string Role { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime? LastLoginDate { get; set; }
}
