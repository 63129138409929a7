using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Helper class for OAuth 2.0 PKCE protocol implementation
/// </summary>
public class PKCEHelper
{
    /// <summary>
    /// Minimum Code Verifier length (43 characters per RFC 7636)
    /// </summary>
    private const int MinVerifierLength = 43;

    /// <summary>
    /// Maximum Code Verifier length (128 characters per RFC 7636)
    /// </summary>
    private const int MaxVerifierLength = 128;

    /// <summary>
    /// Default Code Verifier length
    /// </summary>
    private const int DefaultVerifierLength = 128;

    /// <summary>
    /// Unreserved characters (URL-safe)
    /// </summary>
    private const string UnreservedChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~";

    /// <summary>
    /// Generates a random Code Verifier
    /// </summary>
    /// <param name="length">Length of Code Verifier (default: 128)</param>
    /// <returns>Randomly generated Code Verifier</returns>
    public static string GenerateCodeVerifier(int length = DefaultVerifierLength)
    {
        // Both bounds are inclusive, so 43 and 128 are accepted while 42 and 129 throw before any
        // random bytes are drawn.
        if (length < MinVerifierLength || length > MaxVerifierLength)
        {
            throw new ArgumentException($"Code Verifier length must be between {MinVerifierLength} and {MaxVerifierLength}");
        }

        using (var cryptoRandom = RandomNumberGenerator.Create())
        {
            // One random byte is drawn per output character, so a request for length bytes yields
            // a verifier of exactly that many chars.
            byte[] bytes = new byte[length];
            cryptoRandom.GetBytes(bytes);

            var chars = new StringBuilder(length);
            foreach (byte b in bytes)
            {
                // b % 66 maps each byte onto one of the 66 unreserved characters, so the verifier
                // never needs URL escaping.
                chars.Append(UnreservedChars[b % UnreservedChars.Length]);
            }

            return chars.ToString();
        }
    }

    /// <summary>
    /// Computes S256 Code Challenge (SHA-256)
    /// </summary>
    /// <param name="codeVerifier">Code Verifier</param>
    /// <returns>Base64URL encoded S256 Code Challenge</returns>
    public static string ComputeS256CodeChallenge(string codeVerifier)
    {
        if (string.IsNullOrEmpty(codeVerifier))
        {
            throw new ArgumentNullException(nameof(codeVerifier));
        }

        using (var sha256 = SHA256.Create())
        {
            // The verifier is hashed as UTF-8. Generated verifiers are pure ASCII, so each
            // character contributes exactly one byte.
            byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(codeVerifier));
            return Base64UrlEncode(hash);
        }
    }

    /// <summary>
    /// Computes plain Code Challenge
    /// </summary>
    /// <param name="codeVerifier">Code Verifier</param>
    /// <returns>Plain Code Challenge</returns>
    public static string ComputePlainCodeChallenge(string codeVerifier)
    {
        if (string.IsNullOrEmpty(codeVerifier))
        {
            throw new ArgumentNullException(nameof(codeVerifier));
        }

        return codeVerifier;
    }

    /// <summary>
    /// Base64URL encode byte array (no padding)
    /// </summary>
    /// <param name="bytes">Bytes to encode</param>
    /// <returns>Base64URL encoded string</returns>
    private static string Base64UrlEncode(byte[] bytes)
    {
        // A 32-byte SHA-256 hash encodes to 44 Base64 chars ending in a single '='. Trimming it
        // leaves the 43-char challenge.
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')      // Remove trailing padding
            .Replace('+', '-') // URL-safe: + -> -
            .Replace('/', '_');// URL-safe: / -> _
    }

    /// <summary>
    /// Generates set of Code Verifier and S256 Code Challenge
    /// </summary>
    /// <returns>Tuple with (codeVerifier, codeChallengeS256)</returns>
    public static (string codeVerifier, string codeChallenge) GeneratePKCEPair()
    {
        // This uses the default length of 128 characters.
        string codeVerifier = GenerateCodeVerifier();
        string codeChallenge = ComputeS256CodeChallenge(codeVerifier);
        return (codeVerifier, codeChallenge);
    }

    /// <summary>
    /// Validates Code Verifier against Code Challenge
    /// </summary>
    /// <param name="codeVerifier">Code Verifier from client</param>
    /// <param name="codeChallenge">Code Challenge from server</param>
    /// <param name="method">Challenge method ("S256" or "plain")</param>
    /// <returns>true if valid, false otherwise</returns>
    public static bool ValidateCodeVerifier(string codeVerifier, string codeChallenge, string method = "S256")
    {
        // Null or empty inputs return false here, before they reach the compute helpers, which
        // throw on them.
        if (string.IsNullOrEmpty(codeVerifier) || string.IsNullOrEmpty(codeChallenge))
        {
            return false;
        }

        string computedChallenge;
        // The method match ignores case, so "s256" and "Plain" are accepted. Any other name throws
        // rather than returning false.
        switch (method.ToUpperInvariant())
        {
            case "S256":
                computedChallenge = ComputeS256CodeChallenge(codeVerifier);
                break;
            case "PLAIN":
                computedChallenge = ComputePlainCodeChallenge(codeVerifier);
                break;
            default:
                throw new ArgumentException($"Unknown challenge method: {method}");
        }

        // The comparison is ordinal because Base64URL output is case-sensitive, so "abC" and "abc"
        // are different challenges.
        return string.Equals(computedChallenge, codeChallenge, StringComparison.Ordinal);
    }
}
