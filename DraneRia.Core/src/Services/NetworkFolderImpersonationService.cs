using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace DraneRia.Core.Services
{
    /// <summary>
    /// On a domain-joined machine, applies a share's stored credentials by logging the account on
    /// and impersonating it for the rest of the run. A username can be written several ways, so
    /// each way it can be read is tried, the job's remembered format first.
    /// </summary>
    public static class NetworkFolderImpersonationService
    {
        /// <summary>DOMAIN\user: the part before the backslash is the domain.</summary>
        public const string DomainBackslashUserFormat = "DomainBackslashUser";
        /// <summary>user@domain passed whole as a user principal name.</summary>
        public const string UserPrincipalNameFormat = "UserPrincipalName";
        /// <summary>A bare name in this machine's domain.</summary>
        public const string MachineDomainFormat = "MachineDomain";
        /// <summary>A bare name as a local account of this machine.</summary>
        public const string LocalAccountFormat = "LocalAccount";

        // NETWORK_CLEARTEXT checks the password and keeps it, so the impersonated thread can
        // authenticate to the remote share.
        private const int Logon32LogonNetworkCleartext = 8;
        private const int Logon32ProviderDefault = 0;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LogonUser(string username, string? domain, string? password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Throws a <see cref="Win32Exception"/> with the last logon error when no format of the
        /// username logs on.
        /// </summary>
        public static NetworkFolderImpersonationSession Connect(string username, string? password, string? preferredFormatHint)
        {
            var lastError = 0;
            foreach (var (format, user, domain) in GetCandidates(username).OrderBy(c => c.Format == preferredFormatHint ? 0 : 1))
            {
                if (!LogonUser(user, domain, password, Logon32LogonNetworkCleartext, Logon32ProviderDefault, out var token))
                {
                    lastError = Marshal.GetLastWin32Error();
                    continue;
                }

                try
                {
                    // WindowsIdentity keeps its own duplicate of the token.
                    var identity = new WindowsIdentity(token);
                    return new NetworkFolderImpersonationSession(identity, identity.Impersonate(), format);
                }
                finally
                {
                    CloseHandle(token);
                }
            }

            throw new Win32Exception(lastError);
        }

        private static IEnumerable<(string Format, string User, string? Domain)> GetCandidates(string username)
        {
            var backslash = username.IndexOf('\\');
            if (backslash > 0)
            {
                yield return (DomainBackslashUserFormat, username.Substring(backslash + 1), username.Substring(0, backslash));
                yield break;
            }

            if (username.IndexOf('@') > 0)
            {
                yield return (UserPrincipalNameFormat, username, null);
                yield break;
            }

            yield return (MachineDomainFormat, username, Environment.UserDomainName);
            yield return (LocalAccountFormat, username, ".");
        }
    }
}
