using System.Security.Cryptography;

namespace TimeLinkLauncher.Core;

/// <summary>
/// A release-signing public key: a release's <c>SHA256SUMS.sig</c> must
/// verify against a key already trusted, which is what makes a downloaded
/// launcher trustworthy at all (the key identifier is the beginning of the
/// SHA-256 of the SPKI).
/// </summary>
public sealed record ReleaseKey(string Id, byte[] Spki)
{
    /// <summary>From the base64 of a SubjectPublicKeyInfo.</summary>
    public static ReleaseKey FromSpki(string spkiBase64)
    {
        // Invalid base64 throws FormatException, one of the kinds Current tolerates.
        var spki = Convert.FromBase64String(spkiBase64);
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(spki, out _);
        // The check is on key size only; a 256-bit curve is what is accepted.
        if (ecdsa.KeySize != 256)
        {
            throw new FormatException("A release key is ECDSA P-256.");
        }
        // The identifier is taken over the SPKI bytes as given, so the same key in another
        // encoding would get another id.
        return new ReleaseKey(KeyId(spki), spki);
    }

    /// <summary>From a PEM public key.</summary>
    public static ReleaseKey FromPem(string pem)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(pem);
        // Round-trips through FromSpki so PEM keys get the same size check and identifier.
        return FromSpki(Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>The key identifier for an SPKI — the leading 8 bytes of its
    /// SHA-256, hex.</summary>
    public static string KeyId(byte[] spki) =>
        Convert.ToHexStringLower(SHA256.HashData(spki)[..8]);
}

/// <summary>
/// The keys this build trusts to have signed a release. A build ships this
/// list, and only those keys can verify its updates.
/// </summary>
public static class ReleaseKeys
{
    /// <summary>
    /// The path of a PEM file holding one more key this build trusts the
    /// releases of — appended to the list built into the code, so tests can
    /// point a running launcher at releases they signed themselves. Unset or
    /// unreadable, the built-in keys stand alone.
    /// </summary>
    public const string TrustVariable = "TIMELINK_LAUNCHER_TRUST";

    /// <summary>The trusted keys: the built-in list plus the
    /// <see cref="TrustVariable"/> key when that is set and readable. Read at
    /// each call, so a variable set later is still seen.</summary>
    public static IReadOnlyList<ReleaseKey> Current(Func<string, string?>? getenv = null)
    {
        getenv ??= Environment.GetEnvironmentVariable;
        var extra = getenv(TrustVariable);
        if (string.IsNullOrEmpty(extra))
        {
            return BuiltIn;
        }
        try
        {
            // The extra key is added after the built-in ones, never in their place.
            return BuiltIn.Append(ReleaseKey.FromPem(File.ReadAllText(extra))).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
            or CryptographicException or FormatException)
        {
            // Returning the built-in list keeps a bad trust file from stopping the launcher.
            return BuiltIn;  // A key that cannot be read trusts nothing extra, as missing.
        }
    }

    /// <summary>The keys built into this launcher.</summary>
    public static readonly IReadOnlyList<ReleaseKey> BuiltIn = new[]
    {
        ReleaseKey.FromSpki(
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEwiAKNv2Kxx/NRD2qXVcddhA5Trrrg/w31Cfu6Ndyc8vG/VUN5N+nxZ3kLMfHzKioxmE55PzD6SAbIlmZqMuQ+w=="),
    };
}
