/*
 * Builds a masked view of the current configuration by merging the dynamic provider's stored
 * overrides with values from the static providers ranked below it, and passes create and update
 * requests to the writer. The dynamic provider and its index in the root's provider list are
 * looked up once and then reused. Each request is split by the whitelist: matching keys go to the
 * writer, flagged for encryption when they match a masking pattern, and the rest are returned as
 * disallowed keys. Masked values are shown as "*", so callers can only tell that a value exists.
 */
using Torvovex.SharedKernel.DynamicConfiguration.Internal;
using Torvovex.SharedKernel.DynamicConfiguration.Models;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace Torvovex.SharedKernel.DynamicConfiguration;

public class DynamicConfigurationService : IDynamicConfigurationService
{
    #region Fields
    private readonly IConfiguration _configuration;
    private readonly IDynamicConfigurationWriter _writer;

    private readonly PatternMatcher _dynamicKeyWhitelist;
    private readonly PatternMatcher _maskedKeys;

    private int _cachedDynamicProviderIndex;
    private IDynamicConfigurationProvider _cachedDynamicProvider;
    #endregion - Fields

    public DynamicConfigurationService(
        IConfiguration configuration,
        IOptions<DynamicConfigurationOptions> options,
        IDynamicConfigurationWriter writer)
    {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _writer = writer ?? throw new ArgumentNullException(nameof(writer));
            _dynamicKeyWhitelist = new PatternMatcher(options.Value.WhitelistedKeys);
            _maskedKeys = new PatternMatcher(options.Value.MaskedKeys);
    }

    public DynamicConfigVersionModel GetCurrentConfiguration()
    {
        var result = new Dictionary<string, DynamicSetting>(StringComparer.OrdinalIgnoreCase);

        // We cache this lookup, because we need this information again later in GetAllStaticConfigurationKeys.
        var (provider, _) = FindDynamicConfigurationProvider();

        // First insert all stored keys.
        var dynamicConfigurationKeys = GetAllDynamicConfigurationKeys();
        // Holds only values from providers ranked below the dynamic one, so its keys can be
        // compared with the stored overrides.
        var configurationKeys = GetAllStaticConfigurationKeys();

        // Stored keys are marked Overridden when a static provider also defines them and New
        // otherwise; for example, "Db:Timeout" set both here and in a JSON file is Overridden.
        foreach (var (key, value) in dynamicConfigurationKeys)
        {
            // All keys in GetAllDynamicConfigurationKeys are stored keys, i.e. no defaults.

            bool isMasked = _maskedKeys.IsMatch(key);

            result.Add(key, new ()
            {
                Value = isMasked ? "*" : value, // We really don't want others to know what is in this key (as we don't know). Only check if a secret exists.
                Masked = isMasked,
                State = configurationKeys.ContainsKey(key) ? ConfigurationState.Overridden : ConfigurationState.New,
            });
        }

        // Static keys outside the whitelist are left out, because they cannot be changed
        // dynamically.
        foreach (var (key, value) in configurationKeys)
        {
            if (!_dynamicKeyWhitelist.IsMatch(key))
                continue;

            bool isMasked = _maskedKeys.IsMatch(key);

            // TryAdd keeps the entry from the stored pass, so an overridden key shows its stored
            // value, not the static default.
            result.TryAdd(key, new()
                {
                    Value = isMasked ? "*" : value, // Basically identical to above code
                    Masked = isMasked,
                    State = ConfigurationState.Default,
                });
        }

        return new DynamicConfigVersionModel()
        {
            CurrentVersion = provider?.CurrentVersion ?? "<none>",
            Values = result
        };
    }

