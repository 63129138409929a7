/*
 * Serializable card position; ToString prints the ComponentType enum name, the numeric address and
 * the card index, e.g. [name:2-1-0-3@5].
 */
namespace lanrovel.plugins.models;

[Serializable]
public sealed class CardLocation
{
	public int ComponentType;
	public int ContainerIndex;
	public int GroupIndex;
	public int SequenceIndex;
	public int CardIndex;

	public override string ToString()
    {
        var typeName = ((ComponentType)ComponentType).ToString();
        return $"[{typeName}:{ComponentType}-{ContainerIndex}-{GroupIndex}-{SequenceIndex}@{CardIndex}]";
    }
}
