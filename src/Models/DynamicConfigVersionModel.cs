/*
 * Holds one configuration version string with its settings keyed by name; Values starts empty and
 * is marked required for validation.
 */
using System.ComponentModel.DataAnnotations;

namespace Torvovex.SharedKernel.DynamicConfiguration.Models;

public class DynamicConfigVersionModel
{
    public string CurrentVersion { get; set; } = string.Empty;

    [Required]
    public Dictionary<string, DynamicSetting> Values { get; set; } = new();
}
