/*
 * Input row for a writer: a key, its value, and whether that value is to be stored encrypted, all
 * set at initialization.
 */
namespace Torvovex.SharedKernel.DynamicConfiguration.Models;

public class DynamicConfigWriterRow
{
    public required string Key { get; init; } = string.Empty;

    public required string Value { get; init; } = string.Empty;

    public required bool EncryptValue { get; init; }
}
