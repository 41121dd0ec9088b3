using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace LansaNix.Windows;

/// <summary>
/// The jalvitor service's client; every path the app calls is written here.
/// </summary>
internal sealed class LansaNixApi(string baseUrl) : IDisposable
{
    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively, so request and reply
    /// properties match the service's JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The paths below have no leading slash and resolve against this base, so the base URL needs a
    /// trailing slash or its last segment is dropped.
    /// </summary>
    private readonly HttpClient _http = new() { BaseAddress = new Uri(baseUrl) };

    public Uri SignInPage(string ticket) =>
        new(_http.BaseAddress!, "auth/windows/google?ticket=" + Uri.EscapeDataString(ticket));

    public async Task<WindowsGoogleStart> StartGoogleAsync(AppState state) =>
        (await SendAsync<WindowsGoogleStart>(
            HttpMethod.Post,
            "api/auth/windows/google/start",
            null,
            new { state.InstallId, state.DevicePublicKey, state.MachineId }
        ))!;

    /// <summary>
    /// Null while the sign-in page has not been approved yet.
    /// </summary>
    public Task<WindowsGoogleExchange?> ExchangeGoogleAsync(string ticket) =>
        SendAsync<WindowsGoogleExchange>(HttpMethod.Post, "api/auth/windows/google/exchange", null, new { ticket });

    public async Task<AccountResponse> GetAccountAsync(string? token) =>
        (await SendAsync<AccountResponse>(HttpMethod.Get, "api/account", token, null))!;

    public async Task<ProfileResponse> GetProfileAsync(string? token) =>
        (await SendAsync<ProfileResponse>(HttpMethod.Get, "api/profile", token, null))!;

    public Task<WindowsUpdateManifest?> GetWindowsUpdateAsync() =>
        SendAsync<WindowsUpdateManifest>(HttpMethod.Get, "api/updates/windows", null, null);

    /// <summary>
    /// An absolute url replaces the base address; a relative one resolves like the API paths.
    /// </summary>
    public Task<Stream> DownloadAsync(string url) => _http.GetStreamAsync(new Uri(_http.BaseAddress!, url));

    private async Task<T?> SendAsync<T>(HttpMethod method, string path, string? token, object? body)
    {
        using HttpRequestMessage request = new(method, path);
        if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
        }
        using HttpResponseMessage response = await _http.SendAsync(request);
        // A 401 ends the session, so it is told apart from every other failure.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new UnauthorizedAccessException("Сессия jalvitor закончилась. Войдите снова.");
        }
        // Any other non-success status throws HttpRequestException, which is also what ends the
        // sign-in polling loop.
        response.EnsureSuccessStatusCode();
        // 202 means the answer is not ready yet.
        return response.StatusCode == HttpStatusCode.Accepted
            ? default
            : JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync(), Json);
    }

    public void Dispose() => _http.Dispose();
}
