/*
 * Records describing a Fabric launch profile and its hashed, sized libraries.
 */
namespace Nordenix;

internal sealed record FabricProfile(string Id, string GameVersion, string MainClass,
    string[] Jvm, FabricLibrary[] Libraries);

internal sealed record FabricLibrary(string Url, string Path, string? Sha256, long Size);
