using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace DraneRia.UI.Theme;

/// <summary>
/// Assembly-owned application icon access, shared process-wide.
/// </summary>
public static class AppIcon
{
    private const string ResourceName = "DraneRia.UI.Assets.Dorrarel.ico";

    /// <summary>
    /// Lazy&lt;T&gt; loads the icon at most once, thread-safely by default; a null result is cached
    /// too, so a missing icon is never retried.
    /// </summary>
    private static readonly Lazy<Icon?> Lazy = new(Load);

    public static Icon? Shared => Lazy.Value;

    private static Icon? Load()
    {
        try
        {
            using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
            // Null when the resource is absent; callers must handle a null Shared.
            return stream is null ? null : new Icon(stream);
        }
        catch (Exception)
        {
            // A missing icon resource only degrades the window icon and
            // must never block startup.
            return null;
        }
    }
}
