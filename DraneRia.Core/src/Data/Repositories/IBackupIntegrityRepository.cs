/*
 * Stores backup integrity records, read by id or as a list capped at maxRows; UpdateVerification
 * records a later check's status, time and detail.
 */
using DraneRia.Core.Models;

namespace DraneRia.Core.Data.Repositories;

public interface IBackupIntegrityRepository
{
    int Add(BackupIntegrityRecord record);
    BackupIntegrityRecord? GetById(int recordId);
    IReadOnlyList<BackupIntegrityRecord> GetList(int maxRows);
    int Count();
    void UpdateVerification(int recordId, string status, DateTime verifiedUtc, string detail);
}
