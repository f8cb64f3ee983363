using Azure.Core;
using Azure.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Security.Cryptography.X509Certificates;

namespace Dispatch.DataSync.Infrastructure.DependencyInjection;

/// <summary>Extension to the configuration mechanism that adds a singleton token credential instance.</summary>
public static class ClientCredentialExtensions
{
    /// <summary>Adds a singleton for TokenCredential to the services collection. This method will either inject a client certificate or client secret credential, depending on whether the environment is configured for development or not.</summary>
    /// <param name="services">Services to which add the services.</param>
    /// <param name="environment">Host environment.</param>
    /// <param name="azureAdConfigurationSection">Configuration section pertaining to the authentication provider.</param>
    public static IServiceCollection AddClientCredentials(this IServiceCollection services, IHostEnvironment environment, IConfigurationSection azureAdConfigurationSection)
    {
        // In development the credential comes from a client secret. Otherwise it comes from a
        // certificate in the machine store, matched by thumbprint.
        TokenCredential? tokenCredential;
        if (environment.IsDevelopment())
        {
            tokenCredential = new ClientSecretCredential(azureAdConfigurationSection["TenantId"], azureAdConfigurationSection["ClientId"], azureAdConfigurationSection["ClientSecret"]);
            services.AddSingleton(tokenCredential);
        }
        else
        {
            using var store = new X509Store(StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            // The final false argument means expired or untrusted certificates still match.
            var certCollection = store.Certificates.Find(X509FindType.FindByThumbprint, azureAdConfigurationSection["Thumbprint"], false);
            // When no certificate matches, no TokenCredential is registered at all, and anything
            // that depends on it fails when it is resolved.
            if (certCollection.Count > 0)
            {
                tokenCredential = new ClientCertificateCredential(azureAdConfigurationSection["TenantId"], azureAdConfigurationSection["ClientId"], certCollection[0]);
                services.AddSingleton(tokenCredential);
            }
        }

        return services;
    }
}
