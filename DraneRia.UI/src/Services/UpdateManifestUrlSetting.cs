using System.Configuration;
using DraneRia.Core.Services.Updates;

namespace DraneRia.UI.Services;

/// <summary>
/// The update manifest URL from the <c>UpdateManifestUrl</c> appSetting of Dorrarel.exe.config;
/// when it is missing or empty, <see cref="UpdateService.DefaultManifestUrl"/>.
/// </summary>
public static class UpdateManifestUrlSetting
{
    public const string AppSettingKey = "UpdateManifestUrl";

    public static string Read()
    {
        string? configured = ConfigurationManager.AppSettings[AppSettingKey];
        return string.IsNullOrWhiteSpace(configured) ? UpdateService.DefaultManifestUrl : configured.Trim();
    }
}
