/*
 * Loads stored setting overrides into this provider's configuration data and raises a reload so
 * bound configuration sees them. The parameterless Load asks the source's reader for the latest
 * version; when there is none, the data is left as it was and no reload is raised. The
 * two-argument Load keeps only keys that pass the source's whitelist, then swaps the version and
 * data together under a lock before signalling the change.
 */
using Microsoft.Extensions.Configuration;
using System.Linq;

namespace Torvovex.SharedKernel.DynamicConfiguration;

public class DynamicConfigurationProvider : ConfigurationProvider, IDynamicConfigurationProvider
{
    #region Properties
    public string CurrentVersion { get; private set; }
    #endregion - Properties

    #region Fields
    private readonly DynamicConfigurationSource _source;

    private readonly object _lock = new();
    #endregion - Fields

    public DynamicConfigurationProvider(DynamicConfigurationSource source)
        => _source = source ?? throw new ArgumentNullException(nameof(source));

    public override void Load()
    {
        var (version, settings) = _source.Reader.GetLatestSettings();

        if (version is null)
            return;

        Load(version, settings);
    }

    public IDictionary<string, string> GetStoredSettings()
        => Data;
    
    public void Load(string version, List<Models.DynamicSettingOverride> settings)
    {
        // Keys are compared case-insensitively, so if "Db:Host" and "db:host" are both stored, the
        // later entry's value wins.
        var whitelistedData = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var setting in settings.Where(setting
            => _source.WhitelistMatcher.IsMatch(setting.Key)))
        {
            whitelistedData[setting.Key] = setting.Value;
        }

        lock (_lock)
        {
            CurrentVersion = version;
            Data = whitelistedData;
        }

        Reload();
    }

    private void Reload()
    {
        OnReload();
    }
}
