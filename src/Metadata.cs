/*
 * Helpers for downloaded JSON data: a reader for required string fields and a resolver that keeps
 * relative paths inside a root directory.
 */
using System.IO;
using System.Text.Json.Nodes;

namespace Nordenix;

internal static class Metadata
{
    internal static string Str(this JsonNode node, string key) =>
        node[key]?.GetValue<string>() ?? throw new System.Text.Json.JsonException("Отсутствует поле " + key);

    internal static string SafePath(string root, string relative)
    {
        string full = Path.GetFullPath(Path.Combine(root, relative));
        string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        // Rejects results outside the root, any colon, and any '..' segment, so 'a/../b' fails
        // even though it stays inside.
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
            relative.Contains(':') || relative.Split('/', '\\').Any(x => x == ".."))
        {
            throw new UserError("В данных загрузки обнаружен недопустимый путь. Повторите установку.");
        }
        return full;
    }

}
