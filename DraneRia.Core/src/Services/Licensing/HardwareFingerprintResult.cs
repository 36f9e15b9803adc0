/*
 * Holds a computed hardware fingerprint and the source fields that were blank.
 */
namespace DraneRia.Core.Services.Licensing;

public sealed class HardwareFingerprintResult
{
    public required string Fingerprint { get; init; }
    public required IReadOnlyList<string> MissingFields { get; init; }
}
