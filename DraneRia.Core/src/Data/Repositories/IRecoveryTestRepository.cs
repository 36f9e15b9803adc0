/*
 * Stores recovery test runs; the per-job lookups return nullable results, and
 * DataGuardianHealthService scores with GetLatestCompleted's Result.
 */
using DraneRia.Core.Models;

namespace DraneRia.Core.Data.Repositories;

public interface IRecoveryTestRepository
{
    int Add(RecoveryTestRun run);
    RecoveryTestRun? GetById(int testId);
    IReadOnlyList<RecoveryTestRun> GetList(int? jobId, int maxRows);
    RecoveryTestRun? GetLatestCompleted(int jobId);
    RecoveryTestRun? GetLatestAttempt(int jobId);
    DateTime? GetLastSuccessUtc(int jobId);
}
