using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace LansaNix.Windows;

/// <summary>
/// Turns an exception into one Russian sentence for the user.
/// </summary>
internal static class ReadableErrors
{
    public static string From(Exception exception) => exception switch
    {
        TunnelStageException stage => $"Не удалось подключиться на этапе «{stage.Stage}». {From(stage.InnerException!)}",
        HttpRequestException or SocketException => "Нет связи с сервером jalvitor. Проверьте подключение к интернету.",
        TimeoutException or TaskCanceledException => "Сервер не ответил вовремя. Попробуйте ещё раз.",
        CryptographicException => "Профиль VPN отклонён: его подпись не подтверждена.",
        // Mono has no ECDSA, so the profile can't be checked there at all.
        NotImplementedException or PlatformNotSupportedException =>
            "В этой системе нет ECDSA, поэтому jalvitor не может проверить профиль VPN.",
        _ => exception.Message,
    };
}
