using Torvovex.SharedKernel.DynamicConfiguration.Models;

namespace Torvovex.SharedKernel.DynamicConfiguration;

/// <summary>
/// Service for dynamic configuration operations.
/// </summary>
public interface IDynamicConfigurationService
{
    /// <summary>
    /// Gets the current dynamic configuration.
    /// </summary>
    /// <returns>Current version and current settings with their states.</returns>
    DynamicConfigVersionModel GetCurrentConfiguration();

    /// <summary>
    /// Creates new configuration.
    /// </summary>
    /// <param name="settings">Settings to create.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Persisted configuration information.</returns>
    Task<DynamicConfigModifyResult> CreateConfigurationVersion(
        IEnumerable<DynamicSettingOverride> settings,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Updates existing configuration.
    /// </summary>
    /// <param name="settings">Settings patches.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Persisted configuration information.</returns>
    Task<DynamicConfigModifyResult> UpdateConfigurationVersion(
        IEnumerable<DynamicSettingPatch> settings,
        CancellationToken cancellationToken);
}
