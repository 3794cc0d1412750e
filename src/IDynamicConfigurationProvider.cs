using Microsoft.Extensions.Configuration;
using Torvovex.SharedKernel.DynamicConfiguration.Models;

namespace Torvovex.SharedKernel.DynamicConfiguration;

/// <summary>
/// Interface for DynamicConfiguration provider.
/// </summary>
public interface IDynamicConfigurationProvider : IConfigurationProvider
{
    /// <summary>
    /// Current configuration version.
    /// </summary>
    string? CurrentVersion { get; }
    
    /// <summary>
    /// Get current settings overridden in the database with decoded ones.
    /// </summary>
    /// <returns>Stored settings.</returns>
    IDictionary<string, string> GetStoredSettings();
    
    /// <summary>
    /// Loads the version and its configuration settings into the system.
    /// </summary>
    /// <param name="version">The configuration version identifier to load.</param>
    /// <param name="settings">A list of dynamic configuration settings overrides for the specified version.</param>
    void Load(string version, List<DynamicSettingOverride> settings);
}
