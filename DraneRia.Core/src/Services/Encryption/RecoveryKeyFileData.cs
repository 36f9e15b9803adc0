using System;

namespace DraneRia.Core.Services.Encryption;

// The .genxkey recovery key file contents: the password-based key material of an encrypted backup job so a
// restore on a different machine (where the local DPAPI-wrapped DEK isn't available) can decrypt with the
// password. Never contains the raw DEK or the raw password.
public sealed class RecoveryKeyFileData
{
    /// <summary>
    /// Identifies the layout of this file so readers can recognise which format version they are
    /// loading.
    /// </summary>
    public const int CurrentFormatVersion = 2;

    public required string JobTitle { get; init; }
    public required DateTime ExportedDate { get; init; }

    public required string EncryptionAlgorithm { get; init; }
    public required string EncryptionPasswordHashForVerification { get; init; }
    public required string EncryptionKeySalt { get; init; }
    public required string WrappedDekPassword { get; init; }

    // Optional extras — when present, restore can try to silently unwrap first, falling back to the password path.
    public string? DpapiEntropy { get; init; }
    /// <summary>
    /// Only usable on a machine whose DPAPI scope can unwrap it; elsewhere the restore has to use
    /// the password fields.
    /// </summary>
    public string? WrappedDekDpapi { get; init; }
}
