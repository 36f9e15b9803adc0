using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace DraneRia.Core.Services
{
    /// <summary>
    /// Finds source files whose copy would land on a path too long for Windows once placed under
    /// the destination folder with the same structure, so the job wizard can warn before a run
    /// skips them.
    /// </summary>
    public static class LongPathChecker
    {
        /// <summary>MAX_PATH counts the terminating null, so a usable full path has at most 259 characters.</summary>
        public const int MaxPathLength = 260;

        public sealed class ScanResult
        {
            public bool HasOverLimitFiles => OverLimitCount > 0;
            public int OverLimitCount { get; init; }
            public int FilesScanned { get; init; }
            public IReadOnlyList<string> ExampleOverLimitPaths { get; init; } = Array.Empty<string>();
        }

        /// <summary>
        /// Walks every file under the source; throws IOException or UnauthorizedAccessException when
        /// a folder cannot be listed, and OperationCanceledException when cancelled.
        /// </summary>
        public static ScanResult ScanForOverLimitDestinationPaths(string sourceFolder, string destinationFolder, int maxExamples, CancellationToken cancellationToken)
        {
            var sourceRoot = Path.GetFullPath(sourceFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var examples = new List<string>();
            var overLimitCount = 0;
            var filesScanned = 0;

            foreach (var file in Directory.EnumerateFiles(sourceRoot, "*", SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();
                filesScanned++;

                // The copy keeps the path below the source folder, so the destination path is the
                // destination folder joined with that relative part.
                var relativePath = file.Substring(sourceRoot.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var destinationPath = Path.Combine(destinationFolder, relativePath);
                if (destinationPath.Length >= MaxPathLength)
                {
                    overLimitCount++;
                    if (examples.Count < maxExamples)
                    {
                        examples.Add(destinationPath);
                    }
                }
            }

            return new ScanResult { OverLimitCount = overLimitCount, FilesScanned = filesScanned, ExampleOverLimitPaths = examples };
        }
    }
}
