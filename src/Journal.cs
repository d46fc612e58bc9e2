/*
 * Keeps the last 160 launcher log lines in memory and, once a profile is set, mirrors them to
 * logs/nordenix-launcher.log by rewriting the whole file on each new entry. Drain reads a game
 * process's output and error streams and maps recognised lines to fixed Russian messages. It logs
 * each distinct message once and returns the first message that reads as actionable advice.
 */
using System.Diagnostics;

namespace Nordenix;

sealed class Journal
{
    /// <summary>
    /// gate guards both entries and file, because Add can run concurrently from Drain's two reader
    /// tasks.
    /// </summary>
    readonly object gate = new();
    readonly Queue<string> entries = new();
    string? file;

    internal void UseProfile(string root)
    {
        lock (gate)
        {
            var next = Path.Combine(root, "logs", "nordenix-launcher.log");
            // Reselecting the same profile keeps the current entries. A new profile replaces them
            // with the last 160 lines of its log, skipping any line longer than 500 characters.
            if (file == next) return;
            entries.Clear();
            file = next;
            if (!File.Exists(file)) return;
            foreach (var line in File.ReadLines(file).TakeLast(160))
                if (line.Length <= 500) entries.Enqueue(line);
        }
    }

    internal void Add(string safeMessage)
    {
        lock (gate)
        {
            entries.Enqueue($"[{DateTime.Now:HH:mm:ss}]  {safeMessage}");
            // Only one entry is added per call, so a single dequeue keeps the count at 160 or
            // fewer.
            if (entries.Count > 160) entries.Dequeue();
            if (file is null) return;
            // After a failed write the entries stay in memory, and the next Add writes the full
            // set again.
            try { Directory.CreateDirectory(Path.GetDirectoryName(file)!); File.WriteAllLines(file, entries); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* entries remain in memory */ }
        }
    }

    internal string Text() { lock (gate) return string.Join(Environment.NewLine, entries); }
    internal string Report(string stage, string category)
    {
        // Builds a CRLF-separated summary of versions, stage and category; the journal entries are
        // not included.
        return $"Nordenix {LauncherUpdate.CurrentVersion}\r\nMinecraft {Game.VersionId}\r\nWindows {Environment.OSVersion.Version} x64\r\nЭтап — {stage}\r\nДиагностика — {category}";
    }

    internal async Task<string?> Drain(Process process)
    {
        string? diagnosis = null;
        var seen = new HashSet<string>();
        // Completes only after both streams reach end of input, which normally happens when the
        // process closes them.
        await Task.WhenAll(Tail(process.StandardOutput), Tail(process.StandardError));
        return diagnosis;

        async Task Tail(StreamReader reader)
        {
            while (await reader.ReadLineAsync() is { } raw)
            {
                // The first matching rule wins, so the order sets priority: a line containing both
                // OutOfMemoryError and ERROR] gives the memory message. Because && binds tighter
                // than ||, "GLFW error" matches alone, while "Vulkan" needs "failed".
                string? text = raw switch
                {
                    _ when raw.Contains("OutOfMemoryError", StringComparison.Ordinal) => "Java исчерпала память. Увеличьте RAM в настройках или закройте другие приложения.",
                    _ when raw.Contains("UnsupportedClassVersionError", StringComparison.Ordinal) || raw.Contains("Unrecognized VM option", StringComparison.Ordinal) => "Java не смогла загрузить клиент. Выберите Java 25 x64.",
                    _ when raw.Contains("GLFW error", StringComparison.OrdinalIgnoreCase) || raw.Contains("Vulkan", StringComparison.OrdinalIgnoreCase) && raw.Contains("failed", StringComparison.OrdinalIgnoreCase) => "Графическая подсистема сообщила об ошибке. Обновите драйвер видеокарты.",
                    _ when raw.Contains("Invalid session", StringComparison.OrdinalIgnoreCase) => "Сессия Minecraft истекла. Выйдите и войдите снова.",
                    _ when raw.Contains("Rendering overlay", StringComparison.Ordinal) => "Ошибка загрузки графических ресурсов. Временно отключите сторонние ресурспаки.",
                    _ when raw.Contains("ERROR]", StringComparison.Ordinal) || raw.Contains("level=\"ERROR\"", StringComparison.Ordinal) => "Клиент Minecraft сообщил об ошибке.",
                    _ when raw.Contains("WARN]", StringComparison.Ordinal) || raw.Contains("level=\"WARN\"", StringComparison.Ordinal) => "Клиент Minecraft выдал предупреждение.",
                    _ when raw.Contains("Starting Minecraft", StringComparison.Ordinal) => "Клиент начал инициализацию.",
                    _ => null
                };
                if (text is null) continue;
                // seen and diagnosis are shared by both reader tasks, so they are only touched
                // under this lock.
                lock (seen)
                {
                    if (seen.Add(text)) Add(text);
                    // Only messages with more than one period count as a diagnosis, which selects
                    // the two-sentence advice. "Java исчерпала память. Увеличьте RAM…" qualifies,
                    // while "Клиент Minecraft сообщил об ошибке." is only logged. ??= keeps the
                    // earliest match.
                    if (text.EndsWith('.') && text.Count(c => c == '.') > 1) diagnosis ??= text;
                }
            }
        }
    }
}
