using System.Security.Cryptography;

namespace LansaNix.Windows.Tests;

[Collection("stand-in")]
public sealed class ServiceTests(StandIn standIn) : IDisposable
{
    private readonly LansaNixApi _api = new(standIn.BaseUrl);

    [Fact]
    public async Task SignInIsPendingUntilApprovedThenGivesASession()
    {
        WindowsGoogleStart start = await _api.StartGoogleAsync(new AppState());
        // Before approval the exchange returns null, which is how a pending sign-in shows up.
        Assert.Null(await _api.ExchangeGoogleAsync(start.Ticket));
        // The sign-in page for the ticket must display the comparison code that the start call
        // returned.
        Assert.Contains(start.ComparisonCode, await standIn.Http.GetStringAsync(_api.SignInPage(start.Ticket)));
        await standIn.ApproveAsync(start.Ticket, "anna");
        LoginResponse session = (await _api.ExchangeGoogleAsync(start.Ticket))!.Session;
        Assert.Equal("anna", session.Account.Username);
        Assert.NotEmpty(session.AccessToken);
        Assert.NotNull(session.Profile);
    }

    [Fact]
    public async Task AccountNeedsAValidToken()
    {
        LoginResponse session = await standIn.SignInAsync(_api, "boris");
        Assert.Equal("boris@example.com", (await _api.GetAccountAsync(session.AccessToken)).Account.Email);
        // An unknown token must come back as UnauthorizedAccessException rather than as a generic
        // HTTP error.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _api.GetAccountAsync("not-a-token"));
    }

    [Fact]
    public async Task ProfileSignedByAForeignKeyIsRefused()
    {
        LoginResponse session = await standIn.SignInAsync(_api, "anna");
        // The profile the server returns is re-serialized as an envelope. The test requires
        // DecodeAndVerify to reject the signature it carries.
        string envelope = ProfileCodec.SerializeEnvelope((await _api.GetProfileAsync(session.AccessToken)).Profile);
        Assert.Throws<CryptographicException>(() => ProfileCodec.DecodeAndVerify(envelope));
    }

    [Fact]
    public async Task NewerVersionIsDownloadedVerifiedStagedAndClearedLater()
    {
        WindowsUpdateClient updates = new(_api);
        // With 1.1.0 as the current version there is nothing newer, so null is expected. 1.0.0
        // gets a manifest.
        Assert.Null(await updates.CheckAsync("1.1.0"));
        WindowsUpdateManifest manifest = (await updates.CheckAsync("1.0.0"))!;
        string staged;
        // The staged file must match the fixture's installer byte for byte. The installer is
        // disposed before the staged files are cleared.
        using (VerifiedInstaller installer = await updates.DownloadAsync(manifest))
        {
            staged = installer.FilePath;
            Assert.Equal(File.ReadAllBytes(Path.Combine(standIn.Folder, "jalvitor-setup.exe")), File.ReadAllBytes(staged));
        }
        WindowsUpdateClient.TryClearStagedInstaller();
        // Clearing removes the whole staging directory, not only the file inside it.
        Assert.False(Directory.Exists(Path.GetDirectoryName(staged)));
    }

    [Fact]
    public async Task InstallerWithAnotherHashIsRefusedAndNotKept()
    {
        WindowsUpdateClient updates = new(_api);
        // The with expression replaces only the hash, using 64 zeros, so the downloaded bytes
        // cannot match it.
        WindowsUpdateManifest manifest = (await updates.CheckAsync("1.0.0"))! with { Sha256 = new string('0', 64) };
        await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadAsync(manifest));
        // A rejected download must leave no file behind in the updates folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(AppState.Folder, "updates")));
    }

    public void Dispose() => _api.Dispose();
}
