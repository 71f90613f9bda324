/*
 * Turns an email and password into one Base64 string and back again. It uses AES in CBC mode with
 * a key that the frontend and the service each derive from the same constant, so the two processes
 * never exchange a key. The pair is serialized as JSON and encrypted under a fresh random IV, and
 * the IV is prepended to the ciphertext.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MelviFen.Shared;

/// <summary>
/// Encrypts the login data the frontend sends over the local hub, and decrypts it in the service.
/// </summary>
public static class LoginDataProtector
{
    private static readonly byte[] _key = SHA256.HashData(Encoding.UTF8.GetBytes("MelviFen.LocalHub.LoginData"));

    public static string Encrypt(string email, string password)
    {
        using var aes = Aes.Create();
        aes.Key = _key;
        var plain = JsonSerializer.SerializeToUtf8Bytes(new LoginData(email, password));
        return Convert.ToBase64String([.. aes.IV, .. aes.EncryptCbc(plain, aes.IV)]);
    }

    public static (string Email, string Password) Decrypt(string encrypted)
    {
        var bytes = Convert.FromBase64String(encrypted);
        using var aes = Aes.Create();
        aes.Key = _key;
        // The first 16 bytes are the IV, as Encrypt wrote them. The rest is the ciphertext.
        var plain = aes.DecryptCbc(bytes.AsSpan(16), bytes.AsSpan(0, 16));
        var data = JsonSerializer.Deserialize<LoginData>(plain)!;
        return (data.Email, data.Password);
    }

    private record LoginData(string Email, string Password);
}
