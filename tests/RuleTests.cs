/*
 * Unit tests that need no database. They check that options sanitized for logging mask only
 * secrets that are set and leave the original untouched, the key pattern rules, that encryption
 * round-trips and rejects a wrong key, a changed blob and malformed input, that disabled options
 * add no configuration source, and that the watcher finishes by itself when the connection string
 * is empty.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Torvovex.SharedKernel.DynamicConfiguration.Internal;

namespace Torvovex.SharedKernel.DynamicConfiguration.Tests;

public class RuleTests
{
    /// <summary>
    /// No whitelist or encryption is set here; tests add what they need with a with expression.
    /// </summary>
    private static DynamicConfigurationOptions Options(string connectionString) => new() { Enabled = true, ConnectionString = connectionString };

    [Fact]
    public void SanitizedOptionsHideSetSecretsAndKeepTheOriginal()
    {
        var options = Options("Host=db;Password=p") with { MaskedKeysEncryptionSecret = "s" };

        var sanitized = options.GetSanitizedOptionsForLogging();
        // An empty connection string and a null secret must stay as they are instead of turning
        // into "***".
        var unset = (options with { ConnectionString = "", MaskedKeysEncryptionSecret = null }).GetSanitizedOptionsForLogging();

        Assert.Equal(("***", "***"), (sanitized.ConnectionString, sanitized.MaskedKeysEncryptionSecret));
        Assert.Equal(("", null), (unset.ConnectionString, unset.MaskedKeysEncryptionSecret));
        // Sanitizing works on a copy, so the original options keep their real values.
        Assert.Equal(("Host=db;Password=p", "s"), (options.ConnectionString, options.MaskedKeysEncryptionSecret));
    }

    [Fact]
    public void PatternMatcherRules()
    {
        Assert.True(new PatternMatcher(["*"]).IsMatch("Any:Key"));
        // Expected here: "Timeout" matches only as the last segment, "App:*" matches
        // case-insensitively but only from the start, "*Password" and "*Conn*" match a suffix and
        // a substring, and empty or blank patterns match nothing.
        var matcher = new PatternMatcher(["Timeout", "App:*", "*Password", "*Conn*", "", "  "]);

        Assert.True(matcher.IsMatch("Http:Timeout"));
        Assert.False(matcher.IsMatch("Http:Timeout:Max"));
        Assert.True(matcher.IsMatch("app:Name"));
        Assert.False(matcher.IsMatch("Other:App:Name"));
        Assert.True(matcher.IsMatch("Smtp:Password"));
        Assert.True(matcher.IsMatch("Db:ConnectionString"));
        Assert.False(matcher.IsMatch("Other"));
    }

    [Fact]
    public void CryptoRoundTripsAndRejectsBadInput()
    {
        var crypto = new Crypto();
        var blob = crypto.EncryptUrlSafe("key", "payload"u8);
        var parts = blob.Split('.');
        // Changes one character in the second dot-separated part of the blob, so decryption must
        // detect the change and throw.
        parts[1] = (parts[1][0] == 'A' ? "B" : "A") + parts[1][1..];

        Assert.Equal("payload"u8.ToArray(), crypto.DecryptUrlSafe("key", blob));
        Assert.Throws<CryptographicException>(() => crypto.DecryptUrlSafe("other-key", blob));
        Assert.Throws<CryptographicException>(() => crypto.DecryptUrlSafe("key", string.Join('.', parts)));
        // An empty payload is rejected at encryption, and a blob of only two dot-separated parts
        // is rejected as malformed.
        Assert.Throws<ArgumentException>(() => crypto.EncryptUrlSafe("key", []));
        Assert.Throws<ArgumentException>(() => crypto.DecryptUrlSafe("key", "only.two"));
    }

    [Fact]
    public void DisabledOptionsAddNoConfigurationSource()
    {
        var builder = new ConfigurationBuilder();

        // With Enabled false nothing is added, so the address is never contacted.
        builder.AddNpgsqlDynamicConfiguration(Options("Host=127.0.0.1") with { Enabled = false });

        Assert.Empty(builder.Sources);
    }

    [Fact]
    public async Task WatcherWithoutConnectionStringStopsByItself()
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { DisableDefaults = true });
        // Only the services are added, with an empty connection string.
        builder.Services.AddDynamicConfigurationServices(Options(""));
        using var host = builder.Build();
        await host.StartAsync();

        var watcher = host.Services.GetServices<IHostedService>().OfType<DynamicConfigurationWatcher>().Single();

        // ExecuteTask completing within 10 seconds, before StopAsync is called, shows the watcher
        // ended on its own.
        await watcher.ExecuteTask!.WaitAsync(TimeSpan.FromSeconds(10));
        await host.StopAsync();
    }
}
