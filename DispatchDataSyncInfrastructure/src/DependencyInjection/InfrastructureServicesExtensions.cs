/*
 * Registers the infrastructure adapters in the host's container and configures the Dotmim.Sync
 * server. Most adapters are mapped by interface alone, but MigrationService needs a factory
 * because it takes the raw connection string. Whether the host runs in development decides both
 * the sync-status tracker and how the sync folder paths are read.
 */
using System;
using Dispatch.DataSync.Application.Interfaces;
using Dispatch.DataSync.Infrastructure.Cloud;
using Dispatch.DataSync.Infrastructure.Database;
using Dispatch.DataSync.Infrastructure.Synchronization;
using Dispatch.DataSync.Infrastructure.StatusTracking;
using Dotmim.Sync;
using Dotmim.Sync.Enumerations;
using Dotmim.Sync.SqlServer;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;
using StackExchange.Redis;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Dispatch.DataSync.Infrastructure.DependencyInjection;

/// <summary>
/// Provides extension services to configure the necessary infrastructure services.
/// </summary>
public static class InfrastructureServicesExtensions
{
    /// <summary>
    /// Registers all the services needed for outbound infrastructure application adapters, such as storage,
    /// cache, and database adapters.
    /// </summary>
    /// <param name="builder">Gets an <see cref="IHostApplicationBuilder"/> to configure.</param>
    public static void AddInfrastructureServices(this IHostApplicationBuilder builder)
    {
        builder.Services.AddScoped<IUserProvider, AzureGraphUserProvider>();
        builder.Services.AddScoped<IStorageClient, BlobClientService>();
        // Resolved per scope; the "SqlConnection" connection string is read from configuration at
        // resolution time, and the scope's own IStorageClient is passed in.
        builder.Services.AddScoped<IMigrationService>((provider) =>
        {
            var blobClient = provider.GetRequiredService<IStorageClient>();
            var logger = provider.GetRequiredService<ILogger<MigrationService>>();
            return new MigrationService(builder.Configuration.GetConnectionString("SqlConnection")!, blobClient, logger);
        });
        builder.Services.AddScoped<ISynchronizationServerProvider, DotMimSyncServerProvider>();
        builder.Services.AddSingleton<IDatabaseProvider, AzureSqlProvider>();
        builder.Services.AddSingleton<IStorageProvider, AzureBlobProvider>();
        // As a singleton, SqlServerProvider and its single SqlConnection live for the whole
        // lifetime of the host.
        builder.Services.AddSingleton<ILocalDatabaseProvider, SqlServerProvider>();

        // Development keeps sync status in memory. Other environments use Redis, whose multiplexer
        // connects on first resolution using the "Redis" connection string.
        if (builder.Environment.IsDevelopment())
        {
            builder.Services.AddSingleton<ISyncStatusTrackerService, InMemorySyncStatusTrackerService>();
        }
        else
        {
            builder.Services.AddSingleton<ISyncStatusTrackerService, RedisSyncStatusTrackerService>();
            builder.Services.AddSingleton<IConnectionMultiplexer>(_ => ConnectionMultiplexer.Connect(builder.Configuration.GetConnectionString("Redis")!));
        }

        // The sync server reads changes from the same "SqlConnection" database that migrations
        // target, relying on SQL Server change tracking, with bulk operations enabled.
        var serverProvider = new SqlSyncChangeTrackingProvider(builder.Configuration.GetConnectionString("SqlConnection")!)
        {
            UseBulkOperations = true
        };
        // In development these settings are the folder paths themselves; elsewhere they are the
        // names of environment variables whose values are the paths.
        var batchesFolder = builder.Configuration["Storage:BatchesFolder"]!;
        var snapshotsFolder = builder.Configuration["Storage:SnapshotsFolder"]!;
        // TransactionMode.PerBatch wraps each batch in its own transaction.
        var options = new SyncOptions
        {
            BatchDirectory = builder.Environment.IsDevelopment() ? batchesFolder : Environment.GetEnvironmentVariable(batchesFolder),
            DbCommandTimeout = 10000,
            SnapshotsDirectory = builder.Environment.IsDevelopment() ? snapshotsFolder : Environment.GetEnvironmentVariable(snapshotsFolder),
            TransactionMode = TransactionMode.PerBatch,
            CleanFolder = true
        };
        builder.Services.AddSyncServer(serverProvider, ScopeManager.BuildSetup(), options);
    }
}
