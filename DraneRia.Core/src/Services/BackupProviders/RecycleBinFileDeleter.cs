using Microsoft.VisualBasic.FileIO;

namespace DraneRia.Core.Services.BackupProviders;

/// <summary>Moves one file to the Recycle Bin through the framework's own shell file operation.</summary>
public static class RecycleBinFileDeleter
{
    /// <summary>Throws IOException, UnauthorizedAccessException, SecurityException, ArgumentException or NotSupportedException when the file cannot be moved.</summary>
    public static void MoveToRecycleBin(string path)
    {
        FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
    }
}
