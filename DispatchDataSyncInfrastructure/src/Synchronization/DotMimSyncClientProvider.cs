/*
 * Runs a client-side Dotmim.Sync session in which a SyncAgent pairs the local SQL Server
 * change-tracking database with a web orchestrator at the API's /api/sync endpoint. When the
 * requested scope is new to the local database, the server is first asked over the real-time
 * client to build a snapshot. The code then waits on a TaskCompletionSource, which the real-time
 * callback or cancellation completes. If an older client scope exists, stored migrations are
 * applied and the new scope is provisioned to shadow it. Synchronization then runs, the API is
 * told the sync ended, and the old scope's stored procedures are removed. Exports use the same
 * server wait without a local sync.
 */
using Dispatch.DataSync.Api;
using Dispatch.DataSync.Application.Configuration;
using Dispatch.DataSync.Application.Interfaces;
using Dispatch.DataSync.Application.Models;
using Dispatch.DataSync.Domain.Exceptions;
using Dotmim.Sync;
using Dotmim.Sync.Enumerations;
using Dotmim.Sync.SqlServer;
using Dotmim.Sync.Web.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net;

namespace Dispatch.DataSync.Infrastructure.Synchronization;

public class DotMimSyncClientProvider : ISynchronizationClientProvider
{
    private readonly SyncAgent _agent;
    /// <summary>
    /// SynchronousProgress runs the handler inline for each step, so progress lines are logged in
    /// the order the sync reports them.
    /// </summary>
    private readonly SynchronousProgress<ProgressArgs> _progress;
    private readonly StorageOptions _storage;
    private readonly Client _client;
    private readonly IRealTimeClient _realTimeClient;
    private readonly IMigrationService _migrationService;
    private readonly ILogger<DotMimSyncClientProvider> _logger;

    public DotMimSyncClientProvider(IOptions<ApiOptions> apiOptions, IOptions<StorageOptions> storageOptions, IConfiguration config, IHttpClientFactory factory, Client client, IRealTimeClient realTimeClient, IMigrationService migrationService, ILogger<DotMimSyncClientProvider> logger)
    {
        _client = client;
        _realTimeClient = realTimeClient;
        _migrationService = migrationService;
        _logger = logger;
        _storage = storageOptions.Value;
        var httpClient = factory.CreateClient("DotMimAPI");

        var proxyClientProvider = new WebRemoteOrchestrator($"{apiOptions.Value.Url}/api/sync", null, httpClient);

        var sqlClientProvider = new SqlSyncChangeTrackingProvider(config.GetConnectionString("SqlConnection"))
        {
            UseBulkOperations = true,
        };

        // PerBatch transaction mode applies each batch of up to 15000 rows in its own transaction,
        // so a failure part way through leaves the earlier batches committed.
        var options = new SyncOptions()
        {
            BatchSize = 15000,
            CleanFolder = true,
            DbCommandTimeout = 10000,
            TransactionMode = TransactionMode.PerBatch,
            UseVerboseErrors = true,
        };

        _agent = new(sqlClientProvider, proxyClientProvider, options);

        _progress = new SynchronousProgress<ProgressArgs>(args =>
        {
            _logger.LogInformation("{ProgressPercentage:p}:\t{Message}", args.ProgressPercentage, args.Message);
        });
    }

    public async Task StartSynchronizationAsync(ClientInformation clientInformation, CancellationToken cancellationToken)
    {
        // The local record for the requested scope: IsNewScope marks a scope that has not yet
        // completed a sync on this database.
        var currentClientScopeInfo = await _agent.LocalOrchestrator.GetScopeInfoClientAsync(clientInformation.Scope);
        var clientScopes = await _agent.LocalOrchestrator.GetAllScopeInfoClientsAsync();
        // Any other local client scope counts as the previous one. If there are several, only the
        // first one returned is migrated from and later deprovisioned.
        var previousClientScopeInfo = clientScopes.FirstOrDefault(cs => cs.Name != clientInformation.Scope);
        var completionSource = new TaskCompletionSource<bool>();

        var isNewScope = currentClientScopeInfo.IsNewScope;
        if (isNewScope)
        {
            await StartServerOperationAsync("snapshot", clientInformation, completionSource, cancellationToken);
            // Without this registration a cancelled token would leave the await below waiting for
            // a callback that may never arrive. Disposing the registration ends it once the wait
            // is over.
            using var _ = cancellationToken.Register(() => completionSource.TrySetCanceled());
            await completionSource.Task;

            if (currentClientScopeInfo.IsNewScope && previousClientScopeInfo != null)
            {
                await ProvisionNewClientScopeAsync(clientInformation.Scope, previousClientScopeInfo, currentClientScopeInfo, cancellationToken);
            }
        }

        // For a scope that is not new, the completion source is never set, so SynchronizeAsync
        // skips the end call to the API.
        await SynchronizeAsync(clientInformation.Scope, completionSource, cancellationToken);
        if (isNewScope && previousClientScopeInfo != null)
        {
            // Reached only after a successful sync on the new scope. An exception from
            // SynchronizeAsync skips it and keeps the old scope's stored procedures.
            await _agent.LocalOrchestrator.DeprovisionAsync(previousClientScopeInfo.Name, SyncProvision.StoredProcedures, cancellationToken: cancellationToken);
            _logger.LogInformation("Scope {scopeName} removed.", previousClientScopeInfo.Name);
        }
    }

