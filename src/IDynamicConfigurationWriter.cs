using Torvovex.SharedKernel.DynamicConfiguration.Models;

namespace Torvovex.SharedKernel.DynamicConfiguration;

/// <summary>
/// Writer interface for dynamic configuration with encryption support.
/// </summary>
public interface IDynamicConfigurationWriter
{
    /// <summary>
    /// Creates new version with settings.
    /// </summary>
    /// <param name="settings">Settings to insert.</param>
    /// <param name="ct">The cancellation token.</param>
    /// <returns>Created version ID.</returns>
    Task<string> CreateVersionAsync(IEnumerable<DynamicConfigWriterRow> settings, CancellationToken ct);

    /// <summary>
    /// Updates version with settings patches.
    /// </summary>
    /// <param name="patches">Settings patches.</param>
    /// <param name="ct">The cancellation token.</param>
    /// <returns>Created version ID.</returns>
    Task<string> UpdateVersionAsync(IEnumerable<DynamicConfigWriterPatchRow> patches, CancellationToken ct);
}
