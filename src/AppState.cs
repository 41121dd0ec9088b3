using System.Text.Json.Serialization;

namespace LansaNix.Windows;

/// <summary>
/// Persisted client state; install and device identifiers are generated once on creation and kept
/// afterwards only if the stored values are read back over them.
/// </summary>
internal sealed class AppState
{
    public string? AccessToken { get; set; }
    public string? AccountJson { get; set; }
    public string? ProfileEnvelope { get; set; }
    public string? PreferredRouteId { get; set; }
    public string InstallId { get; set; } = Guid.NewGuid().ToString();
    public string DevicePublicKey { get; set; } = DeviceIdentity.CreatePublicKey();
    public string MachineId { get; set; } = DeviceIdentity.GetMachineId();
    /// <summary>
    /// Reminder keys compare case-insensitively, so keys differing only in letter case share one
    /// entry.
    /// </summary>
    public Dictionary<string, string> SubscriptionReminders { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}
