using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TimeLinkLauncher.Core;

/// <summary>
/// SHA256SUMS is what the launcher's whole trust rests on, and it is only
/// trustworthy if nobody but the release process can change it. A launcher
/// that simply read it would extend its trust to whoever could write the file.
///
/// So the manifest has to be signed, and the key that checks it must come from
/// here and nowhere else. Not from the release on offer -- a key that arrives
/// with what it is checking checks nothing. Not from the bucket -- that is what
/// is being distrusted.
///
/// ECDSA, P-256, SHA-256, over the manifest's bytes exactly as they sit in the
/// file. The key is SPKI DER.
/// </summary>
public static class SignedSums
{
    /// <summary>Room for every platform many times over.</summary>
    public const int MaxBytes = 1 << 20;

    /// <param name="keys">Normally <see cref="ReleaseKeys.Current"/>.</param>
    /// <returns>
    /// file name -&gt; sha256, trusted or refuse. Refusing is the point: an
    /// unsigned manifest would make every digest in it untrusted.
    /// </returns>
    public static IReadOnlyDictionary<string, string> Open(
        byte[] sums, string sig, IReadOnlyList<ReleaseKey> keys)
    {
        // Both limits are checked before any decoding, verifying or parsing, so oversized input is
        // refused without doing that work.
        if (sums.Length > MaxBytes || sig.Length > 4096)
            throw new InvalidDataException("SHA256SUMS is too large.");

        // A build whose key was never set. Said before anything runs, so the
        // message is about the build and not about the release.
        if (keys.Count == 0)
            throw new InvalidDataException(
                "This launcher trusts no release key yet, so it takes no release.");

        // Trimmed first, so a trailing newline in the .sig file does not make the base64
        // unreadable.
        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(sig.Trim());
        }
        catch (FormatException e)
        {
            throw new InvalidDataException("SHA256SUMS.sig cannot be read.", e);
        }

        // Any key that signed it is enough. ECDSA signatures are not
        // deterministic, so what proves a file is genuine is that this
        // key's public half checks, not that the bytes can be reproduced.
        bool signed = false;
        foreach (ReleaseKey key in keys)
        {
            using ECDsa ec = ECDsa.Create();
            // Key import is not inside a try, so a malformed Spki in the key list throws its own
            // exception rather than being treated as a failed signature.
            ec.ImportSubjectPublicKeyInfo(key.Spki, out _);
            // The signature must be a DER SEQUENCE of r and s; a raw r||s signature of 64 bytes
            // does not verify here.
            if (ec.VerifyData(sums, signature,
                    HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            {
                signed = true;
                break;
            }
        }
        if (!signed)
            throw new InvalidDataException(
                "The release's SHA256SUMS is not signed by a key this launcher trusts.");

        // Ordinal comparison, so "Game.exe" and "game.exe" are two different names and neither
        // counts as a duplicate of the other.
        var found = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string raw in Encoding.UTF8.GetString(sums).Split('\n'))
        {
            // Lines ending in CRLF are accepted as well as LF.
            string line = raw.TrimEnd('\r');
            // Blank lines, such as the one at the end of the file, are skipped
            // rather than refused.
            if (line.Length == 0) continue;
            // A line is 64 lowercase hex digits, one space, then a space or '*' as the mode
            // marker, then a name with no '/' or '\'. A name in a subfolder, or uppercase hex, is
            // refused.
            Match m = Line.Match(line);
            if (!m.Success) throw new InvalidDataException("Not a SHA256SUMS line: " + line);
            // Group 2 is the file name and group 1 is the digest, which is the reverse of their
            // order on the line.
            if (!found.TryAdd(m.Groups[2].Value, m.Groups[1].Value))
                throw new InvalidDataException("SHA256SUMS names a file twice.");
        }
        return found;
    }

    private static readonly Regex Line = new(
        @"^([0-9a-f]{64}) [ *]([^/\\]+)$", RegexOptions.CultureInvariant);
}
