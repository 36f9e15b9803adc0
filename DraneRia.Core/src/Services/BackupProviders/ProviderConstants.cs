namespace DraneRia.Core.Services.BackupProviders;

/// <summary>
/// Names in MySQL's information_schema that the backup size estimate reads.
/// </summary>
public static class ProviderConstants
{
    public const string TableTables = "information_schema.TABLES";
    public const string ColumnTableSchema = "TABLE_SCHEMA";
    public const string ColumnDataLength = "DATA_LENGTH";
    public const string ColumnIndexLength = "INDEX_LENGTH";
}
