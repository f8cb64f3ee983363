using Dispatch.DataSync.Application.Interfaces;
using Dispatch.DataSync.Application.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace Dispatch.DataSync.Server;

/// <summary>
/// Lets signed-in callers follow a tenant's operation, starting it when none is in progress.
/// </summary>
[Authorize]
public class StatusHub(ISyncStatusTrackerService statusTracker, IServiceScopeFactory scopeFactory, IHostApplicationLifetime lifetime) : Hub
{
    public async Task SubscribeAsync(string tenantId, string operation)
    {
        await Groups.AddToGroupAsync(Context.ConnectionId, tenantId);
        if (statusTracker.IsSyncInProgress(tenantId))
        {
            return;
        }

        // The operation outlives this call, so it runs in its own scope, whose user context is the caller's.
        var scope = scopeFactory.CreateScope();
        await scope.ServiceProvider.GetRequiredService<IUserContextService>().SetUserClaims(Context.User!);
        await statusTracker.StartSync(tenantId);
        _ = Task.Run(async () =>
        {
            using (scope)
                await scope.ServiceProvider.GetRequiredService<ISynchronizationService>().ExecuteAsync(tenantId, operation, lifetime.ApplicationStopping);
        });
    }

    public Task UnsubscribeAsync(string tenantId) => Groups.RemoveFromGroupAsync(Context.ConnectionId, tenantId);
}

/// <summary>Pushes each status to the connections subscribed to its tenant.</summary>
public class StatusHubService(IHubContext<StatusHub> hubContext) : IRealTimeStatusService
{
    public Task PushStatus(SyncStatus status) =>
        hubContext.Clients.Group(status.TenantId).SendAsync("ReceiveSyncStatusUpdateAsync", status);
}
