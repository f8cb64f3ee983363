/*
 * Contracts between the two hosts and the infrastructure. On the server, each request or hub call
 * first hands the caller's claims to IUserContextService, and only then is its TenantId read to
 * pick the tenant. The hub records a start with ISyncStatusTrackerService and passes the operation
 * to ISynchronizationService. The client works on its local database through
 * ILocalDatabaseProvider and reaches the server through ISynchronizationClientProvider. At server
 * start, ISynchronizationServerProvider.SetupAsync runs; when a reset is asked for, the local
 * synchronization and the current scope's snapshot data are deleted first.
 */
using Dispatch.DataSync.Application.Models;
using System.Security.Claims;

namespace Dispatch.DataSync.Application.Interfaces;

public interface ISynchronizationService
{
    Task ExecuteAsync(string tenantId, string operation, CancellationToken cancellationToken);
}

public interface IUserContextService
{
    /// <summary>
    /// These are filled by SetUserClaims; the server calls that before reading TenantId.
    /// </summary>
    string TenantId { get; set; }
    string TenantGroupId { get; set; }
    Task SetUserClaims(ClaimsPrincipal user);
}

public interface ISyncStatusTrackerService
{
    Task StartSync(string tenantId);
    Task EndSync(string tenantId);
    Task UpdateStatus(SyncStatus status);
    bool TryGetStatus(string tenantId, out string status);
    bool IsSyncInProgress(string tenantId);
}

public interface ISynchronizationServerProvider
{
    /// <summary>
    /// The server passes true only when it was started with --reset, right after deleting the old
    /// synchronization data.
    /// </summary>
    Task SetupAsync(bool force = false);
    Task CreateSnapshotAsync(string tenantId);
    Task DeleteLocalSynchronizationAsync();
    Task InitializeSynchronizationAsync(string tenantId, CancellationToken cancellationToken);
    Task ApplySynchronizationAsync(string tenantId);
    void DeleteSnapshotDataForTenant(string tenantId);
    void DeleteSnapshotDataForScope(string scope);
}

public interface ISynchronizationClientProvider
{
    Task StartSynchronizationAsync(ClientInformation clientInformation, CancellationToken cancellationToken);
    Task StartExportAsync(ClientInformation clientInformation, CancellationToken cancellationToken);
}

public interface IDatabaseProvider
{
    Task CreateDatabaseIfNotExistsAsync(string tenantId, CancellationToken cancellationToken);
    Task<string> ExportDatabaseAsync(string tenantId, CancellationToken cancellationToken);
}

public interface IStorageProvider
{
    Task CreateStorageIfNotExistsAsync(string tenantId, string tenantGroupId, CancellationToken cancellationToken = default);
}

public interface IStorageClient
{
    Task<IEnumerable<string>> DownloadAllAsync(string remotePath, string localPath, string extension = "", string prefix = "", CancellationToken cancellationToken = default);
    Task<bool> DownloadAsync(string remotePath, string localPath, CancellationToken cancellationToken = default);
}

public interface IUserProvider
{
    Task<User> GetUserInfo(string userId);
}

public interface IMigrationService
{
    Task ApplyMigrations(string migrationsPath, CancellationToken cancellationToken = default);
}

public interface ILocalDatabaseProvider
{
    /// <summary>
    /// The client treats false as a missing database and fails its prepare command.
    /// </summary>
    Task<bool> OpenLocalDatabaseAsync(string databaseName = "");
    Task<bool> IsChangeTrackingEnabledAsync();
    Task EnableChangeTrackingAsync(bool closeConnection = false);
    Task DropAllTables();
}

public interface IRealTimeClient
{
    Task StartConnection(string tenantId, string operation, Action<bool, string?> callback, CancellationToken cancellationToken);
}

public interface IRealTimeStatusService
{
    Task PushStatus(SyncStatus status);
}
