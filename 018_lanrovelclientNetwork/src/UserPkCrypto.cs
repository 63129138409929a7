using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using lanrovel.client.Network;

namespace lanrovel.shared.ClientServer.Users.UserPk;

/// <summary>
/// UserPk: the password never leaves the client. PBKDF2 (SHA-256) of the password under the
/// account's salt seeds a P-256 key; the same password and salt always give the same key, so the
/// server keeps only the public key and checks signatures of its nonces.
/// </summary>
public static class UserPkCrypto
{
    public const int Pbkdf2Iterations = 600_000;
    public const int SeedLength = 32;

    /// <summary>A fresh random salt (16 bytes, base64), enrolled with the key it derives.</summary>
    public static string NewRandomSalt() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));

    /// <summary>The salt of an account enrolled before salts were named: fixed by the username.</summary>
    public static string SaltForUsername(string username) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("userpk:" + username)));

    /// <summary>
    /// Derives the key pair of <paramref name="password"/> under <paramref name="salt"/> (both taken as
    /// UTF-8). A provider, when given, computes the PBKDF2 output in place of the built-in one.
    /// </summary>
    public static async Task<UserPkKeyPair> DeriveKeypairWithSaltAsync(string password, string salt,
        Pbkdf2AsyncProvider? pbkdf2Provider = null)
    {
        var passwordBytes = Encoding.UTF8.GetBytes(password);
        var saltBytes = Encoding.UTF8.GetBytes(salt);
        var seed = pbkdf2Provider != null
            ? await pbkdf2Provider(passwordBytes, saltBytes)
            : await Task.Run(() => Rfc2898DeriveBytes.Pbkdf2(passwordBytes, saltBytes, Pbkdf2Iterations,
                HashAlgorithmName.SHA256, SeedLength));
        return UserPkKeyPair.FromSeed(seed);
    }
}

/// <summary>
/// A P-256 key pair; signatures are ECDSA over SHA-256 in IEEE P1363 form (r||s).
/// </summary>
public sealed class UserPkKeyPair : IDisposable
{
    // Order of the P-256 group.
    private static readonly BigInteger N = BigInteger.Parse(
        "0FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551",
        System.Globalization.NumberStyles.HexNumber);

    private readonly ECDsa _key;

    private UserPkKeyPair(ECDsa key) => _key = key;

    /// <summary>The private scalar is the seed reduced into [1, n-1]; the public point follows from it.</summary>
    public static UserPkKeyPair FromSeed(byte[] seed)
    {
        var d = BigInteger.Remainder(new BigInteger(seed, isUnsigned: true, isBigEndian: true), N - 1) + 1;
        var dBytes = d.ToByteArray(isUnsigned: true, isBigEndian: true);
        var padded = new byte[32];
        dBytes.CopyTo(padded, padded.Length - dBytes.Length);
        return new UserPkKeyPair(ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, D = padded }));
    }

    public byte[] SignData(byte[] data) => _key.SignData(data, HashAlgorithmName.SHA256);

    public byte[] ExportSubjectPublicKeyInfo() => _key.ExportSubjectPublicKeyInfo();

    public void Dispose() => _key.Dispose();
}
