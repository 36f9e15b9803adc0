using System;
using System.IO;

namespace DraneRia.Core.Services
{
    /// <summary>
    /// Values read from the small INI-style install config file: CompanyName / ComputerName.
    /// A value missing from the file stays null.
    /// </summary>
    public sealed class InstallConfig
    {
        public string CompanyName { get; init; }
        public string ComputerName { get; init; }
    }

    public static class InstallConfigReader
    {
        public const string FileName = "install-config.ini";

        /// <summary>
        /// Returns null when the config file is absent; otherwise an InstallConfig whose fields
        /// are null for any value not present in the file. Expects lines of the form Key=Value
        /// with optional surrounding whitespace; blank lines, lines without '=' and lines
        /// starting with ';' or '#' are ignored.
        /// </summary>
        public static InstallConfig TryRead(string directoryPath)
        {
            string configPath = Path.Combine(directoryPath, InstallConfigReader.FileName);
            if (!File.Exists(configPath))
            {
                return null;
            }

            string companyName = null;
            string computerName = null;

            // When a key repeats, the last occurrence wins.
            foreach (string rawLine in File.ReadAllLines(configPath))
            {
                string line = rawLine.Trim();
                // Trimming first lets indented comments and blank lines with only whitespace be
                // skipped too.
                if (line.Length == 0 || line.StartsWith(";", StringComparison.Ordinal) || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                // Only the first '=' splits the line, so values may themselves contain '='.
                int equalsIndex = line.IndexOf('=');
                if (equalsIndex < 0)
                {
                    continue;
                }

                string key = line.Substring(0, equalsIndex).Trim();
                // "CompanyName=" with nothing after it yields an empty string, not null. Null
                // means the key never appeared.
                string value = line.Substring(equalsIndex + 1).Trim();

                // Keys are matched case-insensitively, and unknown keys are ignored.
                if (key.Equals("CompanyName", StringComparison.OrdinalIgnoreCase))
                {
                    companyName = value;
                }
                else if (key.Equals("ComputerName", StringComparison.OrdinalIgnoreCase))
                {
                    computerName = value;
                }
            }

            return new InstallConfig { CompanyName = companyName, ComputerName = computerName };
        }
    }
}
