namespace DraneRia.Core.Models
{
    /// <summary>Stat-card totals for Users and Rights.</summary>
    public sealed class UsersListCounts
    {
        /// <summary>
        /// Active and Inactive are set separately from All.
        /// </summary>
        public int All { get; set; }
        public int Active { get; set; }
        public int Inactive { get; set; }
    }
}
