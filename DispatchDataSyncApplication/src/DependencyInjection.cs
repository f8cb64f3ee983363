/*
 * Registers the synchronization and user-context services on the host builder so that other code
 * can resolve them through dependency injection.
 */
using Dispatch.DataSync.Application.Interfaces;
using Dispatch.DataSync.Application.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace Dispatch.DataSync.Application;

public static class DependencyInjection
{
    public static void AddApplicationServices(this IHostApplicationBuilder builder)
    {
        builder.Services.AddTransient<ISynchronizationService, SynchronizationService>();
        // Scoped, so each scope shares one user context instance.
        builder.Services.AddScoped<IUserContextService, UserContextService>();
    }
}
