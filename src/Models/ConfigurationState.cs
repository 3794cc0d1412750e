using System.Text.Json.Serialization;

namespace Torvovex.SharedKernel.DynamicConfiguration.Models;

/// <summary>
/// Setting state.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ConfigurationState
{
    /// <summary>
    /// Setting added in this version but does not exist in previous versions.
    /// </summary>
    New,
    /// <summary>
    /// Setting exists in both versions but with different value.
    /// </summary>
    Overridden,
    /// <summary>
    /// Setting not exist in current and not exist in previous versions. 
    /// </summary>
    Default
}
