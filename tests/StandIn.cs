/*
 * Starts the server with dotnet, blocks until its healthz endpoint answers, and offers helpers
 * that approve and complete sign-ins. xUnit builds one instance per collection through
 * StandInCollection and disposes it after the last test, which kills the process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace LansaNix.Windows.Tests;

/// <summary>
/// Runs the service stand-in from stubs/api on a free loopback port for the tests that need it.
/// </summary>
public sealed class StandIn : IDisposable
{
    private readonly Process _process;

    public StandIn()
    {
        // Binding to port 0 makes the OS pick a free port. The listener is stopped so that the
        // server can bind that port itself.
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = $"http://127.0.0.1:{Port}/";
        // Folder is the test output path with "tests/bin" replaced by "stubs/api/bin". If that
        // segment is absent, the path stays unchanged.
        Folder = AppContext.BaseDirectory.Replace("tests/bin", "stubs/api/bin");
        ProcessStartInfo start = new("dotnet") { ArgumentList = { Path.Combine(Folder, "ServiceStandIn.dll"), "--urls", BaseUrl } };
        // The double underscore maps to Logging:LogLevel:Default in ASP.NET Core configuration,
        // which keeps the server's console output to warnings and above.
        start.Environment["Logging__LogLevel__Default"] = "Warning";
        _process = Process.Start(start)!;
        // Polls every 200 ms. Attempts 0 through 99 are caught and retried, about 20 seconds in
        // total, and the next failure propagates out of the constructor.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                Http.GetStringAsync(BaseUrl + "healthz").GetAwaiter().GetResult();
                return;
            }
            catch (HttpRequestException) when (attempt < 100)
            {
                Thread.Sleep(200);
            }
        }
    }

    public int Port { get; }
    public string BaseUrl { get; }
    public string Folder { get; }
    public HttpClient Http { get; } = new();

    /// <summary>
    /// What a person does on the sign-in page: picks an account and approves.
    /// </summary>
    internal async Task ApproveAsync(string ticket, string account) =>
        (await Http.PostAsync(BaseUrl + "auth/windows/google/approve", new FormUrlEncodedContent(
            new Dictionary<string, string> { ["ticket"] = ticket, ["account"] = account }))).EnsureSuccessStatusCode();

    /// <summary>
    /// Runs the whole sign-in for one account. The null-forgiving operator assumes that exchange
    /// succeeds once the ticket is approved.
    /// </summary>
    internal async Task<LoginResponse> SignInAsync(LansaNixApi api, string account)
    {
        WindowsGoogleStart start = await api.StartGoogleAsync(new AppState());
        await ApproveAsync(start.Ticket, account);
        return (await api.ExchangeGoogleAsync(start.Ticket))!.Session;
    }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
        Http.Dispose();
    }
}

[CollectionDefinition("stand-in")]
public sealed class StandInCollection : ICollectionFixture<StandIn>;
