using System.Security.Cryptography;
using System.Text;

namespace FluxDM.Core.Util;

/// <summary>
/// Keeps cookies unreadable at rest: AES with a random key that lives in DataDir, readable only by
/// its owner. A value that cannot be decrypted (another key, damage) reads back as null.
/// </summary>
public static class SecretProtector
{
    private static readonly object Gate = new();
    private static byte[]? _key;

    private static byte[] Key
    {
        get
        {
            lock (Gate)
            {
                if (_key is not null) return _key;
                var path = Path.Combine(AppPaths.DataDir, "secret.key");
                if (File.Exists(path) && File.ReadAllBytes(path) is { Length: 32 } existing) return _key = existing;
                Directory.CreateDirectory(AppPaths.DataDir);
                var key = RandomNumberGenerator.GetBytes(32);
                File.WriteAllBytes(path, key);
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                return _key = key;
            }
        }
    }

    public static string? Protect(string? plain)
    {
        if (plain is null) return null;
        using var aes = Aes.Create();
        aes.Key = Key;
        aes.GenerateIV();
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), aes.IV);
        return Convert.ToBase64String([.. aes.IV, .. cipher]);
    }

    public static string? Unprotect(string? protectedText)
    {
        if (protectedText is null) return null;
        try
        {
            var data = Convert.FromBase64String(protectedText);
            using var aes = Aes.Create();
            aes.Key = Key;
            return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            return null;
        }
    }
}
