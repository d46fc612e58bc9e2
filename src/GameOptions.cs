/*
 * Writes a fixed set of option defaults into the profile's options.txt once, replacing lines with
 * the same keys and keeping all other lines, then creates a marker file so later runs leave the
 * options alone.
 */
namespace Nordenix;

static class GameOptions
{
    internal static void ApplyDefaults(string profile)
    {
        var file = Path.Combine(profile, "options.txt");
        var marker = Path.Combine(profile, ".nordenix-default-options-v1");
        var existing = File.Exists(file);
        // Nothing is rewritten only when both files exist; a missing options file is recreated
        // even if the marker is present.
        if (existing && File.Exists(marker)) return;
        var defaults = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["lang"] = "ru_ru",
            ["narrator"] = "0",
            ["soundCategory_master"] = "0.5"
        };
        // A new options file starts from a single version line.
        var original = existing ? File.ReadAllLines(file) : ["version:5023"];
        var output = new List<string>(original.Length + defaults.Count);
        foreach (var line in original)
        {
            var colon = line.IndexOf(':');
            // Keys are compared ordinally against the text before the first colon, and lines
            // without a colon are kept.
            if (colon >= 0 && defaults.ContainsKey(line[..colon])) continue;
            output.Add(line);
        }
        output.AddRange(defaults.Select(option => option.Key + ":" + option.Value));
        // Writing to a uniquely named file and then moving it over the original means a failed
        // write never leaves a half-written options file. The marker is written only after the
        // move succeeds.
        var replacement = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllLines(replacement, output);
            File.Move(replacement, file, true);
            File.WriteAllText(marker, "");
        }
        finally { File.Delete(replacement); }
    }
}
