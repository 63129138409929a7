using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DORROVAN.Shared.Data;

/// <summary>
/// One section's stored payload: its rich-text html body.
/// </summary>
public sealed class RuleBookSection
{
    /// <summary>Rich-text body. Consumers should treat either empty or null as
    /// "no content."</summary>
    [JsonProperty("html")]
    public string Html { get; set; }

    /// <summary>
    /// Unknown child values carried forward on round-trip.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JToken> ExtraData { get; set; }
}
