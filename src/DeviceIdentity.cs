using System.Security.Cryptography;
using Microsoft.Win32;

namespace LansaNix.Windows;

/// <summary>
/// Identifiers the service uses to tell this device from the others on one account.
/// </summary>
internal static class DeviceIdentity
{
    /// <summary>
    /// The public half of a new RSA key pair, as a base64 PKCS#1 RSAPublicKey.
    /// </summary>
    public static string CreatePublicKey()
    {
        using RSA rsa = RSA.Create();
        rsa.KeySize = 2048;
        RSAParameters key = rsa.ExportParameters(false);
        return Convert.ToBase64String(Der(0x30, [.. Der(0x02, key.Modulus!), .. Der(0x02, key.Exponent!)]));
    }

    /// <summary>
    /// Windows' MachineGuid, or the machine name where there is no Windows registry (as under Mono).
    /// </summary>
    public static string GetMachineId() =>
        (OperatingSystem.IsWindows()
            ? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
            : null)
        ?? Environment.MachineName;

    private static byte[] Der(byte tag, byte[] value)
    {
        // An integer whose top bit is set gets a zero byte, so it stays positive.
        if (tag == 0x02 && value[0] >= 0x80) value = [0, .. value];
        byte[] length = value.Length < 0x80 ? [(byte)value.Length]
            : value.Length < 0x100 ? [0x81, (byte)value.Length]
            : [0x82, (byte)(value.Length >> 8), (byte)value.Length];
        return [tag, .. length, .. value];
    }
}
