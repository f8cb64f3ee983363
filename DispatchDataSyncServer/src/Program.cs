/*
 * Web host for the sync server. It authenticates callers with JWT bearer tokens, serves the status
 * hub at /status and two sync endpoints, and maps InvalidUserException to 403. Before it starts
 * serving, it sets up the synchronization server provider, first clearing the old data when
 * started with --reset.
 */
using Dispatch.DataSync.Application;
using Dispatch.DataSync.Application.Configuration;
using Dispatch.DataSync.Application.Interfaces;
using Dispatch.DataSync.Domain.Exceptions;
using Dispatch.DataSync.Infrastructure.DependencyInjection;
using Dispatch.DataSync.Infrastructure.Synchronization;
using Dispatch.DataSync.Server;
using Microsoft.AspNetCore.Authentication.JwtBearer;

var builder = WebApplication.CreateBuilder(args);
var azureAd = builder.Configuration.GetSection("AzureAd");
builder.Services.Configure<StorageOptions>(builder.Configuration.GetSection("Storage"));
builder.Services.Configure<AzureAdOptions>(azureAd);
builder.Services.Configure<ConnectionStrings>(builder.Configuration.GetSection("ConnectionStrings"));
builder.Services.AddClientCredentials(builder.Environment, azureAd);
builder.AddApplicationServices();
builder.AddInfrastructureServices();
builder.Services.AddHttpContextAccessor();
builder.Services.AddSignalR();
builder.Services.AddSingleton<IRealTimeStatusService, StatusHubService>();
builder.Services.AddAuthorization();
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options =>
{
    // Instance and TenantId are joined with no separator, so Instance must end with a slash.
    options.Authority = $"{azureAd["Instance"]}{azureAd["TenantId"]}";
    options.Audience = azureAd["Audience"];
    // UserContextService reads the object id under its own claim name, "oid".
    options.MapInboundClaims = false;
    // The hub's clients send their token in the query string.
    options.Events = new JwtBearerEvents
    {
        OnMessageReceived = context =>
        {
            // A token from the Authorization header wins; the query value is used only when none
            // was found, and this applies to every request.
            context.Token ??= context.Request.Query["access_token"];
            return Task.CompletedTask;
        }
    };
});

var app = builder.Build();
// As the first middleware, this wraps authentication and the endpoints. An InvalidUserException
// from any of them becomes a 403 with its message, and other exceptions pass on.
app.Use(async (context, next) =>
{
    try
    {
        await next(context);
    }
    catch (InvalidUserException e)
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        await context.Response.WriteAsync(e.Message);
    }
});
app.UseAuthentication();
app.UseAuthorization();
app.MapHub<StatusHub>("/status");
// Claims are set before TenantId is read, so the synchronization applies to the caller's own
// tenant.
app.MapPost("/api/sync", async (HttpContext context, IUserContextService user, ISynchronizationServerProvider provider) =>
{
    await user.SetUserClaims(context.User);
    await provider.ApplySynchronizationAsync(user.TenantId);
}).RequireAuthorization();
// The tracker ends the tenant's sync before its snapshot data is deleted; the answer is 204.
app.MapPut("/api/sync/end", async (HttpContext context, IUserContextService user, ISyncStatusTrackerService tracker, ISynchronizationServerProvider provider) =>
{
    await user.SetUserClaims(context.User);
    await tracker.EndSync(user.TenantId);
    provider.DeleteSnapshotDataForTenant(user.TenantId);
    return Results.NoContent();
}).RequireAuthorization();

// The provider is resolved in its own scope, since no request scope exists yet here.
using (var scope = app.Services.CreateScope())
{
    var provider = scope.ServiceProvider.GetRequiredService<ISynchronizationServerProvider>();
    var reset = args.Contains("--reset");
    if (reset)
    {
        await provider.DeleteLocalSynchronizationAsync();
        provider.DeleteSnapshotDataForScope(ScopeManager.CurrentScope);
    }

    // Setup finishes before app.Run, so no request is served until it is done; force is true only
    // after a reset.
    await provider.SetupAsync(force: reset);
}

app.Run();
