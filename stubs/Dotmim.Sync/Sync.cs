// Stand-in for the Dotmim.Sync libraries (Core, SqlServer change tracking, Web.Server, Web.Client),
// which no registry here serves. A plain stand-in written from the project's calls: it moves no rows
// and opens no database, but does what its callers see. It reports progress, writes the snapshot
// folder, keeps the client scope records of each connection string in memory, and carries a
// synchronization from a SyncAgent over HTTP to a WebServerAgent.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dotmim.Sync.Enumerations;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Dotmim.Sync.Enumerations
{
    public enum TransactionMode { AllOrNothing, PerBatch }

    [Flags]
    public enum SyncProvision { None = 0, Table = 1, TrackingTable = 2, StoredProcedures = 4, Triggers = 8 }

    public enum SyncDirection { Bidirectional, DownloadOnly, UploadOnly }

    public enum SyncType { Normal, Reinitialize }
}

namespace Dotmim.Sync
{
    public class SyncOptions
    {
        public string? BatchDirectory { get; set; }
        public string? SnapshotsDirectory { get; set; }
        public int BatchSize { get; set; }
        public int? DbCommandTimeout { get; set; }
        public TransactionMode TransactionMode { get; set; }
        public bool CleanFolder { get; set; }
        public bool UseVerboseErrors { get; set; }
        public ILogger? Logger { get; set; }
    }

    public class SetupColumns
    {
        public List<string> ExcludedCollection { get; } = [];
    }

    public class SetupTable(string tableName)
    {
        public string TableName { get; } = tableName;
        public SetupColumns Columns { get; } = new();
        public SyncDirection SyncDirection { get; set; }
    }

    public class SyncSetup(params string[] tables)
    {
        public List<SetupTable> Tables { get; } = tables.Select(t => new SetupTable(t)).ToList();
        /// <summary>Filter column by table name.</summary>
        public Dictionary<string, string> Filters { get; } = [];
        public string? StoredProceduresPrefix { get; set; }
    }

    public class SyncParameters : Dictionary<string, object>;

    public class ProgressArgs(string typeName, string message, double progressPercentage)
    {
        public string TypeName { get; } = typeName;
        public string Message { get; } = message;
        public double ProgressPercentage { get; } = progressPercentage;
    }

    /// <summary>Reports on the calling thread, before Report returns.</summary>
    public class SynchronousProgress<T>(Action<T> handler) : IProgress<T>
    {
        public void Report(T value) => handler(value);
    }

    public class ScopeInfo
    {
        public required string Name { get; set; }
    }

    public class ScopeInfoClient
    {
        public required string Name { get; set; }
        public bool IsNewScope { get; set; } = true;
        public DateTime? LastSync { get; set; }

        /// <summary>Carries on from the older record's state.</summary>
        public void ShadowScope(ScopeInfoClient old)
        {
            IsNewScope = old.IsNewScope;
            LastSync = old.LastSync;
        }
    }

    public class SyncResult(string scopeName, DateTime startTime)
    {
        public override string ToString() => $"Scope {scopeName} synchronized in {DateTime.UtcNow - startTime:c}.";
    }

    /// <summary>
    /// Nothing in this stub throws this; Dotmim.Sync raises it when a client's last sync is older
    /// than the change tracking data the server still holds.
    /// </summary>
    public class OutOfDateException(string message) : Exception(message);

    public class SyncException(Exception innerException) : Exception(innerException.Message, innerException);

    public class CoreProvider(string? connectionString)
    {
        public string? ConnectionString { get; } = connectionString;
    }

    public abstract class BaseOrchestrator(CoreProvider? provider, SyncOptions options)
    {
        public CoreProvider? Provider { get; } = provider;
        public SyncOptions Options { get; } = options;

        protected static void Report(IProgress<ProgressArgs>? progress, string message, double progressPercentage) =>
            progress?.Report(new ProgressArgs("ProgressArgs", message, progressPercentage));
    }

    public class LocalOrchestrator(CoreProvider provider, SyncOptions options) : BaseOrchestrator(provider, options)
    {
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, ScopeInfoClient>> ScopesByConnection = new();

        private ConcurrentDictionary<string, ScopeInfoClient> Scopes => ScopesByConnection.GetOrAdd(Provider!.ConnectionString ?? "", _ => new());

