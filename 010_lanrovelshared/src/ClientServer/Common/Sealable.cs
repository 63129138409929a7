namespace lanrovel.shared.ClientServer.Common;

/// <summary>
/// The seal signs the invariant JSON, so any field added to that output changes the signed value of
/// existing instances.
/// </summary>
public interface ISealable
{
	/// <summary>
	/// Get a JSON string excluding fields "seal" and "sKeyId" AND any
	/// fields related to search/sorting
	/// </summary>
	string GetSealedInvariants();

	/// <summary>
	/// Which key was used to sign this instance.
	/// </summary>
	string SealKeyId { get; set; }

	/// <summary>
	/// The signed value of a JSON excluding fields "seal" and "sKeyId" AND any
	/// fields related to search/sorting
	/// </summary>
	string Seal { get; set; }

	/// <summary>
	/// Expiry of the seal.
	/// </summary>
	long SealValidUntil{ get; set; }
}

/// <summary>
/// Resolves the key id stored in SealKeyId to the public key used to check a seal.
/// </summary>
public interface PublicKeyProvider
{
	string GetPublicKey(string keyId);
}
