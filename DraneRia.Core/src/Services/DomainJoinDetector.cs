/*
 * Asks WMI whether this Windows machine belongs to a domain, and answers false whenever it cannot
 * tell.
 */
using System;
using System.Management;

namespace DraneRia.Core.Services
{
    public static class DomainJoinDetector
    {
        public static bool IsLocalMachineDomainJoined(FileLogger? fileLogger = null)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT PartOfDomain FROM Win32_ComputerSystem");
                using var results = searcher.Get();
                foreach (ManagementObject result in results)
                {
                    var value = result["PartOfDomain"];
                    // The first result whose PartOfDomain is a bool decides the answer; if there
                    // is none, the method returns false.
                    if (value is bool partOfDomain)
                        return partOfDomain;
                }
                return false;
            }
            catch (Exception ex) when (ex is ManagementException || ex is UnauthorizedAccessException || ex is System.Runtime.InteropServices.COMException || ex is NotImplementedException)
            {
                // Only WMI, COM, access-denied and not-implemented errors are caught, and they are
                // logged when a logger is passed. Any other exception reaches the caller.
                fileLogger?.Log($"DomainJoinDetector: WMI query for Win32_ComputerSystem.PartOfDomain failed ({ex.GetType().Name}: {ex.Message}) — treating as not domain-joined (the more conservative choice: keeps the already-confirmed-working WNetAddConnection2 path rather than guessing this machine needs impersonation).");
                return false;
            }
        }
    }
}