        public Task<ScopeInfoClient> GetScopeInfoClientAsync(string scopeName) =>
            Task.FromResult(Scopes.TryGetValue(scopeName, out var scope) ? scope : new ScopeInfoClient { Name = scopeName });

        public Task<List<ScopeInfoClient>> GetAllScopeInfoClientsAsync() => Task.FromResult(Scopes.Values.ToList());

        public Task SaveScopeInfoClientAsync(ScopeInfoClient scopeInfoClient)
        {
            scopeInfoClient.IsNewScope = false;
            Scopes[scopeInfoClient.Name] = scopeInfoClient;
            return Task.CompletedTask;
        }

        public Task ProvisionAsync(ScopeInfo scopeInfo, SyncProvision provision = SyncProvision.None, bool overwrite = false, IProgress<ProgressArgs>? progress = null, CancellationToken cancellationToken = default)
        {
            Report(progress, $"Scope {scopeInfo.Name} provisioned.", 1);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The provision flags are ignored here and only the in-memory scope record is removed;
        /// Dotmim.Sync drops the database objects the flags name.
        /// </summary>
        public Task DeprovisionAsync(string scopeName, SyncProvision provision = SyncProvision.None, IProgress<ProgressArgs>? progress = null, CancellationToken cancellationToken = default)
        {
            Scopes.TryRemove(scopeName, out _);
            return Task.CompletedTask;
        }
    }

