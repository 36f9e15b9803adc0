using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace DraneRia.Core.Services.Updates
{
    /// <summary>
    /// Parses the update manifest JSON (see <see cref="UpdateVersionEntry"/>/<see cref="UpdateManifest"/>)
    /// using <c>System.Web.Script.Serialization.JavaScriptSerializer</c> from
    /// <c>System.Web.Extensions</c> rather than a third-party JSON library.
    /// Deliberately its own static class with no HTTP/<c>FileLogger</c> dependency, so the
    /// parse step can be unit-tested with a plain JSON string and zero network involvement.
    /// </summary>
    internal static class UpdateManifestParser
    {
        public static UpdateManifest Parse(string json)
        {
            // The 'as' cast turns a top-level array or scalar into null, which is then reported as
            // a missing "versions" key.
            var root = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
            object versionsRaw;

            if (root == null || !root.TryGetValue("versions", out versionsRaw))
            {
                throw new FormatException("Update manifest JSON did not contain a top-level \"versions\" array.");
            }

            // JSON arrays come back as object[], so this check passes them; a string would also
            // pass, and each of its characters then fails the object check below.
            if (!(versionsRaw is System.Collections.IEnumerable versionsEnumerable))
            {
                throw new FormatException("Update manifest's \"versions\" was not an array.");
            }

            var versions = new List<UpdateVersionEntry>();
            foreach (object rawEntry in versionsEnumerable)
            {
                if (!(rawEntry is Dictionary<string, object> entry))
                {
                    throw new FormatException("Update manifest's \"versions\" array contained a non-object entry.");
                }

                // A mandatory value that is missing or not a JSON boolean, such as "true" as a
                // string, counts as false.
                bool mandatory = false;
                object mandatoryRaw;
                if (entry.TryGetValue("mandatory", out mandatoryRaw) && mandatoryRaw is bool)
                {
                    mandatory = (bool)mandatoryRaw;
                }

                versions.Add(new UpdateVersionEntry
                {
                    Version = GetString(entry, "version"),
                    ReleaseDate = GetString(entry, "releaseDate"),
                    ReleaseNotes = GetString(entry, "releaseNotes"),
                    DownloadUrl = GetString(entry, "downloadUrl"),
                    Sha256 = GetString(entry, "sha256"),
                    Mandatory = mandatory,
                });
            }

            return new UpdateManifest { Versions = versions };
        }

        private static string GetString(Dictionary<string, object> entry, string key)
        {
            object raw;
            // A missing key or a non-string value gives an empty string, so a bad version is later
            // skipped as unparseable rather than rejected here.
            return entry.TryGetValue(key, out raw) ? raw as string ?? string.Empty : string.Empty;
        }
    }
}
