namespace DORROVAN.Shared.Models;

/// <summary>
/// The kind of component a template holds: a card template (CardCount) or a die template (DiceSides).
/// </summary>
public enum TemplateCategory
{
    Card,
    Dice
}
