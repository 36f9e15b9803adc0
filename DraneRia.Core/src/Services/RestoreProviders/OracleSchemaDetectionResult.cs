/*
 * Outcome of an Oracle schema detection, built through two factories: Ok sets Success and the
 * schema list, while Fail sets Success false, an empty list rather than null, and the error
 * message.
 */
namespace DraneRia.Core.Services.RestoreProviders;

public sealed class OracleSchemaDetectionResult
{
    public required bool Success { get; init; }
    public required IReadOnlyList<string> DetectedSchemas { get; init; }
    public string? ErrorMessage { get; init; }

    public static OracleSchemaDetectionResult Ok(IReadOnlyList<string> detectedSchemas) =>
        new() { Success = true, DetectedSchemas = detectedSchemas };

    public static OracleSchemaDetectionResult Fail(string errorMessage) =>
        new() { Success = false, DetectedSchemas = Array.Empty<string>(), ErrorMessage = errorMessage };
}
