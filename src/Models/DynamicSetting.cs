/*
 * A setting's value, which may be null, with a masked flag and its ConfigurationState, each set
 * only at initialization.
 */
using System.ComponentModel.DataAnnotations;

namespace Torvovex.SharedKernel.DynamicConfiguration.Models;

public class DynamicSetting
{
    public string? Value { get; init; }

    [Required]
    public bool Masked { get; init; }

    [Required]
    public ConfigurationState State { get; init; }
}
