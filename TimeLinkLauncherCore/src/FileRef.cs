/*
 * Immutable record pairing one file's URL with its SHA-256 string and size.
 */
namespace TimeLinkLauncher.Core;

public sealed record FileRef(string Url, string Sha256, long Size);
