/*
 * Decides whether a configuration key matches any of a set of wildcard patterns. The constructor
 * sorts each pattern once into one of four groups (exact, prefix, suffix or substring) and stores
 * them as arrays, and IsMatch then checks a key against them in that order, returning on the first
 * hit. A lone "*" switches to matching every key. All comparisons ignore case using the invariant
 * culture.
 */
using System.Runtime.CompilerServices;

namespace Torvovex.SharedKernel.DynamicConfiguration.Internal;

/// <summary>
/// Pattern matcher for <c>*</c>, <c>*suffix</c>, <c>prefix*</c>, <c>*substring*</c>.
/// </summary>
public class PatternMatcher
{
    private readonly string[] _suffixes;
    private readonly string[] _prefixes;
    private readonly string[] _exactMatches;
    private readonly string[] _substrings;
    /// <summary>
    /// Set only by a lone "*" pattern, which makes IsMatch return true before any other check.
    /// </summary>
    private readonly bool _matchAll;

    /// <summary>Initializes a new instance of the <see cref="PatternMatcher"/> class.</summary>
    /// <param name="patterns">Pattern strings.</param>
    public PatternMatcher(string[] patterns)
    {
        var suffixes = new List<string>();
        var prefixes = new List<string>();
        // Case-insensitive set, so "Password" and "password" collapse into one exact entry.
        var exactMatches = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
        var substrings = new List<string>();
        var matchAll = false;

        foreach (var pattern in patterns)
        {
            // Blank entries are skipped, which also keeps the trimmed[0] and trimmed[^1] reads
            // below from running on an empty string.
            if (string.IsNullOrWhiteSpace(pattern))
            {
                continue;
            }

            var trimmed = pattern.Trim();

            if (trimmed == "*")
            {
                matchAll = true;
                // Scanning stops here because every key will match, so later patterns never need
                // sorting.
                break;
            }

            var startsWithStar = trimmed[0] == '*';
            var endsWithStar = trimmed[^1] == '*';

            if (startsWithStar && endsWithStar)
            {
                // "*Secret*" stores "Secret"; "**" stores an empty string, which ContainsSubstring
                // treats as matching any key.
                substrings.Add(trimmed[1..^1]);
            }
            else if (startsWithStar)
            {
                suffixes.Add(trimmed[1..]);
            }
            else if (endsWithStar)
            {
                prefixes.Add(trimmed[..^1]);
            }
            else
            {
                exactMatches.Add(trimmed);
            }
        }

        _suffixes = suffixes.ToArray();
        _prefixes = prefixes.ToArray();
        _exactMatches = exactMatches.ToArray();
        _substrings = substrings.ToArray();
        _matchAll = matchAll;
    }

    /// <summary>Checks if the key matches patterns.</summary>
    /// <param name="key">Configuration key.</param>
    /// <returns>Match result.</returns>
    public bool IsMatch(string key)
    {
        if (_matchAll)
        {
            return true;
        }

        if (_exactMatches.Length > 0)
        {
            // Exact patterns compare only the text after the last colon, so "Db:Password" matches
            // "password"; a key ending in ':' yields an empty segment and skips this check.
            var keySegment = GetLastSegment(key);
            if (keySegment.Length > 0)
            {
                foreach (var exact in _exactMatches)
                {
                    if (keySegment.Equals(exact, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return true;
                    }
                }
            }
        }

        // Prefix and suffix patterns are compared against the whole key, so "Db*" matches
        // "Db:Host".
        if (_prefixes.Any(prefix => key.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase)))
        {
            return true;
        }

        if (_suffixes.Any(suffix => key.EndsWith(suffix, StringComparison.InvariantCultureIgnoreCase)))
        {
            return true;
        }

        if (_substrings.Any(substring => ContainsSubstring(key, substring)))
        {
            return true;
        }

        return false;
    }

    private static ReadOnlySpan<char> GetLastSegment(string key)
    {
        var lastColonIndex = key.LastIndexOf(':');
        return lastColonIndex >= 0 ? key.AsSpan(lastColonIndex + 1) : key.AsSpan();
    }

    private static bool ContainsSubstring(string key, string substring)
    {
        return substring.Length == 0 || key.Contains(substring, StringComparison.InvariantCultureIgnoreCase);
    }
}
