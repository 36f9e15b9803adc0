namespace DraneRia.Core.Models;

/// <summary>
/// A single persisted key/value setting.
/// </summary>
public class AppSetting
{
    public string SettingKey { get; set; } = string.Empty;
    /// <summary>
    /// Unlike the key, the value is nullable, so a stored setting may carry no value.
    /// </summary>
    public string? SettingValue { get; set; }
}
