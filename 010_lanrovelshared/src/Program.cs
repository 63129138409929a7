/*
 * Console demo of PKCEHelper: it generates a random verifier and challenge pair, computes the
 * challenge of a fixed verifier, validates a right and a wrong verifier, then prints the four
 * steps of a PKCE exchange.
 */
using System;

public class Program
{
    public static void Main()
    {
        // Generate new PKCE pair
        Console.WriteLine("=== Generating new PKCE pair ===");
        // GeneratePKCEPair uses the default verifier length of 128, so the length printed below is
        // 128.
        var (newVerifier, newChallenge) = PKCEHelper.GeneratePKCEPair();

        Console.WriteLine($"Code Verifier: {newVerifier}");
        Console.WriteLine($"Code Challenge (S256): {newChallenge}");
        Console.WriteLine($"Verifier Length: {newVerifier.Length}");
        Console.WriteLine();

        // Use existing verifier
        Console.WriteLine("=== Using specific Code Verifier ===");
        // A fixed 43-character verifier, the minimum length, yields the same challenge on every
        // run, unlike the random pairs.
        string verifier = "dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk";
        string challenge = PKCEHelper.ComputeS256CodeChallenge(verifier);

        Console.WriteLine($"Code Verifier: {verifier}");
        Console.WriteLine($"Code Challenge (S256): {challenge}");
        Console.WriteLine();

        // Demonstrate validation
        Console.WriteLine("=== Validating Code Verifier ===");
        bool isValid = PKCEHelper.ValidateCodeVerifier(newVerifier, newChallenge, "S256");
        Console.WriteLine($"Validation result: {isValid}");

        // Hashing a different verifier gives a different challenge, so the ordinal comparison
        // returns false.
        bool isInvalid = PKCEHelper.ValidateCodeVerifier("wrong-verifier", newChallenge, "S256");
        Console.WriteLine($"Validation with wrong verifier: {isInvalid}");
        Console.WriteLine();

        // Show complete PKCE flow
        Console.WriteLine("=== OAuth 2.0 PKCE Flow Simulation ===");

        // Step 1: Client generates
        var (clientVerifier, serverChallenge) = PKCEHelper.GeneratePKCEPair();
        Console.WriteLine($"1. Client generates PKCE pair");
        // Substring(0, 20) is within range because a generated verifier always has 128 characters.
        Console.WriteLine($"   Stores Code Verifier: {clientVerifier.Substring(0, 20)}...");

        // Step 2: Authorization request
        Console.WriteLine($"2. Authorization request includes:");
        Console.WriteLine($"   code_challenge={serverChallenge}");
        Console.WriteLine($"   code_challenge_method=S256");

        // Step 3: Token exchange
        Console.WriteLine($"3. Token exchange request includes:");
        Console.WriteLine($"   code_verifier={clientVerifier.Substring(0, 20)}...");

        // Step 4: Server validation
        bool validationResult = PKCEHelper.ValidateCodeVerifier(clientVerifier, serverChallenge, "S256");
        // The same verifier hashed again matches the stored challenge, so this prints SUCCESS.
        Console.WriteLine($"4. Server validation: {(validationResult ? "SUCCESS" : "FAILED")}");
    }
}
