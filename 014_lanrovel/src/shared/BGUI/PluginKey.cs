using System.Linq;

namespace lanrovel.shared.BGUI;

/// <summary>
/// The key a plugin name is matched by: lower case, letters and digits only, so "Felt Rules",
/// "felt_rules" and "FeltRules" are one plugin.
/// </summary>
public static class PluginKey
{
    public static string ToKey(string name) =>
        new(name.Replace('İ', 'i').ToLowerInvariant().Where(c => c is >= 'a' and <= 'z' or >= '0' and <= '9').ToArray());
}
