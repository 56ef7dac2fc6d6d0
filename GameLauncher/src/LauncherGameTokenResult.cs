/*
 * Token data: an access token that defaults to empty, a refresh token, a username and an integer
 * ExpiresIn.
 */
using System.Net.Http;
using System.Text.Json;
using QuanoFen.Patching;

namespace GameLauncher;

public sealed class LauncherGameTokenResult
{
    public string Token { get; set; } = string.Empty;
    public string RefreshToken { get; set; }
    public string Username { get; set; }
    public int ExpiresIn { get; set; }
}
