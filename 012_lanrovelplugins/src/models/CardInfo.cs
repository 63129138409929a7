/*
 * Serializable card record: identifier, display name and raw attribute JSON.
 */
namespace lanrovel.plugins.models;

[System.Serializable]
public sealed class CardInfo
{
    public string CardGuid = "";
    public string DisplayName = "";
    public string OtherAttributes = "";
}
