using System.Security.Cryptography;

namespace LansaNix.Windows;

internal sealed record WindowsUpdateManifest(string Version, string Url, string Sha256);

/// <summary>
/// Finds a newer Windows build, downloads it into the staging folder and checks its SHA-256.
/// </summary>
internal sealed class WindowsUpdateClient(LansaNixApi api)
{
    private static string StagingFolder => Path.Combine(AppState.Folder, "updates");

    /// <summary>
    /// Null unless the service offers a version newer than the running one.
    /// </summary>
    public async Task<WindowsUpdateManifest?> CheckAsync(string currentVersion)
    {
        WindowsUpdateManifest? manifest = await api.GetWindowsUpdateAsync();
        return manifest != null && Version.Parse(manifest.Version) > Version.Parse(currentVersion) ? manifest : null;
    }

    /// <summary>
    /// A file whose hash does not match is deleted before the error is thrown.
    /// </summary>
    public async Task<VerifiedInstaller> DownloadAsync(WindowsUpdateManifest manifest)
    {
        Directory.CreateDirectory(StagingFolder);
        string path = Path.Combine(StagingFolder, $"jalvitor-setup-{manifest.Version}.exe");
        using (Stream download = await api.DownloadAsync(manifest.Url))
        using (FileStream file = File.Create(path))
        {
            await download.CopyToAsync(file);
        }
        VerifiedInstaller installer = new(path);
        using (FileStream file = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create())
        {
            if (BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return installer;
            }
        }
        installer.Dispose();
        File.Delete(path);
        throw new InvalidDataException("Файл обновления jalvitor повреждён. Попробуйте позже.");
    }

    /// <summary>
    /// Files still in use are left for the next start.
    /// </summary>
    public static void TryClearStagedInstaller()
    {
        if (!Directory.Exists(StagingFolder)) return;
        foreach (string file in Directory.GetFiles(StagingFolder))
        {
            try { File.Delete(file); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
        try { Directory.Delete(StagingFolder); }
        catch (IOException) { }
    }
}
