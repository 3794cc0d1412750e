/*
 * Keeps the dynamic configuration provider in step with a PostgreSQL store. One loop holds a
 * connection that LISTENs on the notify channel and also wakes on a timer. Both the NOTIFY handler
 * and each timer tick push a signal into a small bounded channel. A second loop, started once,
 * drains that channel and asks the reader for the current version. Only when that version differs
 * from the last one applied does it read all settings and load them into the provider found in
 * IConfiguration. Connection failures end the inner loop, and the outer loop reconnects.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Torvovex.SharedKernel.DynamicConfiguration.Internal;
using Torvovex.SharedKernel.DynamicConfiguration.Models;
using Npgsql;
using System.Data;
using System.Threading.Channels;

namespace Torvovex.SharedKernel.DynamicConfiguration;

public class DynamicConfigurationWatcher : BackgroundService
{
    private readonly DynamicConfigurationOptions _options;
    private readonly IConfiguration _configuration;
    private readonly IDynamicConfigurationReader _reader;
    private readonly Channel<bool> _notificationChannel;
    private readonly ILogger<DynamicConfigurationWatcher> _logger;

    public DynamicConfigurationWatcher(IOptions<DynamicConfigurationOptions> settings, 
        IConfiguration configuration, 
        IDynamicConfigurationReader reader,
        ILogger<DynamicConfigurationWatcher> logger)
    {
        _options = settings?.Value ?? throw new ArgumentNullException(nameof(settings));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // With capacity 5 and DropOldest, a burst of signals never blocks the writer, because
        // surplus signals push out the oldest ones. Each signal only triggers a version check, so
        // losing some changes nothing.
        _notificationChannel = Channel.CreateBounded<bool>(new BoundedChannelOptions(5)
        {
            FullMode = BoundedChannelFullMode.DropOldest
        });
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Without a connection string the method returns before the updater is started, so no
        // configuration is reloaded for the life of the host.
        if (string.IsNullOrWhiteSpace(_options.ConnectionString))
        {
            _logger.LogError("Dynamic configuration connection string is not configured");
            return;
        }

        _logger.LogInformation("Starting dynamic configuration watcher");

        // Start the update processor task that runs continuously
        var updateTask = Task.Run(() => RunUpdaterLoop(stoppingToken), stoppingToken);

        // Main loop: listen -> maintain -> LISTEN again if connection dies
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Each tick opens a new connection and returns once that connection is no longer
                // open, or throws on a connection error; the catch below then waits 2 seconds
                // before the next attempt.
                await RunWatcherLoopTick(stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in configuration watcher loop, will retry");
                await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);
            }
        }

        try
        {
            // The updater runs on its own task with the same token, so it is awaited only after
            // cancellation has ended the watcher loop.
            await updateTask;
        }
        catch (OperationCanceledException)
        {
            // Expected when stopping
        }

        _logger.LogInformation("Dynamic configuration watcher stopped");
    }

    private async Task RunWatcherLoopTick(CancellationToken stoppingToken)
    {
        // await using disposes the connection, and with it the LISTEN, whenever the polling loop
        // returns or throws.
        await using var conn = await StartListening(stoppingToken);
        await RunConfigurationPollingLoop(conn, stoppingToken);
    }

    private async Task<NpgsqlConnection> StartListening(CancellationToken stoppingToken)
    {
        var conn = new NpgsqlConnection(_options.ConnectionString);
        await conn.OpenAsync(stoppingToken);
        // Each new connection gets its own subscription, and the previous connection has already
        // been disposed by the time a reconnect reaches here.
        conn.Notification += OnNotificationReceived;

        // Lowercasing matches how PostgreSQL folds an unquoted channel name, and doubling embedded
        // quotes keeps the name inside the quoted identifier; for example, Config_Updates becomes
        // "config_updates".
        var channelIdentifier = (_options.NotifyChannel ?? string.Empty).ToLowerInvariant().Replace("\"", "\"\"");
        await using var command = new NpgsqlCommand($"LISTEN \"{channelIdentifier}\"", conn);
        try
        {
            await command.ExecuteNonQueryAsync(stoppingToken);
        }
        catch
        {
            // The caller never gets the connection when LISTEN fails, so it is released here.
            await conn.DisposeAsync();
            throw;
        }

        _logger.LogInformation("Started listening for configuration changes on channel '{Channel}'", _options.NotifyChannel);
        return conn;
    }

    /// <summary>
    /// Npgsql raises this while the connection is being read, for example inside WaitAsync. The
    /// handler only enqueues a signal and leaves every database read to the updater loop.
    /// </summary>
    private void OnNotificationReceived(object sender, NpgsqlNotificationEventArgs e)
    {
        _logger.LogInformation("Received configuration update notification on channel {Channel}", e.Channel);
        WakeUpdaterTask();
    }

    private async Task RunConfigurationPollingLoop(NpgsqlConnection conn, CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Check if connection is still alive
                if (conn == null || conn.State != ConnectionState.Open)
                {
                    break; // Exit to outer loop to reconnect
                }

                // Do not rely only on asynchronous LISTEN/NOTIFY event which can mean missed message
                WakeUpdaterTask();

                // WaitAsync returns when a notification arrives or the delay elapses, and either
                // way the loop runs again and sends another signal. A NOTIFY therefore produces
                // two signals, and the second one stops at the version check.
                await conn.WaitAsync(GetPollingDelay(), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break; // Shutting down
            }
            catch (Exception ex) when (IsConnectionError(ex))
            {
                // Any checks against state of conn or isConnected would not work
                // but at least someone might find this log suggesting refactoring to ensure dispose is called if connection dies
                _logger.LogWarning(ex, "Connection lost, will reconnect");
                // Rethrowing leaves disposal to the await using in RunWatcherLoopTick and lets
                // ExecuteAsync log, wait 2 seconds and reconnect.
                throw;
            }
            catch (Exception ex)
            {
                // Errors not classed as connection errors keep the same connection and retry after
                // 1 second.
                _logger.LogError(ex, "Error in maintain connection loop");
                await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
            }
        }
    }

    private async Task RunUpdaterLoop(CancellationToken stoppingToken)
    {
        var notificationChannel = _notificationChannel.Reader;
        // Starting from this placeholder makes the first signal load settings unless the reader
        // reports that exact string as its version.
        var lastKnownVersion = "<empty>";

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Wait for signal that something changed
                await notificationChannel.ReadAsync(stoppingToken);

                var currentVersion = await _reader.GetCurrentVersionAsync(stoppingToken);
                // Equal versions mean nothing changed, so the full read is skipped; for example,
                // the timer signal that follows a NOTIFY finds the version already applied.
                if (currentVersion == lastKnownVersion)
                {
                    continue;
                }

                var (version, settings) = await _reader.GetLatestSettingsAsync(stoppingToken);
                _logger.LogInformation("Configuration version changed from {OldVersion}' to '{NewVersion}' with {TotalCount} entries",
                    lastKnownVersion ?? "<null>", currentVersion ?? "<null>", settings.Count);
                _logger.LogInformation("Configuration version '{NewVersion}' overriden keys: {Keys}",
                    currentVersion ?? "<null>", settings.Select(x => x.Key));

                var ingestedSuccessfully = IngestConfigurationToProvider(version, settings);
                _logger.LogInformation("Configuration ingestion result: {Result}", ingestedSuccessfully ? "success" : "failure");

                // The version stored is the one returned with the settings, not currentVersion. It
                // is stored even when ingestion found no provider, so that version is not retried
                // on later signals.
                lastKnownVersion = version;
            }
            catch (OperationCanceledException)
            {
                break; // Shutting down
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing configuration update");
                // After any other error lastKnownVersion stays unchanged, so the next signal
                // attempts the same load again.
                await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
            }
        }
    }

    private bool IngestConfigurationToProvider(string version, List<DynamicSettingOverride> settings)
    {
        var (provider, _) = _configuration.FindDynamicConfigurationProvider();
        if (provider == null)
        {
            return false;
        }

        provider.Load(version, settings);
        return true;
    }

    private TimeSpan GetPollingDelay()
    {
        // Example: PollingIntervalSeconds 0 and PollingJitterMilliseconds 500 give 1 second plus 0
        // to 499 ms, since Next excludes its upper bound; a jitter of 0 or less adds nothing.
        var seconds = Math.Max(1, _options.PollingIntervalSeconds);
        var jitterMs = Random.Shared.Next(0, Math.Max(0, _options.PollingJitterMilliseconds));
        return TimeSpan.FromSeconds(seconds) + TimeSpan.FromMilliseconds(jitterMs);
    }

    private void WakeUpdaterTask()
    {
        // Called both from the Npgsql event and from the polling loop, and never blocks either of
        // them.
        var success = _notificationChannel.Writer.TryWrite(true);
        if (!success)
        {
            _logger.LogWarning("Failed to signal updater from poll, channel is full");
        }
    }

    private static bool IsConnectionError(Exception ex)
    {
        // Only these exception types count as a lost connection and force a reconnect; anything
        // else is retried on the same connection.
        return ex is NpgsqlException or System.Net.Sockets.SocketException or System.IO.IOException;
    }
}
