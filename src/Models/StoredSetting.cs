/*
 * An internal key and value pair with the StoredSettingFormat it is kept in, all required at
 * initialization.
 */
namespace Torvovex.SharedKernel.DynamicConfiguration.Models;

internal class StoredSetting
{
    public required string Key { get; init; }

    public required string Value { get; init; }

    public required StoredSettingFormat Format { get; init; }
}
