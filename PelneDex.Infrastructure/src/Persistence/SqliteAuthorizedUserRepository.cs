/*
 * Stores AuthorizedUser records in the SQLite users table, and every method opens and disposes its
 * own connection from SqliteDatabase. Ids are written as "D"-format GUID text, times as UTC ticks,
 * roles as integers and the enabled flag as 0 or 1. Map turns a row back into a user by column
 * position in SelectColumns order. Remove deletes the user's biometric template rows and the user
 * row in one transaction.
 */
using PelneDex.Core.Storage;
using PelneDex.Core.Users;
using Microsoft.Data.Sqlite;

namespace PelneDex.Infrastructure.Persistence;

public sealed class SqliteAuthorizedUserRepository : IAuthorizedUserRepository
{
    /// <summary>
    /// Map reads these columns by ordinal, so any change to this order or list must be mirrored
    /// there.
    /// </summary>
    private const string SelectColumns =
        "id, display_name, role, created_at, updated_at, enabled, valid_from, valid_until, " +
        "template_reference, sample_count, average_quality, minimum_pairwise, captured_at";

    private readonly SqliteDatabase _database;

    public SqliteAuthorizedUserRepository(SqliteDatabase database)
    {
        _database = database;
    }

    public IReadOnlyList<AuthorizedUser> GetAll()
    {
        using var connection = _database.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // Rows sort by the role's integer value first and by display name within each role.
        command.CommandText = $"SELECT {SelectColumns} FROM users ORDER BY role, display_name;";
        var users = new List<AuthorizedUser>();
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            users.Add(Map(reader));
        }
        return users;
    }

    public AuthorizedUser? Find(Guid id)
    {
        using var connection = _database.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = $"SELECT {SelectColumns} FROM users WHERE id = $id;";
        // The id must use the same "D" format that Upsert writes, because the comparison is on
        // text.
        command.Parameters.AddWithValue("$id", id.ToString("D"));

        using SqliteDataReader reader = command.ExecuteReader();
        // Returns null when no row matches.
        return reader.Read() ? Map(reader) : null;
    }

    public void Upsert(AuthorizedUser user)
    {
        using var connection = _database.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // On an existing id every column except created_at is overwritten, so the original
        // creation time survives later upserts.
        command.CommandText =
            """
            INSERT INTO users (
                id, display_name, role, created_at, updated_at, enabled, valid_from, valid_until,
                template_reference, sample_count, average_quality, minimum_pairwise, captured_at)
            VALUES (
                $id, $displayName, $role, $createdAt, $updatedAt, $enabled, $validFrom, $validUntil,
                $templateReference, $sampleCount, $averageQuality, $minimumPairwise, $capturedAt)
            ON CONFLICT(id) DO UPDATE SET
                display_name = excluded.display_name,
                role = excluded.role,
                updated_at = excluded.updated_at,
                enabled = excluded.enabled,
                valid_from = excluded.valid_from,
                valid_until = excluded.valid_until,
                template_reference = excluded.template_reference,
                sample_count = excluded.sample_count,
                average_quality = excluded.average_quality,
                minimum_pairwise = excluded.minimum_pairwise,
                captured_at = excluded.captured_at;
            """;
        command.Parameters.AddWithValue("$id", user.Id.ToString("D"));
        command.Parameters.AddWithValue("$displayName", user.DisplayName);
        command.Parameters.AddWithValue("$role", (int)user.Role);
        // UtcTicks drops the offset and Map rebuilds values with a zero offset, so 10:00+02:00
        // comes back as 08:00+00:00.
        command.Parameters.AddWithValue("$createdAt", user.CreatedAt.UtcTicks);
        command.Parameters.AddWithValue("$updatedAt", user.UpdatedAt.UtcTicks);
        command.Parameters.AddWithValue("$enabled", user.Enabled ? 1 : 0);
        // A missing date is written as NULL. DBNull.Value stands in for null because AddWithValue
        // needs a value.
        command.Parameters.AddWithValue("$validFrom", user.ValidFrom?.UtcTicks ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$validUntil", user.ValidUntil?.UtcTicks ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$templateReference", user.BiometricTemplateReference);
        // When Quality is null all four quality columns become NULL together, which is why Map
        // checks only sample_count.
        command.Parameters.AddWithValue("$sampleCount", (object?)user.Quality?.SampleCount ?? DBNull.Value);
        command.Parameters.AddWithValue("$averageQuality", (object?)user.Quality?.AverageQualityScore ?? DBNull.Value);
        command.Parameters.AddWithValue("$minimumPairwise", (object?)user.Quality?.MinimumPairwiseSimilarity ?? DBNull.Value);
        command.Parameters.AddWithValue("$capturedAt", (object?)user.Quality?.CapturedAt.UtcTicks ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    public void Remove(Guid id)
    {
        using var connection = _database.OpenConnection();
        using SqliteTransaction transaction = connection.BeginTransaction();

        // Template rows are deleted first, inside the same transaction, so if either delete
        // throws, disposing the uncommitted transaction rolls both back.
        using (SqliteCommand deleteTemplates = connection.CreateCommand())
        {
            deleteTemplates.Transaction = transaction;
            deleteTemplates.CommandText = "DELETE FROM biometric_templates WHERE user_id = $id;";
            deleteTemplates.Parameters.AddWithValue("$id", id.ToString("D"));
            deleteTemplates.ExecuteNonQuery();
        }

        using (SqliteCommand deleteUser = connection.CreateCommand())
        {
            deleteUser.Transaction = transaction;
            deleteUser.CommandText = "DELETE FROM users WHERE id = $id;";
            deleteUser.Parameters.AddWithValue("$id", id.ToString("D"));
            deleteUser.ExecuteNonQuery();
        }

        // An id that matches nothing still commits normally, with nothing deleted.
        transaction.Commit();
    }

    public int CountOwners(bool enabledOnly)
    {
        using var connection = _database.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = enabledOnly
            ? "SELECT COUNT(*) FROM users WHERE role = $role AND enabled = 1;"
            : "SELECT COUNT(*) FROM users WHERE role = $role;";
        command.Parameters.AddWithValue("$role", (int)UserRole.Owner);
        // SQLite returns COUNT(*) as a 64-bit integer, so it is converted to int here.
        return Convert.ToInt32(command.ExecuteScalar());
    }

    private static AuthorizedUser Map(SqliteDataReader reader)
    {
        // Quality is rebuilt only when column 9 (sample_count) is non-null. Columns 10 to 12 are
        // then read as non-null.
        EnrollmentQuality? quality = reader.IsDBNull(9)
            ? null
            : new EnrollmentQuality(
                reader.GetInt32(9),
                reader.GetDouble(10),
                reader.GetDouble(11),
                new DateTimeOffset(reader.GetInt64(12), TimeSpan.Zero));

        return new AuthorizedUser
        {
            Id = Guid.Parse(reader.GetString(0)),
            DisplayName = reader.GetString(1),
            Role = (UserRole)reader.GetInt32(2),
            CreatedAt = new DateTimeOffset(reader.GetInt64(3), TimeSpan.Zero),
            UpdatedAt = new DateTimeOffset(reader.GetInt64(4), TimeSpan.Zero),
            Enabled = reader.GetInt32(5) != 0,
            ValidFrom = reader.IsDBNull(6) ? null : new DateTimeOffset(reader.GetInt64(6), TimeSpan.Zero),
            ValidUntil = reader.IsDBNull(7) ? null : new DateTimeOffset(reader.GetInt64(7), TimeSpan.Zero),
            BiometricTemplateReference = reader.GetString(8),
            Quality = quality
        };
    }
}
