/*
 * Seals and unseals secrets with Windows DPAPI in current-user scope and no extra entropy, so
 * Unprotect reads back what Protect sealed under the same user account.
 */
using System.Security.Cryptography;

namespace VideoPhonePeer.Services;

// Private material sealed with DPAPI, current-user scope.
public sealed class DpapiKeyProtector : IKeyProtector
{
    public byte[] Protect(byte[] secret) => ProtectedData.Protect(secret, null, DataProtectionScope.CurrentUser);
    public byte[] Unprotect(byte[] sealedBytes) => ProtectedData.Unprotect(sealedBytes, null, DataProtectionScope.CurrentUser);
}
