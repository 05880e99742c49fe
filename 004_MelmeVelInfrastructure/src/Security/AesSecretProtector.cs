/*
 * Encrypts and decrypts secret strings with AES-GCM under one 32-byte key that is read from, or
 * first written to, a key file in the app data folder. The key is loaded lazily on the first
 * Protect or Unprotect call and then kept for the instance. Each protected value is base64 of a
 * 12-byte nonce, a 16-byte tag and the ciphertext, in that order.
 */
using System.Security.Cryptography;
using System.Text;
using MelmeVel.Application.Interfaces;
using MelmeVel.Core.Interfaces;

namespace MelmeVel.Infrastructure.Security;

/// <summary>
/// Encrypts saved secrets with AES-GCM under a random key kept in the app data folder. A reference
/// is base64 of nonce, tag and ciphertext.
/// </summary>
public sealed class AesSecretProtector : ISecretProtector
{
    private const string KeyFileName = "secrets.key";
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly IPathService _paths;
    private readonly Lazy<byte[]> _key;

    public AesSecretProtector(IPathService paths)
    {
        _paths = paths;
        _key = new Lazy<byte[]>(LoadOrCreateKey);
    }

    public string Protect(string plainText)
    {
        var plain = Encoding.UTF8.GetBytes(plainText);
        // Example: a 5-byte UTF-8 secret gives 12 + 16 + 5 = 33 bytes, which base64 encodes as 44
        // characters.
        var output = new byte[NonceSize + TagSize + plain.Length];
        var nonce = output.AsSpan(0, NonceSize);
        // A fresh random nonce on each call means the same secret gives a different reference
        // every time.
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(_key.Value, TagSize);
        aes.Encrypt(nonce, plain, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize));
        return Convert.ToBase64String(output);
    }

    public string Unprotect(string protectedText)
    {
        var input = Convert.FromBase64String(protectedText);
        var plain = new byte[input.Length - NonceSize - TagSize];
        using var aes = new AesGcm(_key.Value, TagSize);
        // Decrypt checks the tag and throws when the key, nonce, tag or ciphertext do not match,
        // instead of returning wrong text.
        aes.Decrypt(input.AsSpan(0, NonceSize), input.AsSpan(NonceSize + TagSize), input.AsSpan(NonceSize, TagSize), plain);
        return Encoding.UTF8.GetString(plain);
    }

    private byte[] LoadOrCreateKey()
    {
        var path = Path.Combine(_paths.AppDataDirectory, KeyFileName);
        if (File.Exists(path))
        {
            return File.ReadAllBytes(path);
        }

        _paths.EnsureDirectoryExists(_paths.AppDataDirectory);
        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(path, key);
        // On systems other than Windows the new key file is limited to owner read and write.
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        return key;
    }
}
