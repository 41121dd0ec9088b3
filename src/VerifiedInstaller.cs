using System.Diagnostics;

namespace LansaNix.Windows;

/// <summary>
/// A staged installer whose hash was checked; the file stays open, read-only for others, so it
/// can't be swapped before it is launched.
/// </summary>
internal sealed class VerifiedInstaller(string filePath) : IDisposable
{
    private readonly FileStream _lock = new(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);

    public string FilePath { get; } = filePath;

    /// <summary>
    /// Goes through the shell, so Windows can ask to elevate the installer.
    /// </summary>
    public void Launch() => Process.Start(new ProcessStartInfo(FilePath) { UseShellExecute = true })?.Dispose();

    public void Dispose() => _lock.Dispose();
}
