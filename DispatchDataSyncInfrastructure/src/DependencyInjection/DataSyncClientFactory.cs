using System.Net.Http;
using Dispatch.DataSync.Api;
using Microsoft.Kiota.Http.HttpClientLibrary;
using Dispatch.DataSync.Application.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.Kiota.Abstractions.Authentication;

namespace Dispatch.DataSync.Infrastructure.DependencyInjection;

/// <summary>
/// Represents a client factory that retrieves a DataSync API client instance configured with the required
/// credentials and authentication.
/// </summary>
public class DataSyncClientFactory
{
    /// <summary>
    /// A single adapter, carrying bearer-token authentication and the base URL, is shared by every
    /// client that GetClient returns.
    /// </summary>
    private readonly HttpClientRequestAdapter _adapter;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="apiOptions">Options holding the API base URL.</param>
    /// <param name="httpClient">HTTP client used by the request adapter.</param>
    /// <param name="tokenProvider">Access token provider used by the Kiota authentication provider.</param>
    public DataSyncClientFactory(IOptions<ApiOptions> apiOptions, HttpClient httpClient, IAccessTokenProvider tokenProvider)
    {
        var authenticationProvider = new BaseBearerTokenAuthenticationProvider(tokenProvider);
        _adapter = new HttpClientRequestAdapter(authenticationProvider, httpClient: httpClient)
        {
            BaseUrl = apiOptions.Value.Url
        };
    }

    /// <summary>Retrieves a client instance configured with the required credentials to authenticate against the DataSync API.</summary>
    /// <returns>Returns a Kiota generated client that can be used to interface with the DataSync API.</returns>
    public Api.Client GetClient()
    {
        // Every call returns a new client object, but all of them send requests through the same
        // adapter and HttpClient.
        return new Api.Client(_adapter);
    }
}
