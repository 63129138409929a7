using System.Collections.Generic;
using Newtonsoft.Json;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Top-level wrapper for a card's visual layout.
    /// </summary>
    [System.Serializable]
    public class CardLayoutData
    {
        public string LayoutName = "Default Layout";
        public string Description;
        /// <summary>
        /// Elements are written with $type because this abstract type is never their runtime type,
        /// so subclasses load back correctly.
        /// </summary>
        [JsonProperty(ItemTypeNameHandling = TypeNameHandling.Auto)]
        public List<CardElementData> Elements = new List<CardElementData>();
    }
}
