/*
 * Finds a Java runtime of a requested major version that reports an x64 architecture. It tries a
 * path chosen in settings first, then a previously installed managed copy, then local candidates,
 * and finally downloads an Eclipse Temurin JDK listed by the Adoptium API. Each candidate is
 * accepted only after it is run with -XshowSettings:properties -version and its printed
 * specification version and os.arch match. A download is checked against the published SHA-256 and
 * unpacked into a staging folder. It must also contain its license files, its release file and a
 * working java.exe before it is moved into runtime/temurin-{major}.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Nordenix;

static partial class Java
{
    /// <summary>
    /// Returns true only when the file exists, exits with code 0 within 8 seconds, and prints
    /// java.specification.version equal to major (for 25, "= 25" matches but "= 25.0" does not)
    /// together with os.arch amd64 or x86_64.
    /// </summary>
    internal static async Task<bool> Compatible(string path, int major, CancellationToken token)
    {
        if (!File.Exists(path)) return false;
        var info = new ProcessStartInfo(path)
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };
        // Inherited JVM option variables could add flags to the probe, so they are removed from
        // the child's environment.
        foreach (var hostile in new[] { "JDK_JAVA_OPTIONS", "JAVA_TOOL_OPTIONS", "_JAVA_OPTIONS" })
            info.Environment.Remove(hostile);
        info.ArgumentList.Add("-XshowSettings:properties");
        info.ArgumentList.Add("-version");
        // The probe ends on the caller's cancellation or after 8 seconds, whichever comes first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(8));
        try
        {
            using var java = Process.Start(info)!;
            // Killing the whole process tree lets the pending reads and the exit wait finish.
            // Errors raised because the process has already exited are ignored.
            using var cancellation = timeout.Token.Register(() =>
            {
                try { if (!java.HasExited) java.Kill(true); }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            });
            // Both pipes are read concurrently before waiting for exit, so a child that fills one
            // pipe buffer cannot stall.
            var stderr = java.StandardError.ReadToEndAsync(timeout.Token);
            var stdout = java.StandardOutput.ReadToEndAsync(timeout.Token);
            await java.WaitForExitAsync(timeout.Token);
            var output = await stderr + "\n" + await stdout;
            return java.ExitCode == 0
                && Regex.IsMatch(output, @"(?m)^\s*java\.specification\.version\s*=\s*" + major + @"\s*$")
                && ProbeArchitecture().IsMatch(output);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { return false; }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }

    internal static async Task<string> Resolve(string root, Preferences settings, int major, IProgress<ProgressState> progress, CancellationToken token, IEnumerable<string>? candidates = null)
    {
        progress.Report(new("Подготовка", null, $"Проверка Java {major} x64"));
        // An explicit path never falls back to automatic search: if it fails the probe, the user
        // gets an error.
        if (!string.IsNullOrWhiteSpace(settings.Java))
        {
            var chosen = Path.GetFullPath(settings.Java);
            if (await Compatible(chosen, major, token)) return chosen;
            throw new UserError($"Выбранная Java несовместима. Выберите java.exe от Java {major} x64 или очистите путь для автоматической установки.");
        }
        var runtime = Path.Combine(root, "runtime");
        var destination = Path.Combine(runtime, $"temurin-{major}");
        var managed = Path.Combine(destination, "bin", "java.exe");
        // The managed copy is used only if its release file exists and the probe passes.
        if (File.Exists(Path.Combine(destination, "release")) && await Compatible(managed, major, token)) return managed;
        foreach (var local in candidates ?? Candidates())
            if (await Compatible(local, major, token)) return local;

        progress.Report(new("Подготовка", null, $"Поиск Eclipse Temurin {major} x64"));
        var api = "https://api.adoptium.net/v3/assets/latest/" + major + "/hotspot?architecture=x64&image_type=jdk&os=windows&vendor=eclipse";
        var metadata = (await Net.Json(api, token)).AsArray();
        // The first asset whose binary entry is an x64 Windows JDK is taken; other entries are
        // ignored.
        var binary = metadata.Select(x => x?["binary"])
            .FirstOrDefault(x => x?["architecture"]?.GetValue<string>() == "x64" && x["os"]?.GetValue<string>() == "windows" && x["image_type"]?.GetValue<string>() == "jdk")
            ?? throw new UserError($"Temurin Java {major} x64 временно недоступна. Установите её вручную и выберите java.exe.");
        var package = binary["package"];
        var sha = Metadata.Str(package, "checksum");
        if (!Net.IsHash(sha, 64)) throw new UserError("Adoptium не предоставил SHA-256. Повторите попытку позже.");
        // The lowercased checksum is used as the cache file name, so the same archive maps to the
        // same cache file.
        var archive = Path.Combine(runtime, "cache", sha.ToLowerInvariant() + ".zip");
        var size = (long)package["size"]!;
        // Accepted sizes run from 1 byte to 600 MiB (629,145,600 bytes).
        if (size is <= 0 or > 600 * 1024 * 1024) throw new UserError("Неожиданный размер архива Java.");
        var download = new Transfer(Metadata.Str(package, "link"), archive, sha, size, true, false);
        var clock = Stopwatch.StartNew();
        // last starts at -300 so the first callback already passes the 250 ms throttle (0 − (−300)
        // = 300). For example, 52,428,800 bytes after 10 s shows 5.0 МБ/с. The 0.1 s floor avoids
        // division by zero at the start.
        long bytes = 0, last = -300;
        progress.Report(new("Загрузка", 0, $"Eclipse Temurin {major} · GPLv2 с Classpath Exception"));
        await Downloads.Ensure(download, token, delta =>
        {
            bytes += delta;
            if (clock.ElapsedMilliseconds - last < 250) return;
            last = clock.ElapsedMilliseconds;
            progress.Report(new("Загрузка", Math.Min(1, bytes / (double)size),
                $"Java {major}  ·  {bytes / Math.Max(0.1, clock.Elapsed.TotalSeconds) / 1048576:F1} МБ/с"));
        });
        var staging = Path.Combine(runtime, "unpack-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            progress.Report(new("Подготовка", null, "Распаковка и проверка лицензии Java"));
            await Game.ExtractZip(archive, staging, [], token);
            // Single throws unless the archive unpacks to exactly one top-level folder.
            var extracted = Directory.GetDirectories(staging).Single();
            if (!File.Exists(Path.Combine(extracted, "legal", "java.base", "LICENSE"))
                || !File.Exists(Path.Combine(extracted, "legal", "java.base", "ADDITIONAL_LICENSE_INFO"))
                || !File.Exists(Path.Combine(extracted, "release"))
                || !await Compatible(Path.Combine(extracted, "bin", "java.exe"), major, token))
                throw new UserError("Архив Java не прошёл проверку среды или лицензии. Повторите загрузку.");
            // An existing install is moved aside under a unique previous- name rather than
            // deleted, which frees the destination for the new copy.
            if (Directory.Exists(destination)) Directory.Move(destination, Path.Combine(runtime, "previous-" + Guid.NewGuid().ToString("N")));
            Directory.Move(extracted, destination);
            return managed;
        }
        finally { Directory.Delete(staging, true); }
    }

    /// <summary>
    /// Lazily yields possible java.exe paths in this order: JAVA_HOME, each PATH entry with its
    /// quotes stripped, then each subfolder of the listed vendor folders under Program Files. The
    /// paths are not checked here, and Resolve stops enumerating at the first compatible one.
    /// </summary>
    static IEnumerable<string> Candidates()
    {
        var home = Environment.GetEnvironmentVariable("JAVA_HOME");
        if (!string.IsNullOrWhiteSpace(home)) yield return Path.Combine(home, "bin", "java.exe");
        foreach (var path in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            yield return Path.Combine(path.Trim('"'), "java.exe");
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        foreach (var vendor in new[] { "Java", "Eclipse Adoptium", "Microsoft", "BellSoft", "Zulu" })
        {
            var root = Path.Combine(programFiles, vendor);
            if (Directory.Exists(root)) foreach (var dir in Directory.EnumerateDirectories(root)) yield return Path.Combine(dir, "bin", "java.exe");
        }
    }

    [GeneratedRegex(@"(?m)^\s*os\.arch\s*=\s*(amd64|x86_64)\s*$")]
    private static partial Regex ProbeArchitecture();
}
