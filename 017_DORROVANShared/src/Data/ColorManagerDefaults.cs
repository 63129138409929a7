/*
 * Builds a fixed catalog of eleven color folders once, the first time the class is used, and
 * serves that same list to every caller. BuildDefaultFolders passes a shared order counter by
 * reference into Folder, so each folder's Order comes from where it sits in the build sequence.
 * Folder then turns each hex and name pair into a color entry through HexToColor. The list is
 * exposed read-only, but the ColorFolder and ColorEntry objects inside it keep their settable
 * members, so changing one changes the catalog for every later reader.
 */
using System.Collections.Generic;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Hard-coded, read-only default color folders.
    /// </summary>
    public static class ColorManagerDefaults
    {
        /// <summary>
        /// The static initializer runs once per type load, and each ColorFolder constructor calls
        /// Guid.NewGuid. Default folder ids therefore stay the same within a process but differ
        /// from one run to the next.
        /// </summary>
        private static readonly List<ColorFolder> s_DefaultFolders = BuildDefaultFolders();

        /// <summary>Read-only catalog of default folders.</summary>
        public static IReadOnlyList<ColorFolder> DefaultFolders => s_DefaultFolders;

        private static List<ColorFolder> BuildDefaultFolders()
        {
            // The first folder gets 130, and each later folder gets 10 less. Across the eleven
            // folders this runs from 130 down to 30 for Metals, so the counter ends at 20.
            var order = 130;
            var folders = new List<ColorFolder>();

            // Folders are listed in display sequence. Moving a block or inserting a new one shifts
            // the Order of every folder built after it.
            folders.Add(Folder("Classic Card Colors", ref order,
                ("#C11220", "Card Red"),
                ("#0B0B0B", "Card Black"),
                ("#1F3A5F", "Royal Blue"),
                ("#1E6F3D", "Club Green"),
                ("#C9A227", "Gold"),
                ("#F6F1E7", "Ivory White"),
                ("#6D0F19", "Deep Burgundy"),
                ("#4B2E1E", "Card Brown"),
                ("#444444", "Ink Gray"),
                ("#FFFFFF", "Pure White")));

            folders.Add(Folder("Bright Distinct Colors", ref order,
                ("#FF2D2D", "Signal Red"),
                ("#00C2FF", "Cyan Blue"),
                ("#7CFF00", "Lime Green"),
                ("#FFE600", "Flash Yellow"),
                ("#FF3DBE", "Magenta Pink"),
                ("#FF8C00", "Bright Orange"),
                ("#8F2DFF", "Neon Purple"),
                ("#00FFD5", "Turquoise Blue"),
                ("#0066FF", "Electric Blue"),
                ("#3CFF5C", "Acid Green")));

            folders.Add(Folder("Pastel Colors", ref order,
                ("#F4B6C2", "Soft Pink"),
                ("#B8D8EB", "Sky Blue"),
                ("#CBE7C8", "Almond Green"),
                ("#FFF1B8", "Vanilla Yellow"),
                ("#D7C6E6", "Lilac Purple"),
                ("#FFD6B8", "Peach Orange"),
                ("#BCE8D5", "Mint Green"),
                ("#FFF6E0", "Cream White"),
                ("#E4E4E4", "Light Gray"),
                ("#F6B1A2", "Soft Coral")));

            folders.Add(Folder("Light Colors", ref order,
                ("#FAF7F2", "Ivory Background"),
                ("#F3E9D2", "Parchment"),
                ("#ECECEC", "Pearl Gray"),
                ("#E8D8B5", "Sand Beige"),
                ("#EDE4D4", "Neutral Beige"),
                ("#FDFDFB", "Off-White"),
                ("#FFF4CC", "Warm Cream"),
                ("#FBEBEB", "Pale Pink"),
                ("#EDF3FA", "Pale Blue"),
                ("#EFF7F1", "Pale Green")));

            folders.Add(Folder("Dark Colors", ref order,
                ("#121212", "Coal Black"),
                ("#0E1A2B", "Night Blue"),
                ("#0F2A1D", "Forest Green"),
                ("#2A0F14", "Dark Burgundy"),
                ("#1E1328", "Night Purple"),
                ("#2B2B2B", "Dark Gray"),
                ("#24160E", "Dark Brown"),
                ("#1F2D3A", "Slate Blue"),
                ("#14221C", "Deep Green"),
                ("#2E1E14", "Deep Brown")));

            folders.Add(Folder("Color-Blind Friendly Colors", ref order,
                ("#0072B2", "Strong Blue"),
                ("#E69F00", "Clear Orange"),
                ("#009E73", "Blue-Green"),
                ("#F0E442", "Clear Yellow"),
                ("#D55E00", "Brick Red"),
                ("#CC79A7", "Clear Purple"),
                ("#4D4D4D", "CB Dark Gray"),
                ("#B3B3B3", "CB Light Gray"),
                ("#56B4E9", "Light Blue"),
                ("#000000", "Black")));

            folders.Add(Folder("Vintage Colors", ref order,
                ("#704214", "Sepia Brown"),
                ("#EFE1C6", "Aged Cream"),
                ("#6B7B3E", "Olive Green"),
                ("#5A6F7A", "Faded Blue"),
                ("#8C3A2B", "Vintage Brick Red"),
                ("#4A2F1B", "Tobacco Brown"),
                ("#C9A24D", "Ochre Yellow"),
                ("#B5B0A6", "Paper Gray"),
                ("#1C1C1C", "Ink Black"),
                ("#5E1F2D", "Faded Burgundy")));

            folders.Add(Folder("Industrial Colors", ref order,
                ("#8A8F98", "Steel Gray"),
                ("#FFD200", "Safety Yellow"),
                ("#0F0F0F", "Matte Black"),
                ("#1B4F72", "Tech Blue"),
                ("#FF6F00", "Warning Orange"),
                ("#3AFF3A", "Screen Green"),
                ("#D0D3D6", "Light Steel Gray"),
                ("#C0392B", "Warning Red"),
                ("#102A43", "Dark Tech Blue"),
                ("#F5F7FA", "Cold White")));

            folders.Add(Folder("Nature Colors", ref order,
                ("#4CAF50", "Leaf Green"),
                ("#6B4F2A", "Earth Brown"),
                ("#4A90A4", "River Blue"),
                ("#F2C94C", "Sun Yellow"),
                ("#7A8F3A", "Moss Green"),
                ("#D8C9A3", "Natural Sand"),
                ("#8E8E8E", "Stone Gray"),
                ("#9FD3E8", "Nature Sky Blue"),
                ("#A63A3A", "Berry Red"),
                ("#F7F9F7", "Cloud White")));

            folders.Add(Folder("Grayscale", ref order,
                ("#FFFFFF", "White"),
                ("#F0F0F0", "Very Light Gray"),
                ("#D9D9D9", "Light Gray"),
                ("#BFBFBF", "Medium Light Gray"),
                ("#999999", "Medium Gray"),
                ("#737373", "Medium Dark Gray"),
                ("#595959", "Dark Gray"),
                ("#404040", "Very Dark Gray"),
                ("#1F1F1F", "Almost Black"),
                ("#000000", "Black")));

            // Metals has only seven entries, since the params array allows any count. Names such
            // as Gold or Black also appear in other folders, which is allowed because each folder
            // holds its own list.
            folders.Add(Folder("Metals", ref order,
                ("#FFD700", "Gold"),
                ("#C0C0C0", "Silver"),
                ("#CD7F32", "Bronze"),
                ("#B87333", "Copper"),
                ("#D4A017", "Brass"),
                ("#8A8F98", "Steel"),
                ("#4D4D4D", "Iron")));

            return folders;
        }

        /// <summary>Builds a default folder with preconfigured color entries.</summary>
        private static ColorFolder Folder(string name, ref int order, params (string Hex, string Name)[] colors)
        {
            // The current counter value is read before it is decremented, so the folder receives
            // the value the counter had on entry. The caller's variable then holds the next, lower
            // value.
            var folder = new ColorFolder(name) { Order = order };
            order -= 10;
            // Entries are appended in argument order, so a folder's Colors list matches the
            // sequence written in BuildDefaultFolders.
            foreach (var (hex, colorName) in colors)
                folder.AddColor(HexToColor(hex), colorName);
            return folder;
        }

        private static DORROVANColor HexToColor(string hex)
        {
            // This requires at least six hex digits after the leading '#'. Any characters past the
            // sixth are ignored, so an alpha pair would not be read.
            hex = hex.TrimStart('#');
            // Each channel is a base-16 pair scaled into 0..1. For example, "#C11220" gives C1=193
            // → 0.757, 12=18 → 0.071 and 20=32 → 0.125.
            var r = System.Convert.ToInt32(hex.Substring(0, 2), 16) / 255f;
            var g = System.Convert.ToInt32(hex.Substring(2, 2), 16) / 255f;
            var b = System.Convert.ToInt32(hex.Substring(4, 2), 16) / 255f;
            // Alpha is always fully opaque for every default color.
            return new DORROVANColor(r, g, b, 1f);
        }
    }
}
