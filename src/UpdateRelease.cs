/*
 * Immutable records describing an update release with hash and size for installed and portable
 * packages, plus a payload paired with its signature.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Nordenix;

sealed record UpdatePackage(string Sha256, long Size);
sealed record UpdateRelease(int Schema, string Product, string Platform, string Version, UpdatePackage Installed, UpdatePackage Portable);
sealed record UpdateEnvelope(string Payload, string Signature);
