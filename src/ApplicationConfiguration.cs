namespace LansaNix.Windows;

/// <summary>
/// Stands where the SDK generates this on newer targets; net48 has no such generator.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
