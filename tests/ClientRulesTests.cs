/*
 * Unit tests for client rules that need no running service: ProfileCodec envelope checks, how
 * XrayController builds the Windows config, AppState save and load, ReadableErrors wording and
 * AccountInfo expiry. Each test builds its inputs in memory and checks either the result or the
 * exception type. The state test goes through AppState.Save and AppState.Load, so it reads and
 * writes the same storage the client uses.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LansaNix.Windows.Tests;

public sealed class ClientRulesTests
{
    [Fact]
    public void ProfileCodecRefusesAForeignKeyBadBase64AndBadJson()
    {
        using ECDsa foreignKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        byte[] payload = Encoding.UTF8.GetBytes("{\"schemaVersion\":1}");
        // The envelope is well formed and its payload is valid JSON, but it is signed with a
        // freshly generated key. Only signature verification can fail, so CryptographicException
        // is expected.
        string signed = ProfileCodec.SerializeEnvelope(new SignedEnvelope
        {
            Payload = Convert.ToBase64String(payload),
            Signature = Convert.ToBase64String(foreignKey.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)),
        });
        Assert.Throws<CryptographicException>(() => ProfileCodec.DecodeAndVerify(signed));
        // The payload text contains '*', which is outside the Base64 alphabet, so decoding is
        // expected to throw FormatException.
        Assert.Throws<FormatException>(() => ProfileCodec.DecodeAndVerify("{\"payload\":\"a*b\",\"signature\":\"\"}"));
        // The JSON is cut off after the first property name. ThrowsAny also accepts subclasses of
        // JsonException.
        Assert.ThrowsAny<JsonException>(() => ProfileCodec.DecodeAndVerify("{\"payload\":"));
    }

    [Fact]
    public void WindowsConfigTakesTheTunFromTheProfileAndNeedsInbounds()
    {
        VpnProfile profile = new() { Mtu = 1400, DnsServers = ["127.0.0.1"] };
        // The route's tun inbound has no settings. BuildWindowsConfig must fill in name, mtu,
        // gateway and dns from the profile and from TunnelProbe.
        JsonNode settings = JsonNode.Parse(XrayController.BuildWindowsConfig(profile, new VpnRoute
        {
            XrayConfig = "{\"inbounds\":[{\"protocol\":\"tun\"}],\"outbounds\":[]}",
        }))!["inbounds"]![0]!["settings"]!;
        Assert.Equal("1k0", (string?)settings["name"]);
        Assert.Equal(1400, (int?)settings["mtu"]);
        // The gateway entry is the adapter address with a /24 prefix length appended.
        Assert.Equal($"{TunnelProbe.AdapterAddress}/24", (string?)settings["gateway"]![0]);
        Assert.Equal("127.0.0.1", (string?)settings["dns"]![0]);
        // A route config with no inbounds array must be rejected with InvalidDataException rather
        // than passed through.
        Assert.Throws<InvalidDataException>(() => XrayController.BuildWindowsConfig(profile, new VpnRoute { XrayConfig = "{}" }));
    }

    [Fact]
    public void StateKeepsItsIdentifiersAndCaseInsensitiveRemindersAcrossASave()
    {
        AppState saved = new();
        // The key is stored with an uppercase first letter and looked up in lowercase after
        // loading. The reloaded dictionary must therefore compare keys without regard to case.
        saved.SubscriptionReminders["Boris:1767225600000"] = "shown";
        saved.Save();
        AppState loaded = AppState.Load();
        // Identifiers created by a new AppState must survive the save unchanged rather than being
        // regenerated on load.
        Assert.Equal(saved.InstallId, loaded.InstallId);
        Assert.Equal(saved.DevicePublicKey, loaded.DevicePublicKey);
        Assert.Equal(saved.MachineId, loaded.MachineId);
        Assert.True(loaded.SubscriptionReminders.ContainsKey("boris:1767225600000"));
    }

    [Fact]
    public void ReadableErrorsNameTheStageAndTheCause()
    {
        // The message must contain both the stage name given to TunnelStageException and the
        // wording chosen for the wrapped HttpRequestException.
        string message = ReadableErrors.From(new TunnelStageException("Запуск Xray", new HttpRequestException("refused")));
        Assert.Contains("Запуск Xray", message);
        Assert.Contains("Нет связи", message);
        Assert.Contains("ECDSA", ReadableErrors.From(new NotImplementedException()));
    }

    /// <summary>
    /// Only the first row counts as expired. Each other row changes exactly one field from it: end
    /// time, missing end, access kind, status or role.
    /// </summary>
    [Theory]
    [InlineData("member", "active", "paid", -1L, true)]
    [InlineData("member", "active", "paid", 1L, false)]
    [InlineData("member", "active", "paid", null, false)]
    [InlineData("member", "active", "unlimited", -1L, false)]
    [InlineData("member", "suspended", "paid", -1L, false)]
    [InlineData("admin", "active", "paid", -1L, false)]
    public void SubscriptionHasExpiredOnlyForADatedPlainMemberPastItsEnd(
        string role, string status, string kind, long? fromNow, bool expired)
    {
        // A fixed clock in milliseconds keeps the result independent of real time.
        const long now = 1_800_000_000_000;
        // fromNow is in minutes, so -1 gives now - 60,000, one minute past the end. A null fromNow
        // lifts the whole sum to null, meaning no end date.
        AccountInfo account = new() { Role = role, Status = status, AccessKind = kind, AccessExpiresAt = now + fromNow * 60_000 };
        Assert.Equal(expired, account.HasExpiredSubscription(now));
    }
}
