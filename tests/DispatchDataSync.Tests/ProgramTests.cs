/*
 * End-to-end tests against the server program run by ServerFixture and against the client program
 * run as a child process. ServerTests subscribe to the status hub with the client's token and call
 * the sync API over HTTP. ClientTests run client commands and check their exit code, their output
 * and the server's log.
 */
using System.Net;
using System.Net.Http.Headers;
using Azure.Core;
using Dispatch.DataSync.Application.Models;
using Dispatch.DataSync.Infrastructure.Synchronization;
using Microsoft.AspNetCore.SignalR.Client;

namespace Dispatch.DataSync.Tests;

[Collection(nameof(ServerCollection))]
public class ServerTests(ServerFixture server)
{
    [Fact]
    public async Task ASnapshotPushesItsProgressThenDoneAndHoldsTheTenant()
    {
        // Subscribing starts the operation, so the first status is Pending.
        var statuses = await SubscribeAsync("snapshot-tenant", "snapshot");

        Assert.Equal("Pending", statuses[0].Status);
        Assert.Contains(statuses, s => s.Status == "SnapshotInProgress");
        Assert.Equal("SnapshotDone", statuses[^1].Status);
        Assert.True(Directory.Exists(Path.Combine(server.SnapshotsFolder, ScopeManager.CurrentScope, "TenantId_snapshot-tenant")));
        // After SnapshotDone the tenant's operation still counts as running until the sync is
        // ended. So an export for the same tenant gets no status within two seconds.
        Assert.Empty(await SubscribeAsync("snapshot-tenant", "export", TimeSpan.FromSeconds(2)));
    }

    [Theory]
    [InlineData("export", "SQL Server")]
    [InlineData("restore", "not implemented")]
    public async Task OtherOperationsEndFailedHere(string operation, string message)
    {
        // Each operation uses a tenant of its own, so these runs never find another operation of
        // their tenant still running.
        var statuses = await SubscribeAsync($"{operation}-tenant", operation);

        Assert.Equal("Failed", statuses[^1].Status);
        Assert.Contains(message, statuses[^1].Message);
    }

    [Fact]
    public async Task SyncCallsActForTheTenantOfTheCallersGroup()
    {
        using var anonymous = new HttpClient();
        // No token gives 401. A valid token of an app registration outside every datasync group
        // gives 403.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsync(server.Url + "/api/sync", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(HttpMethod.Post, "/api/sync", Hosts.OutsiderCredential())).StatusCode);

        var sync = await SendAsync(HttpMethod.Post, "/api/sync", Hosts.ClientCredential);
        // The tenant comes from the caller's group, since the request body names only the scope.
        Assert.Contains("\"TenantId\":\"acme\"", await sync.Content.ReadAsStringAsync());

        Assert.Equal("SnapshotDone", (await SubscribeAsync("acme", "snapshot"))[^1].Status);
        // Ending the sync answers 204 and is expected to delete the tenant's snapshot folder.
        Assert.Equal(HttpStatusCode.NoContent, (await SendAsync(HttpMethod.Put, "/api/sync/end", Hosts.ClientCredential)).StatusCode);
        Assert.False(Directory.Exists(Path.Combine(server.SnapshotsFolder, ScopeManager.CurrentScope, "TenantId_acme")));
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, TokenCredential credential)
    {
        using var http = new HttpClient();
        // Every request, the PUT included, carries scope V4 in its body.
        var request = new HttpRequestMessage(method, server.Url + path) { Content = new StringContent("{\"scopeName\":\"V4\"}") };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await Hosts.TokenAsync(credential));
        return await http.SendAsync(request);
    }

    /// <summary>The statuses pushed to a subscriber of the client's app registration until a final one.</summary>
    private async Task<List<SyncStatus>> SubscribeAsync(string tenantId, string operation, TimeSpan? wait = null)
    {
        var statuses = new List<SyncStatus>();
        var final = new TaskCompletionSource();
        await using var connection = new HubConnectionBuilder()
            .WithUrl(server.Url + "/status", o => o.AccessTokenProvider = async () => await Hosts.TokenAsync(Hosts.ClientCredential))
            .Build();
        connection.On<SyncStatus>("ReceiveSyncStatusUpdateAsync", status =>
        {
            lock (statuses) statuses.Add(status);
            // Cancelled is not counted as final, so a run ending that way waits out the timeout.
            if (status.Status is "SnapshotDone" or "ExportDone" or "Failed") final.TrySetResult();
        });
        await connection.StartAsync();
        await connection.InvokeAsync("SubscribeAsync", tenantId, operation);
        // A timeout is not an error: the caller gets whatever statuses have arrived, possibly
        // none.
        await Task.WhenAny(final.Task, Task.Delay(wait ?? TimeSpan.FromSeconds(30)));
        // The list is copied under the lock because the handler may still be adding to it.
        lock (statuses) return [.. statuses];
    }
}

[Collection(nameof(ServerCollection))]
public class ClientTests(ServerFixture server)
{
    [Fact]
    public async Task SyncWaitsForTheSnapshotThenSynchronizesAndEnds()
    {
        var (exitCode, output) = await Hosts.RunClientAsync("sync");

        Assert.True(exitCode == 0, output);
        Assert.Contains("Snapshot done", output);
        // The server is expected to log the tenant it took from the caller, and the deletion that
        // ending the sync causes.
        Assert.Contains("Sync request for scope V4 with parameters TenantId=acme", server.Log);
        Assert.Contains("Deleted snapshot folder for acme", server.Log);
        Assert.False(Directory.Exists(Path.Combine(server.SnapshotsFolder, ScopeManager.CurrentScope, "TenantId_acme")));
    }

    [Theory]
    [InlineData("export", "Synchronization failed: A network-related")]
    [InlineData("prepare", "prepare failed: A network-related")]
    [InlineData("", "prepare  checks")]
    public async Task CommandsThatCannotFinishHereFail(string command, string message)
    {
        var (exitCode, output) = await Hosts.RunClientAsync(command);

        // Each command must exit with 1 and its reason in the output. Export and prepare are
        // expected to stop on SqlClient's network-related connection error.
        Assert.Equal(1, exitCode);
        Assert.Contains(message, output);
    }
}
