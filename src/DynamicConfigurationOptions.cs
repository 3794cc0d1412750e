namespace Torvovex.SharedKernel.DynamicConfiguration;

/// <summary>
/// Immutable record so the logging copy made with "with" leaves the live options untouched.
/// </summary>
public record DynamicConfigurationOptions
{
    #region Properties
	/// <summary>
	/// When enabled, settings that are overriden behind a <see href="https://learn.microsoft.com/ef/core/managing-schemas/migrations/applying?tabs=dotnet-core-cli">a pending Migration</see> will break for a short duration until the migrations are applied.
	/// </summary>
    public required bool Enabled { get; init; } = true;

    /// <summary>
    /// The connection string.
    /// </summary>
    public required string ConnectionString { get; init; } = string.Empty;

	/// <summary>
	/// Allows dynamic configuration for these Settings.
	/// </summary>
	/// <remarks>By default (<code>{"*"}</code>) all Settings are allowed.</remarks>
	public string[] WhitelistedKeys { get; init; } = ["*"];

	/// <summary>
	/// Masks these Settings and encrypt them when saving.
	/// </summary>
	/// <remarks>By default <code>{"*Password", "*Secret", "*Key"}</code> are masked.</remarks>
	public string[] MaskedKeys { get; init; } = ["*Password", "*Secret", "*Key"];

	/// <summary>
	/// The polling interval (seconds) to detect configuration changes.
	/// </summary>
	public int PollingIntervalSeconds { get; init; } = 10;

	/// <summary>
	/// The random miliseconds added to <see cref="PollingIntervalSeconds"/> to avoid spikes when there are multiple service instances.
	/// </summary>
	/// <remarks>Default is 2sec.</remarks>
	public int PollingJitterMilliseconds { get; init; } = 2_000;

	/// <summary>
	/// The PostgreSQL channel name where change notifications are sent.
	/// </summary>
	public string NotifyChannel { get; init; } = "config_change";

	/// <summary>
	/// Whether values of masked Settings are encrypted.
	/// </summary>
	public bool MaskedKeysEncryption { get; init; }

	/// <summary>
	/// The secret used to encrypt values of masked Settings.
	/// </summary>
	public string? MaskedKeysEncryptionSecret { get; init; }

	#endregion - Properties

	#region Methods
	/// <summary>
	/// Gets sanitized options for logging, hiding secrets.
	/// </summary>
	/// <returns>A copy of options with sensitive values masked.</returns>
	public DynamicConfigurationOptions GetSanitizedOptionsForLogging()
	{
        // Returns a copy where the connection string and secret are replaced by "***" when set; an
        // empty connection string stays empty and a null secret stays null, so logs still show
        // whether each was configured.
        return this with
        {
            ConnectionString = !string.IsNullOrEmpty(ConnectionString) ? "***" : ConnectionString,
            MaskedKeysEncryptionSecret = MaskedKeysEncryptionSecret is null ? null : "***",
        };
    }
	#endregion - Methods
}
