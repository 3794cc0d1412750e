/*
 * Shared PostgreSQL access for the configuration reader and writer. It opens a connection per call
 * and runs one query that joins the current-version pointer row to that version's values, then
 * turns the rows into settings. Enc values are decrypted in two steps: the master key decrypts the
 * version's ephemeral key, and that key, as Base64 text, decrypts each value. A setting that
 * cannot be decrypted is logged and dropped rather than failing the read. The sync and async paths
 * share the row parsing and decryption.
 */
using System.Data;
using System.Security.Cryptography;
using Torvovex.SharedKernel.DynamicConfiguration.Models;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Torvovex.SharedKernel.DynamicConfiguration.Internal;

internal abstract class NpgsqlIoBase
{
    private readonly string _connectionString;
    /// <summary>
    /// May be null or empty; then no ephemeral key is ever decrypted, and every Enc setting is
    /// dropped with a warning.
    /// </summary>
    private readonly string? _masterEncryptionKey;
    private readonly ILogger? _logger;
    private readonly Crypto _crypto = new();

    protected NpgsqlIoBase(string connectionString, string? masterEncryptionKey, ILogger? logger)
    {
        _connectionString = connectionString;
        _masterEncryptionKey = masterEncryptionKey;
        _logger = logger;
    }

    /// <summary>
    /// Each call opens and disposes its own connection, so action must not keep the connection
    /// after its task completes.
    /// </summary>
    protected async Task<T> WithConnectionAsync<T>(Func<NpgsqlConnection, Task<T>> action, CancellationToken ct)
    {
        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync(ct);
        return await action(connection);
    }

    protected T WithConnection<T>(Func<NpgsqlConnection, T> action)
    {
        using var connection = new NpgsqlConnection(_connectionString);
        connection.Open();
        return action(connection);
    }

