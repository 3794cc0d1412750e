/*
 * Integration tests against a real PostgreSQL database check that stored overrides reach
 * IConfiguration, that whitelisting and masked-key encryption apply on write and on read, and that
 * the watcher reloads and reconnects. Each test starts from tables reset in InitializeAsync and
 * runs in the database collection, so tests never interleave on the shared tables. Most tests
 * write through IDynamicConfigurationService on one host, then inspect either the raw rows via
 * Db.Stored or the configuration of a second, freshly built host. Watcher tests start the host and
 * poll with Db.WaitUntil.
 */
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.Hosting;
using Torvovex.SharedKernel.DynamicConfiguration.Models;

namespace Torvovex.SharedKernel.DynamicConfiguration.Tests;

/// <summary>
/// Membership in the database collection runs these tests one at a time with other database tests,
/// because each one drops and recreates the same tables.
/// </summary>
[Collection(DatabaseCollection.Name)]
public class DatabaseTests : IAsyncLifetime
{
    public Task InitializeAsync() => Db.Reset();

    public Task DisposeAsync() => Task.CompletedTask;

    private static DynamicSettingOverride Setting(string key, string value) => new() { Key = key, Value = value };

    private static DynamicSettingPatch Patch(DynamicSettingPatchOp op, string key, string value = "") => new() { Op = op, Key = key, Value = value };

    /// <summary>
    /// Stores with a "*" whitelist so every given key is written, whatever whitelist the test later
    /// reads with; the host is never started, only its service is used.
    /// </summary>
    private static async Task StoreThroughLibrary(params DynamicSettingOverride[] settings)
    {
        using var host = Db.BuildHost(Db.Options("*"));
        await host.Service().CreateConfigurationVersion(settings);
    }

    [Fact]
    public async Task StartUpLoadsWhitelistedStoredOverridesDecrypted()
    {
        // Hidden:Value is stored but the reading host's whitelist leaves it out, so it must come
        // back null, while Smtp:Password must read back as plain "pw".
        await StoreThroughLibrary(Setting("App:Name", "stored"), Setting("Smtp:Password", "pw"), Setting("Hidden:Value", "x"));

        using var host = Db.BuildHost(Db.Options("App:*", "Smtp:*"));

        Assert.Equal("stored", host.Configuration()["App:Name"]);
        Assert.Equal("pw", host.Configuration()["Smtp:Password"]);
        Assert.Null(host.Configuration()["Hidden:Value"]);
    }

    [Fact]
    public async Task CreateConfigurationVersionStoresAllowedKeysAndEncryptsMaskedOnes()
    {
        using var host = Db.BuildHost(Db.Options("App:*", "Smtp:*"));

        var result = await host.Service().CreateConfigurationVersion(
            [Setting("App:A", "1"), Setting("Smtp:Password", "plain-secret-value"), Setting("Other:B", "2")]);

        // Other:B is outside the whitelist, so it is reported as disallowed and gets no row; only
        // the two allowed keys are stored.
        Assert.Equal(["Other:B"], result.DisallowedKeys);
        var (version, rows) = await Db.Stored();
        Assert.Equal(result.NewVersion, version);
        Assert.Equal(["App:A", "Smtp:Password"], rows.Keys.Order());
        Assert.Equal(("1", "Plain"), rows["App:A"]);
        // The masked key's row is in Enc format and its stored value must not contain the
        // plaintext.
        Assert.Equal("Enc", rows["Smtp:Password"].Format);
        Assert.DoesNotContain("plain-secret-value", rows["Smtp:Password"].Value);
    }

    [Fact]
    public async Task UpdateConfigurationVersionPatchesTheCurrentVersion()
    {
        using var host = Db.BuildHost(Db.Options("*"));
        await host.Service().CreateConfigurationVersion([Setting("App:A", "1"), Setting("App:B", "2"), Setting("Smtp:Password", "pw")]);

        // Set replaces App:A, Set adds App:C and Delete drops App:B, while the unpatched
        // Smtp:Password carries over into the new version still in Enc format.
        var result = await host.Service().UpdateConfigurationVersion(
            [Patch(DynamicSettingPatchOp.Set, "App:A", "10"), Patch(DynamicSettingPatchOp.Set, "App:C", "3"), Patch(DynamicSettingPatchOp.Delete, "App:B")],
            CancellationToken.None);

        var (version, rows) = await Db.Stored();
        Assert.Equal(result.NewVersion, version);
        Assert.Equal(["App:A", "App:C", "Smtp:Password"], rows.Keys.Order());
        Assert.Equal("10", rows["App:A"].Value);
        Assert.Equal("3", rows["App:C"].Value);
        Assert.Equal("Enc", rows["Smtp:Password"].Format);
        // A fresh host must decrypt the carried-over value back to "pw" with the same secret.
        using var reader = Db.BuildHost(Db.Options("*"));
        Assert.Equal("pw", reader.Configuration()["Smtp:Password"]);
    }

