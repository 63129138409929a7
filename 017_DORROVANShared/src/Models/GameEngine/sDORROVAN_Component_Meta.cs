namespace DORROVAN.Shared.Models.GameEngine;

/// <summary>
/// Identity metadata embedded in every <see cref="sDORROVAN_Component"/>.
/// Holds the GUID that identifies the component and its type-name string.
/// </summary>
[System.Serializable]
public class sDORROVAN_Component_Meta
{
    /// <summary>The component's GUID string, or an empty string when none is set.</summary>
    public string GuidString { get => _Guid ?? ""; }

    // The GUID is stored as a string because of the limitations of the Guid type with Json.
    // New GUIDs are generated as 32 hex digits without dashes.
    public string _Guid = string.Empty;

    /// <summary>Serialisation version; incremented when the component format changes.</summary>
    public int version = 1;

    /// <summary>The type name of the component.</summary>
    public string nameType = "";

    /// <summary>
    /// Each new instance gets a fresh GUID, so a component built with its default meta is unique
    /// until CopyFrom or SetGuid replaces it.
    /// </summary>
    public sDORROVAN_Component_Meta()
    {
        _Guid = Guid.NewGuid().ToString("N");
    }

    public sDORROVAN_Component_Meta(string dorrovan_type)
    {
        _Guid = Guid.NewGuid().ToString("N");
        nameType = dorrovan_type;
    }

    public sDORROVAN_Component_Meta(sDORROVAN_Component_Meta other)
    {
        // A null source leaves _Guid as string.Empty, version 1, and an empty nameType, because no
        // GUID is generated here.
        CopyFrom(other);
    }

    /// <summary>Replaces the current GUID with a new random one.</summary>
    public void newGuid()
    {
        _Guid = Guid.NewGuid().ToString("N");
    }

    /// <summary>Assigns a GUID from a raw string.</summary>
    public void SetGuid(string guidString)
    {
        // The value is stored as given, without format checks. A null value makes GuidString read
        // as "".
        _Guid = guidString;
    }

    /// <summary>Copies version, GUID, and name-type from <paramref name="other"/>. If <paramref name="other"/> is null this is a no-op.</summary>
    public void CopyFrom(sDORROVAN_Component_Meta other)
    {
        if (other == null) return;
        // The GUID is copied, so the copy has the same identity as the source; call newGuid if it
        // must be distinct.
        _Guid = other._Guid;
        version = other.version;
        nameType = other.nameType;
    }

    public override string ToString() =>
        $"[Meta {nameType} guid={GuidString[..Math.Min(8, GuidString.Length)]}...]";
}
