/*
 * Read-only access to the current configuration. It fetches either the version marker alone or the
 * current version's settings with Enc values already decrypted. The async and sync forms run the
 * same query and decryption, each on its own connection with no transaction.
 */
using Torvovex.SharedKernel.DynamicConfiguration.Models;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Torvovex.SharedKernel.DynamicConfiguration.Internal;

internal class NpgsqlReader : NpgsqlIoBase, IDynamicConfigurationReader
{
    public NpgsqlReader(string connectionString, string? masterEncryptionKey = null,
        ILogger<NpgsqlReader>? logger = null)
        : base(connectionString, masterEncryptionKey, logger)
    {
    }

    public async Task<string?> GetCurrentVersionAsync(CancellationToken ct)
    {
        return await WithConnectionAsync(async connection =>
        {
            // Null when no row with id 1 exists; a NULL column comes back as DBNull, whose
            // ToString gives an empty string.
            await using var command = new NpgsqlCommand("SELECT current_version FROM config_current WHERE id = 1",
                connection);

            var result = await command.ExecuteScalarAsync(ct);
            return result?.ToString();
        }, ct);
    }

    public async Task<(string? Version, List<DynamicSettingOverride> Settings)> GetLatestSettingsAsync(
        CancellationToken ct)
    {
        return await WithConnectionAsync(async connection =>
        {
            var (currentVersion, settings) =
                await GetActiveSettingsAsync(connection, null, ct);

            // The stored format is dropped, so callers cannot tell which values were encrypted;
            // settings that failed to decrypt are already absent.
            return (currentVersion, settings.Select(x => new DynamicSettingOverride
            {
                Key = x.Key,
                Value = x.Value
            }).ToList());
        }, ct);
    }

    public (string? Version, List<DynamicSettingOverride> Settings) GetLatestSettings()
    {
        return WithConnection(connection =>
        {
            var (currentVersion, settings) =
                GetActiveSettings(connection, null);

            return (currentVersion, settings.Select(x => new DynamicSettingOverride
            {
                Key = x.Key,
                Value = x.Value
            }).ToList());
        });
    }
}
