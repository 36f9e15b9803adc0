using System;
using System.Security.Principal;

namespace DraneRia.Core.Services
{
    /// <summary>
    /// One impersonated identity for the length of a run; disposing it returns to the app's own
    /// account.
    /// </summary>
    public sealed class NetworkFolderImpersonationSession : IDisposable
    {
        private readonly WindowsIdentity _identity;
        private readonly WindowsImpersonationContext _context;

        internal NetworkFolderImpersonationSession(WindowsIdentity identity, WindowsImpersonationContext context, string usedFormat)
        {
            _identity = identity;
            _context = context;
            UsedFormat = usedFormat;
        }

        /// <summary>The username format that logged on, remembered on the job so the next run tries it first.</summary>
        public string? UsedFormat { get; }

        public void Dispose()
        {
            _context.Undo();
            _identity.Dispose();
        }
    }
}
