/*
 * Records for one file download and one progress report; From builds a download from a JSON
 * entry's url, sha1 and optional size.
 */
using System.Text.Json.Nodes;

namespace Nordenix;

internal sealed record Transfer(
    string Url, string Path, string? Hash, long? Size, bool Sha256 = false,
    bool FromAccountService = false)
{
    internal static Transfer From(JsonNode node, string path) =>
        new(Metadata.Str(node, "url"), path, Metadata.Str(node, "sha1"),
            (long?)node["size"], FromAccountService: false);
}

internal sealed record ProgressState(string Stage, double? Fraction = null, string Detail = "");
