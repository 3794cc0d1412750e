/*
 * Searches an IConfigurationRoot's providers in order and returns the first one that implements
 * IDynamicConfigurationProvider, together with its position. A configuration that is not a root,
 * or one with no match, gives (null, -1).
 */
using Microsoft.Extensions.Configuration;

namespace Torvovex.SharedKernel.DynamicConfiguration.Internal;

internal static class ConfigurationExtensions
{
    public static (IDynamicConfigurationProvider?, int) FindDynamicConfigurationProvider(this IConfiguration configuration)
    {
        if (configuration is not IConfigurationRoot configurationRoot)
        {
            return (null, -1);
        }

        return configurationRoot.Providers
            .Select((p, i) => (provider: p as IDynamicConfigurationProvider, index: i))
            .Where(x => x.provider != null)
            .FirstOrDefault((provider: (IDynamicConfigurationProvider?)null, index: -1));
    }
}
