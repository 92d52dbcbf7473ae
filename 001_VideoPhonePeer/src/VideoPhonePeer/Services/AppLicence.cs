using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VideoPhonePeer.Services;

/// <summary>
/// Whether this copy has been unlocked, with a copy of the key kept on this PC.
///
/// The purchase is checked against a key pair of our own, so neither copying the
/// licence file from another PC nor editing it here will make it read as bought.
/// The copy contacts the shop now and again to ask whether the key is still
/// active on this PC.
/// </summary>
public sealed class AppLicence
{
    /// <summary>The service that activates keys.</summary>
    private const string DefaultService = "https://licensing.example/videophonepeer/api/activate";

    /// <summary>Where a licence that cannot be verified is bought — and replaced.</summary>
    public const string BuyUrl = "https://licensing.example/videophonepeer/buy/";

    /// <summary>The page where a bought key can be looked up again.</summary>
    public const string FindKeyUrl = "https://licensing.example/videophonepeer/key/";

    /// <summary>The matching public key. The private half never leaves the shop.</summary>
    private const string RealPublicKey =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA04MMhxBOx7efBY6eopnd\n" +
        "oDWHRpK9VokH0kH+gPoYilnrjDo9Pg4YpIqpKcRw2tkAzNwNFwIWteQ+zFMZfb0p\n" +
        "TX6irCEK9/cn6balvYpJpToY56UG3x+Kif6A9M5jOvCXBKSsa8PVzQMw4zZJoOeE\n" +
        "XIFlBWcJ23sVAl5q4Ssc4LNB0M5Zt/ctWF/tiChyzLcjkTExV6d3EQtMYd46I5y7\n" +
        "ygS3p1oyLN++fM+Gr5VXi81GgvbqMjf+DVDLaSDBt9OK38IVLvBxOyMNN51POBhR\n" +
        "rXVXr3udIxEG0i/iDjjgH1892YYhqttg4lfHefKyK1dftAwWPSh7ubvcCBWHgugP\n" +
        "Svq26nfYBxp0NNMfIZXkUca65C7AvzWARcYhEXwjWHRewu0OabA53WxICT7vx9Ki\n" +
        "BMCxQOKWQttwWQY1Fq4B1Xparp4Hyg/azx1XP46W5UidFLqOkBuZHQJ3SBEgTzAG\n" +
        "99zH4i6uyavqwgPz8o9g3CGtBVDtBZpIhr7eIfPBMh7dAgMBAAE=\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// A slow shop ends the request with a TaskCanceledException, which the callers below catch and
    /// report as "couldn't be reached".
    /// </summary>
    private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Case-insensitive matching lets lower-case JSON names from the shop fill the PascalCase
    /// record members.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>What a licence file on this PC holds.</summary>
    internal sealed record LicenceFile(string Device, string Purchase, string Issued, string Signature);

    private sealed record ActivateReply(bool Ok, string? Message, LicenceFile? Licence);

    private sealed record CheckReply(bool Ok, bool Active, string? Reason, string? Message);

    /// <summary>
    /// Identifies this machine without naming anyone: a hash of the Windows
    /// installation's ID.
    /// </summary>
    public static string DeviceId { get; } = MakeDeviceId();

    private readonly string _licencePath;
    private readonly string _noticePath;
    private readonly string _activateUrl;
    private readonly string _checkUrl;
    private readonly string _publicKey;
    private readonly string _device;

    public AppLicence(string folder, string? service = null)
        : this(folder, service, RealPublicKey, DeviceId)
    {
    }

    /// <summary>Point the specialised copies at the key they were signed with.</summary>
    internal AppLicence(string folder, string? service, string publicKey, string device)
    {
        // Both files live side by side in the folder passed in, and the folder is created on the
        // first successful activation.
        _licencePath = Path.Combine(folder, "licence.json");
        _noticePath = Path.Combine(folder, "licence-notice.txt");
        _activateUrl = service ?? DefaultService;
        // The check address is derived from the activate address, e.g. ".../api/activate" becomes
        // ".../api/check", so a service passed in has to follow the same naming.
        _checkUrl = _activateUrl.Replace("activate", "check");
        _publicKey = publicKey;
        _device = device;
    }

    /// <summary>True when the licence on this PC verifies.</summary>
    public bool IsOwned
    {
        get
        {
            var licence = Read();

            // The file is read and verified on every call, with nothing cached, so a licence
            // deleted by CheckInAsync stops counting at the next read.
            return licence is not null && Verifies(licence);
        }
    }

