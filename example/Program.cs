// Example caller: dotnet run --project example -- "<connection string>" Key=Value [Key=Value ...]
// Writes the pairs as a new version and reads them back through IConfiguration once the watcher
// has reloaded it. Masked values are encrypted with the secret in DYNAMIC_CONFIGURATION_SECRET.
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;
using Torvovex.SharedKernel.DynamicConfiguration;
using Torvovex.SharedKernel.DynamicConfiguration.Migrations;
using Torvovex.SharedKernel.DynamicConfiguration.Models;

// The connection string and at least one pair are required; otherwise it exits with code 2.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: example <connection string> Key=Value [Key=Value ...]");
    return 2;
}

var connectionString = args[0];
// Splitting with a limit of 2 keeps later '=' in the value, so "A=b=c" gives key "A" and value
// "b=c"; an argument without '=' gives a one-element array.
var pairs = args[1..].Select(a => a.Split('=', 2)).ToList();

// The tables are created on a separate connection before the host is built, so they exist when the
// configuration source and services use them.
await using (var connection = new NpgsqlConnection(connectionString))
{
    await connection.OpenAsync();
    await using var command = new NpgsqlCommand(CreationScript.Up, connection);
    await command.ExecuteNonQueryAsync();
}

var options = new DynamicConfigurationOptions
{
    Enabled = true,
    ConnectionString = connectionString,
    MaskedKeysEncryption = true,
    MaskedKeysEncryptionSecret = Environment.GetEnvironmentVariable("DYNAMIC_CONFIGURATION_SECRET"),
};

var builder = Host.CreateApplicationBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Configuration.AddNpgsqlDynamicConfiguration(options);
builder.Services.AddDynamicConfigurationServices(options);
using var host = builder.Build();
// Starting the host runs its hosted services, including the watcher whose reload the wait below
// depends on.
await host.StartAsync();

var service = host.Services.GetRequiredService<IDynamicConfigurationService>();
// Each pair becomes a Set patch; a pair with no '=' sets its key to an empty string.
var result = await service.UpdateConfigurationVersion(
    pairs.Select(p => new DynamicSettingPatch { Key = p[0], Value = p.Length > 1 ? p[1] : "", Op = DynamicSettingPatchOp.Set }),
    CancellationToken.None);
Console.WriteLine($"new version: {result.NewVersion}; disallowed keys: [{string.Join(", ", result.DisallowedKeys)}]");

var deadline = DateTime.UtcNow.AddSeconds(30);
// Polls every 200 ms for up to 30 seconds; on timeout it carries on and prints whatever
// configuration is loaded.
while (service.GetCurrentConfiguration().CurrentVersion != result.NewVersion && DateTime.UtcNow < deadline)
    await Task.Delay(200);

var configuration = host.Services.GetRequiredService<IConfiguration>();
// Values are read through IConfiguration rather than the service, showing the reload reached the
// configuration itself.
foreach (var pair in pairs)
    Console.WriteLine($"{pair[0]} = {configuration[pair[0]]}");

Console.WriteLine(JsonSerializer.Serialize(service.GetCurrentConfiguration(), new JsonSerializerOptions { WriteIndented = true }));
await host.StopAsync();
return 0;
