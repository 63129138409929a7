namespace DORROVAN.Shared.Models;

/// <summary>
/// Represents a single template within a deck with its associated attribute values and iteration settings.
/// </summary>
public class DeckTemplateEntry
{
    /// <summary>
    /// Legacy schema-0 entry; MigrateToGenerationGroups copies its name, id, attributes, formulas
    /// and config into a generation group.
    /// </summary>
    public string TemplateId = "";
    public string TemplateName = "";
    public List<AttributeValueSet> Attributes = new();
    public List<FormulaNode> CardGenerationFormulas = new();

    /// <summary>
    /// References to deck-level shared attribute sets that this template consumes.
    /// </summary>
    public List<SharedAttributeReference> SharedAttributeReferences = new();

    /// <summary>
    /// Spreadsheet override grid for this template.
    /// Always present; may be empty if no overrides have been set yet.
    /// </summary>
    public SpreadsheetConfig SpreadsheetConfig = new();
}
