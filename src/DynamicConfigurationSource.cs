/*
 * Holds the options, the whitelist and masking matchers, and the reader that a
 * DynamicConfigurationProvider uses to load settings. Build returns a new provider bound to this
 * source each time it is called.
 */
using Torvovex.SharedKernel.DynamicConfiguration.Internal;
using Torvovex.SharedKernel.DynamicConfiguration.Models;

using Microsoft.Extensions.Configuration;

namespace Torvovex.SharedKernel.DynamicConfiguration;

public class DynamicConfigurationSource : IConfigurationSource
{
    public required DynamicConfigurationOptions Options { get; init; }

    public required PatternMatcher WhitelistMatcher { get; init; }

    public required PatternMatcher KeyMaskingMatcher { get; init; }

    public required IDynamicConfigurationReader Reader { get; init; }

    public IConfigurationProvider Build(IConfigurationBuilder builder)
    {
        return new DynamicConfigurationProvider(this);
    }
}
