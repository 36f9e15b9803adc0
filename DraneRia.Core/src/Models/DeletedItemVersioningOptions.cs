namespace DraneRia.Core.Models
{
    /// <summary>
    /// How backup jobs handle files and folders that exist in the destination
    /// but no longer exist in the source: left in place (Permanent) or moved
    /// into a ".recycle-bin" sub-folder inside the destination (RecycleBin).
    /// </summary>
    public static class DeletedItemVersioningOptions
    {
        /// <summary>Leave items in place in the destination (no recycle bin).</summary>
        public const string Permanent = "Permanent";

        /// <summary>Move items into a destination-local ".recycle-bin" folder.</summary>
        public const string RecycleBin = "RecycleBin";

        /// <summary>Whether the given stored value is a recognized versioning mode code.</summary>
        public static bool IsValid(string? value) => value is Permanent or RecycleBin;
    }
}
