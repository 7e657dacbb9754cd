/*
 * Persists biometric templates as encrypted blobs in biometric_templates, keyed by a random
 * reference string that Save returns. Save serializes a template, protects it through
 * IPayloadProtector and inserts it. Load and LoadAll reverse this through Decode, so a blob that
 * fails decryption throws instead of returning a template.
 */
using PelneDex.Core.Biometrics;
using PelneDex.Core.Storage;
using PelneDex.Infrastructure.Biometrics;
using Microsoft.Data.Sqlite;

namespace PelneDex.Infrastructure.Persistence;

public sealed class SqliteBiometricTemplateStore : IBiometricTemplateStore
{
    private readonly SqliteDatabase _database;
    private readonly IPayloadProtector _protector;
    private readonly TimeProvider _timeProvider;

    public SqliteBiometricTemplateStore(SqliteDatabase database, IPayloadProtector protector, TimeProvider timeProvider)
    {
        _database = database;
        _protector = protector;
        _timeProvider = timeProvider;
    }

    public BiometricTemplate? Load(string reference)
    {
        using var connection = _database.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT payload FROM biometric_templates WHERE reference = $reference;";
        command.Parameters.AddWithValue("$reference", reference);

        using SqliteDataReader reader = command.ExecuteReader();
        // Returns null for an unknown reference.
        return reader.Read() ? Decode(reader.GetFieldValue<byte[]>(0)) : null;
    }

    public IReadOnlyList<BiometricTemplate> LoadAll(IEnumerable<string> references)
    {
        // The sequence is enumerated once. An empty list returns immediately without opening a
        // connection.
        string[] values = references.ToArray();
        if (values.Length == 0)
        {
            return Array.Empty<BiometricTemplate>();
        }

        using var connection = _database.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // Each reference gets its own parameter, so three references give "IN ($reference0,
        // $reference1, $reference2)". Unknown references are skipped, and rows come back in no
        // guaranteed order.
        string[] parameterNames = new string[values.Length];
        for (int index = 0; index < values.Length; index++)
        {
            parameterNames[index] = $"$reference{index}";
            command.Parameters.AddWithValue(parameterNames[index], values[index]);
        }

        command.CommandText = "SELECT payload FROM biometric_templates WHERE reference IN (" +
                              string.Join(", ", parameterNames) + ");";

        var templates = new List<BiometricTemplate>();
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            templates.Add(Decode(reader.GetFieldValue<byte[]>(0)));
        }
        return templates;
    }

    public string Save(BiometricTemplate template)
    {
        // The "N" format gives 32 hex digits with no hyphens.
        string reference = Guid.NewGuid().ToString("N");
        // Serialization and encryption finish before a connection is opened.
        byte[] payload = _protector.Protect(BiometricTemplateSerializer.Serialize(template));

        using var connection = _database.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
            """
            INSERT INTO biometric_templates (reference, user_id, created_at, payload)
            VALUES ($reference, $userId, $createdAt, $payload);
            """;
        command.Parameters.AddWithValue("$reference", reference);
        command.Parameters.AddWithValue("$userId", template.UserId.ToString("D"));
        // The stored creation time comes from the TimeProvider, not from the template.
        command.Parameters.AddWithValue("$createdAt", _timeProvider.GetUtcNow().UtcTicks);
        command.Parameters.AddWithValue("$payload", payload);
        command.ExecuteNonQuery();
        return reference;
    }

    public void Delete(string reference)
    {
        using var connection = _database.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "DELETE FROM biometric_templates WHERE reference = $reference;";
        command.Parameters.AddWithValue("$reference", reference);
        // Deleting an unknown reference affects no rows and does not throw.
        command.ExecuteNonQuery();
    }

    private BiometricTemplate Decode(byte[] payload)
    {
        return BiometricTemplateSerializer.Deserialize(_protector.Unprotect(payload));
    }
}
