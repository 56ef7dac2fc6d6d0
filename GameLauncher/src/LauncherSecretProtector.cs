/*
 * Hides byte encryption behind an interface. The DPAPI implementation binds data to the current
 * Windows user with no extra entropy, so only that user account can unprotect it.
 */
using System.Security.Cryptography;

namespace GameLauncher
{
    public interface ILauncherSecretProtector
    {
        byte[] Protect(byte[] plaintext);
        byte[] Unprotect(byte[] protectedBytes);
    }

    public sealed class DpapiLauncherSecretProtector : ILauncherSecretProtector
    {
        public byte[] Protect(byte[] plaintext)
        {
            return ProtectedData.Protect(plaintext, null, DataProtectionScope.CurrentUser);
        }

        public byte[] Unprotect(byte[] protectedBytes)
        {
            return ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
        }
    }
}
