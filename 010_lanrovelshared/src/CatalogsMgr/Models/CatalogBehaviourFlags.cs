using System;

namespace lanrovel.shared.CatalogsMgr.Models;

/// <summary>
/// Extra opt-in/out flags that alter a catalog entry's default behaviour.
/// </summary>
[Flags]
public enum CatalogBehaviourFlags
{
    /// <summary>
    /// Bit values: combine with bitwise OR, for example PublicRead | PublicFiles is 5.
    /// </summary>
    None = 0,
    PublicRead = 1 << 0,
    UnversionedPath = 1 << 1,
    PublicFiles = 1 << 2
}
