/*
 * A writer row together with the patch operation to apply to its key.
 */
namespace Torvovex.SharedKernel.DynamicConfiguration.Models;

public class DynamicConfigWriterPatchRow : DynamicConfigWriterRow
{
    public required DynamicSettingPatchOp Op { get; init; }
}
