using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DraneRia.Core.Services.DataGuardian;

/// <summary>
/// Decoy ("honeypot") files. They look like business documents but have no business in
/// being opened, edited, renamed, moved or deleted - so any touch is an early-ransomware
/// signal. Decoys are placed hidden and are only removed while still pristine - a decoy
/// someone edited stays on disk to keep the evidence.
/// </summary>
public static class DataGuardianHoneypots
{
    /// <summary>The fixed decoy file names, in placement order (the first N are used).</summary>
    public readonly static IReadOnlyList<string> FileNames = new[]
    {
        "_Archive_Index.txt",
        "zz_Accounts_Backup.txt",
        "Company_Contacts.txt",
        "Financial_Summary.txt",
        "Invoices_Register.txt",
        "Payroll_Notes.txt",
        "Project_Records.txt",
        "Tax_Documents_List.txt",
        "Customer_List_Export.txt",
        "Staff_Directory.txt",
    };

    /// <summary>
    /// The count is clamped to 0..FileNames.Count, so negative or oversized counts are safe and the
    /// first N names are always the same.
    /// </summary>
    public static IReadOnlyList<string> NamesFor(int count) => FileNames.Take(Math.Max(0, Math.Min(count, FileNames.Count))).ToList();

    public static IReadOnlyList<string> PathsFor(string folder, int count) =>
        NamesFor(count).Select(name => Path.Combine(folder, name)).ToList();

    /// <summary>
    /// Only the first count names are decoys; names beyond the current count are treated as
    /// ordinary files.
    /// </summary>
    public static bool IsHoneypotName(string fileName, int count) =>
        NamesFor(count).Contains(fileName, StringComparer.OrdinalIgnoreCase);

    /// <summary>Fixed content per decoy name - a byte-for-byte comparison is the tamper check.</summary>
    public static byte[] ContentFor(string fileName)
    {
        var sb = new StringBuilder();
        sb.AppendLine("DORRAREL DATA GUARDIAN - DECOY FILE");
        sb.AppendLine("This file is a ransomware early-warning decoy placed by Dorrarel Data Guardian.");
        sb.AppendLine("It contains no real data. Please do not open, edit, rename, move or delete it:");
        sb.AppendLine("any change to it raises a Critical alert in Dorrarel.");
        sb.AppendLine("To stop using decoy files, turn Data Guardian off (or set the decoy file count to 0)");
        sb.AppendLine("in Dorrarel > Settings > Data Guardian; untouched decoys are then removed automatically.");
        sb.AppendLine();
        sb.AppendLine("Decoy: " + fileName);
        // The content depends only on the file name, so IsIntact can rebuild the expected bytes
        // without any stored state.
        for (var row = 1; row <= 24; row++)
            sb.AppendLine($"Record {row:D3}: placeholder entry - no data.");
        // ASCII encoding keeps the byte length fixed for a given name, which the length check in
        // IsIntact relies on.
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    /// <summary>True when the file still has exactly its placed content.</summary>
    public static bool IsIntact(string path)
    {
        try
        {
            var expected = ContentFor(Path.GetFileName(path));
            // Write and delete sharing let the check open a decoy another process still holds
            // open.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                // A length mismatch settles the question without reading the file.
                if (stream.Length != expected.Length) return false;
                var actual = new byte[expected.Length];
                var offset = 0;
                while (offset < actual.Length)
                {
                    var read = stream.Read(actual, offset, actual.Length - offset);
                    // A stream ending before the expected length counts as tampered.
                    if (read == 0) return false;
                    offset += read;
                }
                return actual.SequenceEqual(expected);
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
            || ex is ArgumentException || ex is NotSupportedException)
        {
            return false;   // an unreadable file is not a pristine decoy
        }
    }

    /// <summary>
    /// Places any missing decoys. <paramref name="beforeWrite"/> fires before each new
    /// file is written.
    /// </summary>
    public static IReadOnlyList<string> EnsurePlaced(string folder, int count, Action<string>? beforeWrite = null)
    {
        var placed = new List<string>();
        foreach (var path in PathsFor(folder, count))
        {
            // An existing file or folder with a decoy's name is left alone, whatever its content.
            if (File.Exists(path) || Directory.Exists(path)) continue;
            try
            {
                // The callback fires before the write, so the caller can expect the resulting
                // Created event. On the Created path it fires even if the write then fails.
                beforeWrite?.Invoke(path);
                // FileMode.CreateNew is atomic: it fails if the file appeared meanwhile
                // (user file of the same name, or a concurrent placement), so a decoy
                // never clobbers real user data.
                using (var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    var content = ContentFor(Path.GetFileName(path));
                    fs.Write(content, 0, content.Length);
                }
                // If setting Hidden fails, the written decoy stays visible and is not reported as
                // placed.
                File.SetAttributes(path, FileAttributes.Hidden);
                placed.Add(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Read-only or otherwise inaccessible folder - best effort.
            }
        }
        return placed;
    }

    /// <summary>
    /// Removes every decoy beyond the first <paramref name="keepCount"/> that is still
    /// present and byte-identical. A decoy the user has edited, renamed or replaced is
    /// left on disk as evidence/their own file.
    /// </summary>
    public static IReadOnlyList<string> RemoveUntouched(string folder, int keepCount, Action<string>? beforeDelete = null)
    {
        var removed = new List<string>();
        // A negative keep count removes every untouched decoy.
        foreach (var name in FileNames.Skip(Math.Max(0, keepCount)))
        {
            var path = Path.Combine(folder, name);
            if (!File.Exists(path) || !IsIntact(path)) continue;
            try
            {
                beforeDelete?.Invoke(path);
                // Attributes are reset before deletion so hidden or read-only flags do not block
                // File.Delete.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
                removed.Add(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // best effort
            }
        }
        return removed;
    }
}
