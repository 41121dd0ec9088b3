/*
 * Runs an external VPN core process with a generated TUN configuration, waits for its network
 * adapter to come up, and confirms that traffic flows through it. StartAsync writes the config
 * built by BuildWindowsConfig, launches the process, polls for the adapter and then runs
 * CheckAsync; any failure stops everything and is reported with the stage that failed. The adapter
 * name and description written into the config are the same values FindAdapter searches for, so
 * the two must stay in step. SampleTraffic turns cumulative IPv4 byte counters into per-second
 * rates, using the baseline fields that Stop and ResetTrafficSample clear.
 */
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LansaNix.Windows;

sealed class XrayController : IDisposable
{
    Process? _process;
    string? _configPath;
    /// <summary>
    /// Counters and timestamp from the previous traffic sample; a default _lastSample means there
    /// is no baseline yet.
    /// </summary>
    long _lastReceived;
    long _lastSent;
    DateTimeOffset _lastSample;

    public bool IsRunning => _process is { HasExited: false };

    public async Task StartAsync(
        VpnProfile profile,
        VpnRoute route,
        Action<string> progress,
        CancellationToken cancellationToken)
    {
        // Clears any earlier process and config file so a restart never leaves two cores running.
        Stop();
        // Updated before each step so the general catch can report which step failed.
        var stage = "Подготовка конфигурации";
        try
        {
            progress(stage);
            var baseDirectory = AppContext.BaseDirectory;
            var executable = Path.Combine(baseDirectory, "xray.exe");
            var wintun = Path.Combine(baseDirectory, "wintun.dll");
            if (!File.Exists(executable) || !File.Exists(wintun)) throw new TunnelStateException("Компоненты VPN повреждены. Переустановите jalvitor.");

            var runtimeDirectory = Path.Combine(AppState.Folder, "runtime");
            Directory.CreateDirectory(runtimeDirectory);
            _configPath = Path.Combine(runtimeDirectory, "xray.json");

            var config = BuildWindowsConfig(profile, route);
            // UTF8Encoding(false) writes the file without a byte-order mark.
            await File.WriteAllTextAsync(_configPath, config, new UTF8Encoding(false), cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            stage = "Запуск Xray";
            progress(stage);
            var startInfo = new ProcessStartInfo
            {
                FileName = executable,
                WorkingDirectory = baseDirectory,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            startInfo.ArgumentList.Add("run");
            startInfo.ArgumentList.Add("-c");
            startInfo.ArgumentList.Add(_configPath);
            startInfo.Environment["XRAY_LOCATION_ASSET"] = baseDirectory;

            _process = new Process { StartInfo = startInfo };
            if (!_process.Start()) throw new TunnelStateException("Не удалось запустить VPN-ядро.");

            stage = "Ожидание адаптера Wintun";
            progress(stage);
            await WaitForAdapterAsync(cancellationToken);

            stage = "Проверка трафика через туннель";
            progress(stage);
            await CheckAsync(profile, route, cancellationToken);
            ResetTrafficSample();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            Stop();
            throw;
        }
        catch (Exception exception)
        {
            Stop();
            throw new TunnelStageException(stage, exception);
        }
    }

    /// <summary>
    /// Reads the adapter index, runs the probe on it, then reads the index again, so a process exit
    /// or adapter swap during the probe counts as failure.
    /// </summary>
    public async Task CheckAsync(VpnProfile profile, VpnRoute route, CancellationToken cancellationToken)
    {
        if (!IsRunning) throw XrayStopped();
        var interfaceIndex = GetTunnelInterfaceIndex() ?? throw new TunnelStateException("Адаптер Wintun недоступен.");
        await TunnelProbe.CheckAsync(route.Probe, interfaceIndex, profile.ConnectionPolicy.ProbeTimeoutSeconds, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        if (!IsRunning || GetTunnelInterfaceIndex() != interfaceIndex)
        {
            throw new TunnelStateException("Туннель изменился во время проверки.");
        }
    }

    public (long Download, long Upload) SampleTraffic()
    {
        var adapter = FindAdapter();
        if (adapter is null) return (0, 0);
        var stats = adapter.GetIPv4Statistics();
        var now = DateTimeOffset.UtcNow;
        if (_lastSample == default)
        {
            _lastReceived = stats.BytesReceived;
            _lastSent = stats.BytesSent;
            _lastSample = now;
            return (0, 0);
        }
        // Rates are bytes divided by elapsed seconds, e.g. 5,000,000 bytes received over 2 s gives
        // 2,500,000. The 0.2 s floor keeps two quick calls from dividing by almost zero.
        var seconds = Math.Max(0.2, (now - _lastSample).TotalSeconds);
        // Negative deltas, such as counters restarting on a recreated adapter, are clamped to 0.
        var download = Math.Max(0, (long)((stats.BytesReceived - _lastReceived) / seconds));
        var upload = Math.Max(0, (long)((stats.BytesSent - _lastSent) / seconds));
        _lastReceived = stats.BytesReceived;
        _lastSent = stats.BytesSent;
        _lastSample = now;
        return (download, upload);
    }

    /// <summary>
    /// Idempotent: the field is cleared first so IsRunning is false at once, errors from killing an
    /// already exiting process are ignored, and the wait is capped at 4 seconds.
    /// </summary>
    public void Stop()
    {
        var process = _process;
        _process = null;
        if (process is not null)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(4000);
                }
            }
            catch { }
            process.Dispose();
        }
        if (_configPath is not null)
        {
            try { File.Delete(_configPath); }
            catch { }
            _configPath = null;
        }
        // Forces the next SampleTraffic call to take a fresh baseline.
        _lastSample = default;
    }

