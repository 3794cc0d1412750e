/*
 * Writes configuration versions. Each write inserts a full copy of the settings under a fresh
 * version, repoints the current-version row and sends a PostgreSQL notification, all in one
 * Serializable transaction. A replace takes the given rows as they are. A patch first reads and
 * decrypts the active version, applies set and delete by key, then writes the result. Encrypted
 * values use a new per-version key that is itself encrypted with the master key.
 */
using Torvovex.SharedKernel.DynamicConfiguration.Models;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Torvovex.SharedKernel.DynamicConfiguration.Internal;

internal class NpgsqlWriter : NpgsqlIoBase, IDynamicConfigurationWriter
{
    private readonly string _notificationChannel;
    /// <summary>
    /// Kept here as well because the base class field is private; null or empty turns encryption
    /// off.
    /// </summary>
    private readonly string? _masterEncryptionKey;
    private readonly Crypto _crypto = new();

    public NpgsqlWriter(string connectionString,
        string notificationChannel,
        string? masterEncryptionKey = null,
        ILogger<NpgsqlWriter>? logger = null)
        : base(connectionString, masterEncryptionKey, logger)
    {
        _notificationChannel = notificationChannel;
        _masterEncryptionKey = masterEncryptionKey;
    }

    public async Task<string> CreateVersionAsync(IEnumerable<DynamicConfigWriterRow> settings, CancellationToken ct)
    {
        // Materialised before the transaction opens, so the caller's sequence is enumerated once
        // and not while the connection is held.
        var settingsList = settings.ToList();

        return await WithTransactionAsync(async (connection, transaction) =>
        {
            var newVersion = GenerateVersion();
            await WriteVersionSettingsAsync(connection, transaction, newVersion, settingsList, ct);
            return newVersion;
        }, ct);
    }

    public async Task<string> UpdateVersionAsync(IEnumerable<DynamicConfigWriterPatchRow> patches, CancellationToken ct)
    {
        return await WithTransactionAsync(async (connection, transaction) =>
        {
            // Read inside the same Serializable transaction, so a concurrent update that commits
            // first can make this one fail rather than overwrite it. Enc settings that could not
            // be decrypted are missing here, and so from the new version.
            var active = await GetActiveVersionSettingsInternalAsync(connection, transaction, ct);
            // Keys match ignoring case, so patching 'Foo' replaces an active 'foo'; ToDictionary
            // throws if two active keys differ only by case.
            var settingsByKey = active.ToDictionary(s => s.Key, StringComparer.OrdinalIgnoreCase);

            foreach (var patch in patches)
            {
                switch (patch.Op)
                {
                    case DynamicSettingPatchOp.Set:
                        settingsByKey[patch.Key] = new DynamicConfigWriterRow
                        {
                            Key = patch.Key,
                            Value = patch.Value,
                            EncryptValue = patch.EncryptValue
                        };
                        break;
                    case DynamicSettingPatchOp.Delete:
                        settingsByKey.Remove(patch.Key);
                        break;
                    default:
                        // Throwing rolls back the transaction, so a partly applied patch list
                        // writes no version.
                        throw new InvalidOperationException($"Unsupported patch operation: {patch.Op}");
                }
            }

            var newVersion = GenerateVersion();
            await WriteVersionSettingsAsync(connection, transaction, newVersion, settingsByKey.Values, ct);
            return newVersion;
        }, ct);
    }

