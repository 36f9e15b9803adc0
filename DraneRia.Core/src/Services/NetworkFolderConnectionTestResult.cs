/*
 * Result of one network folder connection test, with its user-facing message.
 */
namespace DraneRia.Core.Services
{
    public sealed class NetworkFolderConnectionTestResult
    {
        public required bool Success { get; init; }
        public required string Message { get; init; }
    }
}