    /// <summary>
    /// The one-line reason this copy stopped being unlocked, left by the
    /// check-in here — null when there is nothing to tell anyone.
    /// </summary>
    public string? Notice
    {
        get
        {
            try
            {
                // No notice file means there is nothing to tell, which is reported as null rather
                // than an empty string.
                return File.Exists(_noticePath) ? File.ReadAllText(_noticePath) : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Asks the shop whether the key is already on another computer and, if not,
    /// stores the signed answer here.
    /// </summary>
    public async Task<ActivationResult> ActivateAsync(string key)
    {
        try
        {
            using var http = new HttpClient { Timeout = ServiceTimeout };

            // The key is trimmed so whitespace pasted around it is not sent. Only the hashed
            // device ID and the machine name go with it.
            var body = JsonSerializer.Serialize(new { key = key.Trim(), device = _device, name = Environment.MachineName });

            using var content = new StringContent(body, Encoding.UTF8, "application/json");

            using var response = await http.PostAsync(_activateUrl, content);

            var text = await response.Content.ReadAsStringAsync();

            var reply = JsonSerializer.Deserialize<ActivateReply>(text, Json);

            if (reply is null)
            {
                return new ActivationResult(false, "The shop's answer couldn't be read. Try again in a few minutes.");
            }

            if (!reply.Ok)
            {
                return new ActivationResult(false, reply.Message ?? "That key couldn't be activated.");
            }

            // The signed licence is checked before anything is written, so only a reply signed for
            // this device is ever stored.
            if (reply.Licence is null || !Verifies(reply.Licence))
            {
                return new ActivationResult(false, "The shop's answer couldn't be verified. Make sure the app is up to date.");
            }

            // The directory part is never null here, because the path was built by combining it
            // with the folder.
            Directory.CreateDirectory(Path.GetDirectoryName(_licencePath)!);

            await File.WriteAllTextAsync(_licencePath, JsonSerializer.Serialize(reply.Licence));

            // An old reason for losing the licence would be misleading once the copy is unlocked
            // again.
            Delete(_noticePath);

            return new ActivationResult(true, reply.Message ?? "Unlocked.");
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or JsonException
                  or IOException or UnauthorizedAccessException)
        {
            return new ActivationResult(false, "The shop couldn't be reached. Check your connection and try again.");
        }
    }

    /// <summary>
    /// Asks the shop whether this key is still active on this computer.
    /// </summary>
    /// <returns>
    /// True if it is, false if the shop says it is not (the licence file is
    /// removed and the shop's reason kept as the notice), and null if there is no
    /// licence that verifies or the shop could not be reached — in which case
    /// nothing changes.
    /// </returns>
    public async Task<bool?> CheckInAsync()
    {
        var licence = Read();

        // Only a licence that verifies is sent. Without one there is nothing to ask about, so null
        // is returned and nothing changes.
        if (licence is null || !Verifies(licence))
        {
            return null;
        }

        try
        {
            using var http = new HttpClient { Timeout = ServiceTimeout };

            using var content = new StringContent(JsonSerializer.Serialize(licence), Encoding.UTF8, "application/json");

            using var response = await http.PostAsync(_checkUrl, content);

            var text = await response.Content.ReadAsStringAsync();

            var reply = JsonSerializer.Deserialize<CheckReply>(text, Json);

            // A reply that is unreadable or not Ok is treated like an unreachable shop, and the
            // licence is kept.
            if (reply is null || !reply.Ok)
            {
                return null;
            }

            if (reply.Active)
            {
                return true;
            }

            // The notice is written before the licence is deleted. If writing it throws an
            // IOException, the catch returns null and the licence is left in place.
            await File.WriteAllTextAsync(_noticePath, reply.Message ?? "This key is no longer on this PC.");

            Delete(_licencePath);

            return false;
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or JsonException
                  or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The Windows installation's ID, hashed — the same on every launch, but not
    /// the raw ID, so the raw ID never leaves the machine.
    /// </summary>
    private static string MakeDeviceId()
    {
        string? machine = null;

        try
        {
            using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64);

            using var sub = key.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");

            // The value can be missing or unreadable. In that case the machine name is hashed
            // instead, which is less stable but never empty.
            machine = sub?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }

        // The prefix keeps this hash specific to the app, so the same installation ID gives a
        // different value in any other program.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("videophonepeer:" + (machine ?? Environment.MachineName)));

        // SHA-256 gives 32 bytes. The first 16 become 32 lowercase hex characters.
        return Convert.ToHexString(hash.AsSpan(0, 16)).ToLowerInvariant();
    }

    /// <summary>The licence's content, flattened the way the server signs it.</summary>
    internal static string SignedText(LicenceFile l) =>
        "videophonepeer-licence-v1\n" +
        "device=" + l.Device + "\n" +
        "purchase=" + l.Purchase + "\n" +
        "issued=" + l.Issued + "\n";

    private bool Verifies(LicenceFile licence)
    {
        // The device is compared before any cryptography, so a licence file copied from another PC
        // fails here.
        if (licence.Device != _device)
        {
            return false;
        }

        try
        {
            using var rsa = RSA.Create();

            // The key is imported again on every check. A bad PEM throws ArgumentException or
            // CryptographicException, which is caught below.
            rsa.ImportFromPem(_publicKey);

            return rsa.VerifyData(
                Encoding.UTF8.GetBytes(SignedText(licence)),
                Convert.FromBase64String(licence.Signature),
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            // A signature that is not valid Base64 (FormatException) counts as unverified instead
            // of throwing.
            return false;
        }
    }

    private LicenceFile? Read()
    {
        try
        {
            // A missing file gives null, and so does a file holding the JSON literal null.
            return File.Exists(_licencePath)
                ? JsonSerializer.Deserialize<LicenceFile>(File.ReadAllText(_licencePath), Json)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static void Delete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}

/// <summary>What came of handing a key to the shop, and the sentence to show for it.</summary>
public sealed record ActivationResult(bool Ok, string Message);
