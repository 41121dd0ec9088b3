using System.Text.Json;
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
    // Filled in place on load; a replaced dictionary would lose the case-insensitive comparer.
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, string> SubscriptionReminders { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// LocalApplicationData\jalvitor holds the state, the staged updates and the core's config.
    /// </summary>
    internal static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "jalvitor");

    private static string FilePath => Path.Combine(Folder, "state.json");

    /// <summary>
    /// A missing or unreadable file gives a new state, with new identifiers.
    /// </summary>
    public static AppState Load()
    {
        try
        {
            return JsonSerializer.Deserialize<AppState>(File.ReadAllText(FilePath)) ?? new AppState();
        }
        catch (Exception exception) when (exception is IOException or JsonException)
        {
            return new AppState();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }
}
