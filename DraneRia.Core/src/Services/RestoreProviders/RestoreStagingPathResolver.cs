/*
 * Picks and creates a scratch directory for restores. The preferred root is a _RestoreStaging
 * folder inside the job's destination folder, accepted only if a probe file can be written and
 * deleted there; otherwise the root is DraneRia\RestoreTemp under the common application data
 * folder, which is not probed. CreateUniqueStagingDir adds a fresh GUID-named subfolder on each
 * call, so separate restores get separate folders.
 */
namespace DraneRia.Core.Services.RestoreProviders;

public static class RestoreStagingPathResolver
{
    private const string StagingSubfolderName = "_RestoreStaging";

    public static string CreateUniqueStagingDir(string? jobDestinationFolder)
    {
        var stagingRoot = ResolveStagingRoot(jobDestinationFolder);

        var stagingDir = Path.Combine(stagingRoot, $"teltalix_restore_{Guid.NewGuid():N}");
        Directory.CreateDirectory(stagingDir);
        return stagingDir;
    }

    public static string ResolveStagingRoot(string? jobDestinationFolder)
    {
        if (!string.IsNullOrWhiteSpace(jobDestinationFolder))
        {
            var jobFolderStagingRoot = Path.Combine(jobDestinationFolder, StagingSubfolderName);
            if (IsWritable(jobFolderStagingRoot))
                return jobFolderStagingRoot;
        }

        return ProgramDataFallbackRoot();
    }

    public static string ProgramDataFallbackRoot() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "DraneRia", "RestoreTemp");

    private static bool IsWritable(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
            string probe = Path.Combine(directory, $".teltalix_write_probe_{Guid.NewGuid():N}.tmp");
            // Writing and deleting a zero-byte file proves create and delete rights, which
            // creating the directory alone does not.
            File.WriteAllBytes(probe, Array.Empty<byte>());
            File.Delete(probe);
            return true;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException ||
                                   ex is ArgumentException || ex is NotSupportedException)
        {
            return false;
        }
    }
}