    public async Task<DynamicConfigModifyResult> CreateConfigurationVersion(IEnumerable<DynamicSettingOverride> settings, CancellationToken cancellationToken = default)
    {
        // Each key is checked against the whitelist once, and the list is materialized so both
        // queries below reuse the result.
        var settingsChecked = settings.Select(s => (Setting: s, IsWhitelisted: _dynamicKeyWhitelist.IsMatch(s.Key))).ToList();

        // This query is lazy, so it is only evaluated when the writer enumerates it.
        var writerData = settingsChecked
            .Where(s => s.IsWhitelisted)
            .Select(s => new DynamicConfigWriterRow 
            { 
                Key = s.Setting.Key,
                Value = s.Setting.Value,
                EncryptValue = _maskedKeys.IsMatch(s.Setting.Key)
            });

        // Rejected keys are never sent to the writer; they are only returned to the caller.
        var disallowedSettings = settingsChecked
                .Where(s => !s.IsWhitelisted)
                .Select(s => s.Setting.Key);

        var version = await _writer.CreateVersionAsync(writerData, cancellationToken);

        return new DynamicConfigModifyResult
        {
            NewVersion = version,
            DisallowedKeys = disallowedSettings.ToArray()
        };
    }
    public async Task<DynamicConfigModifyResult> UpdateConfigurationVersion(IEnumerable<DynamicSettingPatch> settings, CancellationToken cancellationToken = default)
    {
        // The input is materialized so that a one-shot enumerable is read only once.
        var settingList = settings.ToList();

        var settingsChecked = settingList.Select(s => (Setting: s, IsWhitelisted: _dynamicKeyWhitelist.IsMatch(s.Key))).ToList();

        var writerData = settingsChecked
            .Where(s => s.IsWhitelisted)
            .Select(s => new DynamicConfigWriterPatchRow
            {
                Key = s.Setting.Key,
                Value = s.Setting.Value,
                Op = s.Setting.Op,
                EncryptValue = _maskedKeys.IsMatch(s.Setting.Key)
            });

        var disallowedSettings = settingsChecked
                .Where(s => !s.IsWhitelisted)
                .Select(s => s.Setting.Key);

        var version = await _writer.UpdateVersionAsync(writerData, cancellationToken);

        return new DynamicConfigModifyResult
        {
            NewVersion = version,
            DisallowedKeys = disallowedSettings.ToArray()
        };
    }



    private IDictionary<string, string> GetAllDynamicConfigurationKeys()
    {
        var result = new Dictionary<string, string>();

        var (provider, _) = FindDynamicConfigurationProvider();
        if (provider is null)
            return result;

        // Returns the provider's live data dictionary rather than a copy, so it reflects the most
        // recent Load.
        return provider.GetStoredSettings();
    }
    private Dictionary<string, string> GetAllStaticConfigurationKeys()
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Only an IConfigurationRoot exposes its providers; any other configuration yields no
        // static keys.
        switch (_configuration)
        {
            case IConfigurationRoot root:
                var providers = root.Providers.ToList();

                var (_, dynProviderIndex) = FindDynamicConfigurationProvider();
                if (dynProviderIndex == 0) // We are the top most provider, hence there are no static configurations.
                    return new Dictionary<string, string>();

                // Enumerate providers in reverse order of priority so that first provider is the one we look up a value first
                for (int i = dynProviderIndex != -1 ? dynProviderIndex - 1 : providers.Count - 1; i >= 0; i--)
                {
                    var provider = providers[i];

                    foreach (var key in GetProviderKeys(provider))
                    {
                        // The case-insensitive ContainsKey check keeps the value from the
                        // higher-ranked provider.
                        if (!result.ContainsKey(key) && provider.TryGet(key, out var value))
                        {
                            result.Add(key, value);
                        }
                    }
                }
                break;
            default:
                return new Dictionary<string, string>();
        }

        return result;
    }

    private static List<string> GetProviderKeys(IConfigurationProvider provider)
    {
        var leafNodes = new List<string>();
        GetProviderKeysInternal(provider, null, leafNodes);
        return leafNodes;
    }

    /// <summary>
    /// Walks the provider's key tree recursively and records the full path of every node without
    /// children. For example, "Logging:LogLevel:Default" is reached through Logging, then LogLevel,
    /// then Default. A path that has children is not recorded, even if it has a value of its own.
    /// The root (null path) is never recorded.
    /// </summary>
    private static void GetProviderKeysInternal(IConfigurationProvider provider, string? currentPath, List<string> leafNodes)
    {
        var childKeys = provider.GetChildKeys([], currentPath).Distinct();

        if (!childKeys.Any() && currentPath is not null)
        {
            // Leaf node
            leafNodes.Add(currentPath);
            return;
        }

        foreach (var childKey in childKeys)
        {
            var childPath = currentPath is not null ? currentPath + ConfigurationPath.KeyDelimiter + childKey : childKey;
            GetProviderKeysInternal(provider, childPath, leafNodes);
        }
    }

    private (IDynamicConfigurationProvider? Provider, int Idx) FindDynamicConfigurationProvider()
    {
        // Only a found provider is cached, so while none is found the lookup is repeated on every
        // call.
        if (_cachedDynamicProvider is null)
        {
            (_cachedDynamicProvider, _cachedDynamicProviderIndex) =  _configuration.FindDynamicConfigurationProvider();
        }
        return (_cachedDynamicProvider, _cachedDynamicProviderIndex);
    }
}
