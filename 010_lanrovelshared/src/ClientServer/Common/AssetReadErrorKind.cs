/*
 * Classifies why an asset read failed: missing, no access, or transient.
 */
namespace lanrovel.shared.ClientServer.Common;

public enum AssetReadErrorKind
{
	MissingAsset,
	NoAccess,
	Transient
}