    public class RemoteOrchestrator(CoreProvider? provider, SyncOptions options) : BaseOrchestrator(provider, options)
    {
        public Task ProvisionAsync(string scopeName, SyncSetup setup, SyncProvision provision = SyncProvision.None, bool overwrite = false, IProgress<ProgressArgs>? progress = null, CancellationToken cancellationToken = default)
        {
            Report(progress, $"Scope {scopeName} provisioned for {setup.Tables.Count} tables.", 1);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Does nothing here; Dotmim.Sync drops every sync object it created in the server
        /// database.
        /// </summary>
        public Task DropAllAsync() => Task.CompletedTask;

        public Task<ScopeInfo> GetScopeInfoAsync(string scopeName) => Task.FromResult(new ScopeInfo { Name = scopeName });

        /// <summary>Writes {SnapshotsDirectory}/{scope}/{parameter}_{value}, one part a parameter.</summary>
        public async Task CreateSnapshotAsync(string scopeName, SyncSetup setup, SyncParameters? parameters = null, IProgress<ProgressArgs>? progress = null, CancellationToken cancellationToken = default)
        {
            var name = string.Join("_", (parameters ?? []).Select(p => $"{p.Key}_{p.Value}"));
            var directory = Path.Combine(Options.SnapshotsDirectory!, scopeName, name == "" ? "ALL" : name);
            Directory.CreateDirectory(directory);
            for (var i = 0; i < setup.Tables.Count; i++)
            {
                await File.WriteAllTextAsync(Path.Combine(directory, setup.Tables[i].TableName + ".json"), "[]", cancellationToken);
                Report(progress, $"Table {setup.Tables[i].TableName} written.", (i + 1d) / setup.Tables.Count);
            }
        }

        internal virtual Task SendChangesAsync(string scopeName, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    public class SyncAgent(CoreProvider clientProvider, RemoteOrchestrator remoteOrchestrator, SyncOptions options)
    {
        public SyncAgent(CoreProvider clientProvider, CoreProvider serverProvider, SyncOptions options)
            : this(clientProvider, new RemoteOrchestrator(serverProvider, options), options) { }

        public LocalOrchestrator LocalOrchestrator { get; } = new(clientProvider, options);
        public RemoteOrchestrator RemoteOrchestrator { get; } = remoteOrchestrator;

        /// <summary>
        /// Here setup, syncType and parameters are ignored, and only the scope name reaches the
        /// server. In Dotmim.Sync the parameters are sent for the server's filters, and
        /// Reinitialize downloads every row again.
        /// </summary>
        public async Task<SyncResult> SynchronizeAsync(string scopeName, SyncSetup? setup = null, SyncType syncType = SyncType.Normal, SyncParameters? parameters = null, IProgress<ProgressArgs>? progress = null, CancellationToken cancellationToken = default)
        {
            var result = new SyncResult(scopeName, DateTime.UtcNow);
            var scope = await LocalOrchestrator.GetScopeInfoClientAsync(scopeName);
            progress?.Report(new ProgressArgs("SessionBeginArgs", $"Session begins for scope {scopeName}.", 0));
            await RemoteOrchestrator.SendChangesAsync(scopeName, cancellationToken);
            scope.LastSync = DateTime.UtcNow;
            await LocalOrchestrator.SaveScopeInfoClientAsync(scope);
            progress?.Report(new ProgressArgs("SessionEndArgs", $"Session ends for scope {scopeName}.", 1));
            return result;
        }
    }
}

namespace Dotmim.Sync.SqlServer
{
    public class SqlSyncChangeTrackingProvider(string? connectionString) : CoreProvider(connectionString)
    {
        public bool UseBulkOperations { get; set; }
    }
}

namespace Dotmim.Sync.Web.Client
{
    public class HttpSyncWebException(HttpStatusCode statusCode, string message) : Exception(message)
    {
        public HttpStatusCode StatusCode { get; } = statusCode;
    }

    /// <summary>A RemoteOrchestrator whose server is a WebServerAgent behind serviceUri.</summary>
    public class WebRemoteOrchestrator(string serviceUri, object? converter = null, HttpClient? client = null) : RemoteOrchestrator(null, new SyncOptions())
    {
        private readonly HttpClient _client = client ?? new HttpClient();

        internal override async Task SendChangesAsync(string scopeName, CancellationToken cancellationToken)
        {
            using var response = await _client.PostAsJsonAsync(serviceUri, new Web.Server.SyncContext { ScopeName = scopeName }, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpSyncWebException(response.StatusCode, $"{(int)response.StatusCode} {response.ReasonPhrase}: {await response.Content.ReadAsStringAsync(cancellationToken)}");
            }
        }
    }
}

namespace Dotmim.Sync.Web.Server
{
    public class SyncContext
    {
        public string ScopeName { get; set; } = "";
        public SyncParameters? Parameters { get; set; }
    }

    public class HttpGettingRequestArgs(HttpContext httpContext, SyncContext context)
    {
        public HttpContext HttpContext { get; } = httpContext;
        public SyncContext Context { get; } = context;
    }

    /// <summary>Answers the sync requests of WebRemoteOrchestrators.</summary>
    public class WebServerAgent(CoreProvider provider, SyncSetup setup, SyncOptions options)
    {
        private readonly List<Action<HttpGettingRequestArgs>> _gettingRequest = [];

        public CoreProvider Provider { get; } = provider;
        public SyncSetup Setup { get; } = setup;
        public SyncOptions Options { get; } = options;
        public RemoteOrchestrator RemoteOrchestrator { get; } = new(provider, options);

        /// <summary>Runs the action on each request until the returned handle is disposed.</summary>
        public IDisposable OnHttpGettingRequest(Action<HttpGettingRequestArgs> action)
        {
            lock (_gettingRequest) _gettingRequest.Add(action);
            return new Registration(() => { lock (_gettingRequest) _gettingRequest.Remove(action); });
        }

        public async Task HandleRequestAsync(HttpContext httpContext)
        {
            var context = await JsonSerializer.DeserializeAsync<SyncContext>(httpContext.Request.Body, JsonSerializerOptions.Web, httpContext.RequestAborted)
                ?? throw new SyncException(new InvalidDataException("Empty sync request."));
            Action<HttpGettingRequestArgs>[] handlers;
            lock (_gettingRequest) handlers = [.. _gettingRequest];
            foreach (var handler in handlers)
                handler(new HttpGettingRequestArgs(httpContext, context));
            Options.Logger?.LogInformation("Sync request for scope {Scope} with parameters {Parameters}", context.ScopeName,
                string.Join(", ", (context.Parameters ?? []).Select(p => $"{p.Key}={p.Value}")));
            await httpContext.Response.WriteAsJsonAsync(context, httpContext.RequestAborted);
        }

        private sealed class Registration(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }
    }

}

namespace Microsoft.Extensions.DependencyInjection
{
    using Dotmim.Sync;
    using Dotmim.Sync.Web.Server;

    public static class ServiceCollectionExtensions
    {
        /// <summary>Registers one WebServerAgent that all requests share.</summary>
        public static IServiceCollection AddSyncServer(this IServiceCollection services, CoreProvider provider, SyncSetup setup, SyncOptions options) =>
            services.AddSingleton(new WebServerAgent(provider, setup, options));
    }
}
