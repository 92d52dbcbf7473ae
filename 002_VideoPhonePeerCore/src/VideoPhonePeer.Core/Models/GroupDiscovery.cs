using System.Security.Cryptography;
using System.Text;

namespace VideoPhonePeer.Models;

public static class GroupLookup
{
    public const string PlacePath = "/place";
    public const string FindPath = "/find";

    private const string Salt = "videophonepeer-find-v1";

    /// <summary>How often a member re-places its groups</summary>
    public static readonly TimeSpan PlaceEvery = TimeSpan.FromMinutes(20);

    /// <summary>
    /// Derives from a group's code the public place to look, and the key the
    /// record there is sealed under.
    /// </summary>
    public static (string Lookup, byte[] SealKey) Derive(string code)
    {
        // This gives 64 bytes from one PBKDF2-SHA256 run at 100,000 iterations, which makes
        // guessing short codes slow. A null code is treated the same as an empty one.
        byte[] okm = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(code ?? ""),
            Encoding.UTF8.GetBytes(Salt),
            100_000,
            HashAlgorithmName.SHA256,
            64);

        // The first 32 bytes become the public lookup, 64 lowercase hex characters. The last 32
        // stay private as the AES-256 key, so publishing the lookup never exposes the key bytes.
        string lookup = Convert.ToHexString(okm, 0, 32).ToLowerInvariant();
        byte[] sealKey = [.. okm.AsSpan(32)];
        return (lookup, sealKey);
    }

    /// <summary>What gets written down: nonce, ciphertext, tag, in one string</summary>
    public static string Seal(byte[] sealKey, string lookup, string host, int port)
    {
        // Uses the invariant culture so Open's NumberStyles.None parse reads the port back.
        byte[] address = Encoding.UTF8.GetBytes(
            host + ":" + port.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // A fresh random 12-byte nonce is drawn on every seal, since the same key seals every
        // re-place.
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] ciphertext = new byte[address.Length];
        byte[] tag = new byte[16];

        using var gcm = new AesGcm(sealKey, 16);

        // The lookup is bound in rather than assumed, so a sealed address cannot
        // be carried across to another group's record and still open
        gcm.Encrypt(nonce, address, ciphertext, tag, Encoding.UTF8.GetBytes(Salt + "\n" + lookup));

        // Layout is nonce(12) | ciphertext | tag(16). For a 9-byte address that is 37 bytes, or 52
        // base64 characters.
        byte[] joined = new byte[12 + ciphertext.Length + 16];
        nonce.CopyTo(joined, 0);
        ciphertext.CopyTo(joined, 12);
        tag.CopyTo(joined, 12 + ciphertext.Length);
        return Convert.ToBase64String(joined);
    }

    public static GroupAddress? Open(byte[] sealKey, string lookup, string sealedText)
    {
        try
        {
            byte[] joined = Convert.FromBase64String(sealedText);
            // 31 bytes is the minimum: nonce and tag plus the shortest address text, one host
            // character, ':' and one digit.
            if (joined.Length < 12 + 16 + 3)
                return null;

            var nonce = joined.AsSpan(0, 12);
            var ciphertext = joined.AsSpan(12, joined.Length - 12 - 16);
            var tag = joined.AsSpan(joined.Length - 16);
            var address = new byte[ciphertext.Length];

            using (var gcm = new AesGcm(sealKey, 16))
                gcm.Decrypt(nonce, ciphertext, tag, address, Encoding.UTF8.GetBytes(Salt + "\n" + lookup));

            string text = Encoding.UTF8.GetString(address);
            // The last colon is taken so a host containing colons stays whole. The check below
            // rejects an empty host.
            int colon = text.LastIndexOf(':');
            // NumberStyles.None refuses signs and spaces, and the port must fall within 1–65535.
            if (colon <= 0 ||
                !int.TryParse(text[(colon + 1)..],
                              System.Globalization.NumberStyles.None,
                              System.Globalization.CultureInfo.InvariantCulture,
                              out int port) || port is <= 0 or > 65535)
                return null;

            return new GroupAddress { Host = text[..colon], Port = port };
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return null;
        }
    }
}

/// <summary>A member placing its group with a finder</summary>
public sealed class GroupPlaceRequest
{
    public string InstallKey { get; set; } = "";
    public string GroupId { get; set; } = "";

    /// <summary>Signed along with the rest of the record</summary>
    public string Nonce { get; set; } = "";

    /// <summary>From <see cref="GroupLookup.Derive"/></summary>
    public string Lookup { get; set; } = "";

    /// <summary>From <see cref="GroupLookup.Seal"/></summary>
    public string Sealed { get; set; } = "";

    public DateTimeOffset IssuedUtc { get; set; } = DateTimeOffset.UtcNow;
    public string Signature { get; set; } = "";

    public byte[] SignedBytes()
        => Encoding.UTF8.GetBytes(
            $"videophonepeer-place-v1\ninstall={InstallKey}\ngroup={GroupId}\nnonce={Nonce}\n" +
            $"lookup={Lookup}\nsealed={Sealed}\n" +
            $"issued={IssuedUtc.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture)}\n");
}

/// <summary>One place a group can be reached, as a member gave it</summary>
public sealed class GroupAddress
{
    public string Host { get; set; } = "";
    public int Port { get; set; }
}

/// <summary>Asking a finder for the groups placed under one lookup</summary>
public sealed class GroupFindRequest
{
    public string Lookup { get; set; } = "";
}

public sealed class GroupFinderReply
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
}

public sealed class GroupFindReply
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";

    /// <summary>Opaque to the finder</summary>
    public List<string> Sealed { get; set; } = new();

    public List<GroupAddress> Addresses { get; set; } = new();
}
