using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SimpleFriend.Services;

/// <summary>
/// Reads encrypted configs: a .dat file is a 16-byte IV followed by the AES-256-CBC (PKCS7)
/// ciphertext of the UTF-8 JSON, under the SHA-256 of <see cref="Passphrase"/>.
/// </summary>
public static class ConfigCrypto
{
    public const string Passphrase = "SimpleFriend-config";

    private const int IvLength = 16;

    public static bool IsEncryptedConfig(string path) =>
        Path.GetExtension(path).Equals(".dat", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the config's JSON text. A file that does not decrypt throws.
    /// </summary>
    public static string Decrypt(string path)
    {
        var data = File.ReadAllBytes(path);
        if (data.Length <= IvLength)
            throw new CryptographicException("Soubor " + Path.GetFileName(path) + " není platný šifrovaný config.");

        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(Passphrase));
        var json = aes.DecryptCbc(data.AsSpan(IvLength), data.AsSpan(0, IvLength), PaddingMode.PKCS7);
        return Encoding.UTF8.GetString(json);
    }
}
