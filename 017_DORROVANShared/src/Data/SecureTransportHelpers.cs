namespace DORROVAN.Shared.Data;

/// <summary>
/// Where the host keeps the catalog of envelope encryption keys.
/// </summary>
public static class DataManager
{
    public const string EncryptionKeysCatalogUid = "encryption-keys";
}

/// <summary>
/// The secrets envelope inside the encryption-keys catalog.
/// </summary>
public static class EncryptionKeyCatalogService
{
    public const string SecretsEnvelopeStoragePath = "_secrets.json";
}

/// <summary>
/// Envelopes travel as plain JSON. A wrapped (encrypted) envelope cannot be opened by this library:
/// it is refused rather than passed on as if it were an envelope.
/// </summary>
public static class SecureTransportHelpers
{
    /// <summary>
    /// An envelope whose bytes are a JSON object (after an optional UTF-8 byte order mark and white
    /// space) is not wrapped and comes back as it is; any other content is a wrapped envelope and throws.
    /// </summary>
    public static byte[] UnwrapSecureEnvelopeIfNeeded(byte[] envelopeBytes, byte[] secretsEnvelopeBytes)
    {
        ArgumentNullException.ThrowIfNull(envelopeBytes);
        if (!IsWrapped(envelopeBytes))
            return envelopeBytes;
        throw new NotSupportedException(
            $"The envelope is wrapped (encrypted, {envelopeBytes.Length} bytes) and cannot be unwrapped here.");
    }

    public static bool IsWrapped(byte[] envelopeBytes)
    {
        int i = envelopeBytes.Length >= 3 && envelopeBytes[0] == 0xEF && envelopeBytes[1] == 0xBB && envelopeBytes[2] == 0xBF ? 3 : 0;
        while (i < envelopeBytes.Length && (envelopeBytes[i] == (byte)' ' || envelopeBytes[i] == (byte)'\t' || envelopeBytes[i] == (byte)'\r' || envelopeBytes[i] == (byte)'\n'))
            i++;
        return i >= envelopeBytes.Length || envelopeBytes[i] != (byte)'{';
    }
}
