/*
 * Follows the same tracking contract as the in-memory tracker, but stores each tenant's status
 * string in Redis under "syncstatus:" plus the tenant id. Any process using the same Redis
 * database therefore sees the same statuses. Writes and deletes are awaited asynchronously, while
 * TryGetStatus reads synchronously. Each update is stored, then pushed to the real-time status
 * service, then logged.
 */
using Dispatch.DataSync.Application.Interfaces;
using Dispatch.DataSync.Application.Models;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace Dispatch.DataSync.Infrastructure.StatusTracking;

public class RedisSyncStatusTrackerService : ISyncStatusTrackerService
{
    private IRealTimeStatusService _statusService;
    private ILogger<RedisSyncStatusTrackerService> _logger;
    private readonly IDatabase _db;
    private const string Prefix = "syncstatus:";

    public RedisSyncStatusTrackerService(IConnectionMultiplexer redis, IRealTimeStatusService statusService, ILogger<RedisSyncStatusTrackerService> logger)
    {
        _statusService = statusService;
        _logger = logger;
        _db = redis.GetDatabase();
    }

    public async Task EndSync(string tenantId)
    {
        await _db.KeyDeleteAsync(Prefix + tenantId);
        _logger.LogInformation("{TenantId} - Synchronization ended", tenantId);
    }

    public bool IsSyncInProgress(string tenantId)
    {
        TryGetStatus(tenantId, out var status);
        // A missing key gives a null status and so counts as not in progress, the same as "Failed"
        // or "Cancelled".
        return status is not null and not "Failed" and not "Cancelled";
    }

    public async Task StartSync(string tenantId)
    {
        await UpdateStatus(new SyncStatus(tenantId, "Pending", "Synchronization starting"));
    }

    public bool TryGetStatus(string tenantId, out string status)
    {
        var value = _db.StringGet(Prefix + tenantId);
        // A missing key and an empty stored value are both treated as no status: the method
        // returns false and status is null.
        if (value.IsNullOrEmpty)
        {
            status = null;
            return false;
        }

        status = value.ToString();
        return true;
    }

    public async Task UpdateStatus(SyncStatus syncStatus)
    {
        // The key is set without an expiry, so the status stays until EndSync deletes it.
        await _db.StringSetAsync(Prefix + syncStatus.TenantId, syncStatus.Status);
        await _statusService.PushStatus(syncStatus);
        _logger.LogInformation("{TenantId} - {Status}{Message}", syncStatus.TenantId, syncStatus.Status, string.IsNullOrEmpty(syncStatus.Message) ? string.Empty : ": " + syncStatus.Message);
    }
}
