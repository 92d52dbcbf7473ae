using System.Security.Cryptography;

namespace VideoPhonePeer.Services;

/// <summary>
/// Our sealing key: P-256, and EXPORTABLE, because the whole point of sealing is
/// to give someone the public half and let them encrypt to us. The private half is
/// stored protected by the key protector, in its own file.
/// </summary>
public sealed class SealingKeyStore : IDisposable
{
    public ECDiffieHellman Key { get; }
    public string PublicKeyText { get; }

    private SealingKeyStore(ECDiffieHellman key)
    {
        Key = key;
        // Base64 SubjectPublicKeyInfo, the same form that SealedBox.Seal takes and SealedBox.Open
        // rebuilds.
        PublicKeyText = Convert.ToBase64String(key.PublicKey.ExportSubjectPublicKeyInfo());
    }

    /// <summary>
    /// Never throws for an unreadable or corrupt file; it always hands back a usable key.
    /// </summary>
    public static SealingKeyStore LoadOrCreate(AppPaths paths, IKeyProtector protector)
    {
        paths.EnsureFolder();

        if (File.Exists(paths.SealingFile))
        {
            try
            {
                var blob = File.ReadAllBytes(paths.SealingFile);
                var pkcs8 = protector.Unprotect(blob);
                var key = ECDiffieHellman.Create();
                key.ImportPkcs8PrivateKey(pkcs8, out _);
                return new SealingKeyStore(key);
            }
            catch (Exception ex)
            {
                // Replacing the key changes who can be written to, so the old one is moved aside, never
                // written over: where it cannot be, the new one is not kept.
                Log.Warn($"Could not read the sealing key ({ex.Message}); making a new one. Messages already sealed to the old one cannot be opened.");
                // The key returned here is never saved. It lasts only for this run, and the next
                // start tries the old file again.
                if (!Identity.TryArchive(paths.SealingFile)) return new SealingKeyStore(SealedBox.CreateKey());
            }
        }

        // Reached when there was no file, or after the unreadable one was moved aside.
        var fresh = SealedBox.CreateKey();
        Save(paths, protector, fresh);
        return new SealingKeyStore(fresh);
    }

    private static void Save(AppPaths paths, IKeyProtector protector, ECDiffieHellman key)
    {
        try
        {
            var pkcs8 = key.ExportPkcs8PrivateKey();
            var blob = protector.Protect(pkcs8);
            File.WriteAllBytes(paths.SealingFile, blob);
        }
        catch (Exception ex)
        {
            // The key is still used for this run, but without a file the next start makes a
            // different one.
            Log.Warn($"Could not save the sealing key: {ex.Message}");
        }
    }

    public void Dispose() => Key.Dispose();
}
