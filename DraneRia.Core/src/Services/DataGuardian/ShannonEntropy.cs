/*
 * Measures the byte-level Shannon entropy of a buffer, in bits per byte from 0 to 8. SampleFile
 * reads up to 64 KiB from the start of a file and returns null when fewer than 1 KiB can be read
 * or when opening or reading fails.
 */
namespace DraneRia.Core.Services.DataGuardian;

public static class ShannonEntropy
{
    public const int DefaultSampleBytes = 65_536;

    public const int MinimumSampleBytes = 1_024;

    public static double Compute(byte[] buffer, int count)
    {
        if (count <= 0)
            return 0;

        var histogram = new int[256];

        for (int i = 0; i < count; i++)
            histogram[buffer[i]]++;

        double entropy = 0;

        foreach (int frequency in histogram)
        {
            if (frequency == 0)
                continue;

            // 1024 bytes holding each value 4 times give p = 1/256 for each value and 8 bits. A
            // buffer of one repeated byte gives 0.
            double probability = (double)frequency / count;

            entropy -= probability * Math.Log(probability, 2);
        }

        return entropy;
    }

    public static double? SampleFile(string path, int maxBytes = DefaultSampleBytes)
    {
        try
        {
            // The share flags let other processes keep writing to or deleting the file while it is
            // sampled.
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 4096,
                options: FileOptions.SequentialScan);

            // The buffer takes the smaller of maxBytes and the file length. The length is clamped
            // to int.MaxValue before the cast.
            var buffer = new byte[Math.Min(maxBytes, (int)Math.Min(int.MaxValue, Math.Max(0L, stream.Length)))];

            if (buffer.Length < MinimumSampleBytes)
                return null;

            int read = 0;

            // Read may return fewer bytes than asked for, so the loop keeps reading. It stops
            // early at end of file if the file has shrunk.
            while (read < buffer.Length)
            {
                int chunk = stream.Read(buffer, read, buffer.Length - read);

                if (chunk == 0)
                    break;

                read += chunk;
            }

            return read >= MinimumSampleBytes ? Compute(buffer, read) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
