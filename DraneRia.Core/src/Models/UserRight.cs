// DraneRia - User accounts and per-screen permissions.
namespace DraneRia.Core.Models
{
    /// <summary>One screen/option -> granted/denied permission row.</summary>
    public class UserRight
    {
        public int UserRightId { get; set; }
        public int UserId { get; set; }
        public string ScreenName { get; set; } = string.Empty;
        public string OptionName { get; set; } = string.Empty;
        public bool IsGranted { get; set; }
    }

    /// <summary>The fixed set of screens/options the User Rights grid is built from, kept in one place so a
    /// future screen/option only needs adding once.</summary>
    public static class UserRightsCatalog
    {
        /// <summary>
        /// Keys and option strings are stored as UserRight.ScreenName and OptionName, so renaming
        /// one leaves existing rows matching nothing.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyDictionary<string, string[]> ScreenOptions =
            new System.Collections.Generic.Dictionary<string, string[]>
            {
                ["Jobs"] = new[] { "Add", "Edit", "Delete", "Execute Manually" },
                ["Dashboard"] = new[] { "View" },
                ["Users"] = new[] { "Add", "Edit", "Delete", "User Rights" },
                ["Restore"] = new[] { "View", "Execute" },
                ["IntelliDiscovery"] = new[] { "View", "Execute" },
                ["DataGuardian"] = new[] { "View", "Execute" },
                ["EventLog"] = new[] { "View" },
                ["Settings"] = new[] { "View" },
            };
    }
}
