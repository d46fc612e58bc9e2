using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Nordenix;

internal static class Storage
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Null when the file does not exist.
    /// </summary>
    internal static T? Read<T>(string path)
    {
        if (!File.Exists(path)) return default;
        using var stream = File.OpenRead(path);
        return JsonSerializer.Deserialize<T>(stream, Json);
    }

    /// <summary>
    /// Writes a temporary file beside the target and moves it over, so a failed write never leaves
    /// the target half written.
    /// </summary>
    internal static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var replacement = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(replacement, JsonSerializer.SerializeToUtf8Bytes(value, Json));
            File.Move(replacement, path, true);
        }
        finally { File.Delete(replacement); }
    }

    /// <summary>
    /// Holds the profile's lock file open without sharing until disposed, so a second launcher
    /// window cannot prepare or run the same profile.
    /// </summary>
    internal static IDisposable LockProfile(string root)
    {
        Directory.CreateDirectory(root);
        try
        {
            return new FileStream(Path.Combine(root, ".nordenix.lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            throw new UserError("Папка профиля уже используется другим окном Nordenix. Закройте его и повторите попытку.");
        }
    }

    internal static void Open(string target) =>
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();

    /// <summary>
    /// All physical memory less 2 GiB for Windows, in 512 MB steps, and never below 1024 MB.
    /// </summary>
    internal static int MaxRam =>
        (int)Math.Max(1024, (GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1_048_576 - 2048) / 512 * 512);
}

/// <summary>
/// Windows DPAPI for the current user.
/// </summary>
internal static class Vault
{
    internal static byte[] Transform(byte[] data, bool protect)
    {
        var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
        try
        {
            var input = new Blob { Size = data.Length, Data = handle.AddrOfPinnedObject() };
            var done = protect
                ? CryptProtectData(ref input, null, 0, 0, 0, 1, out var output)
                : CryptUnprotectData(ref input, 0, 0, 0, 0, 1, out output);
            if (!done) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                var result = new byte[output.Size];
                Marshal.Copy(output.Data, result, 0, output.Size);
                return result;
            }
            finally { LocalFree(output.Data); }
        }
        finally { handle.Free(); }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Blob { public int Size; public nint Data; }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob input, string? description, nint entropy,
        nint reserved, nint prompt, int flags, out Blob output);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob input, nint description, nint entropy,
        nint reserved, nint prompt, int flags, out Blob output);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);
}

internal static class Errors
{
    internal static string Message(Exception error) => error switch
    {
        UserError => error.Message,
        HttpRequestException => "Нет связи с сервером. Проверьте подключение к интернету и повторите попытку.",
        OperationCanceledException or TimeoutException => "Сервер не ответил вовремя. Повторите попытку позже.",
        UnauthorizedAccessException => "Нет доступа к файлам. Выберите другую папку игры или запустите лаунчер от своего пользователя.",
        IOException => "Не удалось прочитать или записать файлы. Проверьте папку игры и свободное место.",
        JsonException or InvalidDataException or FormatException => "Получены повреждённые данные. Повторите попытку позже.",
        Win32Exception => "Windows не смогла запустить процесс. Проверьте выбранную Java и антивирус.",
        _ => "Непредвиденная ошибка: " + error.Message
    };
}
