using System;
using System.IO;

namespace DraneRia.Core.Services
{
    /// <summary>
    /// Stream-based file copy with an explicit progress callback.
    /// The callback is invoked with the number of bytes written for every chunk
    /// (not once per completed file), so a long-running copy of a large file keeps
    /// progress visibly advancing chunk by chunk.
    /// </summary>
    public static class FileCopyHelper
    {
        public const int StreamBufferSizeBytes = 1024 * 1024;

        public static void CopyFileWithProgress(string sourcePath, string destPath, Action<int> onChunkWritten)
        {
            // FileShare.Read lets other readers keep the source open during the copy, while
            // FileShare.None on the destination keeps anyone from reading a half-written file.
            // FileMode.Create overwrites an existing destination.
            using (FileStream source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, StreamBufferSizeBytes, FileOptions.SequentialScan))
            using (FileStream dest = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, StreamBufferSizeBytes, FileOptions.SequentialScan))
            {
                byte[] buffer = new byte[StreamBufferSizeBytes];
                int bytesRead;
                // Read may return fewer bytes than the buffer holds, so only bytesRead bytes are
                // written and reported. A zero return ends the loop, so an empty source gives an
                // empty destination and no callback.
                while ((bytesRead = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    dest.Write(buffer, 0, bytesRead);
                    // The callback runs after each write, so the reported total never runs ahead
                    // of what is on disk.
                    onChunkWritten(bytesRead);
                }
            }

            // Timestamps are copied only after both streams are disposed. Setting them while the
            // destination was still open would be overwritten by the final flush of the write.
            try
            {
                FileInfo sourceInfo = new FileInfo(sourcePath);
                File.SetCreationTimeUtc(destPath, sourceInfo.CreationTimeUtc);
                File.SetLastWriteTimeUtc(destPath, sourceInfo.LastWriteTimeUtc);
            }
            catch (IOException)
            {
                // A copied file's own timestamp attributes are best-effort metadata —
                // the content is already written completely at this point, so a
                // timestamp-only copy failure must not fail the copy.
            }
            catch (UnauthorizedAccessException)
            {
                // Same best-effort reasoning as above: a destination that denies the
                // timestamp-only attribute copy does not undo a successful content copy.
            }
        }
    }
}
