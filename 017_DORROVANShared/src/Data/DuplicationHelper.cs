using System.Collections.Generic;
namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Certain objects track of Guids, GUIDs. This is a helper class to centralize the logic for all those codepaths on duplication
    /// </summary>
    public static class DuplicationHelper
    {
        /// <summary>
        /// Replaces the asset key guid with the new one if it was present in the translations, returns null if no changes where made. Generically used when an object is directly moved to a new catalog
        /// </summary>
        /// <param name="assetKey"></param>
        /// <param name="guidTranslations"></param>
        /// <param name="targetCatalogUid"></param>
        /// <returns></returns>
        public static string UpdateAssetKey(string assetKey, IDictionary<string, string> guidTranslations, string targetCatalogUid)
        {
            if (string.IsNullOrEmpty(assetKey))
                return null;
            // Try direct translation
            string translatedId = assetKey;
            // Each replacement runs on the result of the previous one, so the dictionary order
            // decides the result when a new value contains another old key. guidTranslations must
            // not be null, and targetCatalogUid is not used.
            foreach (KeyValuePair<string,string> translation in guidTranslations)
            {
                translatedId = translatedId.Replace(translation.Key,translation.Value);
            }


            // Only return if changed
            return translatedId != assetKey ? translatedId : null;
        }
    }
}
