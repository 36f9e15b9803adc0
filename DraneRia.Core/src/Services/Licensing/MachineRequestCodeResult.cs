/*
 * Holds a request code string together with a plaintext string.
 */
namespace DraneRia.Core.Services.Licensing;

public sealed class MachineRequestCodeResult
{
    public required string Plaintext { get; init; }
    public required string RequestCode { get; init; }
}
