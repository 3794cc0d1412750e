/*
 * A key and value pair of the kind the watcher passes to the provider's Load; Value defaults to
 * empty.
 */
using System.ComponentModel.DataAnnotations;

namespace Torvovex.SharedKernel.DynamicConfiguration.Models;

public class DynamicSettingOverride
{
    [Required]
    public string Key { get; init; } = string.Empty;

    public string Value { get; init; } = string.Empty;
}
