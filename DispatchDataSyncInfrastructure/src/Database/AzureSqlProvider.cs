/*
 * Both methods derive a tenant's connection from the SqlExport template. Creation connects to
 * master and runs CREATE DATABASE only when DB_ID finds no database of that name, so repeated
 * calls change nothing. Export writes a .bacpac to a temporary file and uploads it with the shared
 * TokenCredential. The temporary file is deleted whether the export and upload succeed or fail.
 */
using Azure.Core;
using Azure.Storage.Blobs;
using Dispatch.DataSync.Application.Configuration;
using Dispatch.DataSync.Application.Interfaces;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using Microsoft.SqlServer.Dac;

namespace Dispatch.DataSync.Infrastructure.Database;

/// <summary>
/// Provides the tenant databases named by ConnectionStrings:SqlExport, with "{tenantId}" replaced, and
/// exports them as .bacpac files into the tenant's blob container.
/// </summary>
public class AzureSqlProvider(IOptions<ConnectionStrings> connectionStrings, IOptions<StorageOptions> storageOptions, TokenCredential credential) : IDatabaseProvider
{
    public async Task CreateDatabaseIfNotExistsAsync(string tenantId, CancellationToken cancellationToken)
    {
        var builder = GetConnectionStringBuilder(tenantId);
        var databaseName = builder.InitialCatalog;
        // The tenant's name is kept before switching to master, because the tenant database may
        // not exist yet to connect to.
        builder.InitialCatalog = "master";

        await using var connection = new SqlConnection(builder.ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // CREATE DATABASE takes no parameter, so the name goes in as @dbName and is bracketed by
        // QUOTENAME inside dynamic SQL; a name t1 becomes CREATE DATABASE [t1].
        await using var command = new SqlCommand(@"
            DECLARE @sql NVARCHAR(MAX) = N'CREATE DATABASE ' + QUOTENAME(@dbName);
            IF DB_ID(@dbName) IS NULL EXEC sp_executesql @sql;", connection);
        command.Parameters.AddWithValue("@dbName", databaseName);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the URL of the uploaded .bacpac, in the container that AzureBlobProvider creates for the tenant.
    /// </summary>
    public async Task<string> ExportDatabaseAsync(string tenantId, CancellationToken cancellationToken)
    {
        var builder = GetConnectionStringBuilder(tenantId);
        // The GUID keeps two exports of one tenant from writing the same temporary file.
        var bacpacPath = Path.Combine(Path.GetTempPath(), $"{tenantId}-{Guid.NewGuid()}.bacpac");
        try
        {
            // ExportBacpac is synchronous, so Task.Run keeps it off the caller's thread; it
            // exports the tenant database named by InitialCatalog.
            await Task.Run(() => new DacServices(builder.ConnectionString).ExportBacpac(bacpacPath, builder.InitialCatalog, cancellationToken: cancellationToken), cancellationToken);

            // For tenant t1 the blob is t1/t1-export_ followed by the UTC time to the second, so
            // two exports within one second overwrite each other.
            var blobClient = new BlobClient(new Uri($"{storageOptions.Value.StorageUri}/{tenantId}/{tenantId}-export_{DateTime.UtcNow:yyyy-MM-dd_HH-mm-ss}.bacpac"), credential);
            await blobClient.UploadAsync(bacpacPath, overwrite: true, cancellationToken);
            return blobClient.Uri.ToString();
        }
        finally
        {
            // File.Delete does not throw for a missing file, so this also runs when the export
            // failed before writing it.
            File.Delete(bacpacPath);
        }
    }

    /// <summary>
    /// Every occurrence of {tenantId} is replaced, and each call parses a new builder, so
    /// CreateDatabaseIfNotExistsAsync switching to master doesn't leak into other calls.
    /// </summary>
    private SqlConnectionStringBuilder GetConnectionStringBuilder(string tenantId) =>
        new(connectionStrings.Value.SqlExport.Replace("{tenantId}", tenantId));
}
