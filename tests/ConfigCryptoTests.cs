/*
 * Builds an encrypted config the way ConfigCrypto reads it, then checks that it decrypts to the
 * same JSON and that a truncated copy is rejected.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SimpleFriend.Services;
using Xunit;

namespace SimpleFriend.Tests;

public class ConfigCryptoTests
{
    [Fact]
    public void DecryptsADatConfigAndRejectsADamagedOne()
    {
        const string json = "{ \"settings\": { \"name\": \"Příliš žluťoučký kůň\" }, \"translations\": {} }";
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(ConfigCrypto.Passphrase));
        var iv = RandomNumberGenerator.GetBytes(16);
        // IV first, then the ciphertext, matching the split that Decrypt makes.
        var file = iv.Concat(aes.EncryptCbc(Encoding.UTF8.GetBytes(json), iv)).ToArray();
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The upper-case extension shows that the .dat check ignores case.
        var path = Path.Combine(folder, "Hra.DAT");
        File.WriteAllBytes(path, file);
        var damaged = Path.Combine(folder, "Poskozeny.dat");
        // Dropping the last byte leaves a ciphertext that is not a whole number of 16-byte blocks,
        // so decryption must throw.
        File.WriteAllBytes(damaged, file[..^1]);

        Assert.True(ConfigCrypto.IsEncryptedConfig(path));
        Assert.False(ConfigCrypto.IsEncryptedConfig(Path.Combine(folder, "Hra.json")));
        Assert.Equal(json, ConfigCrypto.Decrypt(path));
        Assert.ThrowsAny<CryptographicException>(() => ConfigCrypto.Decrypt(damaged));
    }
}
