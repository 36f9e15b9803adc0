/*
 * Writes a job's encryption recovery material to a JSON file and reads such a file back into a
 * RecoveryKeyFileData. Export refuses a job missing any required field, stamps the format version
 * and local export time, and adds the DPAPI entropy and DPAPI-wrapped key only as a pair.
 * TryImport requires the same four key fields, fills defaults for title and date, and maps empty
 * DPAPI fields to null. Read, parse and argument errors during import yield null instead of an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using DraneRia.Core.Models;

namespace DraneRia.Core.Services.Encryption
{
    /// <summary>
    /// Exports and imports the recovery material for a job as a single JSON file — saved, for example, to a USB drive to
    /// restore from on another machine if the DPAPI copy in the <c>Jobs</c> table is unavailable.
    /// </summary>
    public static class RecoveryKeyFileService
    {
        public static void Export(Job job, string filePath)
        {
            // These are the fields TryImport insists on, plus the enabled flag, so a file written
            // here carries everything import checks for.
            if (!job.EncryptionEnabled
                || string.IsNullOrEmpty(job.EncryptionAlgorithm)
                || string.IsNullOrEmpty(job.EncryptionPasswordHashForVerification)
                || string.IsNullOrEmpty(job.EncryptionKeySalt)
                || string.IsNullOrEmpty(job.WrappedDekPassword))
            {
                throw new InvalidOperationException("This job does not have complete encryption key material to export.");
            }

            var payload = new Dictionary<string, object>
            {
                ["formatVersion"] = RecoveryKeyFileData.CurrentFormatVersion,
                ["jobTitle"] = job.JobTitle,
                ["exportedDate"] = DateTime.Now.ToString("o"),
                ["encryptionAlgorithm"] = job.EncryptionAlgorithm,
                ["encryptionPasswordHashForVerification"] = job.EncryptionPasswordHashForVerification,
                ["encryptionKeySalt"] = job.EncryptionKeySalt,
                ["wrappedDekPassword"] = job.WrappedDekPassword
            };

            // The DPAPI wrap rides along only when both halves are present.
            if (!string.IsNullOrEmpty(job.DpapiEntropy) && !string.IsNullOrEmpty(job.WrappedDekDpapi))
            {
                payload["dpapiEntropy"] = job.DpapiEntropy;
                payload["wrappedDekDpapi"] = job.WrappedDekDpapi;
            }

            var serializer = new JavaScriptSerializer();
            // The whole file is overwritten in one call; an existing export at the same path is
            // replaced.
            File.WriteAllText(filePath, serializer.Serialize(payload));
        }

        /// <summary>Returns null if the file is missing, malformed, or not a Dorrarel recovery-key export.</summary>
        public static RecoveryKeyFileData? TryImport(string filePath)
        {
            try
            {
                string json = File.ReadAllText(filePath);
                var serializer = new JavaScriptSerializer();
                // A JSON array or bare value deserializes to something other than a dictionary and
                // is rejected here, before any field is read.
                if (serializer.DeserializeObject(json) is not Dictionary<string, object> data)
                {
                    return null;
                }

                string? jobTitle = GetString(data, "jobTitle");
                string? algorithm = GetString(data, "encryptionAlgorithm");
                string? verificationHash = GetString(data, "encryptionPasswordHashForVerification");
                string? keySalt = GetString(data, "encryptionKeySalt");
                string? wrappedDek = GetString(data, "wrappedDekPassword");

                // Only these four fields decide acceptance; a missing jobTitle is tolerated and
                // becomes "(unknown job)" below.
                if (string.IsNullOrEmpty(algorithm) || string.IsNullOrEmpty(verificationHash)
                    || string.IsNullOrEmpty(keySalt) || string.IsNullOrEmpty(wrappedDek))
                {
                    return null;
                }

                // A missing or unparsable exportedDate becomes DateTime.MinValue. The two DPAPI
                // fields are mapped one by one, so a hand-edited file with only one half keeps
                // that half while the other is null.
                return new RecoveryKeyFileData
                {
                    JobTitle = jobTitle ?? "(unknown job)",
                    ExportedDate = data.TryGetValue("exportedDate", out object? dateRaw) && dateRaw is string dateStr
                        && DateTime.TryParse(dateStr, out var parsed) ? parsed : DateTime.MinValue,
                    EncryptionAlgorithm = algorithm,
                    EncryptionPasswordHashForVerification = verificationHash,
                    EncryptionKeySalt = keySalt,
                    WrappedDekPassword = wrappedDek,
                    DpapiEntropy = GetString(data, "dpapiEntropy") is { Length: > 0 } entropy ? entropy : null,
                    WrappedDekDpapi = GetString(data, "wrappedDekDpapi") is { Length: > 0 } wrapped ? wrapped : null
                };
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
            {
                return null;
            }
        }

        private static string? GetString(Dictionary<string, object> data, string key)
        {
            // A value that is present but not a string, such as "encryptionKeySalt": 5, comes back
            // as null just like a missing key, and so fails the required-field check.
            return data.TryGetValue(key, out object? value) ? value as string : null;
        }
    }
}
