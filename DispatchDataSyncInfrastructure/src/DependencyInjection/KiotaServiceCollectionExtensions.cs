using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Kiota.Http.HttpClientLibrary;

namespace Dispatch.DataSync.Infrastructure.DependencyInjection;

/// <summary>
/// Extension to create default <see cref="DelegatingHandler"/> implementations used by Kiota-generated service clients.
/// </summary>
public static class KiotaServiceCollectionExtensions
{
    /// <summary>
    /// Registers the Kiota-generated HTTP client message handlers to the provided <see cref="IServiceCollection"/> as transient services.
    /// </summary>
    /// <param name="services">The service collection to register the message handlers with.</param>
    /// <returns>The service collection with the message handlers registered.</returns>
    public static IServiceCollection AddKiotaHandlers(
        this IServiceCollection services)
    {
        // Handler types must be registered before AttachKiotaHandlers runs, because it resolves
        // them from the container.
        foreach (var handler in KiotaClientFactory.GetDefaultHandlerActivatableTypes())
            services.AddTransient(handler);

        return services;
    }

    /// <summary>
    /// Attaches default Kiota client message handlers to the provided <see cref="IHttpClientBuilder"/>.
    /// </summary>
    /// <param name="builder">The <see cref="IHttpClientBuilder"/> to attach the handlers to.</param>
    /// <returns>The configured <see cref="IHttpClientBuilder"/> with Kiota handlers attached.</returns>
    public static IHttpClientBuilder AttachKiotaHandlers(
        this IHttpClientBuilder builder)
    {
        // The lambda captures the loop variable. Since C# 5 every foreach iteration gets a fresh
        // variable, so each lambda resolves its own handler type. Handlers are added in the order
        // the Kiota factory lists them, and that order becomes the pipeline order.
        foreach (var handler in KiotaClientFactory.GetDefaultHandlerActivatableTypes())
            builder.AddHttpMessageHandler((sp) => (DelegatingHandler)sp.GetRequiredService(handler));

        return builder;
    }
}
