namespace DraneRia.Core.Services.DataGuardian;

/// <summary>
/// The file extensions Data Guardian knows: the common document, media, archive, data and code
/// formats of a desktop. A rename to, or an appended, extension outside this list is the mark
/// ransomware leaves on the files it encrypts.
/// </summary>
public static class FileExtensionCatalog
{
    /// <summary>Formats whose content is text or uncompressed data, so near-random content is out of place.</summary>
    private static readonly HashSet<string> LowEntropyExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".csv", ".tsv", ".log", ".md", ".rtf", ".xml", ".json", ".yaml", ".yml", ".ini", ".cfg", ".conf",
        ".htm", ".html", ".css", ".js", ".ts", ".cs", ".vb", ".java", ".py", ".c", ".cpp", ".h", ".sql", ".ps1", ".bat", ".sh",
        ".doc", ".xls", ".ppt", ".bmp", ".wav", ".svg", ".eml", ".vcf", ".ics"
    };

    private static readonly HashSet<string> FamiliarExtensions = new HashSet<string>(LowEntropyExtensions, StringComparer.OrdinalIgnoreCase)
    {
        ".docx", ".docm", ".dotx", ".xlsx", ".xlsm", ".xltx", ".pptx", ".pptm", ".odt", ".ods", ".odp", ".pdf", ".one", ".pst", ".ost", ".msg",
        ".jpg", ".jpeg", ".png", ".gif", ".tif", ".tiff", ".webp", ".heic", ".raw", ".psd", ".ai", ".ico",
        ".mp3", ".m4a", ".aac", ".flac", ".ogg", ".wma", ".mp4", ".m4v", ".mov", ".avi", ".mkv", ".wmv", ".webm",
        ".zip", ".7z", ".rar", ".gz", ".tgz", ".tar", ".bz2", ".xz", ".cab", ".iso",
        ".exe", ".dll", ".msi", ".sys", ".lnk", ".url", ".tmp", ".bak", ".old",
        ".genxenc", ".db", ".sqlite", ".mdb", ".accdb", ".mdf", ".ldf", ".dmp", ".backup", ".dat",
        ".xaml", ".resx", ".sln", ".csproj", ".config", ".pdb", ".jar", ".class", ".php", ".rb", ".go", ".rs"
    };

    /// <summary>True for a non-empty extension that is not among the known formats.</summary>
    public static bool IsUnfamiliar(string extension) =>
        !string.IsNullOrEmpty(extension) && !FamiliarExtensions.Contains(extension);

    public static bool IsTypicallyLowEntropy(string extension) =>
        !string.IsNullOrEmpty(extension) && LowEntropyExtensions.Contains(extension);

    /// <summary>
    /// True for a name such as "report.docx.locked": a familiar extension followed by an
    /// unfamiliar one.
    /// </summary>
    public static bool HasAppendedUnfamiliarExtension(string fileName)
    {
        string outer = Path.GetExtension(fileName);
        string inner = Path.GetExtension(Path.GetFileNameWithoutExtension(fileName));
        return IsUnfamiliar(outer) && !string.IsNullOrEmpty(inner) && !IsUnfamiliar(inner);
    }
}
