/*
 * Converts bytes to and from unpadded base64url text, the form Crypto uses for each part of its
 * output.
 */
namespace Torvovex.SharedKernel.DynamicConfiguration.Internal;

internal static class ArrayExtensions
{
    internal static string ToBase64UrlSafe(this ReadOnlySpan<byte> bytes)
    {
        return Convert.ToBase64String(bytes)
                      .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    internal static string ToBase64UrlSafe(this byte[] bytes)
    {
        return bytes.AsSpan().ToBase64UrlSafe();
    }

    internal static byte[] FromBase64UrlSafe(this string base64UrlSafe)
    {
        var s = base64UrlSafe.Replace('-', '+').Replace('_', '/');
        // Padding is restored from the length: remainder 2 gets "==", 3 gets "=", and 0 gets none.
        // A 1-byte input encodes to 2 characters, so it gets two.
        switch (s.Length % 4)
        {
            case 2:
                s += "==";
                break;
            case 3:
                s += "=";
                break;
        }
        return Convert.FromBase64String(s);
    }
}
