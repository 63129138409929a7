using System;
using Newtonsoft.Json;

namespace DORROVAN.Shared.Data;

/// <summary>
/// Semantic background image inside a playfield zone.
/// SiteIndex is optional; when unresolved, hierarchy scope position is used.
/// </summary>
[Serializable]
public class PlayfieldImageElementData : ImageElementData
{
    /// <summary>
    /// These default to 0, so an unset image targets the first site and group.
    /// </summary>
    public int SiteIndex = 0;
    public int GroupIndex = 0;

    /// <summary>Semantic sequence this image label belongs to (Hand/Discard/Other).</summary>
    public LabelSequenceID SequenceID = LabelSequenceID.Other;

    /// <summary>
    /// Index within its sequence.
    /// </summary>
    public int SequenceIndex = 0;

    public PlayfieldImageElementData() : base()
    {
        BlockType = BlockType.PlayfieldImage;
    }

    public PlayfieldImageElementData(string name, float width = 40f, float height = 40f)
        : base(name, width, height)
    {
        BlockType = BlockType.PlayfieldImage;
    }

    /// <summary>
    /// Only the four playfield keys are handled here; everything else goes to the base image
    /// handler. Deserialization errors from a malformed value propagate.
    /// </summary>
    public override bool TrySetProperty(string propertyName, string valueJson, JsonSerializerSettings jsonSettings)
    {
        switch (propertyName)
        {
            case "SiteIndex":
                SiteIndex = JsonConvert.DeserializeObject<int>(valueJson, jsonSettings);
                return true;
            case "GroupIndex":
                GroupIndex = JsonConvert.DeserializeObject<int>(valueJson, jsonSettings);
                return true;
            case "SequenceID":
                SequenceID = JsonConvert.DeserializeObject<LabelSequenceID>(valueJson, jsonSettings);
                return true;
            case "SequenceIndex":
                SequenceIndex = JsonConvert.DeserializeObject<int>(valueJson, jsonSettings);
                return true;
        }
        return base.TrySetProperty(propertyName, valueJson, jsonSettings);
    }
}