    private async Task WriteVersionSettingsAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string newVersion,
        IEnumerable<DynamicConfigWriterRow> settings,
        CancellationToken ct)
    {
        // One random key per version, used for every encrypted value in it; only its
        // master-key-encrypted form is stored, in the current-version row.
        var ephemeralKey = GenerateEphemeralKey();
        var encryptedEphemeralKey = EncryptEphemeralKey(ephemeralKey);

        foreach (var setting in settings)
        {
            var (storedValue, format) =
                PrepareValueForStorage(setting, ephemeralKey);

            await using (var cmd = new NpgsqlCommand(
                             "INSERT INTO config_values (version, key, value, format) VALUES (@version, @key, @value, @format)",
                             connection, transaction))
            {
                cmd.Parameters.AddWithValue("@version", newVersion);
                cmd.Parameters.AddWithValue("@key", setting.Key);
                // Empty values arrive as null and are stored as SQL NULL.
                cmd.Parameters.AddWithValue("@value", storedValue ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@format", format);
                await cmd.ExecuteNonQueryAsync(ct);
            }
        }

        // Moves the current pointer to the new version, updating the existing row on an id
        // conflict; older versions' values stay in config_values.
        await using (var updateCmd = new NpgsqlCommand(
                         """
                         INSERT INTO config_current (current_version, encrypted_key, date)
                         VALUES (@version, @encryptedKey, CURRENT_TIMESTAMP)
                         ON CONFLICT (id) DO UPDATE
                         SET current_version = @version, encrypted_key = @encryptedKey, date = CURRENT_TIMESTAMP
                         """, connection, transaction))
        {
            updateCmd.Parameters.AddWithValue("@version", newVersion);
            updateCmd.Parameters.AddWithValue("@encryptedKey", encryptedEphemeralKey ?? (object)DBNull.Value);
            await updateCmd.ExecuteNonQueryAsync(ct);
            // pg_notify inside a transaction is delivered only on commit, so listeners never hear
            // of a rolled-back version.
            await EmitChangeNotificationAsync(connection, transaction, newVersion, ct);
        }
    }

    private (string? storedValue, string format) PrepareValueForStorage(DynamicConfigWriterRow setting, byte[] ephemeralKey)
    {
        if (string.IsNullOrEmpty(setting.Value))
            return (null, "Plain");

        // Without a master key no ephemeral key can be stored, so EncryptValue true with an empty
        // master key gives (value, "Plain").
        if (!setting.EncryptValue || string.IsNullOrEmpty(_masterEncryptionKey))
            return (setting.Value, "Plain");

        // Passed as its Base64 text, the same form the reader rebuilds before decrypting.
        var ephemeralKeyBase64 = Convert.ToBase64String(ephemeralKey);
        var encrypted = _crypto.EncryptUrlSafe(ephemeralKeyBase64, Encoding.UTF8.GetBytes(setting.Value));
        return (encrypted, "Enc");
    }

    private static byte[] GenerateEphemeralKey()
    {
        var key = new byte[32];
        RandomNumberGenerator.Fill(key);
        return key;
    }

    private string? EncryptEphemeralKey(byte[] ephemeralKey)
    {
        if (string.IsNullOrEmpty(_masterEncryptionKey))
            return null;

        return _crypto.EncryptUrlSafe(_masterEncryptionKey, ephemeralKey);
    }

    private async Task<List<DynamicConfigWriterRow>> GetActiveVersionSettingsInternalAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        CancellationToken ct)
    {
        var (_, settings) = await GetActiveSettingsAsync(connection, transaction, ct);
        return settings.Select(s => new DynamicConfigWriterRow
        {
            Key = s.Key,
            Value = s.Value,
            EncryptValue = s.Format == StoredSettingFormat.Enc
        }).ToList();
    }

    private async Task EmitChangeNotificationAsync(NpgsqlConnection connection, NpgsqlTransaction transaction,
        string version, CancellationToken ct)
    {
        await using var notifyCommand =
            new NpgsqlCommand("SELECT pg_notify(@channel, @version)", connection, transaction);
        // Lower-cased to match a listener that names the channel unquoted, since PostgreSQL folds
        // unquoted identifiers to lower case.
        notifyCommand.Parameters.AddWithValue("@channel", _notificationChannel?.ToLowerInvariant() ?? string.Empty);
        notifyCommand.Parameters.AddWithValue("@version", version);
        await notifyCommand.ExecuteNonQueryAsync(ct);
    }

    private static string GenerateVersion()
    {
        // 100-nanosecond ticks since the Unix epoch, e.g. "v17000000000000000", so writes made one
        // after another get different versions.
        return $"v{(DateTimeOffset.UtcNow - DateTimeOffset.UnixEpoch).Ticks}";
    }
}
