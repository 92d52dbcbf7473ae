using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;

namespace VideoPhonePeer.Services;

/// <summary>
/// This device's cryptographic identity: an ECDSA P-256 signing key, kept on disk protected for
/// the current user, from which the peer id is derived.
/// </summary>
public sealed class Identity
{
    /// <summary>
    /// The signing key this installation is known by.
    /// </summary>
    private readonly ECDsa _key;

    private Identity(ECDsa key)
    {
        _key = key;
        // The peer id and both key forms are computed once from the same key, so they cannot drift
        // apart.
        PublicKey = key.ExportSubjectPublicKeyInfo();
        PublicKeyText = Convert.ToBase64String(PublicKey);
        PeerId = PeerIdFor(PublicKey);
    }

    /// <summary>
    /// The DER-encoded public key this installation is known by.
    /// </summary>
    public byte[] PublicKey { get; }

    /// <summary>
    /// Base-64 of <see cref="PublicKey"/>, the text form every other service uses.
    /// </summary>
    public string PublicKeyText { get; }

    /// <summary>
    /// The peer id: always derived from <see cref="PublicKey"/>, never an independent field.
    /// </summary>
    public string PeerId { get; }

    /// <summary>
    /// A short, readable form of the peer id.
    /// </summary>
    public string Fingerprint => Group(PeerId);

    /// <summary>
    /// Groups the first sixteen characters of a peer id the way a person can read it aloud: four
    /// groups of four.
    /// </summary>
    public static string Group(string peerId)
    {
        // An id shorter than 16 characters is returned as is, not upper-cased.
        if (peerId.Length < 16)
        {
            return peerId;
        }

        string g = peerId[..16].ToUpperInvariant();
        // For example, an id starting "0a1b2c3d4e5f6a7b" reads "0A1B 2C3D 4E5F 6A7B".
        return string.Join(" ", Enumerable.Range(0, 4).Select(i => g.Substring(i * 4, 4)));
    }

    /// <summary>
    /// A peer id is a hash of a signing key, never an independent secret: see PeerKey.
    /// </summary>
    public static string PeerIdFor(byte[] publicKey) => PeerKey.PeerIdFor(publicKey);

    /// <summary>
    /// A peer id is a hash of a signing key, never an independent secret: see PeerKey.
    /// </summary>
    public static string PeerIdFor(string publicKeyBase64) => PeerKey.PeerIdFor(publicKeyBase64);

    /// <summary>
    /// Signs data with this device's key. Receivers verify with <see cref="Verify"/>.
    /// </summary>
    public byte[] Sign(byte[] data) => _key.SignData(data, HashAlgorithmName.SHA256);

    /// <summary>
    /// Verifies a signature against a base-64 public key, see PeerKey.
    /// </summary>
    public static bool Verify(string publicKeyBase64, byte[] data, string signatureBase64)
        => PeerKey.Verify(publicKeyBase64, data, signatureBase64);

    /// <summary>
    /// A fresh identity kept in memory only, never saved.
    /// </summary>
    public static Identity CreateEphemeral() => new(ECDsa.Create(ECCurve.NamedCurves.nistP256));

    /// <summary>
    /// Reads this device's signing key, generating one on first run or when the stored one cannot
    /// be read.
    /// </summary>
    public static Identity LoadOrCreate(AppPaths paths)
    {
        paths.EnsureFolder();

        if (File.Exists(paths.IdentityFile))
        {
            try
            {
                byte[] sealed_ = File.ReadAllBytes(paths.IdentityFile);
                // CurrentUser scope means only the same Windows user can unseal the key. A copy
                // under another account fails here and gets a new identity.
                byte[] data = ProtectedData.Unprotect(sealed_, null, DataProtectionScope.CurrentUser);
                var key = ECDsa.Create();
                // The curve is taken from the imported PKCS#8 data, which is why Create is called
                // without one.
                key.ImportPkcs8PrivateKey(data, out _);
                return new Identity(key);
            }
            catch (Exception ex)
            {
                Log.Warn($"Could not read the signing key ({ex.Message}); generating a new identity.");
                // The unreadable file is moved aside rather than overwritten, so it is kept next
                // to the new key.
                TryArchive(paths);
            }
        }

        var fresh = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A failed save only logs a warning, and the key works for this run but is not on disk for
        // the next.
        Save(paths, fresh);
        return new Identity(fresh);
    }

    private static void Save(AppPaths paths, ECDsa key)
    {
        try
        {
            byte[] data = key.ExportPkcs8PrivateKey();
            byte[] sealed_ = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(paths.IdentityFile, sealed_);
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not save the signing key: {ex.Message}");
        }
    }

    private static void TryArchive(AppPaths paths)
    {
        try
        {
            // The seconds-resolution stamp keeps two archived files apart unless both are made
            // within the same second.
            var stamp = DateTime.Now.ToString("yyyyMMddHHmmss");
            File.Move(paths.IdentityFile, paths.IdentityFile + ".broken-" + stamp);
        }
        catch (IOException)
        {
        }
    }
}
