/*
 * Follows one sync operation for a tenant over a SignalR connection to the API's /status hub. The
 * outcome goes back to the caller through a callback that takes a success flag and a message.
 * StartConnection builds the connection, wires reconnect and close logging, starts it, and
 * subscribes to the tenant and operation. Status updates then drive the result: ExportDone
 * downloads the bacpac export, SnapshotDone and Failed end the wait, and other statuses are only
 * logged. Each of these three ending statuses first unsubscribes and disposes the connection
 * through CloseConnectionAsync.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Dispatch.DataSync.Application.Configuration;
using Dispatch.DataSync.Application.Interfaces;
using Dispatch.DataSync.Application.Models;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Kiota.Abstractions.Authentication;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace Dispatch.DataSync.Infrastructure.RealTime;

public class DataSyncHubClient : IRealTimeClient
{
    private readonly IOptions<ApiOptions> _apiOptions;
    private readonly IOptions<StorageOptions> _storageOptions;
    private readonly IStorageClient _storage;
    private readonly ILogger<DataSyncHubClient> _logger;
    private readonly IAccessTokenProvider _tokenProvider;
    /// <summary>
    /// A second call to StartConnection replaces the connection held here with a new one.
    /// </summary>
    private HubConnection? _connection;

    public DataSyncHubClient(
        IOptions<ApiOptions> apiOptions,
        IOptions<StorageOptions> storageOptions,
        IStorageClient storage,
        ILogger<DataSyncHubClient> logger,
        IAccessTokenProvider tokenProvider)
    {
        _tokenProvider = tokenProvider;
        _apiOptions = apiOptions;
        _storageOptions = storageOptions;
        _storage = storage;
        _logger = logger;
    }

    public async Task StartConnection(string tenantId, string operation, Action<bool, string?> callback, CancellationToken cancellationToken)
    {
        // Whenever the connection needs a token, it asks the token provider for one for the
        // /status URL, using the cancellation token given to StartConnection.
        _connection = new HubConnectionBuilder()
            .WithUrl(_apiOptions.Value.Url + "/status", options => options.AccessTokenProvider = () => _tokenProvider.GetAuthorizationTokenAsync(new Uri(_apiOptions.Value.Url + "/status"), cancellationToken: cancellationToken)!)
            .WithAutomaticReconnect()
            .Build();

        _connection.Reconnecting += error =>
        {
            _logger.LogWarning("Server connection lost ({error}), reconnecting...", error?.Message);
            return Task.CompletedTask;
        };

        _connection.Reconnected += connectionId =>
        {
            _logger.LogInformation("Server reconnected ({id}).", connectionId);
            return Task.CompletedTask;
        };

        _connection.Closed += error =>
        {
            // A close without an error is not reported; only a close with an error fails the
            // caller's wait.
            if (error != null)
            {
                _logger.LogError("Server disconnected ({error}).", error.Message);
                // The caller waiting on the operation learns of the disconnection through the callback.
                callback(false, $"Server disconnected ({error.Message})");
            }

            return Task.CompletedTask;
        };

        _connection.On<SyncStatus>("ReceiveSyncStatusUpdateAsync", async update =>
        {
            switch (update.Status)
            {
                case "ExportDone":
                    // The connection is closed before the download, so no further updates arrive
                    // while the file is being fetched.
                    await CloseConnectionAsync(update.TenantId);
                    // The file lands in the configured export folder, named with the tenant id,
                    // then -export_, then the local time as year-month-day_hour-minute, and a
                    // .bacpac extension.
                    var downloadPath = Path.Combine(_storageOptions.Value.BacpacExportPath, $"{update.TenantId}-export_{DateTime.Now:yyyy-MM-dd_HH-mm}.bacpac");
                    // For ExportDone, the message is the storage location of the export. A download
                    // that fails, or finds no export there, fails the wait.
                    try
                    {
                        if (!await _storage.DownloadAsync(update.Message!, downloadPath, cancellationToken))
                            throw new FileNotFoundException($"No export found at {update.Message}.");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Export download failed: {Message}", ex.Message);
                        callback(false, ex.Message);
                        // Leaves the switch, so after a failed download the success log and the
                        // success callback below are skipped.
                        break;
                    }
                    _logger.LogInformation("Export finished! You can find the backup file at: {DownloadPath}", downloadPath);
                    callback(true, null);
                    break;
                case "SnapshotDone":
                    await CloseConnectionAsync(update.TenantId);
                    _logger.LogInformation("{Message}", update.Message);
                    callback(true, null);
                    break;
                case "Failed":
                    await CloseConnectionAsync(update.TenantId);
                    _logger.LogError("Synchronization failed: {Message}.", update.Message);
                    callback(false, update.Message);
                    break;
                // Progress statuses are logged when they carry a message and do not call the
                // callback, so the caller keeps waiting.
                default:
                    if (!string.IsNullOrEmpty(update.Message))
                    {
                        _logger.LogInformation("{Message}", update.Message);
                    }
                    break;
            }
        });

        // The connection must be started before SubscribeAsync can be invoked; the subscription
        // names the tenant and the operation to follow.
        await _connection.StartAsync(cancellationToken);
        await _connection.InvokeAsync("SubscribeAsync", tenantId, operation, cancellationToken);
    }

    private async Task CloseConnectionAsync(string tenantId)
    {
        // Only a Connected hub is unsubscribed and disposed; a connection that is reconnecting or
        // already closed is left as it is.
        if (_connection is not null && _connection.State == HubConnectionState.Connected)
        {
            await _connection.InvokeAsync("UnsubscribeAsync", tenantId);
            await _connection.DisposeAsync();
        }
    }
}
