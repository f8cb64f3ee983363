/*
 * Tests the infrastructure pieces one at a time. The Dotmim.Sync server provider is checked
 * against its snapshot folders and HTTP context, and the client provider against an API answered
 * in-process. Blob downloads and SQL migrations run against Azurite and the server database, and
 * the SignalR status client against a small local hub. Several test classes implement the
 * interfaces the tested code needs and pass themselves in, recording each call so its order can be
 * asserted.
 */
using System.Net;
using System.Text;
using Dispatch.DataSync.Api;
using Dispatch.DataSync.Application.Configuration;
using Dispatch.DataSync.Application.Interfaces;
using Dispatch.DataSync.Application.Models;
using Dispatch.DataSync.Infrastructure;
using Dispatch.DataSync.Infrastructure.Database;
using Dispatch.DataSync.Infrastructure.RealTime;
using Dispatch.DataSync.Infrastructure.Synchronization;
using Dotmim.Sync;
using Dotmim.Sync.SqlServer;
using Dotmim.Sync.Web.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.Kiota.Abstractions.Authentication;
using Microsoft.Kiota.Authentication.Azure;
using Microsoft.Kiota.Http.HttpClientLibrary;

namespace Dispatch.DataSync.Tests;

public class DotMimSyncServerProviderTests
{
    private readonly string _snapshots = Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public async Task SnapshotFoldersAreDeletedByTenantAndByScope()
    {
        var provider = Hosts.ServerServices(new PushedStatuses(), _snapshots).GetRequiredService<ISynchronizationServerProvider>();
        await provider.CreateSnapshotAsync("acme");
        await provider.CreateSnapshotAsync("globex");
        // Snapshot folders are laid out as <snapshots>/<scope>/TenantId_<tenant>.
        var scope = Path.Combine(_snapshots, ScopeManager.CurrentScope);

        // Deleting by tenant must remove only that tenant's folder; deleting by scope then removes
        // the scope folder itself.
        provider.DeleteSnapshotDataForTenant("acme");
        Assert.Equal([Path.Combine(scope, "TenantId_globex")], Directory.GetDirectories(scope));
        provider.DeleteSnapshotDataForScope(ScopeManager.CurrentScope);
        Assert.False(Directory.Exists(scope));
    }

    [Fact]
    public async Task AStatusThatCannotBePushedFailsTheSnapshot()
    {
        var provider = Hosts.ServerServices(new Unreachable(), _snapshots).GetRequiredService<ISynchronizationServerProvider>();
        // The push's IOException is expected to come out of CreateSnapshotAsync rather than be
        // swallowed.
        await Assert.ThrowsAsync<IOException>(() => provider.CreateSnapshotAsync("acme"));
    }

    private class Unreachable : IRealTimeStatusService
    {
        public Task PushStatus(SyncStatus status) => Task.FromException(new IOException("No subscriber reached."));
    }

    [Fact]
    public async Task ASyncRequestGetsTheTenantOfItsOwnCallerOnly()
    {
        var services = Hosts.ServerServices(new PushedStatuses(), _snapshots);
        var accessor = services.GetRequiredService<IHttpContextAccessor>();
        // The provider is expected to answer into the context it finds in IHttpContextAccessor, so
        // that context is set before the call.
        var request = accessor.HttpContext = SyncRequest();

        await services.GetRequiredService<ISynchronizationServerProvider>().ApplySynchronizationAsync("acme");
        var otherRequest = SyncRequest();
        // A second request handed straight to the WebServerAgent of the same services must not
        // carry the tenant the previous call set.
        await services.GetRequiredService<WebServerAgent>().HandleRequestAsync(otherRequest);

        Assert.Contains("\"TenantId\":\"acme\"", Answer(request));
        Assert.DoesNotContain("acme", Answer(otherRequest));
    }

    /// <summary>
    /// The body names scope V4. The response goes to a MemoryStream so Answer can read back what
    /// was written.
    /// </summary>
    private static DefaultHttpContext SyncRequest() => new()
    {
        Request = { Body = new MemoryStream("{\"scopeName\":\"V4\"}"u8.ToArray()) },
        Response = { Body = new MemoryStream() },
    };

