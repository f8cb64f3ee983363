// The DataSync API client, in the form Kiota generates it, for the one path the code calls:
// PUT {baseurl}/api/sync/end.
using Microsoft.Kiota.Abstractions;

namespace Dispatch.DataSync.Api
{
    /// <summary>The main entry point of the SDK, exposes the configuration and the fluent API.</summary>
    public partial class Client : BaseRequestBuilder
    {
        /// <summary>The api property</summary>
        public global::Dispatch.DataSync.Api.Api.ApiRequestBuilder Api => new(PathParameters, RequestAdapter);

        public Client(IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}", new Dictionary<string, object>())
        {
            PathParameters.TryAdd("baseurl", RequestAdapter.BaseUrl);
        }
    }
}

namespace Dispatch.DataSync.Api.Api
{
    /// <summary>Builds and executes requests for operations under \api</summary>
    public partial class ApiRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter)
        : BaseRequestBuilder(requestAdapter, "{+baseurl}/api", pathParameters)
    {
        /// <summary>The sync property</summary>
        public global::Dispatch.DataSync.Api.Api.Sync.SyncRequestBuilder Sync => new(PathParameters, RequestAdapter);
    }
}

namespace Dispatch.DataSync.Api.Api.Sync
{
    /// <summary>Builds and executes requests for operations under \api\sync</summary>
    public partial class SyncRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter)
        : BaseRequestBuilder(requestAdapter, "{+baseurl}/api/sync", pathParameters)
    {
        /// <summary>The end property</summary>
        public global::Dispatch.DataSync.Api.Api.Sync.End.EndRequestBuilder End => new(PathParameters, RequestAdapter);
    }
}

namespace Dispatch.DataSync.Api.Api.Sync.End
{
    /// <summary>Builds and executes requests for operations under \api\sync\end</summary>
    public partial class EndRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter)
        : BaseRequestBuilder(requestAdapter, "{+baseurl}/api/sync/end", pathParameters)
    {
        /// <summary>Ends the caller's synchronization.</summary>
        public async Task PutAsync(Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default, CancellationToken cancellationToken = default)
        {
            var requestInfo = ToPutRequestInformation(requestConfiguration);
            await RequestAdapter.SendNoContentAsync(requestInfo, default, cancellationToken).ConfigureAwait(false);
        }

        public RequestInformation ToPutRequestInformation(Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default)
        {
            var requestInfo = new RequestInformation(Method.PUT, UrlTemplate, PathParameters);
            requestInfo.Configure(requestConfiguration);
            return requestInfo;
        }
    }
}
