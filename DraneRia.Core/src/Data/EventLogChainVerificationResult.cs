/*
 * Immutable outcome of one walk over the event log chain: rows read, event ids that failed, the
 * messages kept, and whether the stored head disagreed.
 */
using System.Collections.Generic;

namespace DraneRia.Core.Data
{
    public sealed class EventLogChainVerificationResult
    {
        public EventLogChainVerificationResult(
            long rowsChecked,
            IReadOnlyList<long> brokenEventIds,
            IReadOnlyList<string> problems,
            bool headMismatch)
        {
            RowsChecked = rowsChecked;
            BrokenEventIds = brokenEventIds;
            Problems = problems;
            HeadMismatch = headMismatch;
        }

        public long RowsChecked { get; }
        public IReadOnlyList<long> BrokenEventIds { get; }
        public IReadOnlyList<string> Problems { get; }
        public bool HeadMismatch { get; }
        /// <summary>
        /// Problems is not consulted here, so this is true only when no id failed and the head
        /// matched.
        /// </summary>
        public bool IsIntact => BrokenEventIds.Count == 0 && !HeadMismatch;
    }
}
