/*
 * Runs the server side of the sync through a shared WebServerAgent. It applies stored migrations
 * and provisions the current scope, builds per-tenant snapshots, and exports a tenant by syncing a
 * tenant-specific SQL database into the server provider. It also serves client HTTP sync requests
 * with the tenant id as a parameter and deletes snapshot folders. Progress of snapshot and export
 * runs is written to the status tracker as "SnapshotInProgress" or "ExportInProgress".
 */
using Dispatch.DataSync.Application.Configuration;
using Dispatch.DataSync.Application.Interfaces;
using Dispatch.DataSync.Application.Models;
using Dotmim.Sync;
using Dotmim.Sync.Enumerations;
using Dotmim.Sync.SqlServer;
using Dotmim.Sync.Web.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dispatch.DataSync.Infrastructure.Synchronization;

public class DotMimSyncServerProvider : ISynchronizationServerProvider
{
    private readonly WebServerAgent _webServerAgent;
    private readonly IOptions<ConnectionStrings> _connectionStrings;
    private readonly IOptions<StorageOptions> _storageOptions;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ISyncStatusTrackerService _statusTracker;
    private readonly IMigrationService _migration;
    private readonly ILogger<DotMimSyncServerProvider> _logger;

    public DotMimSyncServerProvider(WebServerAgent webServerAgent, IOptions<ConnectionStrings> connectionStrings, IOptions<StorageOptions> storageOptions, IHttpContextAccessor httpContextAccessor, ISyncStatusTrackerService statusTracker, IMigrationService migration, ILogger<DotMimSyncServerProvider> logger)
    {
        _webServerAgent = webServerAgent;
        _connectionStrings = connectionStrings;
        _storageOptions = storageOptions;
        _httpContextAccessor = httpContextAccessor;
        _statusTracker = statusTracker;
        _migration = migration;
        _logger = logger;
        // The shared agent's own logging goes through this provider's logger.
        _webServerAgent.Options.Logger = logger;
    }

    public async Task SetupAsync(bool force = false)
    {
        // Apply any migrations before deploying to make sure schemas are up to date
        var migrationURI = _storageOptions.Value.StorageUri + "/" + _storageOptions.Value.MigrationsContainer;
        // If migrations throw, the exception propagates and the scope is not provisioned.
        await _migration.ApplyMigrations(migrationURI, default);

        var progress = new Progress<ProgressArgs>(s => _logger.LogInformation("{ProgressPercentage:p}:  {TypeName}: {Message}", s.ProgressPercentage, s.TypeName, s.Message));
        await _webServerAgent.RemoteOrchestrator.ProvisionAsync(ScopeManager.CurrentScope, _webServerAgent.Setup,
             SyncProvision.None, force, progress: progress);
    }

    public async Task CreateSnapshotAsync(string tenantId)
    {
        // The TenantId parameter feeds the table filters built on the TenantId column, so the
        // snapshot holds only this tenant's filtered rows.
        var args = new SyncParameters { { "TenantId", tenantId } };
        // SynchronousProgress waits for each status update, so none can arrive after the final status.
        var progress = new SynchronousProgress<ProgressArgs>(s =>
        {
            // Each step overwrites the tenant's status with the percentage, type name and message,
            // so readers of the tracker see only the latest step.
            _statusTracker.UpdateStatus(new SyncStatus(tenantId, "SnapshotInProgress", $"{s.ProgressPercentage:p}:  {s.TypeName}: {s.Message}")).GetAwaiter().GetResult();
        });

        await _webServerAgent.RemoteOrchestrator.CreateSnapshotAsync(ScopeManager.CurrentScope, _webServerAgent.Setup, args, progress);
    }

    public Task DeleteLocalSynchronizationAsync()
    {
        return _webServerAgent.RemoteOrchestrator.DropAllAsync();
    }

    public async Task InitializeSynchronizationAsync(string tenantId, CancellationToken cancellationToken)
    {
        // The {tenantId} placeholder picks the tenant's export database, e.g. a template with
        // Database=Export_{tenantId} and tenant 42 becomes Database=Export_42.
        var serverSqlProvider = new SqlSyncChangeTrackingProvider(_connectionStrings.Value.SqlExport.Replace("{tenantId}", tenantId));

        // The tenant export database is the local side and the web agent's provider is the remote
        // side, so the tenant's rows flow into the server database using the shared agent options.
        var agent = new SyncAgent(serverSqlProvider, _webServerAgent.Provider, _webServerAgent.Options);
        var args = new SyncParameters { { "TenantId", tenantId } };
        var progress = new SynchronousProgress<ProgressArgs>(s =>
        {
            _statusTracker.UpdateStatus(new SyncStatus(tenantId, "ExportInProgress", $"{s.ProgressPercentage:p}:  {s.TypeName}: {s.Message}")).GetAwaiter().GetResult();
        });

        await agent.SynchronizeAsync(ScopeManager.CurrentScope, _webServerAgent.Setup, SyncType.Normal, args, progress, cancellationToken);
    }

    public async Task ApplySynchronizationAsync(string tenantId)
    {
        // The handler on the shared agent lives for this request only and sets the tenant parameter
        // of this request alone.
        var httpContext = _httpContextAccessor.HttpContext;
        using var _ = _webServerAgent.OnHttpGettingRequest(args =>
        {
            if (args.HttpContext == httpContext)
                args.Context.Parameters = new() { { "TenantId", tenantId } };
        });

        // The handler registration is disposed when this method returns, so later requests no
        // longer match it.
        await _webServerAgent.HandleRequestAsync(httpContext);
    }

    public void DeleteSnapshotDataForTenant(string tenantId)
    {
        // The path is SnapshotsDirectory/<current scope>/TenantId_<id>, e.g. .../V4/TenantId_42
        // for tenant 42.
        var directory = Path.Combine(_webServerAgent.Options.SnapshotsDirectory, ScopeManager.CurrentScope, "TenantId_" + tenantId);
        // A missing folder is a no-op and is not logged.
        if (Directory.Exists(directory))
        {
            Directory.Delete(directory, recursive: true);
            _logger.LogInformation("Deleted snapshot folder for {TenantId}", tenantId);
        }
    }

    public void DeleteSnapshotDataForScope(string scope)
    {
        // Removes the folders of every tenant under the scope at once.
        var directory = Path.Combine(_webServerAgent.Options.SnapshotsDirectory, scope);
        if (Directory.Exists(directory))
        {
            Directory.Delete(directory, recursive: true);
            _logger.LogInformation("Deleted snapshot folder for {Scope}", scope);
        }
    }
}
