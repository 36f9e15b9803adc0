namespace DraneRia.Core.Services;

/// <summary>Win32_OperatingSystem.ProductType: 1 is a workstation, anything else a server.</summary>
public enum WindowsProductType
{
    Unknown,
    Workstation,
    Server
}
