/*
 * Two independent entry points share one options object. The builder extension adds the
 * configuration source that holds the provider. The service extension registers the reader, writer
 * and service, plus the watcher that later finds that provider and loads new settings into it.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Torvovex.SharedKernel.DynamicConfiguration.Internal;
using Microsoft.Extensions.Options;

namespace Torvovex.SharedKernel.DynamicConfiguration;

public static class ServiceCollectionExtensions
{
    public static IConfigurationBuilder AddNpgsqlDynamicConfiguration(this IConfigurationBuilder builder, DynamicConfigurationOptions options)
    {
        if (options == null)
        {
            throw new ArgumentNullException(nameof(options));
        }
        // When disabled, no source is added, so the watcher finds no provider and reports every
        // ingestion as a failure.
        if (!options.Enabled)
        {
            return builder;
        }

        var source = new DynamicConfigurationSource
        {
            Options = options,
            WhitelistMatcher = new PatternMatcher(options.WhitelistedKeys),
            KeyMaskingMatcher = new PatternMatcher(options.MaskedKeys),
            Reader = new NpgsqlReader(options.ConnectionString, options.MaskedKeysEncryptionSecret)
        };

        return builder.Add(source);
    }

    public static IServiceCollection AddDynamicConfigurationServices(this IServiceCollection services, DynamicConfigurationOptions options)
    {
        // Options.Create wraps this same instance, so the watcher's IOptions resolves to these
        // exact values.
        services.AddSingleton(Microsoft.Extensions.Options.Options.Create(options));
        services.AddSingleton<IDynamicConfigurationReader>(sp =>
            new NpgsqlReader(options.ConnectionString, options.MaskedKeysEncryptionSecret, sp.GetService<Microsoft.Extensions.Logging.ILogger<NpgsqlReader>>()));
        // The writer gets the secret only when MaskedKeysEncryption is true, while both readers
        // always receive it.
        services.AddSingleton<IDynamicConfigurationWriter>(_ => new NpgsqlWriter(options.ConnectionString, options.NotifyChannel, 
            options.MaskedKeysEncryption ? options.MaskedKeysEncryptionSecret : null));
        services.AddTransient<IDynamicConfigurationService, DynamicConfigurationService>();
        // The watcher is registered without checking Enabled; with an empty connection string it
        // logs an error and exits.
        services.AddHostedService<DynamicConfigurationWatcher>();

        return services;
    }
}
