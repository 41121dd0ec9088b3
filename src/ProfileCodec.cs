/*
 * Turns a JSON envelope into a VpnProfile only after its signature checks out. The envelope is
 * read case-insensitively, and its payload and signature are decoded from URL-safe or standard
 * base64. The signature is verified with ECDSA and SHA-256 against the embedded public key. Only
 * then is the payload parsed. Any required property that is missing makes GetProperty throw, and
 * bad versions, routes, transports, counts or MTU raise InvalidDataException, so callers get
 * either a whole checked profile or an exception.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LansaNix.Windows;

internal static class ProfileCodec
{
    private const string SigningKeyBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEv64s71qGwYs4kN2TO6yT7FuKsMUPCIhyI94x+bZDz+TtdZL8uqOu9XL2i8g8fh4jNfydYSE82RUI1GSRTFqZpg==";

    public static VpnProfile DecodeAndVerify(string envelopeJson)
    {
        // A JSON literal null deserializes to null and is turned into an exception here.
        SignedEnvelope envelope =
            JsonSerializer.Deserialize<SignedEnvelope>(
                envelopeJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }
            ) ?? throw new InvalidDataException("Профиль VPN пуст.");
        byte[] payloadBytes = DecodeBase64(envelope.Payload);
        byte[] signatureBytes = DecodeBase64(envelope.Signature);

        using ECDsa publicKey = ECDsa.Create();
        publicKey.ImportSubjectPublicKeyInfo(Convert.FromBase64String(SigningKeyBase64), out _);
        // The signature covers the raw payload bytes and is verified before anything in them is
        // parsed. It must be a DER sequence, not fixed-width r‖s.
        if (
            !publicKey.VerifyData(
                payloadBytes,
                signatureBytes,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence
            )
        )
        {
            throw new CryptographicException("Подпись профиля VPN недействительна.");
        }

        using JsonDocument payload = JsonDocument.Parse(payloadBytes);
        JsonElement root = payload.RootElement;
        // Only schema version 1 is accepted. A missing schemaVersion throws KeyNotFoundException
        // instead.
        if (root.GetProperty("schemaVersion").GetInt32() != 1)
        {
            throw new InvalidDataException("Эта версия профиля пока не поддерживается.");
        }

        List<VpnRoute> routes = [];
        foreach (
            JsonElement route in root.GetProperty("routes").EnumerateArray()
        )
        {
            JsonElement probe = route.GetProperty("probe");
            // Each route's config is base64 of UTF-8 JSON. It is validated before the route is
            // added, so one bad route rejects the whole profile.
            string xrayConfig = Encoding.UTF8.GetString(
                DecodeBase64(route.GetProperty("xrayConfig").GetString() ?? "")
            );
            ValidateXrayConfig(xrayConfig);
            routes.Add(
                new VpnRoute
                {
                    Id = route.GetProperty("id").GetString()?.Trim() ?? "",
                    DisplayName = route.GetProperty("displayName").GetString()?.Trim() ?? "jalvitor",
                    XrayConfig = xrayConfig,
                    Probe = new ProbeEndpoint
                    {
                        Host = probe.GetProperty("host").GetString()?.Trim() ?? "probe.example",
                        Port = probe.GetProperty("port").GetInt32(),
                        Path = probe.GetProperty("path").GetString()?.Trim() ?? "/healthz",
                    },
                }
            );
        }

        // Blank entries are dropped before the count check, so [" ", "x"] counts as one server.
        string[] dnsServers = root.GetProperty("dnsServers").EnumerateArray()
            .Select(value => value.GetString()?.Trim() ?? "")
            .Where(value => value.Length > 0)
            .ToArray();
        // Each policy field falls back on its own through ReadInt. Without the object, all
        // defaults apply.
        ConnectionPolicy policy = root.TryGetProperty("connectionPolicy", out JsonElement policyElement)
            ? new ConnectionPolicy
            {
                ProbeTimeoutSeconds = ReadInt(policyElement, "probeTimeoutSeconds", 8),
                InitialRetrySeconds = ReadInt(policyElement, "initialRetrySeconds", 2),
                MaxRetrySeconds = ReadInt(policyElement, "maxRetrySeconds", 60),
                HealthCheckSeconds = ReadInt(policyElement, "healthCheckSeconds", 60),
                NetworkDebounceMillis = ReadInt(policyElement, "networkDebounceMillis", 1500),
            }
            : new ConnectionPolicy();

        VpnProfile profile = new()
        {
            ProfileId = root.GetProperty("profileId").GetString()?.Trim() ?? "",
            Version = root.GetProperty("version").GetInt64(),
            DisplayName = root.GetProperty("displayName").GetString()?.Trim() ?? "jalvitor",
            ExpiresAt = DateTimeOffset.Parse(root.GetProperty("expiresAt").GetString() ?? ""),
            Routes = routes,
            DnsServers = dnsServers,
            Mtu = root.TryGetProperty("mtu", out JsonElement mtuElement)
                ? mtuElement.GetInt32()
                : 1500,
            ConnectionPolicy = policy,
        };
        // A profile must have 1 to 5 routes and 1 to 2 DNS servers.
        if (
            profile.Routes.Count is < 1 or > 5
            || profile.DnsServers.Count is < 1 or > 2
        )
        {
            throw new InvalidDataException("Профиль VPN содержит неверные параметры.");
        }
        // Bounds are inclusive: 1400 passes, 1600 throws.
        if (profile.Mtu is < 1280 or > 1500)
        {
            throw new InvalidDataException("Профиль VPN содержит неверный MTU.");
        }
        return profile;
    }

    public static string SerializeEnvelope(SignedEnvelope envelope) =>
        JsonSerializer.Serialize(envelope);

    private static void ValidateXrayConfig(string config)
    {
        using JsonDocument document = JsonDocument.Parse(config);
        JsonElement root = document.RootElement;
        // Only the first inbound and first outbound are checked. An empty array throws on index 0.
        JsonElement inbound = root.GetProperty("inbounds")[0];
        JsonElement outbound = root.GetProperty("outbounds")[0];
        if (
            inbound.GetProperty("protocol").GetString() != "tun"
            || outbound.GetProperty("protocol").GetString() != "vless"
        )
        {
            throw new InvalidDataException("Профиль содержит неподдерживаемый маршрут.");
        }
        JsonElement stream = outbound.GetProperty("streamSettings");
        string? network = stream.GetProperty("network").GetString();
        string? security = stream.GetProperty("security").GetString();
        // Accepted pairs are ws with tls, and xhttp with tls or reality. Any other network or
        // security is rejected.
        bool supported =
            (network == "ws" && security == "tls")
            || (network == "xhttp" && (security == "tls" || security == "reality"));
        if (!supported)
        {
            throw new InvalidDataException("Профиль содержит неподдерживаемый транспорт.");
        }
    }

    /// <summary>
    /// Returns the fallback when the property is missing or is not a 32-bit integer. For example,
    /// "probeTimeoutSeconds": "10" as a string yields 8.
    /// </summary>
    private static int ReadInt(JsonElement parent, string name, int fallback)
    {
        return parent.TryGetProperty(name, out JsonElement value)
            && value.TryGetInt32(out int number)
            ? number
            : fallback;
    }

    private static byte[] DecodeBase64(string value)
    {
        // Maps the URL-safe alphabet back to standard base64.
        string padded = value.Trim().Replace('-', '+').Replace('_', '/');
        // Restores padding: length 10 gives (4 − 2) % 4 = 2 '=' characters, and length 12 gives (4
        // − 0) % 4 = 0.
        padded += new string('=', (4 - padded.Length % 4) % 4);
        return Convert.FromBase64String(padded);
    }
}
