using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace VideoPhonePeer.Services;

/// <summary>
/// This phone's key pair. Grants, requests, cards and code changes are signed with
/// its private key.
///
/// The private key never leaves this phone. The public half is what stands in for a
/// person: two people can compare the fingerprint.
/// </summary>
public sealed class Identity
{
    private readonly ECDsa _key;

    private Identity(ECDsa key)
    {
        _key = key;
        // The public key is the SubjectPublicKeyInfo bytes. The text form and PeerId both come
        // from those same bytes.
        PublicKey = key.ExportSubjectPublicKeyInfo();
        PublicKeyText = Convert.ToBase64String(PublicKey);
        PeerId = PeerIdFor(PublicKey);
    }

    public byte[] PublicKey { get; }
    public string PublicKeyText { get; }
    public string PeerId { get; }

    public string Fingerprint => Group(PeerId);

    public static string Group(string peerId)
    {
        // IDs shorter than 16 characters come back unchanged.
        if (peerId.Length < 16) return peerId;
        var upper = peerId[..16].ToUpperInvariant();
        // Only the first 16 characters are shown: "abcdef0123456789ff" gives "ABCD EF01 2345
        // 6789".
        return string.Join(" ", Enumerable.Range(0, 4).Select(i => upper.Substring(i * 4, 4)));
    }

    /// <summary>The ID of any key, without needing one of its own - for checking who signed something.</summary>
    public static string PeerIdFor(byte[] publicKey) => PeerKey.PeerIdFor(publicKey);
    public static string PeerIdFor(string publicKeyBase64) => PeerKey.PeerIdFor(publicKeyBase64);
    /// <summary>
    /// Signs a SHA-256 hash of the data. Verify has to hash the same way.
    /// </summary>
    public byte[] Sign(byte[] data) => _key.SignData(data, HashAlgorithmName.SHA256);

    public static bool Verify(string publicKeyBase64, byte[] data, string signatureBase64) =>
        PeerKey.Verify(publicKeyBase64, data, signatureBase64);

    /// <summary>An identity that will not be saved.</summary>
    public static Identity CreateEphemeral() => new(ECDsa.Create(ECCurve.NamedCurves.nistP256));

    /// <summary>
    /// Load this phone's identity, making one the first time.
    ///
    /// A key that cannot be read is replaced rather than blocking the phone - but it is
    /// archived first, because it signs every membership decision and losing it
    /// is not recoverable on its own.
    /// </summary>
    public static Identity LoadOrCreate(AppPaths paths, IKeyProtector protector)
    {
        // The folder has to exist before a new key can be written.
        paths.EnsureFolder();

        if (File.Exists(paths.IdentityFile))
        {
            try
            {
                var protectedBytes = File.ReadAllBytes(paths.IdentityFile);
                var raw = protector.Unprotect(protectedBytes);

                var key = ECDsa.Create();
                // The curve comes from the stored key, not from Create.
                key.ImportPkcs8PrivateKey(raw, out _);
                return new Identity(key);
            }
            catch (Exception ex)
            {
                Log.Warn($"Could not read the signing key ({ex.Message}); generating a new identity.");
                // Not archived, it is not written over either: this run goes on with a key of its own.
                if (!TryArchive(paths.IdentityFile)) return new Identity(ECDsa.Create(ECCurve.NamedCurves.nistP256));
            }
        }

        // Reached on first run, or after a broken key file was archived.
        var fresh = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Save(paths, protector, fresh);
        return new Identity(fresh);
    }

    private static void Save(AppPaths paths, IKeyProtector protector, ECDsa key)
    {
        try
        {
            var raw = key.ExportPkcs8PrivateKey();
            var protectedBytes = protector.Protect(raw);
            // When this fails, the warning is the only trace. The key lasts for this run only, and
            // the next start makes another identity.
            File.WriteAllBytes(paths.IdentityFile, protectedBytes);
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not save the signing key: {ex.Message}");
        }
    }

    internal static bool TryArchive(string file)
    {
        try
        {
            // The suffix is local time to the second. A second archive within the same second
            // finds the name taken, and the move fails with false.
            File.Move(file, file + $".broken-{DateTime.Now:yyyyMMddHHmmss}");
            return true;
        }
        catch (IOException) { return false; }
    }
}
