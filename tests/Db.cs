/*
 * Shared helpers for the database tests. Options builds enabled options that encrypt masked keys
 * under one fixed test secret, and Reset gives each test empty tables by running the creation
 * script down and up. Scalar and Stored query the database directly, apart from the library, so
 * tests can check what was really written. BuildHost wires the configuration source and services
 * the way an application would, over an optional in-memory lower layer, and WaitUntil polls a
 * condition until it holds or fails the test on timeout.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;
using Torvovex.SharedKernel.DynamicConfiguration.Migrations;

namespace Torvovex.SharedKernel.DynamicConfiguration.Tests;

/// <summary>Tests that use the database run one at a time, each from fresh tables.</summary>
[CollectionDefinition(Name)]
public class DatabaseCollection
{
    /// <summary>
    /// The [Collection] attribute on test classes refers to this name, and xUnit runs tests in one
    /// collection sequentially.
    /// </summary>
    public const string Name = "database";
}

internal static class Db
{
    /// <summary>
    /// A fixed secret lets a value encrypted by one host be decrypted by another host built later
    /// in the same test.
    /// </summary>
    public const string Secret = "test-master-secret";

    /// <summary>
    /// Read on every access; throws if unset, so the failure names the variable instead of showing
    /// a connection error.
    /// </summary>
    public static string ConnectionString =>
        Environment.GetEnvironmentVariable("DYNAMIC_CONFIGURATION_CONNECTION_STRING")
        ?? throw new InvalidOperationException("DYNAMIC_CONFIGURATION_CONNECTION_STRING is not set (see README)");

    public static DynamicConfigurationOptions Options(params string[] whitelistedKeys) => new()
    {
        Enabled = true,
        ConnectionString = ConnectionString,
        WhitelistedKeys = whitelistedKeys,
        MaskedKeysEncryption = true,
        MaskedKeysEncryptionSecret = Secret,
    };

    public static async Task Reset()
    {
        // Down before Up leaves empty tables; Scalar only executes the scripts and its result is
        // ignored.
        await Scalar(CreationScript.Down);
        await Scalar(CreationScript.Up);
    }

    public static async Task<object?> Scalar(string sql)
    {
        await using var connection = new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        return await command.ExecuteScalarAsync();
    }

    /// <summary>The current version and its rows as stored: key to (value, format).</summary>
    public static async Task<(string? Version, Dictionary<string, (string? Value, string Format)> Rows)> Stored()
    {
        await using var connection = new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync();
        await using var versionCommand = new NpgsqlCommand("SELECT current_version FROM config_current", connection);
        var version = (string?)await versionCommand.ExecuteScalarAsync();
        await using var command = new NpgsqlCommand("SELECT key, value, format FROM config_values WHERE version = @version", connection);
        // With no current version the parameter becomes DBNull, the comparison matches nothing,
        // and Rows comes back empty.
        command.Parameters.AddWithValue("@version", (object?)version ?? DBNull.Value);
        await using var reader = await command.ExecuteReaderAsync();
        var rows = new Dictionary<string, (string?, string)>();
        while (await reader.ReadAsync())
            rows[reader.GetString(0)] = (reader.IsDBNull(1) ? null : reader.GetString(1), reader.GetString(2));
        return (version, rows);
    }

    /// <summary>A host joined as a service joins the library, over lower in-memory configuration.</summary>
    public static IHost BuildHost(DynamicConfigurationOptions options, Dictionary<string, string?>? lower = null)
    {
        // DisableDefaults leaves out the default sources, so configuration holds only the
        // in-memory layer and the dynamic source added after it, whose values win for keys present
        // in both.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { DisableDefaults = true });
        builder.Configuration.AddInMemoryCollection(lower ?? []);
        builder.Configuration.AddNpgsqlDynamicConfiguration(options);
        builder.Services.AddDynamicConfigurationServices(options);
        // The host is returned unstarted; tests call StartAsync only when they need the watcher.
        return builder.Build();
    }

    public static IDynamicConfigurationService Service(this IHost host) => host.Services.GetRequiredService<IDynamicConfigurationService>();

    public static IConfiguration Configuration(this IHost host) => host.Services.GetRequiredService<IConfiguration>();

    public static async Task WaitUntil(Func<Task<bool>> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        // The condition is checked before the deadline, so one that already holds returns at once;
        // otherwise it polls every 100 ms and fails through Assert.True after 20 seconds by
        // default.
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting");
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Wraps a synchronous condition so both overloads share the async polling loop.
    /// </summary>
    public static Task WaitUntil(Func<bool> condition) => WaitUntil(() => Task.FromResult(condition()));
}
