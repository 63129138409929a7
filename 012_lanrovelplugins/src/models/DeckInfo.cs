/*
 * Serializable deck record holding its cards with deck and sequence indices.
 */
namespace lanrovel.plugins.models;

[System.Serializable]
public sealed class DeckInfo
{
    public int DeckIndex;
    public int SequenceIndex;
    public string DeckGuid = "";
    public string DeckName = "";
    public List<CardInfo> Cards = new();
}
