/*
 * Checks and prepares a SQL Server database over one SqlConnection that every method shares. Each
 * method opens the connection on demand through OpenConnectionIfNecessaryAsync and leaves it open,
 * and only Dispose releases it. It can test whether a database exists, read and switch on change
 * tracking for the current database, and wipe user tables and the datasync_ procedures. The
 * database name comes from the Initial Catalog of the "SqlConnection" connection string.
 */
using Dispatch.DataSync.Application.Interfaces;
using Microsoft.Data.SqlClient;
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;

namespace Dispatch.DataSync.Infrastructure.Database;

/// <summary>
/// Provides database interaction support to verify database presence and initiate change tracking.
/// </summary>
public class SqlServerProvider : ILocalDatabaseProvider, IDisposable
{
    /// <summary>
    /// Opened lazily by the first method call and kept open after that; Dispose is the only place
    /// it is released.
    /// </summary>
    private readonly SqlConnection _connection;
    private readonly string _databaseName;

    public SqlServerProvider(IConfiguration config)
    {
        var connectionStringBuilder = new SqlConnectionStringBuilder(config.GetConnectionString("SqlConnection"));
        _databaseName = connectionStringBuilder.InitialCatalog;
        _connection = new SqlConnection(connectionStringBuilder.ConnectionString);
    }

    public async Task<bool> OpenLocalDatabaseAsync(string databaseName = "")
    {
        // A null or empty name falls back to the Initial Catalog from the connection string, so
        // the check targets the configured database.
        if (string.IsNullOrEmpty(databaseName))
        {
            databaseName = _databaseName;
        }

        await OpenConnectionIfNecessaryAsync();
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "SELECT DB_ID(@dbName)";
        cmd.Parameters.AddWithValue("@dbName", databaseName);
        var result = await cmd.ExecuteScalarAsync();
        // DB_ID yields SQL NULL, read back as DBNull.Value, for a name with no database, so true
        // means the database exists; nothing is opened or switched to here.
        return result != DBNull.Value && result != null;
    }

    public async Task<bool> IsChangeTrackingEnabledAsync()
    {
        await OpenConnectionIfNecessaryAsync();
        var command = new SqlCommand(@"
            SELECT COUNT(*) 
            FROM sys.change_tracking_databases 
            WHERE database_id = DB_ID();", _connection);

        try
        {
            var result = await command.ExecuteScalarAsync();
            // True only when the count parses as exactly 1, meaning the current database (DB_ID()
            // with no argument) has a row in sys.change_tracking_databases.
            return int.TryParse(result?.ToString(), out int value) && value == 1;
        }
        finally
        {
            await command.DisposeAsync();
        }
    }

    public async Task EnableChangeTrackingAsync(bool closeConnection = false)
    {
        // The name is bracket-quoted with each "]" doubled, so a catalog named a]b is written as
        // [a]]b]. Change tracking keeps two days of history with automatic cleanup.
        string sql = @"
            ALTER DATABASE [" + _databaseName.Replace("]", "]]") + @"]
            SET CHANGE_TRACKING = ON 
            (AUTO_CLEANUP = ON, CHANGE_RETENTION = 2 DAYS);";

        await OpenConnectionIfNecessaryAsync();
        var command = new SqlCommand(sql, _connection);
        try
        {
            await command.ExecuteNonQueryAsync();
        }
        finally
        {
            await command.DisposeAsync();
        }
    }

    public async Task DropAllTables()
    {
        // This drops every user table in the current database, after the foreign keys between them so
        // that no table is still referenced when it is dropped. Only procedures with the datasync_
        // prefix are dropped.
        string dropTablesSql = @"
            DECLARE @sql NVARCHAR(MAX) = N'';
            SELECT @sql += 'ALTER TABLE [' + OBJECT_SCHEMA_NAME(parent_object_id) + '].[' + OBJECT_NAME(parent_object_id) + '] DROP CONSTRAINT [' + name + '];'
            FROM sys.foreign_keys;
            SELECT @sql += 'DROP TABLE [' + SCHEMA_NAME(schema_id) + '].[' + name + '];'
            FROM sys.tables
            WHERE is_ms_shipped = 0;

            EXEC sp_executesql @sql;";
        string dropProceduresSql = @"
            DECLARE @sql NVARCHAR(MAX) = N'';
            SELECT @sql += 'DROP PROCEDURE [' + SCHEMA_NAME(schema_id) + '].[' + name + '];'
            FROM sys.procedures
            WHERE name LIKE 'datasync_%';

            EXEC sp_executesql @sql;";

        await OpenConnectionIfNecessaryAsync();
        var dropTablesCommand = new SqlCommand(dropTablesSql, _connection);
        try
        {
            // Tables are dropped first, and procedures in a second batch on the same connection;
            // if the table batch throws, the procedure batch never runs.
            await dropTablesCommand.ExecuteNonQueryAsync();
            var dropProceduresCommand = new SqlCommand(dropProceduresSql, _connection);
            try
            {
                await dropProceduresCommand.ExecuteNonQueryAsync();
            }
            finally
            {
                await dropProceduresCommand.DisposeAsync();
            }
        }
        finally
        {
            await dropTablesCommand.DisposeAsync();
        }
    }

    public void Dispose()
    {
        _connection?.Dispose();
        GC.SuppressFinalize(this);
    }

    private Task OpenConnectionIfNecessaryAsync()
    {
        // Only a Closed connection is opened; an open connection, or one in any other state, is
        // passed through unchanged.
        if (_connection != null && _connection.State == System.Data.ConnectionState.Closed)
        {
            return _connection.OpenAsync();
        }

        return Task.CompletedTask;
    }
}
