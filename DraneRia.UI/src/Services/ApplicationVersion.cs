using System;
using System.Reflection;

namespace DraneRia.UI.Services;

/// <summary>
/// The shipped build version as <c>major.minor.build</c>, read from the
/// assembly version stamp.
/// </summary>
public static class ApplicationVersion
{
    public static string Current
    {
        get
        {
            Version? version = Assembly.GetExecutingAssembly().GetName().Version;
            return version is null ? string.Empty : $"{version.Major}.{version.Minor}.{version.Build}";
        }
    }
}
