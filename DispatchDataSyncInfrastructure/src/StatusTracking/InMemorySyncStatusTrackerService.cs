/*
 * Keeps each tenant's latest sync status string in a concurrent dictionary held by this instance,
 * and forwards every update to the real-time status service and the log. StartSync records
 * "Pending", UpdateStatus overwrites the entry, and EndSync removes it, after which
 * IsSyncInProgress reports false. Nothing is persisted, so the statuses last only as long as this
 * object.
 */
using Dispatch.DataSync.Application.Interfaces;
using Dispatch.DataSync.Application.Models;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace Dispatch.DataSync.Infrastructure.StatusTracking;

public class InMemorySyncStatusTrackerService : ISyncStatusTrackerService
{
    private IRealTimeStatusService _statusService;
    private ILogger<InMemorySyncStatusTrackerService> _logger;
    private readonly ConcurrentDictionary<string, string> _taskStatuses;

    public InMemorySyncStatusTrackerService(IRealTimeStatusService statusService, ILogger<InMemorySyncStatusTrackerService> logger)
    {
        _statusService = statusService;
        _logger = logger;
        _taskStatuses = new ConcurrentDictionary<string, string>();
    }

    public async Task StartSync(string tenantId)
    {
        await UpdateStatus(new SyncStatus(tenantId, "Pending", "Synchronization starting"));
    }

    public Task EndSync(string tenantId)
    {
        _taskStatuses.TryRemove(tenantId, out _);
        _logger.LogInformation("{TenantId} - Synchronization ended", tenantId);
        return Task.CompletedTask;
    }

    public async Task UpdateStatus(SyncStatus status)
    {
        // The dictionary is written before the push, so a status read while the push runs already
        // returns the new value.
        _taskStatuses[status.TenantId] = status.Status;
        await _statusService.PushStatus(status);
        _logger.LogInformation("{TenantId} - {Status}{Message}", status.TenantId, status.Status, string.IsNullOrEmpty(status.Message) ? string.Empty : ": " + status.Message);
    }

    public bool TryGetStatus(string tenantId, out string status)
    {
        return _taskStatuses.TryGetValue(tenantId, out status);
    }

    public bool IsSyncInProgress(string tenantId)
    {
        TryGetStatus(tenantId, out var status);
        // A tenant with no entry gets null and counts as not in progress. Any other stored status
        // except "Failed" or "Cancelled" counts as in progress, e.g. "Pending" or "SnapshotDone"
        // gives true.
        return status is not null and not "Failed" and not "Cancelled";
    }
}
