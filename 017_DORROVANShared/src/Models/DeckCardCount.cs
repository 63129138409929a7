using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DORROVAN.Shared.Models;

/// <summary>
/// Computes card counts from deck definition JSON without full deserialization.
/// </summary>
public static class DeckCardCount
{
    /// <summary>
    /// Sums cards in CardInstancePaths and each GenerationGroup's CardInstances/CardInstancePaths
    /// (Quantity from inline instances, or path count for legacy file-backed generation groups).
    /// </summary>
    public static int FromDefinitionJson(JObject deck)
    {
        // Root CardInstancePaths counts one card per path; a missing or non-array value counts as
        // zero.
        int root = deck["CardInstancePaths"] is JArray cardPaths ? cardPaths.Count : 0;
        if (deck["GenerationGroups"] is not JArray generationGroups)
            return root;

        foreach (JToken groupToken in generationGroups)
        {
            if (groupToken is not JObject group)
                continue;

            // Inline instances take precedence; the group's path list is ignored once any instance
            // exists, so cards are never counted twice.
            if (group["CardInstances"] is JArray instances && instances.Count > 0)
            {
                foreach (JToken inst in instances)
                {
                    // A missing or null Quantity counts as one card; zero or negative quantities
                    // add nothing.
                    int qty = (int?)inst["Quantity"] ?? 1;
                    if (qty > 0)
                        root += qty;
                }

                continue;
            }

            // Legacy file-backed group: each path is one card.
            if (group["CardInstancePaths"] is JArray paths)
                root += paths.Count;
        }

        return root;
    }
}
