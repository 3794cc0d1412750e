/*
 * A mutable key, value and patch operation; Key and Op are marked required for validation, while
 * Value defaults to empty.
 */
using System.ComponentModel.DataAnnotations;

namespace Torvovex.SharedKernel.DynamicConfiguration.Models;

public class DynamicSettingPatch
{
    [Required]
    public string Key { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;

    [Required]
    public DynamicSettingPatchOp Op { get; set; }
}