    /// <summary>
    /// The cast holds only for contexts built by SyncRequest.
    /// </summary>
    private static string Answer(HttpContext context) => Encoding.UTF8.GetString(((MemoryStream)context.Response.Body).ToArray());
}

/// <summary>The provider between a server that answers as the fields say and a local store of its own.</summary>
public class DotMimSyncClientProviderTests : IRealTimeClient, IMigrationService, IHttpClientFactory
{
    /// <summary>
    /// Holds, in order, each snapshot wait, migration and HTTP call the provider makes, as
    /// "snapshot", "migrations" or "METHOD path".
    /// </summary>
    private readonly List<string> _calls = [];
    /// <summary>
    /// A fresh database name per test keeps one test's saved scope records out of another.
    /// </summary>
    private readonly string _connectionString = $"Server=localhost;Database=Local-{Guid.NewGuid():N}";
    /// <summary>
    /// StartConnection reports this as the outcome of the server operation.
    /// </summary>
    private bool _serverOperationSucceeds = true;
    /// <summary>
    /// This status answers POST requests; every other request gets 204 No Content.
    /// </summary>
    private HttpStatusCode _syncAnswer = HttpStatusCode.OK;

    [Fact]
    public async Task ANewScopeWaitsForTheSnapshotAndEndsTheSync()
    {
        await Provider().StartSynchronizationAsync(new ClientInformation("acme", ScopeManager.CurrentScope, null), default);
        // A scope the local store has not seen makes the provider wait for a server snapshot
        // before syncing, then end the sync on the server.
        Assert.Equal(["snapshot", "POST /api/sync", "PUT /api/sync/end"], _calls);

        _calls.Clear();
        await Provider().StartSynchronizationAsync(new ClientInformation("acme", ScopeManager.CurrentScope, null), default);
        // The first run saved the scope locally, so the second neither waits for a snapshot nor
        // ends the sync.
        Assert.Equal(["POST /api/sync"], _calls);
    }

    [Fact]
    public async Task AnOlderScopeIsMigratedThenRemoved()
    {
        var local = new LocalOrchestrator(new SqlSyncChangeTrackingProvider(_connectionString), new SyncOptions());
        // Seeds the local store with an older scope record named V3.
        await local.SaveScopeInfoClientAsync(new ScopeInfoClient { Name = "V3" });

        await Provider().StartSynchronizationAsync(new ClientInformation("acme", ScopeManager.CurrentScope, null), default);

        // Migrations run after the snapshot and before the sync request, and the V3 record is gone
        // afterwards.
        Assert.Equal(["snapshot", "migrations", "POST /api/sync", "PUT /api/sync/end"], _calls);
        Assert.Equal([ScopeManager.CurrentScope], (await local.GetAllScopeInfoClientsAsync()).Select(s => s.Name));
    }

    [Fact]
    public async Task FailuresStopTheSync()
    {
        _serverOperationSucceeds = false;
        // xUnit's ThrowsAsync wants exactly Exception, not a subclass. The failed snapshot stops
        // the run before any HTTP call.
        await Assert.ThrowsAsync<Exception>(() => Provider().StartSynchronizationAsync(new ClientInformation("acme", ScopeManager.CurrentScope, null), default));
        Assert.Equal(["snapshot"], _calls);

        _serverOperationSucceeds = true;
        _syncAnswer = HttpStatusCode.InternalServerError;
        // With the snapshot fine but the sync POST answered with 500, the run is expected to end
        // in a TimeoutException.
        await Assert.ThrowsAsync<TimeoutException>(() => Provider().StartSynchronizationAsync(new ClientInformation("acme", ScopeManager.CurrentScope, null), default));
    }

    private DotMimSyncClientProvider Provider()
    {
        // The Kiota adapter sends through the same recording handler with no authentication, so
        // api.test is never looked up on the network.
        var adapter = new HttpClientRequestAdapter(new AnonymousAuthenticationProvider(), httpClient: CreateClient("")) { BaseUrl = "http://api.test" };
        var config = new ConfigurationBuilder().AddInMemoryCollection([new("ConnectionStrings:SqlConnection", _connectionString)]).Build();
        // This test instance serves as the real-time client, the migration service and the HTTP
        // client factory the provider takes.
        return new DotMimSyncClientProvider(Options.Create(new ApiOptions { Url = "http://api.test" }), Options.Create(new StorageOptions()), config, this, new Client(adapter), this, this, NullLogger<DotMimSyncClientProvider>.Instance);
    }

