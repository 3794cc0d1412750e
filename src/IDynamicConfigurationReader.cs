using Torvovex.SharedKernel.DynamicConfiguration.Models;

namespace Torvovex.SharedKernel.DynamicConfiguration;

/// <summary>
/// Reader for dynamic configuration with encryption support.
/// </summary>
public interface IDynamicConfigurationReader
{
    /// <summary>
    /// Reads the current configuration version from persistent storage.
    /// </summary>
    /// <param name="ct">The cancellation token.</param>
    /// <returns>Current version identifier; or null if no version has been established.</returns>
    Task<string?> GetCurrentVersionAsync(CancellationToken ct);
    
    /// <summary>
    /// Reads settings for the latest version from persistent storage with decryption.
    /// </summary>
    /// <param name="ct">The cancellation token.</param>
    /// <returns>Configuration settings overrides with decrypted secret values.</returns>
    Task<(string? Version, List<DynamicSettingOverride> Settings)> GetLatestSettingsAsync(CancellationToken ct);
    
    /// <summary>
    /// Reads settings for the latest version from persistent storage with decryption.
    /// </summary>
    /// <returns>Configuration settings override with decrypted secret values.</returns>
    (string? Version, List<DynamicSettingOverride> Settings) GetLatestSettings();
}