    /// <summary>
    /// Runs action in a Serializable transaction and commits only if it returns without throwing.
    /// Any exception, including a PostgreSQL serialization failure, rolls back and is rethrown;
    /// nothing here retries.
    /// </summary>
    protected async Task<T> WithTransactionAsync<T>(
        Func<NpgsqlConnection, NpgsqlTransaction, Task<T>> action, CancellationToken ct)
    {
        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync(ct);
        await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            var result = await action(connection, transaction);
            await transaction.CommitAsync(ct);
            return result;
        }
        catch
        {
            // Called without ct, so a cancelled token does not itself stop the rollback.
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Values come back still encrypted; GetActiveSettingsAsync is the path that decrypts them.
    /// </summary>
    protected async Task<(string? currentVersion, string? encryptedEphemeralKey, List<StoredSetting> settings)>
        GetRawActiveSettingsAsync(NpgsqlConnection connection, NpgsqlTransaction? transaction, CancellationToken ct)
    {
        await using var command = CreateLatestSettingsCommand(connection, transaction);
        await using var reader = await command.ExecuteReaderAsync(ct);

        return await ReadLatestSettingsAsync(reader, ct);
    }

    protected (string? currentVersion, string? encryptedEphemeralKey, List<StoredSetting> settings) GetRawActiveSettings(
        NpgsqlConnection connection, NpgsqlTransaction? transaction)
    {
        using var command = CreateLatestSettingsCommand(connection, transaction);
        using var reader = command.ExecuteReader(CommandBehavior.Default);

        return ReadLatestSettings(reader);
    }

    /// <summary>
    /// Enc values are decrypted and undecryptable ones removed, so the list can be shorter than the
    /// stored rows.
    /// </summary>
    protected async Task<(string? currentVersion, List<StoredSetting> settings)> GetActiveSettingsAsync(
        NpgsqlConnection connection, NpgsqlTransaction? transaction, CancellationToken ct)
    {
        var (version, encryptedEphemeralKey, settings) =
            await GetRawActiveSettingsAsync(connection, transaction, ct);

        return (version, DecryptSettings(version, encryptedEphemeralKey, settings));
    }

    protected (string? currentVersion, List<StoredSetting> settings) GetActiveSettings(NpgsqlConnection connection,
        NpgsqlTransaction? transaction)
    {
        var (version, encryptedEphemeralKey, settings) =
            GetRawActiveSettings(connection, transaction);

        return (version, DecryptSettings(version, encryptedEphemeralKey, settings));
    }

    private static NpgsqlCommand CreateLatestSettingsCommand(NpgsqlConnection connection,
        NpgsqlTransaction? transaction)
    {
        // The LEFT JOIN keeps the pointer row when its version has no values, which gives one row
        // with NULL value columns: the version is still reported, with an empty list. No row at id
        // 1 gives no rows and a null version. A missing format counts as Plain.
        return new NpgsqlCommand(
            """
            SELECT cv.current_version, cv.encrypted_key, cfv.key, cfv.value, COALESCE(cfv.format, 'Plain')
            FROM config_current cv
            LEFT JOIN config_values cfv ON cv.current_version = cfv.version
            WHERE cv.id = 1
            ORDER BY cfv.key
            """, connection, transaction);
    }

    private (string? currentVersion, string? encryptedEphemeralKey, List<StoredSetting> settings) ReadLatestSettings(
        NpgsqlDataReader reader)
    {
        var settings = new List<StoredSetting>();
        string? version = null;
        string? encryptedKey = null;

        while (reader.Read())
        {
            ReadLatestSettingsRow(reader, ref version, ref encryptedKey, out var format, out var key, out var value);

            // A null key marks the LEFT JOIN placeholder row; format is always set when key is.
            if (key is not null)
            {
                settings.Add(new StoredSetting
                {
                    Key = key,
                    Value = value,
                    Format = format!.Value
                });
            }
        }

        return (version, encryptedKey, settings);
    }

    private async Task<(string? currentVersion, string? encryptedEphemeralKey, List<StoredSetting> settings)>
        ReadLatestSettingsAsync(NpgsqlDataReader reader, CancellationToken ct)
    {
        var settings = new List<StoredSetting>();
        string? version = null;
        string? encryptedKey = null;

        while (await reader.ReadAsync(ct))
        {
            ReadLatestSettingsRow(reader, ref version, ref encryptedKey, out var format, out var key, out var value);

            if (key is not null)
            {
                settings.Add(new StoredSetting
                {
                    Key = key,
                    Value = value,
                    Format = format!.Value
                });
            }
        }

        return (version, encryptedKey, settings);
    }

    private void ReadLatestSettingsRow(
        IDataRecord reader,
        ref string? version,
        ref string? encryptedKey,
        out StoredSettingFormat? format,
        out string? key,
        out string? value)
    {
        // Every row repeats the same pointer columns, and ??= keeps the first non-null value
        // found.
        version ??= reader.IsDBNull(0) ? null : reader.GetString(0);
        encryptedKey ??= reader.IsDBNull(1) ? null : reader.GetString(1);

        if (!reader.IsDBNull(2))
        {
            key = reader.GetString(2);
            // A NULL value becomes an empty string, and the writer stores empty values as NULL, so
            // empty and missing read back alike.
            value = reader.IsDBNull(3) ? string.Empty : reader.GetString(3);
            var formatRaw = reader.IsDBNull(4) ? "Plain" : reader.GetString(4);
            // Case is ignored, so 'enc' and 'Enc' both parse; an unknown name makes Enum.Parse
            // throw and ends the whole read.
            format = Enum.Parse<StoredSettingFormat>(formatRaw, ignoreCase: true);
            return;
        }

        format = null;
        key = null;
        value = null;
    }

    private List<StoredSetting> DecryptSettings(string? version, string? encryptedEphemeralKey,
        IReadOnlyList<StoredSetting> settings)
    {
        // Decrypted once per read and shared by every Enc setting. When it is null, each Enc
        // setting is dropped with a warning, while Plain settings still pass through.
        var ephemeralKey = TryDecryptEphemeralKey(version, encryptedEphemeralKey);
        var result = new List<StoredSetting>();

        foreach (var setting in settings)
        {
            if (setting.Format != StoredSettingFormat.Enc || setting.Value is null)
                result.Add(setting);

            else if (ephemeralKey is null)
                _logger?.LogWarning(
                    "Failed to decrypt config key '{ConfigKey}': ephemeral key is missing", setting.Key);

            else
            {
                var value = TryDecryptValue(setting.Key, setting.Value, ephemeralKey);
                if (value is not null)
                {
                    // Keeps Format Enc, which the writer reads on the next update to encrypt the
                    // value again.
                    result.Add(new StoredSetting
                    {
                        Key = setting.Key,
                        Value = value,
                        Format = setting.Format
                    });
                }
            }
        }

        return result;
    }

    private string? TryDecryptEphemeralKey(string? version, string? encryptedEphemeralKey)
    {
        if (string.IsNullOrEmpty(encryptedEphemeralKey))
            return null;

        if (string.IsNullOrEmpty(_masterEncryptionKey))
            return null;

        try
        {
            var keyBytes = _crypto.DecryptUrlSafe(_masterEncryptionKey, encryptedEphemeralKey);
            // Returned as Base64 because the writer encrypts values with the Base64 text of the
            // raw key, so both sides use the same key string.
            return Convert.ToBase64String(keyBytes);
        }
        catch (CryptographicException ex)
        {
            _logger?.LogWarning(ex,
                "Failed to decrypt ephemeral key for version '{Version}': cryptographic error", version);
            return null;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex,
                "Failed to decrypt ephemeral key for version '{Version}'", version);
            return null;
        }
    }

    private string? TryDecryptValue(string configKey, string encryptedValue, string ephemeralKey)
    {
        try
        {
            var bytes = _crypto.DecryptUrlSafe(ephemeralKey, encryptedValue);
            // Read as UTF-8, matching the writer's encoding of the plain value.
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch (CryptographicException ex)
        {
            _logger?.LogWarning(ex,
                "Failed to decrypt config key '{ConfigKey}': cryptographic error", configKey);
            return null;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex,
                "Failed to decrypt config key '{ConfigKey}'", configKey);
            return null;
        }
    }
}