    /// <summary>
    /// Waits only for the server-side export to report back through the real-time connection. No
    /// local synchronization follows.
    /// </summary>
    public async Task StartExportAsync(ClientInformation clientInformation, CancellationToken cancellationToken)
    {
        var completionSource = new TaskCompletionSource<bool>();
        await StartServerOperationAsync("export", clientInformation, completionSource, cancellationToken);
        using var _ = cancellationToken.Register(() => completionSource.TrySetCanceled());
        await completionSource.Task;
    }

    private async Task StartServerOperationAsync(string operation, ClientInformation clientInformation, TaskCompletionSource<bool> completionSource, CancellationToken cancellationToken)
    {
        // The tenant's last known server status decides whether a new server operation starts.
        // "Queued" waits for one to begin, and "SnapshotDone" needs no connection. Any other
        // value, e.g. "SnapshotInProgress", falls to default and is resumed.
        switch (clientInformation.Status)
        {
            case null:
            case "Failed":
            case "Cancelled":
                _logger.LogInformation("Starting {Operation} for {TenantId}. This is a long process that can take several hours.", operation, clientInformation.TenantId);
                break;
            case "Queued":
                _logger.LogInformation("Waiting for {Operation} to start for {TenantId}.", operation, clientInformation.TenantId);
                break;
            case "SnapshotDone":
                _logger.LogInformation("Snapshot for {TenantId} has completed. Applying it now.", clientInformation.TenantId);
                // The result is set before returning, so the caller's await completes at once
                // without opening a real-time connection.
                completionSource.TrySetResult(true);
                return;
            default:
                _logger.LogInformation("Resuming {Operation} for {TenantId}.", operation, clientInformation.TenantId);
                break;
        }

        // TrySet calls are used because cancellation and the callback can race: only the first
        // outcome counts, and later ones are ignored instead of throwing.
        await _realTimeClient.StartConnection(clientInformation.TenantId, operation, (success, message) =>
        {
            if (success)
            {
                completionSource.TrySetResult(true);
            }
            else
            {
                completionSource.TrySetException(new Exception("Synchronization error: " + message));
            }
        }, cancellationToken);
    }

    private async Task SynchronizeAsync(string serverScope, TaskCompletionSource<bool> completionSource, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting synchronization");

        try
        {
            var results = await _agent.SynchronizeAsync(serverScope, progress: _progress, cancellationToken: cancellationToken);

            // Add some extra time to end the real-time connection
            await Task.Delay(500, cancellationToken);

            _logger.LogInformation("{Results}", results);

            // True only when a server operation finished successfully before this call, i.e. a
            // completed snapshot wait.
            if (completionSource.Task.IsCompletedSuccessfully)
            {
                await _client.Api.Sync.End.PutAsync(null, cancellationToken);
            }
        }
        catch (SyncException ex) when (ex.InnerException is Dotmim.Sync.OutOfDateException)
        {
            // The library's out-of-date error is rethrown as the domain exception, keeping its
            // message but not the original exception.
            throw new Domain.Exceptions.OutOfDateException(ex.Message);
        }
        catch (HttpSyncWebException ex) when (ex.StatusCode == HttpStatusCode.InternalServerError)
        {
            _logger.LogError("HTTP error during synchronization: {Message}", ex.Message);
            // A server 500 surfaces as a TimeoutException with the original as its inner
            // exception, so callers handle it through the timeout path.
            throw new TimeoutException(ex.Message, ex);
        }
    }

    /// <summary>
    /// Provision a new scope that extends the tables of a previous client assuming there is stored migration to go from one to another.
    /// The new scope then shadows the previous client's scope record.
    /// </summary>
    /// <param name="serverScope">Scope name to be used on the server</param>
    /// <param name="oldClientScopeInfo">Previous client scope we are creating a new scope from</param>
    /// <param name="newClientScopeInfo">New client scope</param>
    /// <param name="cancellationToken">Cancellation Token</param>
    /// <exception cref="ProvisioningException">Thrown when provisioning the new scope fails.</exception>
    private async Task ProvisionNewClientScopeAsync(string serverScope, ScopeInfoClient oldClientScopeInfo, ScopeInfoClient newClientScopeInfo, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Current client scope is {clientScope}, but server scope is {serverScope}. Updating client scope...", oldClientScopeInfo.Name, newClientScopeInfo.Name);

        try
        {
            var migrationURI = _storage.StorageUri + "/" + _storage.MigrationsContainer;
            // A migration failure is logged and swallowed, so provisioning continues against
            // whatever schema the local database has.
            await _migrationService.ApplyMigrations(migrationURI, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError("Error while applying migrations ({message}). Synchronization will still try to continue.", ex.Message);
        }

        // The schema is taken from the server's definition of the requested scope, not from the
        // old local scope.
        var scopeInfo = await _agent.RemoteOrchestrator.GetScopeInfoAsync(serverScope);

        try
        {
            // provision the scope based on the new scope's schema
            await _agent.LocalOrchestrator.ProvisionAsync(scopeInfo, SyncProvision.None, true, progress: _progress, cancellationToken: cancellationToken);
        }
        catch (SyncException err)
        {
            throw new ProvisioningException("Provisining new scope failed.", err);
        }

        // Reached only if provisioning succeeded. A ProvisioningException leaves the saved client
        // scopes unchanged.
        newClientScopeInfo.ShadowScope(oldClientScopeInfo);
        await _agent.LocalOrchestrator.SaveScopeInfoClientAsync(newClientScopeInfo);

        _logger.LogInformation("Scope {scopeName} set up.", newClientScopeInfo.Name);
    }
}