    public Task StartConnection(string tenantId, string operation, Action<bool, string?> callback, CancellationToken cancellationToken)
    {
        _calls.Add(operation);
        // Reports the outcome at once, before returning, with the switch and a fixed message.
        callback(_serverOperationSucceeds, "no snapshot");
        return Task.CompletedTask;
    }

    public Task ApplyMigrations(string migrationsPath, CancellationToken cancellationToken = default)
    {
        _calls.Add("migrations");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Every client, including the one the adapter uses, records into _calls and answers by method.
    /// </summary>
    public HttpClient CreateClient(string name) => new(new Server(request =>
    {
        _calls.Add($"{request.Method} {request.RequestUri!.AbsolutePath}");
        return request.Method == HttpMethod.Post ? _syncAnswer : HttpStatusCode.NoContent;
    }));

    private sealed class Server(Func<HttpRequestMessage, HttpStatusCode> answer) : HttpMessageHandler
    {
        /// <summary>
        /// The response carries only the chosen status and no content.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(answer(request)));
    }
}

/// <summary>
/// Passes itself to MigrationService as its storage client so the test can see which local folders
/// downloads go to.
/// </summary>
public class BlobStorageTests : IStorageClient
{
    private readonly BlobClientService _blobs = new(Hosts.ServerCredential);
    private readonly List<string> _downloadFolders = [];

    [Fact]
    public async Task DownloadAllTakesEveryBlobOfTheExtension()
    {
        // The extension filter is expected to ignore case, keeping v2/002.SQL and dropping
        // notes.txt. The v2/ prefix becomes a local subfolder.
        var container = await Hosts.ContainerAsync(("001.sql", "a"), ("notes.txt", "b"), ("v2/002.SQL", "c"));
        var local = Directory.CreateTempSubdirectory().FullName;

        var files = await _blobs.DownloadAllAsync(container.Uri.ToString(), local, "sql");

        Assert.Equal([Path.Combine(local, "001.sql"), Path.Combine(local, "v2", "002.SQL")], files);
        // The last file is the nested one, whose blob held "c".
        Assert.Equal("c", File.ReadAllText(files.Last()));
    }

    [Fact]
    public async Task DownloadReplacesTheLocalFileOrReportsAMissingBlob()
    {
        var container = await Hosts.ContainerAsync(("acme.bacpac", "new"));
        var local = Path.GetTempFileName();
        // The old content is longer than the new, so a write that kept the old length would leave
        // its tail behind.
        File.WriteAllText(local, "older and longer");

        // A missing blob returns false and leaves the local file as it was.
        Assert.False(await _blobs.DownloadAsync(container.Uri + "/missing.bacpac", local));
        Assert.Equal("older and longer", File.ReadAllText(local));
        Assert.True(await _blobs.DownloadAsync(container.Uri + "/acme.bacpac", local));
        Assert.Equal("new", File.ReadAllText(local));
    }

    [Fact]
    public async Task MigrationsAreDownloadedThenAppliedToTheDatabase()
    {
        var migrations = new MigrationService(Hosts.ServerSettings.GetConnectionString("SqlConnection")!, this, NullLogger<MigrationService>.Instance);
        // An empty container gives no scripts, so this call is expected to apply nothing and
        // succeed.
        await migrations.ApplyMigrations((await Hosts.ContainerAsync()).Uri.ToString());

        foreach (var name in new[] { "001.sql", "002.sql" })
        {
            var container = await Hosts.ContainerAsync((name, "CREATE TABLE Accounts (Id INT);"));
            // Both scripts create the same table, and each call is expected to reach the database
            // and fail with a SqlException.
            await Assert.ThrowsAsync<SqlException>(() => migrations.ApplyMigrations(container.Uri.ToString()));
        }
        // DbUp reads the whole folder of a download: the last one holds its own script alone.
        Assert.Equal(["002.sql"], Directory.GetFiles(_downloadFolders.Last()).Select(Path.GetFileName));
    }

