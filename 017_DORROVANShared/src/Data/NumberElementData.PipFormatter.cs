/*
 * Turns a number element's text into the string shown for its pip type and holds a plain placement
 * record for a pip. Integer and symbol types pass the text through unchanged. Roman and binary
 * types parse the text as an invariant-culture integer and fall back to the original text when
 * parsing fails or the value is out of range. Null input yields an empty string.
 */
namespace DORROVAN.Shared.Data;

using System;
using System.Globalization;
using System.Text;

public static class NumberPipFormatter
{
    public static string Format(string numberContent, PipType pipType)
    {
        if (numberContent == null)
            return string.Empty;

        switch (pipType)
        {
            case PipType.Integers:
            case PipType.Symbols:
                return numberContent;

            case PipType.RomanNumerals:
                if (!int.TryParse(numberContent, NumberStyles.Integer, CultureInfo.InvariantCulture, out int romanValue))
                    return numberContent;
                // Zero and negative numbers have no Roman form, so the original text is returned
                // instead.
                if (romanValue <= 0)
                    return numberContent;
                return ToRoman(romanValue) ?? numberContent;

            case PipType.Binary:
                if (!int.TryParse(numberContent, NumberStyles.Integer, CultureInfo.InvariantCulture, out int binaryValue))
                    return numberContent;
                // Negative values keep their text, because Convert.ToString would otherwise print
                // their two's-complement bits.
                if (binaryValue < 0)
                    return numberContent;
                return Convert.ToString(binaryValue, 2);

            default:
                return numberContent;
        }
    }

    /// <summary>
    /// Greedy subtraction over paired values and symbols, largest first, with the subtractive pairs
    /// such as CM and IV listed between them. For example, 1994 becomes M, then CM, then XC, then
    /// IV, giving MCMXCIV.
    /// </summary>
    private static string ToRoman(int number)
    {
        if (number <= 0)
            return null;

        int[] values = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
        string[] numerals = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };

        StringBuilder builder = new StringBuilder();
        int remaining = number;
        for (int i = 0; i < values.Length; i++)
        {
            while (remaining >= values[i])
            {
                builder.Append(numerals[i]);
                remaining -= values[i];
            }
        }

        return builder.ToString();
    }
}

/// <summary>
/// Holds only the four values set by its constructor; nothing shown here reads or computes them.
/// </summary>
public struct PipPlacement
{
    public float XNormalized;
    public float YNormalized;
    public float RotationDegrees;
    public float Scale;

    public PipPlacement(float xNormalized, float yNormalized, float rotationDegrees, float scale)
    {
        XNormalized = xNormalized;
        YNormalized = yNormalized;
        RotationDegrees = rotationDegrees;
        Scale = scale;
    }
}
