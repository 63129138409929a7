namespace DORROVAN.Shared.Data;

/// <summary>
/// Where a templates keyword binding is visible. Stored on <see cref="KeywordUsage"/>.
/// </summary>
public enum KeywordUsageScope
{
    /// <summary>Available to the whole owning container (the deck).</summary>
    Container = 0,

    /// <summary>Available only within the binding element's template side.</summary>
    Template = 1,

    /// <summary>Scopes a subdeck tree; parent Container bindings are inherited shadowed.</summary>
    Subdeck = 2
}
