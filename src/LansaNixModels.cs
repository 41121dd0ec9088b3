/*
 * Holds the data shapes the app exchanges and keeps. The account, login and profile responses map
 * to JSON through explicit property names. A signed envelope carries a payload and its signature
 * as strings. The VPN profile, route, probe and policy classes have no JSON attributes:
 * ProfileCodec fills them field by field from a payload it has already verified. Their defaults
 * hold only when a value is not set.
 */
using System.Text.Json.Serialization;

namespace LansaNix.Windows;

internal sealed class AccountInfo
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("username")]
    public string Username { get; set; } = "";

    [JsonPropertyName("role")]
    public string Role { get; set; } = "member";

    [JsonPropertyName("memberNumber")]
    public int? MemberNumber { get; set; }

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("plan")]
    public string? Plan { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = "active";

    [JsonPropertyName("accessExpiresAt")]
    public long? AccessExpiresAt { get; set; }

    [JsonPropertyName("accessKind")]
    public string? AccessKind { get; set; }

    [JsonPropertyName("maxDevices")]
    public int MaxDevices { get; set; }

    /// <summary>
    /// True only for a "member" whose access kind is not "unlimited", who is not "suspended" and
    /// who has an expiry at or before now. A null AccessExpiresAt gives false. For example, expiry
    /// 100 and now 100 gives true. The caller must pass now in the same unit as AccessExpiresAt.
    /// </summary>
    public bool HasExpiredSubscription(long now)
    {
        return Role == "member"
            && AccessKind != "unlimited"
            && Status != "suspended"
            && AccessExpiresAt is { } expiresAt
            && expiresAt <= now;
    }
}

internal sealed class LoginResponse
{
    [JsonPropertyName("accessToken")]
    public string AccessToken { get; set; } = "";

    [JsonPropertyName("account")]
    public AccountInfo Account { get; set; } = new();

    [JsonPropertyName("profile")]
    public SignedEnvelope? Profile { get; set; }
}

internal sealed record WindowsGoogleStart(string Ticket, string ComparisonCode);
internal sealed record WindowsGoogleExchange(LoginResponse Session);

internal sealed class AccountResponse
{
    [JsonPropertyName("account")]
    public AccountInfo Account { get; set; } = new();
}

internal sealed class ProfileResponse
{
    [JsonPropertyName("profile")]
    public SignedEnvelope Profile { get; set; } = new();
}

/// <summary>
/// Payload and Signature are base64 text, URL-safe or padded, which ProfileCodec.DecodeAndVerify
/// decodes and checks against each other.
/// </summary>
internal sealed class SignedEnvelope
{
    [JsonPropertyName("payload")]
    public string Payload { get; set; } = "";

    [JsonPropertyName("signature")]
    public string Signature { get; set; } = "";
}

internal sealed class VpnProfile
{
    public string ProfileId { get; init; } = "";
    public long Version { get; init; }
    public string DisplayName { get; init; } = "jalvitor";
    public DateTimeOffset ExpiresAt { get; init; }
    public IReadOnlyList<VpnRoute> Routes { get; init; } = [];
    public IReadOnlyList<string> DnsServers { get; init; } = [];
    public int Mtu { get; init; } = 1500;
    public ConnectionPolicy ConnectionPolicy { get; init; } = new();
    /// <summary>
    /// Compared with the clock on each read, so a loaded profile turns inactive once ExpiresAt
    /// passes without being reloaded.
    /// </summary>
    public bool IsActive => ExpiresAt > DateTimeOffset.UtcNow;
}

internal sealed class VpnRoute
{
    public string Id { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string XrayConfig { get; init; } = "";
    public ProbeEndpoint Probe { get; init; } = new();

    /// <summary>
    /// Any place that turns a route into text shows its display name.
    /// </summary>
    public override string ToString() => DisplayName;
}

internal sealed class ProbeEndpoint
{
    public string Host { get; init; } = "";
    public int Port { get; init; }
    public string Path { get; init; } = "/healthz";
}

internal sealed class ConnectionPolicy
{
    /// <summary>
    /// These defaults equal the fallbacks ProfileCodec uses when a policy field is missing or not
    /// an int, so both paths give the same timings.
    /// </summary>
    public int ProbeTimeoutSeconds { get; init; } = 8;
    public int InitialRetrySeconds { get; init; } = 2;
    public int MaxRetrySeconds { get; init; } = 60;
    public int HealthCheckSeconds { get; init; } = 60;
    public int NetworkDebounceMillis { get; init; } = 1500;
}
