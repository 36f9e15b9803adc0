using System.Collections.Generic;
using DraneRia.Core.Models;

namespace DraneRia.Core.Services.DataGuardian
{
    /// <summary>
    /// A concrete detection signal, reported by a detector and folded into the findings store.
    /// </summary>
    public sealed class DataGuardianSignal
    {
        /// <summary>
        /// Paths holds file paths or "EventLog #id" labels, depending on the alert type.
        /// </summary>
        public DataGuardianSignal(string alertType, string details, IReadOnlyList<string> paths)
        {
            // AlertType is a plain string such as "IntegrityMismatch" or "LogChainBroken", set by
            // the caller.
            AlertType = alertType;
            Details = details;
            Paths = paths;
        }

        public string AlertType { get; }
        public string Details { get; }
        public IReadOnlyList<string> Paths { get; }
    }
}
