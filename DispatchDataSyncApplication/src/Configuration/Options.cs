/*
 * Settings classes that the client and server programs bind from the Storage, AzureAd, Api and
 * ConnectionStrings configuration sections. Each string starts empty, so a missing key reads as ""
 * rather than null.
 */
namespace Dispatch.DataSync.Application.Configuration;

public class StorageOptions
{
    public string StorageUri { get; set; } = "";
    public string MigrationsContainer { get; set; } = "";
    public string SubscriptionId { get; set; } = "";
    public string ResourceGroupName { get; set; } = "";
    public string StorageAccountName { get; set; } = "";
    public string ReaderRoleId { get; set; } = "";
    public string BacpacExportPath { get; set; } = "";
}

public class AzureAdOptions
{
    public string Scope { get; set; } = "";
}

public class ApiOptions
{
    public string Url { get; set; } = "";
}

public class ConnectionStrings
{
    /// <summary>
    /// Holds a {tenantId} placeholder that AzureSqlProvider replaces to reach each tenant's
    /// database.
    /// </summary>
    public string SqlExport { get; set; } = "";
}
