using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MelmeVel.Core.Interfaces;

namespace MelmeVel.Infrastructure.Security;

/// <summary>
/// The optional master password that gates the start of the app. Only a salted PBKDF2 hash is
/// stored (master.json in the app data folder); with none stored there is no gate.
/// </summary>
public sealed class MasterPasswordService
{
    public const string FileName = "master.json";

    private readonly IPathService _paths;

    public MasterPasswordService(IPathService paths)
    {
        _paths = paths;
    }

    private string FilePath => Path.Combine(_paths.AppDataDirectory, FileName);

    public Task<bool> IsMasterPasswordSetAsync() => Task.FromResult(File.Exists(FilePath));

    public async Task<bool> VerifyMasterPasswordAsync(string password)
    {
        if (!File.Exists(FilePath))
        {
            return false;
        }

        await using var stream = File.OpenRead(FilePath);
        var stored = await JsonSerializer.DeserializeAsync<StoredHash>(stream).ConfigureAwait(false);
        if (stored is null)
        {
            return false;
        }

        var hash = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password), stored.Salt, stored.Iterations, HashAlgorithmName.SHA256, stored.Hash.Length);
        return CryptographicOperations.FixedTimeEquals(hash, stored.Hash);
    }

    /// <summary>Salt and hash are base64 in the file.</summary>
    public sealed record StoredHash(byte[] Salt, byte[] Hash, int Iterations);
}