    internal static string BuildWindowsConfig(VpnProfile profile, VpnRoute route)
    {
        // Only the first inbound is treated as the TUN entry; a missing settings object is
        // created, and existing keys set below are overwritten.
        var root = JsonNode.Parse(route.XrayConfig)?.AsObject()
            ?? throw new InvalidDataException("Конфигурация узла повреждена.");
        var inbounds = root["inbounds"]?.AsArray() ?? throw new InvalidDataException("Конфигурация узла не содержит TUN.");
        var tun = inbounds[0]?.AsObject() ?? throw new InvalidDataException("Конфигурация TUN повреждена.");
        var settings = tun["settings"]?.AsObject() ?? new JsonObject();
        tun["settings"] = settings;
        settings["name"] = "1k0";
        settings["desc"] = "jalvitor VPN";
        settings["mtu"] = profile.Mtu;
        settings["gateway"] = new JsonArray($"{TunnelProbe.AdapterAddress}/24");
        settings["dns"] = new JsonArray(profile.DnsServers.Select(value => (JsonNode)value).ToArray());
        // Routes all IPv4 traffic through the tunnel.
        settings["autoSystemRoutingTable"] = new JsonArray("0.0.0.0/0");
        settings["autoOutboundsInterface"] = "auto";
        settings["autoSystemWfpBlockLeak"] = new JsonArray("dns", "misconfigtun");

        root["log"] = new JsonObject { ["loglevel"] = "warning" };
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    async Task WaitForAdapterAsync(CancellationToken cancellationToken)
    {
        // Polls every 250 ms for up to 12 seconds, failing early if the process has exited.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(12);
        while (DateTimeOffset.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_process is null || _process.HasExited) throw XrayStopped();
            if (GetTunnelInterfaceIndex() is not null) return;
            await Task.Delay(250, cancellationToken);
        }
        throw new TimeoutException("Windows не создала защищённый сетевой адаптер.");
    }

    TunnelStateException XrayStopped()
    {
        var process = _process;
        // The exit code is read only after exit, since the process does not have one before then.
        return new(process is { HasExited: true }
            ? $"Xray завершил работу, код {process.ExitCode}"
            : "Xray завершил работу");
    }

    static int? GetTunnelInterfaceIndex()
    {
        var adapter = FindAdapter();
        // The adapter counts as ready only when it is up, holds the probe's address and has a
        // positive IPv4 index; otherwise null is returned.
        if (adapter is null || adapter.OperationalStatus != OperationalStatus.Up) return null;
        var properties = adapter.GetIPProperties();
        if (!properties.UnicastAddresses.Any(address => address.Address.Equals(TunnelProbe.AdapterAddress))) return null;
        var index = properties.GetIPv4Properties()?.Index;
        return index is > 0 ? index : null;
    }

    /// <summary>
    /// Returns the first interface whose name or description matches the values set in
    /// BuildWindowsConfig.
    /// </summary>
    static NetworkInterface? FindAdapter() => NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(adapter =>
        adapter.Name.Equals("1k0", StringComparison.OrdinalIgnoreCase) ||
        adapter.Description.Contains("jalvitor VPN", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Clears the baseline and samples once, so the next SampleTraffic call measures from the end
    /// of startup.
    /// </summary>
    void ResetTrafficSample()
    {
        _lastSample = default;
        SampleTraffic();
    }

    public void Dispose() => Stop();
}
