namespace DORROVAN.Shared.Data;

/// <summary>
/// Defines the semantic type of values represented by pip child blocks.
/// </summary>
public enum PipType
{
    /// <summary>Integer values in a fixed sequence (0, 1, 2, 3, ...).</summary>
    Integers,
    /// <summary>Roman numeral representation (I, II, III, IV, ...).</summary>
    RomanNumerals,
    /// <summary>Symbol or image references (card suits, icons, etc.).</summary>
    Symbols,
    /// <summary>Binary representation (0, 1, 2, 3, ...) displayed in binary format.</summary>
    Binary
}
