/*
 * Shapes passed between the hosts: a tenant's status message, the client's tenant and scope, and a
 * user with its groups.
 */
namespace Dispatch.DataSync.Application.Models;

public record SyncStatus(string TenantId, string Status, string? Message);

public record ClientInformation(string TenantId, string Scope, string? Status);

public static class SyncStatuses
{
    public const string ExportInProgress = "ExportInProgress";
}

public class User
{
    public required string Id { get; set; }
    public IEnumerable<Group> Groups { get; set; } = [];
}

public class Group
{
    public required string Id { get; set; }
    public required string Name { get; set; }
}
