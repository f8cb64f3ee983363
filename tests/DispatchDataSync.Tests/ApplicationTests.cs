/*
 * Tests the sync status tracker on both its in-memory and Redis stores, the statuses the
 * synchronization service pushes for each operation, and how the user context maps a signed-in
 * caller to a tenant. Each test records pushed statuses in a PushedStatuses queue and asserts on
 * their order.
 */
using System.Security.Claims;
using System.Text.Json;
using Dispatch.DataSync.Application.Interfaces;
using Dispatch.DataSync.Application.Models;
using Dispatch.DataSync.Domain.Exceptions;
using Dispatch.DataSync.Infrastructure.StatusTracking;
using Dispatch.DataSync.Infrastructure.Synchronization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using StackExchange.Redis;

namespace Dispatch.DataSync.Tests;

public class StatusTrackerTests
{
    [Theory]
    [InlineData("memory")]
    [InlineData("redis")]
    public async Task ATenantRunsOneOperationUntilItFailsIsCancelledOrEnds(string store)
    {
        var pushed = new PushedStatuses();
        // The Redis case needs a running server at the server settings' Redis connection string.
        // The random tenant name on the next line keeps runs from sharing a tenant in that store.
        ISyncStatusTrackerService tracker = store == "memory"
            ? new InMemorySyncStatusTrackerService(pushed, NullLogger<InMemorySyncStatusTrackerService>.Instance)
            : new RedisSyncStatusTrackerService(await ConnectionMultiplexer.ConnectAsync(Hosts.ServerSettings.GetConnectionString("Redis")!), pushed, NullLogger<RedisSyncStatusTrackerService>.Instance);
        var tenant = $"tenant-{Guid.NewGuid():N}";

        Assert.False(tracker.IsSyncInProgress(tenant));
        await tracker.StartSync(tenant);
        Assert.True(tracker.IsSyncInProgress(tenant));
        // Failed and Cancelled end the operation while every other status keeps it running, so a
        // later status such as ExportInProgress makes the tenant busy again.
        foreach (var (status, inProgress) in new[] { ("SnapshotDone", true), ("Failed", false), ("ExportInProgress", true), ("Cancelled", false), ("ExportDone", true) })
        {
            await tracker.UpdateStatus(new SyncStatus(tenant, status, null));
            Assert.Equal(inProgress, tracker.IsSyncInProgress(tenant));
        }

        // EndSync drops the tenant's status. The expected list below holds no status from it, and
        // starts with the Pending that StartSync pushed.
        await tracker.EndSync(tenant);
        Assert.False(tracker.TryGetStatus(tenant, out _));
        Assert.Equal(["Pending", "SnapshotDone", "Failed", "ExportInProgress", "Cancelled", "ExportDone"], pushed.Statuses.Select(s => s.Status));
    }
}

public class SynchronizationServiceTests
{
    private readonly PushedStatuses _pushed = new();
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets an empty snapshot folder of its
    /// own.
    /// </summary>
    private readonly string _snapshots = Directory.CreateTempSubdirectory().FullName;

    private ISynchronizationService Service() => Hosts.ServerServices(_pushed, _snapshots).GetRequiredService<ISynchronizationService>();

    [Fact]
    public async Task ASnapshotReportsItsProgressThenDone()
    {
        await Service().ExecuteAsync("acme", "snapshot", default);

        var statuses = _pushed.Statuses.Select(s => s.Status).ToList();
        Assert.Equal("SnapshotDone", statuses[^1]);
        Assert.True(statuses.Count > 2);
        // Every status before the last must be a progress report, and the count check above asks
        // for at least two of them.
        Assert.All(statuses[..^1], s => Assert.Equal("SnapshotInProgress", s));
        // Snapshots land under <snapshots>/<current scope>/TenantId_<tenant>.
        Assert.True(Directory.Exists(Path.Combine(_snapshots, ScopeManager.CurrentScope, "TenantId_acme")));
    }

    [Theory]
    [InlineData("restore", false, "Failed")]
    [InlineData("export", false, "Failed")]
    [InlineData("export", true, "Cancelled")]
    public async Task AnOperationThatDoesNotFinishEndsInAStatus(string operation, bool cancelled, string status)
    {
        // new CancellationToken(true) is already cancelled, so an export then ends Cancelled;
        // restore and an uncancelled export are expected to end Failed in this setup.
        await Service().ExecuteAsync("acme", operation, new CancellationToken(cancelled));

        Assert.Equal(status, _pushed.Statuses.Last().Status);
    }
}

public class UserContextTests
{
    [Fact]
    public async Task TheUsersDatasyncGroupGivesItsTenant()
    {
        var user = Hosts.ServerServices(new PushedStatuses(), Path.GetTempPath()).GetRequiredService<IUserContextService>();

        await user.SetUserClaims(await SignedInAsync(Hosts.ClientCredential));
        Assert.Equal("acme", user.TenantId);
        Assert.Equal("7a4d2c9e-1f6b-4e83-9d5a-2c8b0e7f4a16", user.TenantGroupId);

        var outsider = await SignedInAsync(Hosts.OutsiderCredential());
        await Assert.ThrowsAsync<InvalidUserException>(() => user.SetUserClaims(outsider));
    }

    /// <summary>The caller as the server's token validation gives it.</summary>
    private static async Task<ClaimsPrincipal> SignedInAsync(Azure.Core.TokenCredential credential)
    {
        // A JWT is header.payload.signature, and only the base64url payload is read.
        var payload = (await Hosts.TokenAsync(credential)).Split('.')[1];
        // Base64url is turned back into standard base64 and padded to a multiple of four; for
        // example, a 10-character payload pads to (10 + 3) / 4 * 4 = 12 with two '=' signs.
        var claims = JsonDocument.Parse(Convert.FromBase64String(payload.Replace('-', '+').Replace('_', '/').PadRight((payload.Length + 3) / 4 * 4, '='))).RootElement;
        // Only the oid claim is kept. The non-empty authentication type makes the identity count
        // as authenticated.
        return new ClaimsPrincipal(new ClaimsIdentity([new Claim("oid", claims.GetProperty("oid").GetString()!)], "Bearer"));
    }
}
