using DraneRia.Core.Services.RestoreProviders;

namespace DraneRia.Core.Services.BackupProviders;

/// <summary>
/// Tells Oracle-supplied accounts apart from user schemas for Test Connection's schema list, using
/// the same list of system accounts that schema detection in a dump leaves out.
/// </summary>
public static class OracleSystemSchemaFilter
{
    public static bool IsUserSchema(string schemaName) => !OracleImpdpOutputParser.SystemSchemaNames.Contains(schemaName);
}
