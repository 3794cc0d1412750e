using System.Text.Json.Serialization;

namespace Torvovex.SharedKernel.DynamicConfiguration.Models;

/// <summary>
/// Operations for dynamic setting patches.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DynamicSettingPatchOp
{
    /// <summary>
    /// Set configuration setting value. Uses upsert if setting not exists.
    /// </summary>
    Set,
    /// <summary>
    /// Delete configuration setting.
    /// </summary>
    Delete
}
