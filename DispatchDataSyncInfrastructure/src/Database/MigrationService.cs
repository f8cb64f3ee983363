using System;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Dispatch.DataSync.Application.Interfaces;
using DbUp;
using Microsoft.Extensions.Logging;

namespace Dispatch.DataSync.Infrastructure.Database;

/// <summary>
/// Provides migration services to apply SQL migration files using the DbUp framework.
/// </summary>
public class MigrationService : IMigrationService
{
    private string _connectionString;
    private IStorageClient _storage;
    private ILogger<MigrationService> _log;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="connectionString">Database connection string.</param>
    /// <param name="storage">Storage client instance.</param>
    /// <param name="log">Execution logger.</param>
    public MigrationService(string connectionString, IStorageClient storage, ILogger<MigrationService> log)
    {
        _connectionString = connectionString;
        _storage = storage;
        _log = log;
    }

    /// <summary>
    /// Asynchronously applies the migration files contained in the specified path in the tenant's destination database.
    /// </summary>
    /// <param name="migrationsPath">Target path where the migration files are located.</param>
    /// <param name="cancellationToken">Gets an optional cancellation token to use with the operation.</param>
    public async Task ApplyMigrations(string migrationsPath, CancellationToken cancellationToken = default)
    {
        _log.LogInformation("Applying migration files if necessary...");
        // Every call downloads into a new temp folder of its own, as DbUp reads the whole folder.
        var downloadPath = Directory.CreateTempSubdirectory("datasync").FullName;
        var sqlFiles = await _storage.DownloadAllAsync(migrationsPath, downloadPath, "sql", cancellationToken: cancellationToken);
        // An empty download is only a warning. Schema changes are then silently missing from later
        // syncs.
        if (sqlFiles.Any())
        {
            // Scripts that DbUp has already journaled in the target database are skipped, so
            // repeated runs apply only the new files.
            var upgradeResult = DeployChanges.To.SqlDatabase(_connectionString)
                                                .WithScriptsFromFileSystem(downloadPath)
                                                .LogTo(_log)
                                                .Build()
                                                .PerformUpgrade();

            if (!upgradeResult.Successful)
            {
                // This rethrows the error DbUp captured, so the upgrade failure reaches the caller
                // as an exception.
                throw upgradeResult.Error;
            }
        }
        else
        {
            _log.LogWarning("No associated migration file found. This does not necessarily indicate an error, but if a " +
                            "migration is required, upcoming synchronizations will not include schema changes.");
        }
    }
}
