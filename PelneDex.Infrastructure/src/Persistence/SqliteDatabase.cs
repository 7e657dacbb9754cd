/*
 * Builds a pooled read-write connection string from ApplicationPaths and hands out newly opened
 * connections. On the first OpenConnection it creates the schema once per instance, tracked by
 * SQLite's user_version. The lock with a second check of _initialized ensures that only one thread
 * runs initialization. Callers own and dispose each connection they get.
 */
using System.Threading;
using Microsoft.Data.Sqlite;

namespace PelneDex.Infrastructure.Persistence;

/// <summary>
/// Opens well-configured SQLite connections and creates the schema on first use.
/// SQLite is not thread-shared, so each operation owns its connection.
/// </summary>
public sealed class SqliteDatabase
{
    private const int TargetSchemaVersion = 1;

    private readonly string _connectionString;
    private readonly Lock _initializationGate = new();
    private bool _initialized;

    public SqliteDatabase(ApplicationPaths paths)
    {
        paths.EnsureCreated();
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = paths.DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = true
        }.ToString();
    }

    public SqliteConnection OpenConnection()
    {
        EnsureInitialized();
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        // foreign_keys and busy_timeout are per-connection settings in SQLite, so they are applied
        // on every open. busy_timeout makes a locked database wait up to 5000 ms before failing.
        ExecuteNonQuery(connection, "PRAGMA foreign_keys = ON; PRAGMA busy_timeout = 5000;");
        return connection;
    }

    private void EnsureInitialized()
    {
        // Once set, this flag skips the lock. If initialization throws, the flag stays false and
        // the next call tries again.
        if (_initialized)
        {
            return;
        }

        lock (_initializationGate)
        {
            if (_initialized)
            {
                return;
            }

            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            // WAL journal mode is stored in the database file, so setting it once during
            // initialization is enough.
            ExecuteNonQuery(connection, "PRAGMA journal_mode = WAL; PRAGMA busy_timeout = 5000;");
            int version = ReadSchemaVersion(connection);
            // A database stamped by a newer schema is refused rather than opened.
            if (version > TargetSchemaVersion)
            {
                throw new InvalidOperationException(
                    $"The database schema version {version} is newer than this build supports ({TargetSchemaVersion}).");
            }

            // A new database reports user_version 0, so the tables are created and the version is
            // then stamped as 1.
            if (version < TargetSchemaVersion)
            {
                CreateInitialSchema(connection);
                ExecuteNonQuery(connection, $"PRAGMA user_version = {TargetSchemaVersion};");
            }

            _initialized = true;
        }
    }

    private static int ReadSchemaVersion(SqliteConnection connection)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version;";
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// All tables and indexes are created in one transaction, so a failure leaves none of them
    /// behind.
    /// </summary>
    private static void CreateInitialSchema(SqliteConnection connection)
    {
        using SqliteTransaction transaction = connection.BeginTransaction();

        ExecuteNonQuery(connection, transaction,
            """
            CREATE TABLE users (
                id TEXT PRIMARY KEY NOT NULL,
                display_name TEXT NOT NULL,
                role INTEGER NOT NULL,
                created_at INTEGER NOT NULL,
                updated_at INTEGER NOT NULL,
                enabled INTEGER NOT NULL,
                valid_from INTEGER NULL,
                valid_until INTEGER NULL,
                template_reference TEXT NOT NULL,
                sample_count INTEGER NULL,
                average_quality REAL NULL,
                minimum_pairwise REAL NULL,
                captured_at INTEGER NULL
            );
            """);

        ExecuteNonQuery(connection, transaction,
            """
            CREATE TABLE biometric_templates (
                reference TEXT PRIMARY KEY NOT NULL,
                user_id TEXT NOT NULL,
                created_at INTEGER NOT NULL,
                payload BLOB NOT NULL
            );
            """);

        // AUTOINCREMENT keeps ids rising, which Append returns as the sequence and Query uses to
        // break ties.
        ExecuteNonQuery(connection, transaction,
            """
            CREATE TABLE security_events (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                timestamp INTEGER NOT NULL,
                type INTEGER NOT NULL,
                severity INTEGER NOT NULL,
                context TEXT NULL
            );
            """);

        // This index serves timestamp range filters, ordering and age-based deletion.
        ExecuteNonQuery(connection, transaction,
            "CREATE INDEX ix_security_events_timestamp ON security_events (timestamp DESC);");
        ExecuteNonQuery(connection, transaction,
            "CREATE INDEX ix_biometric_templates_user ON biometric_templates (user_id);");

        transaction.Commit();
    }

    private static void ExecuteNonQuery(SqliteConnection connection, string sql)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Microsoft.Data.Sqlite requires a command to carry the connection's active transaction, or
    /// execution throws.
    /// </summary>
    private static void ExecuteNonQuery(SqliteConnection connection, SqliteTransaction transaction, string sql)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
