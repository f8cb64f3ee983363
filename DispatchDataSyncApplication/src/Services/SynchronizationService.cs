/*
 * Runs a named data-sync operation for a tenant and reports each stage to the status tracker.
 * ExecuteAsync sends "export" or "snapshot" to a private method. Any exception, including the one
 * for an unknown name, becomes a Cancelled or Failed status rather than reaching the caller. An
 * export creates the tenant database and storage if they are missing, synchronizes, and exports,
 * then publishes the resulting URL. One stopwatch times both phases.
 */
using Dispatch.DataSync.Application.Interfaces;
using Dispatch.DataSync.Application.Models;
using System.Diagnostics;

namespace Dispatch.DataSync.Application.Services;

public class SynchronizationService : ISynchronizationService
{
    private ISyncStatusTrackerService _syncStatusTracker;
    private ISynchronizationServerProvider _synchronizationProvider;
    private IDatabaseProvider _database;
    private IStorageProvider _storage;
    private IUserContextService _user;

    public SynchronizationService(ISyncStatusTrackerService syncStatusTracker, ISynchronizationServerProvider synchronizationProvider, IDatabaseProvider database, IStorageProvider storage, IUserContextService user)
    {
        _syncStatusTracker = syncStatusTracker;
        _synchronizationProvider = synchronizationProvider;
        _database = database;
        _storage = storage;
        _user = user;
    }

    public async Task ExecuteAsync(string tenantId, string operation, CancellationToken cancellationToken)
    {
        try
        {
            switch (operation)
            {
                case "export":
                    await ExportAsync(tenantId, cancellationToken);
                    break;
                case "snapshot":
                    // The snapshot path gets no cancellation token, so it cannot be cancelled
                    // through one.
                    await SnapshotAsync(tenantId);
                    break;
                default:
                    throw new NotImplementedException();
            }
        }
        catch (TaskCanceledException)
        {
            // Only TaskCanceledException is reported as Cancelled. A plain
            // OperationCanceledException falls through to the Failed branch.
            await _syncStatusTracker.UpdateStatus(new SyncStatus(tenantId, "Cancelled", null));
        }
        catch (Exception ex)
        {
            await _syncStatusTracker.UpdateStatus(new SyncStatus(tenantId, "Failed", ex.Message));
        }
    }

    private async Task ExportAsync(string tenantId, CancellationToken cancellationToken)
    {
        var sw = Stopwatch.StartNew();

        await _database.CreateDatabaseIfNotExistsAsync(tenantId, cancellationToken);

        await _syncStatusTracker.UpdateStatus(new SyncStatus(tenantId, "ExportInProgress", "Synchronization starting"));
        await _synchronizationProvider.InitializeSynchronizationAsync(tenantId, cancellationToken);
        // This time covers database creation and synchronization. It is subtracted later to
        // isolate the export phase. For example, 12s here and 30s at stop reports 18s for storage
        // and export.
        var syncTime = sw.Elapsed;
        await _syncStatusTracker.UpdateStatus(new SyncStatus(tenantId, "ExportInProgress", $"Synchronization done in {syncTime:c}, starting export"));

        // Uses the user context's TenantGroupId, so that property must already be set for this
        // scope.
        await _storage.CreateStorageIfNotExistsAsync(tenantId, _user.TenantGroupId, cancellationToken);

        var url = await _database.ExportDatabaseAsync(tenantId, cancellationToken);

        sw.Stop();

        await _syncStatusTracker.UpdateStatus(new SyncStatus(tenantId, "ExportInProgress", $"Export completed in {sw.Elapsed - syncTime:c}, and available at:"));
        // The URL is sent as its own ExportDone status, after the message that announces it.
        await _syncStatusTracker.UpdateStatus(new SyncStatus(tenantId, "ExportDone", url));
    }

    private async Task SnapshotAsync(string tenantId)
    {
        var sw = Stopwatch.StartNew();

        await _syncStatusTracker.UpdateStatus(new SyncStatus(tenantId, "SnapshotInProgress", "Snapshot starting"));
        await _synchronizationProvider.CreateSnapshotAsync(tenantId);

        sw.Stop();
        await _syncStatusTracker.UpdateStatus(new SyncStatus(tenantId, "SnapshotDone", $"Snapshot done in {sw.Elapsed:c}."));
    }
}
