using System.ComponentModel.DataAnnotations;

namespace Torvovex.SharedKernel.DynamicConfiguration.Models;

/// <summary>
/// Result returned after a write.
/// </summary>
public class DynamicConfigModifyResult
{
    // New version generated after writer ran.
    public string? NewVersion { get; set; }

    // List of keys that were ignored due to whitelist and such.
    [Required]
    public string[] DisallowedKeys { get; set; } = [];
}
