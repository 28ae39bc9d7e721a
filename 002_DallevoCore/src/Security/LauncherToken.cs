using System.Security.Cryptography;

namespace Dallevo.Core.Security;

/// <summary>
/// A fresh random token for each client start, passed on the client's command line.
/// </summary>
public static class LauncherToken
{
    public static string GenerateToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
}
