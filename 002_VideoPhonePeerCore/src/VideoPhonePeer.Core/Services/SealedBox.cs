using System.Security.Cryptography;
using System.Text;

namespace VideoPhonePeer.Services;

/// <summary>
/// Encrypts a message so that only the holder of one sealing key can read it.
///
/// To send a call signal to someone we need a key of theirs we can legitimately be
/// given - and that is the sealing key, which exists for exactly this reason.
///
/// The construction is ECIES:
///   ephemeral P-256 key pair -> shared secret with the recipient's sealing key ->
///   HKDF -> AES-256-GCM.
/// A fresh ephemeral key and nonce for every message means an eavesdropper learns
/// nothing about one message from another.
///
/// Wire format (all little-endian lengths):
///   [2 bytes] length of ephemeral public key (SubjectPublicKeyInfo, DER)
///   [..]      ephemeral public key
///   [12 bytes] nonce
///   [16 bytes] GCM tag
///   [..]      ciphertext
/// </summary>
public static class SealedBox
{
    /// <summary>
    /// Part of the HKDF info. Changing it makes every existing box unopenable, and every other
    /// implementation must use the same string.
    /// </summary>
    private const string Purpose = "videophonepeer-sealed-v1";

    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    /// <summary>
    /// A fresh P-256 sealing key. P-256 because it is widely supported, so the
    /// identical construction is available on other platforms.
    /// </summary>
    public static ECDiffieHellman CreateKey() => ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// Seal <paramref name="plaintext"/> for the holder of <paramref name="theirSealingKey"/>
    /// (their sealing key, Base64 SubjectPublicKeyInfo).
    /// </summary>
    public static byte[]? Seal(string theirSealingKey, byte[] plaintext)
    {
        try
        {
            using var recipient = ECDiffieHellman.Create();
            // Bad Base64 throws FormatException and a bad key throws CryptographicException; both
            // become null below.
            recipient.ImportSubjectPublicKeyInfo(Convert.FromBase64String(theirSealingKey), out _);

            using var ephemeral = CreateKey();
            var ephemeralSpki = ephemeral.ExportSubjectPublicKeyInfo();

            // The recipient text goes into the key derivation verbatim. It must match the Base64
            // SPKI that the recipient exports for itself, or Open derives a different key.
            var key = Agree(ephemeral, recipient.PublicKey, ephemeralSpki, theirSealingKey);
            // A fresh random nonce per message; the ephemeral key is also fresh, so no key and
            // nonce pair ever repeats.
            var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
            var ciphertext = new byte[plaintext.Length];
            var tag = new byte[TagBytes];

            using (var gcm = new AesGcm(key, TagBytes))
                gcm.Encrypt(nonce, plaintext, ciphertext, tag);

            // Example: a P-256 SubjectPublicKeyInfo is 91 bytes, so a 10-byte message seals to 2 +
            // 91 + 12 + 16 + 10 = 131 bytes.
            var blob = new byte[2 + ephemeralSpki.Length + NonceBytes + TagBytes + ciphertext.Length];
            var at = 0;
            // Low byte first, as the format requires. Two bytes cap the key length at 65535.
            blob[at++] = (byte)(ephemeralSpki.Length & 0xff);
            blob[at++] = (byte)((ephemeralSpki.Length >> 8) & 0xff);
            Buffer.BlockCopy(ephemeralSpki, 0, blob, at, ephemeralSpki.Length);
            at += ephemeralSpki.Length;
            Buffer.BlockCopy(nonce, 0, blob, at, NonceBytes);
            at += NonceBytes;
            Buffer.BlockCopy(tag, 0, blob, at, TagBytes);
            at += TagBytes;
            Buffer.BlockCopy(ciphertext, 0, blob, at, ciphertext.Length);
            return blob;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            Log.Warn($"Could not seal that message: {ex.Message}");
            return null;
        }
    }

    /// <summary>Open a sealed box with our sealing key, or null if it is not for us / corrupt.</summary>
    public static byte[]? Open(ECDiffieHellman mySealingKey, byte[] blob)
    {
        try
        {
            if (blob.Length < 2) return null;

            var at = 0;
            var ephemeralLength = blob[at] | (blob[at + 1] << 8);
            at += 2;
            // Requires room for the key, nonce and tag. The ciphertext may be empty, because a
            // zero-length plaintext seals to zero ciphertext bytes.
            if (ephemeralLength <= 0 || blob.Length < at + ephemeralLength + NonceBytes + TagBytes) return null;

            var ephemeralSpki = new byte[ephemeralLength];
            Buffer.BlockCopy(blob, at, ephemeralSpki, 0, ephemeralLength);
            at += ephemeralLength;
            var nonce = new byte[NonceBytes];
            Buffer.BlockCopy(blob, at, nonce, 0, NonceBytes);
            at += NonceBytes;
            var tag = new byte[TagBytes];
            Buffer.BlockCopy(blob, at, tag, 0, TagBytes);
            at += TagBytes;
            // The ciphertext has no length field; it is everything after the tag.
            var ciphertext = new byte[blob.Length - at];
            Buffer.BlockCopy(blob, at, ciphertext, 0, ciphertext.Length);

            using var ephemeral = ECDiffieHellman.Create();
            ephemeral.ImportSubjectPublicKeyInfo(ephemeralSpki, out _);

            // Rebuilt from our own key, so it equals what the sender was given only if they used
            // our exported Base64 unchanged.
            var recipientKey = Convert.ToBase64String(mySealingKey.PublicKey.ExportSubjectPublicKeyInfo());
            var key = Agree(mySealingKey, ephemeral.PublicKey, ephemeralSpki, recipientKey);

            var plaintext = new byte[ciphertext.Length];
            using (var gcm = new AesGcm(key, TagBytes))
                gcm.Decrypt(nonce, ciphertext, tag, plaintext);
            return plaintext;
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            // Almost always just "this was sealed to someone else" - not an error.
            return null;
        }
    }

    // The HKDF info binds the key to this scheme and to both parties' keys, so a
    // secret can never be reused across recipients or protocols.
    private static byte[] Agree(ECDiffieHellman mine, ECDiffieHellmanPublicKey theirs, byte[] ephemeral, string recipientKey)
    {
        // HKDF with no salt and 32 bytes of output, the key size AES-256 needs.
        var shared = mine.DeriveKeyFromHash(theirs, HashAlgorithmName.SHA256);
        var info = Encoding.UTF8.GetBytes($"{Purpose}\neph={Convert.ToBase64String(ephemeral)}\nto={recipientKey}\n");
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, null, info);
    }
}