    [Fact]
    public async Task GetCurrentConfigurationMergesStoredAndLowerSettings()
    {
        // App:Both exists in both layers, App:Lower only in the lower one, and Outside:Key falls
        // outside the whitelist.
        var lower = new Dictionary<string, string?> { ["App:Both"] = "lower", ["App:Lower"] = "l", ["Outside:Key"] = "o" };
        var options = Db.Options("App:*", "Smtp:*");
        using var before = Db.BuildHost(options, lower);
        Assert.Equal("<none>", before.Service().GetCurrentConfiguration().CurrentVersion);
        var result = await before.Service().CreateConfigurationVersion([Setting("App:Both", "stored"), Setting("Smtp:Password", "pw")]);

        using var host = Db.BuildHost(options, lower);
        var current = host.Service().GetCurrentConfiguration();

        Assert.Equal(result.NewVersion, current.CurrentVersion);
        // A masked value is shown as "*" with Masked set; a key only stored is New, one in both
        // layers is Overridden, one only in lower configuration is Default, and lower keys outside
        // the whitelist are left out.
        Assert.Equal(("*", true, ConfigurationState.New), (current.Values["Smtp:Password"].Value, current.Values["Smtp:Password"].Masked, current.Values["Smtp:Password"].State));
        Assert.Equal(("stored", ConfigurationState.Overridden), (current.Values["App:Both"].Value, current.Values["App:Both"].State));
        Assert.Equal(("l", ConfigurationState.Default), (current.Values["App:Lower"].Value, current.Values["App:Lower"].State));
        Assert.False(current.Values.ContainsKey("Outside:Key"));
    }

    [Fact]
    public async Task WatcherReloadsConfigurationWhenTheStoredVersionChanges()
    {
        using var host = Db.BuildHost(Db.Options("*"));
        await host.StartAsync();
        var seenOnReload = new List<string?>();
        // Records App:A from inside the reload-token callback, so the test proves a reload event
        // fired with the new value, not only that the value changed; the lock guards the list
        // between the callback and the test's reads.
        using var _ = ChangeToken.OnChange(host.Configuration().GetReloadToken, () => { lock (seenOnReload) seenOnReload.Add(host.Configuration()["App:A"]); });

        await host.Service().CreateConfigurationVersion([Setting("App:A", "1")]);

        await Db.WaitUntil(() => host.Configuration()["App:A"] == "1");
        await Db.WaitUntil(() => { lock (seenOnReload) return seenOnReload.Contains("1"); });
        await host.StopAsync();
    }

    [Fact]
    public async Task ReadingWithAWrongOrNoSecretDropsEncryptedValuesAndKeepsPlainOnes()
    {
        await StoreThroughLibrary(Setting("App:A", "1"), Setting("Smtp:Password", "pw"));

        // A wrong secret and no secret must both keep plain values and drop the encrypted one
        // instead of failing the whole load.
        foreach (var secret in new[] { "wrong-secret", null })
        {
            using var host = Db.BuildHost(Db.Options("*") with { MaskedKeysEncryptionSecret = secret });
            Assert.Equal("1", host.Configuration()["App:A"]);
            Assert.Null(host.Configuration()["Smtp:Password"]);
        }
    }

    [Fact]
    public async Task WatcherReconnectsAfterItsListeningConnectionIsEnded()
    {
        using var host = Db.BuildHost(Db.Options("*"));
        await host.StartAsync();
        // Ends every other backend whose query text starts with LISTEN; WaitUntil repeats this
        // until at least one was ended, since the watcher may not have issued LISTEN yet.
        const string terminateListener =
            "SELECT count(pg_terminate_backend(pid)) > 0 FROM pg_stat_activity WHERE query LIKE 'LISTEN%' AND pid <> pg_backend_pid()";
        await Db.WaitUntil(async () => (bool)(await Db.Scalar(terminateListener))!);

        // The version is written after the listener was ended, so the value appears only if the
        // watcher picks up the change after losing its connection.
        await host.Service().CreateConfigurationVersion([Setting("App:A", "1")]);

        await Db.WaitUntil(() => host.Configuration()["App:A"] == "1");
        await host.StopAsync();
    }

    [Fact]
    public async Task WatcherReleasesItsConnectionWhenListenFails()
    {
        // LISTEN "" fails, and the watcher retries it every 2 seconds over its own pool.
        var options = Db.Options("*") with { ConnectionString = Db.ConnectionString + ";Application Name=listen-fails", NotifyChannel = "" };
        // The distinct Application Name lets the final query count exactly this host's
        // connections.
        using var host = Db.BuildHost(options);
        await host.StartAsync();
        // Three seconds covers at least one retry at the two-second interval.
        await Task.Delay(TimeSpan.FromSeconds(3));
        await host.StopAsync();

        // Exactly one connection with that name is expected, so failed LISTEN attempts did not
        // each leave a connection behind.
        Assert.Equal(1L, await Db.Scalar("SELECT count(*) FROM pg_stat_activity WHERE application_name = 'listen-fails'"));
    }
}