    public Task<IEnumerable<string>> DownloadAllAsync(string remotePath, string localPath, string extension = "", string prefix = "", CancellationToken cancellationToken = default)
    {
        // Records the folder each download goes to, then passes the call on.
        _downloadFolders.Add(localPath);
        return _blobs.DownloadAllAsync(remotePath, localPath, extension, prefix, cancellationToken);
    }

    public Task<bool> DownloadAsync(string remotePath, string localPath, CancellationToken cancellationToken = default) =>
        _blobs.DownloadAsync(remotePath, localPath, cancellationToken);
}

public class DataSyncHubClientTests
{
    [Fact]
    public async Task ExportDoneDownloadsTheExport()
    {
        var container = await Hosts.ContainerAsync(("acme.bacpac", "bacpac"));
        // The hub answers the subscription with ExportDone and the blob's URI. The client is
        // expected to download that blob into BacpacExportPath.
        await using var hub = await HubAsync(new SyncStatus("acme", "ExportDone", container.Uri + "/acme.bacpac"));
        var folder = Directory.CreateTempSubdirectory().FullName;
        var done = new TaskCompletionSource<bool>();

        await Client(hub, folder).StartConnection("acme", "export", (success, _) => done.SetResult(success), default);

        Assert.True(await done.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        // The new, empty export folder must then hold exactly the downloaded file.
        Assert.Equal("bacpac", File.ReadAllText(Directory.GetFiles(folder).Single()));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("/missing.bacpac")]
    public async Task AnExportThatCannotBeDownloadedFailsTheWait(string? blob)
    {
        var container = await Hosts.ContainerAsync();
        // Neither an ExportDone without a URI nor one pointing at a missing blob can be
        // downloaded, and either must report false.
        await using var hub = await HubAsync(new SyncStatus("acme", "ExportDone", blob == null ? null : container.Uri + blob));
        var done = new TaskCompletionSource<bool>();

        await Client(hub, Directory.CreateTempSubdirectory().FullName).StartConnection("acme", "export", (success, _) => done.SetResult(success), default);

        Assert.False(await done.Task.WaitAsync(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public async Task AServerGoneForGoodFailsTheWait()
    {
        // This hub is not disposed by using, because the test shuts it down itself while the
        // client is still connected.
        var hub = await HubAsync(null);
        var done = new TaskCompletionSource<string?>();

        await Client(hub, ".").StartConnection("acme", "export", (_, message) => done.SetResult(message), default);
        await hub.DisposeAsync();

        // With no status ever sent, only the lost connection ends the wait, and its message must
        // start with "Server disconnected".
        Assert.StartsWith("Server disconnected", await done.Task.WaitAsync(TimeSpan.FromMinutes(2)));
    }

    /// <summary>
    /// hub.Urls gives the real address after binding to port 0. The token provider asks for real
    /// client tokens, though this hub checks none.
    /// </summary>
    private static DataSyncHubClient Client(WebApplication hub, string exportFolder) => new(
        Options.Create(new ApiOptions { Url = hub.Urls.Single() }),
        Options.Create(new StorageOptions { BacpacExportPath = exportFolder }),
        new BlobClientService(Hosts.ServerCredential),
        NullLogger<DataSyncHubClient>.Instance,
        new AzureIdentityAccessTokenProvider(Hosts.ClientCredential, scopes: Hosts.ClientSettings["Api:Scope"]!));

    /// <summary>A status hub that answers each subscription with the given status.</summary>
    private static async Task<WebApplication> HubAsync(SyncStatus? status)
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the system pick a free port, which app.Urls reports once StartAsync returns.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddSignalR();
        builder.Services.AddSingleton(new Answer(status));
        var app = builder.Build();
        app.MapHub<AnsweringHub>("/status");
        await app.StartAsync();
        return app;
    }

    private record Answer(SyncStatus? Status);

    private class AnsweringHub(Answer answer) : Hub
    {
        /// <summary>
        /// Answers only the subscribing caller, under the method name the client listens on. With
        /// no status it sends nothing.
        /// </summary>
        public async Task SubscribeAsync(string tenantId, string operation)
        {
            if (answer.Status != null)
                await Clients.Caller.SendAsync("ReceiveSyncStatusUpdateAsync", answer.Status);
        }

        public Task UnsubscribeAsync(string tenantId) => Task.CompletedTask;
    }
}
