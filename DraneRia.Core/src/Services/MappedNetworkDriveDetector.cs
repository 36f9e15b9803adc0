using System;
using System.IO;

namespace DraneRia.Core.Services
{
    /// <summary>
    /// Tells whether a local-looking path (e.g. Z:\Backups) lies on a mapped network drive. Drive
    /// mappings belong to the signed-in user, so a database service running under its own account
    /// may not see them.
    /// </summary>
    public static class MappedNetworkDriveDetector
    {
        /// <summary>
        /// True with the drive's root (e.g. "Z:\") when the path's drive is a network drive. UNC
        /// paths, relative or unparsable text, and local drives give false.
        /// </summary>
        public static bool TryGetMappedNetworkDriveRoot(string path, out string? mappedRoot)
        {
            mappedRoot = null;
            if (string.IsNullOrWhiteSpace(path) || path.Trim().StartsWith(@"\\", StringComparison.Ordinal))
            {
                return false;
            }

            try
            {
                var root = Path.GetPathRoot(path.Trim());
                if (string.IsNullOrEmpty(root) || new DriveInfo(root).DriveType != DriveType.Network)
                {
                    return false;
                }

                mappedRoot = root;
                return true;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is IOException)
            {
                return false;
            }
        }
    }
}
