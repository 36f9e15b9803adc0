using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DraneRia.Core.Services
{
    /// <summary>
    /// Connects a UNC share with a stored username and password through WNetAddConnection2, without
    /// a drive letter, for the length of one backup run (the path used on machines that are not
    /// domain-joined).
    /// </summary>
    public static class NetworkFolderConnectionService
    {
        private const int ResourceTypeDisk = 1;
        private const int ErrorNoNetwork = 1222;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NetResource
        {
            public int Scope;
            public int Type;
            public int DisplayType;
            public int Usage;
            public string? LocalName;
            public string? RemoteName;
            public string? Comment;
            public string? Provider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(ref NetResource netResource, string? password, string? username, int flags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        /// <summary>
        /// Throws a <see cref="Win32Exception"/> carrying the Windows error (bad password, path not
        /// found, ...) when the share cannot be connected, so RetryHelper retries it.
        /// </summary>
        public static void Connect(string uncPath, string? username, string? password)
        {
            var resource = new NetResource { Type = ResourceTypeDisk, RemoteName = GetShareRoot(uncPath) };
            int result;
            try
            {
                result = WNetAddConnection2(ref resource, password, username, 0);
            }
            catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
            {
                // Without Windows' mpr.dll (Mono) there is no network provider to reach the share.
                result = ErrorNoNetwork;
            }

            if (result != 0)
            {
                throw new Win32Exception(result);
            }
        }

        /// <summary>
        /// Drops the connection made by <see cref="Connect"/>. Its result is not checked, since it
        /// runs in cleanup after the backup's result is decided.
        /// </summary>
        public static void Disconnect(string uncPath)
        {
            WNetCancelConnection2(GetShareRoot(uncPath), 0, true);
        }

        /// <summary>
        /// WNetAddConnection2 takes the share itself, so \\server\share\folder becomes \\server\share.
        /// </summary>
        private static string GetShareRoot(string uncPath)
        {
            var parts = uncPath.TrimStart('\\').Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length >= 2 ? @"\\" + parts[0] + @"\" + parts[1] : uncPath.TrimEnd('\\');
        }
    }
}
