/*
 * End-to-end tests that start XrayController with a one-route profile whose probe targets the
 * StandIn server's port. They check reported stages, the adapter, traffic sampling, which stage a
 * failure is reported at, and teardown. AssertNothingLeftAsync defines what teardown means: the
 * core is stopped, the runtime config file is deleted and the adapter is gone. These tests share
 * the StandIn collection, so they do not run alongside the service tests.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;

namespace LansaNix.Windows.Tests;

/// <summary>
/// Runs the core through stubs/xray, which needs root to make its adapter.
/// </summary>
[Collection("stand-in")]
public sealed class TunnelTests(StandIn standIn)
{
    private const string ProbeStage = "Проверка трафика через туннель";

    private static VpnProfile Profile(int probePort) => new()
    {
        ExpiresAt = DateTimeOffset.UtcNow.AddDays(1),
        DnsServers = ["127.0.0.1"],
        Routes =
        [
            new VpnRoute
            {
                Id = "test",
                XrayConfig = "{\"inbounds\":[{\"protocol\":\"tun\"}],\"outbounds\":[{\"protocol\":\"vless\"}]}",
                Probe = new ProbeEndpoint { Host = "127.0.0.1", Port = probePort },
            },
        ],
    };

    private static async Task AssertNothingLeftAsync(XrayController xray)
    {
        Assert.False(xray.IsRunning);
        // The runtime config file written for the core must be removed whether the tunnel stopped
        // normally or failed to start.
        Assert.False(File.Exists(Path.Combine(AppState.Folder, "runtime", "xray.json")));
        // The kernel drops the adapter with the core's namespace, a moment after the core exits.
        for (int attempt = 0; attempt < 50 && AdapterExists(); attempt++) await Task.Delay(100);
        // The wait above allows up to 50 polls of 100 ms, about five seconds.
        Assert.False(AdapterExists());
    }

    /// <summary>
    /// Matches by exact name, the same name BuildWindowsConfig gives the tun inbound in the client
    /// tests.
    /// </summary>
    private static bool AdapterExists() => NetworkInterface.GetAllNetworkInterfaces().Any(adapter => adapter.Name == "1k0");

    [Fact]
    public async Task ConnectPassesEveryStageThenStopLeavesNothing()
    {
        VpnProfile profile = Profile(standIn.Port);
        List<string> stages = [];
        using XrayController xray = new();
        // Passing stages.Add as the callback records each stage name in order, so the last entry
        // is the final stage reached.
        await xray.StartAsync(profile, profile.Routes[0], stages.Add, CancellationToken.None);
        Assert.True(xray.IsRunning);
        Assert.Equal(ProbeStage, stages[^1]);
        Assert.True(AdapterExists());
        await xray.CheckAsync(profile, profile.Routes[0], CancellationToken.None);
        // The property pattern requires both counters to be present and non-negative.
        Assert.True(xray.SampleTraffic() is { Download: >= 0, Upload: >= 0 });
        xray.Stop();
        await AssertNothingLeftAsync(xray);
    }

    [Fact]
    public async Task ConnectFailsAtTheStageThatBroke()
    {
        using XrayController xray = new();
        string executable = Path.Combine(AppContext.BaseDirectory, "xray.exe");
        // Hiding xray.exe makes start fail before the core runs. The test expects the failure to
        // be attributed to the configuration stage.
        File.Move(executable, executable + ".away");
        try
        {
            VpnProfile profile = Profile(standIn.Port);
            TunnelStageException missing = await Assert.ThrowsAsync<TunnelStageException>(
                () => xray.StartAsync(profile, profile.Routes[0], _ => { }, CancellationToken.None));
            Assert.Equal("Подготовка конфигурации", missing.Stage);
        }
        finally
        {
            // Restoring in finally puts the executable back even if the assertion fails, so later
            // tests still find it.
            File.Move(executable + ".away", executable);
        }

        // A port is reserved and released so that nothing listens on it. The core starts, but the
        // probe connection is refused, so start fails at the probe stage.
        TcpListener closed = new(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        int refusedPort = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        VpnProfile refused = Profile(refusedPort);
        TunnelStageException probe = await Assert.ThrowsAsync<TunnelStageException>(
            () => xray.StartAsync(refused, refused.Routes[0], _ => { }, CancellationToken.None));
        Assert.Equal(ProbeStage, probe.Stage);
        // The same controller is reused after two failed starts, and it must still leave nothing
        // behind.
        await AssertNothingLeftAsync(xray);
    }

    [Fact]
    public async Task CheckFailsOnceTheCoreIsKilledFromOutside()
    {
        VpnProfile profile = Profile(standIn.Port);
        using XrayController xray = new();
        await xray.StartAsync(profile, profile.Routes[0], _ => { }, CancellationToken.None);
        // Reflection reads the private _process field, so this test depends on that field's name
        // and type.
        Process core = (Process)typeof(XrayController).GetField("_process", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(xray)!;
        core.Kill();
        core.WaitForExit();
        // After the core is killed from outside, CheckAsync must report TunnelStateException
        // rather than succeed.
        await Assert.ThrowsAsync<TunnelStateException>(() => xray.CheckAsync(profile, profile.Routes[0], CancellationToken.None));
    }
}
