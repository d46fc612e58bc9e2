/*
 * Immutable record describing a client mod with its hash, size and dependency lists.
 */
namespace Nordenix;

internal sealed record ClientMod(string Id, string Name, string Version, string Description, string Sha256,
    long Size, string[] Requires, string[] Provides, string? DownloadUrl = null);
