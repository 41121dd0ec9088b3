/*
 * Starts the app while holding a named global mutex, so a second launch only brings the running
 * window forward or explains that it is open. The first instance clears any staged installer,
 * routes UI-thread exceptions to an error dialog and runs MainForm. After the form closes, it
 * takes any pending installer from the form. That installer is launched only after the mutex has
 * been disposed.
 */
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;

namespace LansaNix.Windows;

internal static class Program
{
    /// <summary>
    /// A build suffix after '+' is cut, so "1.2.3+abc" gives "1.2.3". Without the attribute, the
    /// assembly version is used, then "0.0.0".
    /// </summary>
    internal static string Version { get; } =
        typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
            .Split('+')[0]
        ?? typeof(Program).Assembly.GetName().Version?.ToString()
        ?? "0.0.0";

    private const string ApplicationLock = @"Global\LansaNix.Windows.InstallAndRun.1";

    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Mutex mutex;
        bool firstInstance;
        try
        {
            // UnauthorizedAccessException means the mutex exists but cannot be opened with these
            // rights, which is handled as another running instance.
            mutex = new Mutex(false, ApplicationLock, out firstInstance);
        }
        catch (UnauthorizedAccessException)
        {
            if (!MainForm.TryActivateExistingWindow()) ShowAlreadyRunning();
            return;
        }
        VerifiedInstaller? installer;
        using (mutex)
        {
            if (!firstInstance)
            {
                if (!MainForm.TryActivateExistingWindow()) ShowAlreadyRunning();
                return;
            }
            WindowsUpdateClient.TryClearStagedInstaller();
            // UI-thread exceptions reach the ThreadException handler and show a readable message
            // instead of ending the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += static (_, eventArgs) =>
                MessageBox.Show(
                    ReadableErrors.From(eventArgs.Exception),
                    "jalvitor — ошибка",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            using (MainForm mainForm = new())
            {
                Application.Run(mainForm);
                // Taken after Run returns but before the form is disposed.
                installer = mainForm.TakePendingInstaller();
            }
        }
        if (installer != null)
        {
            using (installer)
            {
                try
                {
                    // Only Win32Exception or InvalidOperationException from Launch become a
                    // message. Other exceptions propagate.
                    installer.Launch();
                }
                catch (Exception exception)
                    when (exception is Win32Exception or InvalidOperationException)
                {
                    MessageBox.Show(
                        "Windows не запустила установщик обновления.",
                        "jalvitor",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error
                    );
                }
            }
        }
    }

    private static void ShowAlreadyRunning() =>
        MessageBox.Show(
            "jalvitor уже открыт или обновляется. Проверьте значок jalvitor рядом с часами.",
            "jalvitor",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information
        );
}
