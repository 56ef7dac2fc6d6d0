namespace GameLauncher;

/// <summary>
/// Symmetric byte transform: Unprotect must reverse Protect for the same data.
/// </summary>
public interface ILauncherSecretProtector
{
    byte[] Protect(byte[] plaintext);

    byte[] Unprotect(byte[] protectedBytes);
}
