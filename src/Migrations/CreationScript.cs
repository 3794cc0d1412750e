namespace Torvovex.SharedKernel.DynamicConfiguration.Migrations;

/// <summary>
/// Script for creating DynamicConfiguration database.
/// </summary>
public static class CreationScript
{
    /// <summary>
    /// Up script.
    /// </summary>
    public const string Up = """
                             CREATE TABLE IF NOT EXISTS config_values (
                                 version TEXT NOT NULL,
                                 key TEXT NOT NULL,
                                 value TEXT,
                                 format TEXT DEFAULT 'Plain' NOT NULL,
                                 PRIMARY KEY (version, key)
                             );

                             CREATE INDEX IF NOT EXISTS "IX_config_values_version_key" ON config_values(version, key);

                             CREATE TABLE IF NOT EXISTS config_current (
                                 id INT GENERATED ALWAYS AS (1) STORED UNIQUE,
                                 current_version TEXT,
                                 encrypted_key TEXT,
                                 date TIMESTAMPTZ DEFAULT CURRENT_TIMESTAMP,
                                 PRIMARY KEY (id),
                                 CONSTRAINT single_row_constraint CHECK (id = 1)
                             );
                             """;

    /// <summary>
    /// Down script.
    /// </summary>
    public const string Down = """
                               DROP TABLE IF EXISTS config_current;
                               DROP TABLE IF EXISTS config_values;
                               """;
}
