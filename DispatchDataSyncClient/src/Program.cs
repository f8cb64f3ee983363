/*
 * Console client that runs one of three commands for the configured tenant and exits with 0 on
 * success, or 1 on a bad command or any failure. It builds a generic host with the shared
 * infrastructure services, bearer-token HTTP clients for the API and the client-side sync
 * providers, then resolves only what the chosen command needs. Ctrl+C cancels a token passed to
 * sync and export instead of ending the process.
 */
using Azure.Core;
using Dispatch.DataSync.Application.Configuration;
using Dispatch.DataSync.Application.Interfaces;
using Dispatch.DataSync.Application.Models;
using Dispatch.DataSync.Domain.Exceptions;
using Dispatch.DataSync.Infrastructure.DependencyInjection;
using Dispatch.DataSync.Infrastructure.RealTime;
using Dispatch.DataSync.Infrastructure.Synchronization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Kiota.Abstractions.Authentication;
using Microsoft.Kiota.Authentication.Azure;
using Microsoft.Kiota.Http.HttpClientLibrary.Middleware;

var command = args.FirstOrDefault();
// A missing first argument gives null, which matches none of the three names, so it prints the
// usage text like an unknown command does.
if (command is not ("prepare" or "sync" or "export"))
{
    Console.Error.WriteLine("""
        Commands:
          prepare  checks that the local database exists and turns its change tracking on
          sync     brings the local database up to date with the tenant's data on the server
          export   has the server export the tenant's database and downloads the .bacpac
        """);
    return 1;
}

// With the content root set to the executable's folder, appsettings files are found there whatever
// the working directory is. Args also feed command-line configuration, so a setting such as Tenant
// can be given on the command line.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
// The infrastructure registers server-side services too; the client resolves only what it uses.
builder.ConfigureContainer(new DefaultServiceProviderFactory());
builder.Services.Configure<ApiOptions>(builder.Configuration.GetSection("Api"));
builder.Services.Configure<StorageOptions>(builder.Configuration.GetSection("Storage"));
builder.Services.AddClientCredentials(builder.Environment, builder.Configuration.GetSection("AzureAd"));
builder.AddInfrastructureServices();
builder.Services.AddKiotaHandlers();
// API tokens are requested for the Api:Scope value using the registered TokenCredential.
builder.Services.AddSingleton<IAccessTokenProvider>(sp => new AzureIdentityAccessTokenProvider(sp.GetRequiredService<TokenCredential>(), scopes: builder.Configuration["Api:Scope"]!));
// Every request through the client named DotMimAPI gets a bearer token from the provider above,
// added after the Kiota handlers.
builder.Services.AddHttpClient("DotMimAPI").AttachKiotaHandlers()
    .AddHttpMessageHandler(sp => new AuthorizationHandler(new BaseBearerTokenAuthenticationProvider(sp.GetRequiredService<IAccessTokenProvider>())));
builder.Services.AddHttpClient<DataSyncClientFactory>().AttachKiotaHandlers();
// Each resolution asks the typed factory for a new API client.
builder.Services.AddTransient(sp => sp.GetRequiredService<DataSyncClientFactory>().GetClient());
builder.Services.AddTransient<IRealTimeClient, DataSyncHubClient>();
builder.Services.AddTransient<ISynchronizationClientProvider, DotMimSyncClientProvider>();
using var host = builder.Build();

using var cancellation = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    // Setting Cancel keeps the process alive, so the running command sees the cancellation and the
    // host and token source are still disposed.
    e.Cancel = true;
    cancellation.Cancel();
};
var logger = host.Services.GetRequiredService<ILogger<Program>>();
// The status starts as null; the scope comes from ScopeManager, not from configuration.
var clientInformation = new ClientInformation(builder.Configuration["Tenant"]!, ScopeManager.CurrentScope, null);
try
{
    switch (command)
    {
        case "prepare":
            var database = host.Services.GetRequiredService<ILocalDatabaseProvider>();
            // The exception thrown here is caught below, so a missing database ends with exit code
            // 1.
            if (!await database.OpenLocalDatabaseAsync())
            {
                throw new InvalidOperationException("The local database does not exist.");
            }

            // Change tracking is enabled only when it is off, so prepare can run again without
            // harm.
            if (!await database.IsChangeTrackingEnabledAsync())
            {
                await database.EnableChangeTrackingAsync();
            }
            break;
        case "sync":
            var synchronization = host.Services.GetRequiredService<ISynchronizationClientProvider>();
            try
            {
                await synchronization.StartSynchronizationAsync(clientInformation, cancellation.Token);
            }
            catch (OutOfDateException e)
            {
                logger.LogWarning("{Message} The local copy is dropped and synchronized again.", e.Message);
                await host.Services.GetRequiredService<ILocalDatabaseProvider>().DropAllTables();
                await synchronization.StartSynchronizationAsync(clientInformation, cancellation.Token);
            }
            break;
        case "export":
            await host.Services.GetRequiredService<ISynchronizationClientProvider>().StartExportAsync(clientInformation, cancellation.Token);
            break;
    }

    logger.LogInformation("{Command} done.", command);
    return 0;
}
catch (Exception e)
{
    // Only the message is logged, and every failure, including a cancellation by Ctrl+C, gives
    // exit code 1.
    logger.LogError("{Command} failed: {Message}", command, e.Message);
    return 1;
}
