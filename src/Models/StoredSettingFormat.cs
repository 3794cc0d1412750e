/*
 * Marks whether a stored setting value is plain text or encrypted.
 */
namespace Torvovex.SharedKernel.DynamicConfiguration.Models;

internal enum StoredSettingFormat
{
    Plain,
    Enc
}
