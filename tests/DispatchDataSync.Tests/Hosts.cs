/*
 * Shared test setup. It finds the repository and loads the server and client settings and
 * credentials, creates blob containers, and builds the server's services in-process. It also
 * starts the server or client programs as child processes. ServerFixture starts the server once
 * for the ServerCollection and waits for its startup log line before that collection's tests run.
 * Other tests resolve single services from ServerServices with their own IRealTimeStatusService
 * registered.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Azure.Core;
using Azure.Identity;
using Azure.Storage.Blobs;
using Dispatch.DataSync.Application;
using Dispatch.DataSync.Application.Configuration;
using Dispatch.DataSync.Application.Interfaces;
using Dispatch.DataSync.Application.Models;
using Dispatch.DataSync.Infrastructure.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Dispatch.DataSync.Tests;

/// <summary>
/// The repository, the settings and app registrations that the programs use with the stand-ins of
/// stubs/run, under which the tests run.
/// </summary>
public static class Hosts
{
    /// <summary>
    /// Walks up from the test binaries' folder to the first one holding DispatchDataSync.slnx. If
    /// none does, GetDirectoryName yields null at the root and Path.Combine throws.
    /// </summary>
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    public static readonly IConfiguration ServerSettings = Settings("DispatchDataSyncServer");
    public static readonly IConfiguration ClientSettings = Settings("DispatchDataSyncClient");
    public static readonly TokenCredential ServerCredential = Credential(ServerSettings.GetSection("AzureAd"));
    public static readonly TokenCredential ClientCredential = Credential(ClientSettings.GetSection("AzureAd"));
    public static readonly string StorageUri = ServerSettings["Storage:StorageUri"]!;

    private static string FindRoot(string folder) =>
        File.Exists(Path.Combine(folder, "DispatchDataSync.slnx")) ? folder : FindRoot(Path.GetDirectoryName(folder)!);

    /// <summary>
    /// Both files are required, and keys in appsettings.Development.json override those in
    /// appsettings.json.
    /// </summary>
    public static IConfiguration Settings(string project) => new ConfigurationBuilder()
        .SetBasePath(Path.Combine(Root, project))
        .AddJsonFile("appsettings.json").AddJsonFile("appsettings.Development.json").Build();

    /// <summary>
    /// Each credential gets tokens as the app registration named by the section's TenantId,
    /// ClientId and ClientSecret.
    /// </summary>
    private static TokenCredential Credential(IConfiguration azureAd) =>
        new ClientSecretCredential(azureAd["TenantId"], azureAd["ClientId"], azureAd["ClientSecret"]);

    /// <summary>A credential of the app registration of stubs/directory.json that is in no datasync-* group.</summary>
    public static TokenCredential OutsiderCredential()
    {
        var directory = JsonDocument.Parse(File.ReadAllText(Path.Combine(Root, "stubs", "directory.json"))).RootElement;
        // Clients are keyed by client id. First throws if no client is named datasync-outsider.
        var outsider = directory.GetProperty("clients").EnumerateObject().First(c => c.Value.GetProperty("name").GetString() == "datasync-outsider");
        return new ClientSecretCredential(directory.GetProperty("tenantId").GetString(), outsider.Name, outsider.Value.GetProperty("secret").GetString());
    }

    /// <summary>
    /// Every token is requested for the client's Api:Scope whichever credential asks, so outsider
    /// and client tokens target the same API.
    /// </summary>
    public static async Task<string> TokenAsync(TokenCredential credential) =>
        (await credential.GetTokenAsync(new TokenRequestContext([ClientSettings["Api:Scope"]!]), default)).Token;

    /// <summary>A new container in Azurite holding the given blobs.</summary>
    public static async Task<BlobContainerClient> ContainerAsync(params (string Name, string Content)[] blobs)
    {
        // A random name gives each call an empty container of its own. Blob names with '/' become
        // virtual folders in it.
        var container = new BlobContainerClient(new Uri($"{StorageUri}/test-{Guid.NewGuid():N}"), ServerCredential);
        await container.CreateAsync();
        foreach (var (name, content) in blobs)
            await container.UploadBlobAsync(name, BinaryData.FromString(content));
        return container;
    }

    /// <summary>The server's services, joined as its start joins them, with the snapshots in a folder of their own.</summary>
    public static IServiceProvider ServerServices(IRealTimeStatusService statusService, string snapshotsFolder)
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { EnvironmentName = "Development" });
        // Configuration sources added later win, so the in-memory SnapshotsFolder overrides the
        // one in the server settings.
        builder.Configuration.AddConfiguration(ServerSettings);
        builder.Configuration.AddInMemoryCollection([new("Storage:SnapshotsFolder", snapshotsFolder)]);
        builder.Services.Configure<StorageOptions>(builder.Configuration.GetSection("Storage"));
        builder.Services.Configure<AzureAdOptions>(builder.Configuration.GetSection("AzureAd"));
        builder.Services.Configure<ConnectionStrings>(builder.Configuration.GetSection("ConnectionStrings"));
        builder.Services.AddClientCredentials(builder.Environment, builder.Configuration.GetSection("AzureAd"));
        builder.AddApplicationServices();
        builder.AddInfrastructureServices();
        builder.Services.AddHttpContextAccessor();
        // This is registered after the infrastructure services, so resolving a single
        // IRealTimeStatusService returns this instance as the last registration.
        builder.Services.AddSingleton(statusService);
        // Resolving from a scope lets scoped services be taken as well as singletons.
        return builder.Build().Services.CreateScope().ServiceProvider;
    }

    /// <summary>Runs a program of the solution as its user does, from its own folder.</summary>
    public static Process Start(string project, string arguments, StringBuilder output)
    {
        // --no-build needs the projects built beforehand. The working directory makes the
        // program's relative paths resolve as they do for its user.
        var process = Process.Start(new ProcessStartInfo("dotnet", $"run --no-build --project {Path.Combine(Root, project)} -- {arguments}")
        {
            WorkingDirectory = Path.Combine(Root, project),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // Both streams append to one builder from pool threads, so appends lock it, as
        // ServerFixture.Log does when reading. The final event's null Data adds an empty line.
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    public static async Task<(int ExitCode, string Output)> RunClientAsync(string command)
    {
        var output = new StringBuilder();
        using var process = Start("DispatchDataSyncClient", command, output);
        // If the program runs past two minutes, the wait throws instead of returning an exit code.
        await process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromMinutes(2)).Token);
        return (process.ExitCode, output.ToString());
    }
}

/// <summary>Keeps what the trackers push.</summary>
public class PushedStatuses : IRealTimeStatusService
{
    /// <summary>
    /// A concurrent queue keeps the push order and accepts pushes from several threads.
    /// </summary>
    public ConcurrentQueue<SyncStatus> Statuses { get; } = new();

    public Task PushStatus(SyncStatus status)
    {
        Statuses.Enqueue(status);
        return Task.CompletedTask;
    }
}

/// <summary>The server start, run with --reset, for the tests of the ServerCollection.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    private readonly StringBuilder _output = new();
    private Process? _process;

    /// <summary>
    /// The server is reached at the URL the client program is set to use.
    /// </summary>
    public string Url { get; } = Hosts.ClientSettings["Api:Url"]!;
    /// <summary>
    /// The configured folder is relative to the server project, which is the server's working
    /// directory when Start runs it.
    /// </summary>
    public string SnapshotsFolder { get; } = Path.GetFullPath(Path.Combine(Hosts.Root, "DispatchDataSyncServer", Hosts.ServerSettings["Storage:SnapshotsFolder"]!));
    public string Log { get { lock (_output) return _output.ToString(); } }

    public async Task InitializeAsync()
    {
        _process = Hosts.Start("DispatchDataSyncServer", "--reset", _output);
        // Polls every 100 ms, up to 300 times (about 30 seconds), for ASP.NET Core's startup log
        // line. It fails at once, showing the log, if the process has already exited.
        for (var i = 0; i < 300 && !Log.Contains("Application started"); i++)
        {
            Assert.False(_process.HasExited, Log);
            await Task.Delay(100);
        }
        Assert.Contains("Application started", Log);
    }

    public Task DisposeAsync()
    {
        // dotnet run starts the server as a child process, so the whole tree is killed.
        _process?.Kill(entireProcessTree: true);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Test classes in this collection share one ServerFixture and so one running server, and xUnit
/// does not run them in parallel with each other.
/// </summary>
[CollectionDefinition(nameof(ServerCollection))]
public class ServerCollection : ICollectionFixture<ServerFixture>;
