/*
 * Stores security events in security_events. Append inserts a row and returns its id, and Query
 * builds a filtered, paged SELECT from whichever query fields are set. DeleteOlderThan and
 * DeleteAll remove rows and return how many were deleted. Timestamps are UTC ticks, and context is
 * capped at 512 characters.
 */
using PelneDex.Core.Events;
using PelneDex.Core.Storage;
using Microsoft.Data.Sqlite;

namespace PelneDex.Infrastructure.Persistence;

public sealed class SqliteSecurityEventRepository : ISecurityEventRepository
{
    private const int MaxContextLength = 512;
    private readonly SqliteDatabase _database;

    public SqliteSecurityEventRepository(SqliteDatabase database)
    {
        _database = database;
    }

    public long Append(DateTimeOffset timestamp, SecurityEventType type, SecurityEventSeverity severity, string? context)
    {
        using var connection = _database.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // The INSERT returns no rows, so ExecuteScalar yields last_insert_rowid() from the same
        // connection, which is the new event's id.
        command.CommandText =
            """
            INSERT INTO security_events (timestamp, type, severity, context)
            VALUES ($timestamp, $type, $severity, $context);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$timestamp", timestamp.UtcTicks);
        command.Parameters.AddWithValue("$type", (int)type);
        command.Parameters.AddWithValue("$severity", (int)severity);
        command.Parameters.AddWithValue("$context", (object?)Truncate(context) ?? DBNull.Value);
        return Convert.ToInt64(command.ExecuteScalar());
    }

    public IReadOnlyList<SecurityEvent> Query(SecurityEventQuery query)
    {
        using var connection = _database.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();

        var conditions = new List<string>();
        // Each filter is optional, and both time bounds are inclusive.
        if (query.From is { } from)
        {
            conditions.Add("timestamp >= $from");
            command.Parameters.AddWithValue("$from", from.UtcTicks);
        }
        if (query.To is { } to)
        {
            conditions.Add("timestamp <= $to");
            command.Parameters.AddWithValue("$to", to.UtcTicks);
        }
        if (query.MinimumSeverity is { } severity)
        {
            conditions.Add("severity >= $severity");
            command.Parameters.AddWithValue("$severity", (int)severity);
        }

        // With From and MinimumSeverity set this gives "WHERE timestamp >= $from AND severity >=
        // $severity ". With no filters it is empty.
        string where = conditions.Count == 0 ? string.Empty : "WHERE " + string.Join(" AND ", conditions) + " ";
        string sequenceOrder = query.NewestFirst ? "DESC" : "ASC";
        // Sorting by id as well keeps rows with equal timestamps in a fixed order, so pages do not
        // overlap or skip rows.
        command.CommandText =
            "SELECT id, timestamp, type, severity, context FROM security_events " +
            where + "ORDER BY timestamp " + sequenceOrder + ", id " + sequenceOrder + " LIMIT $limit OFFSET $offset;";
        // A Limit of 0 becomes 1, 10000 becomes 5000, and a negative offset becomes 0.
        command.Parameters.AddWithValue("$limit", Math.Clamp(query.Limit, 1, 5000));
        command.Parameters.AddWithValue("$offset", Math.Max(query.Offset, 0));

        var events = new List<SecurityEvent>();
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            events.Add(new SecurityEvent(
                reader.GetInt64(0),
                new DateTimeOffset(reader.GetInt64(1), TimeSpan.Zero),
                (SecurityEventType)reader.GetInt32(2),
                (SecurityEventSeverity)reader.GetInt32(3),
                reader.IsDBNull(4) ? null : reader.GetString(4)));
        }
        return events;
    }

    public int DeleteOlderThan(DateTimeOffset threshold)
    {
        using var connection = _database.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // The comparison is strict, so an event stamped exactly at the threshold is kept.
        command.CommandText = "DELETE FROM security_events WHERE timestamp < $threshold;";
        command.Parameters.AddWithValue("$threshold", threshold.UtcTicks);
        return command.ExecuteNonQuery();
    }

    public int DeleteAll()
    {
        using var connection = _database.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "DELETE FROM security_events;";
        return command.ExecuteNonQuery();
    }

    private static string? Truncate(string? context)
    {
        // A 600-character context keeps its first 512 characters, and null passes through
        // unchanged.
        return context is { Length: > MaxContextLength } ? context[..MaxContextLength] : context;
    }
}
