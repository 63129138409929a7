using DORROVAN.Shared.Data;

namespace DORROVAN.Shared.Models;

/// <summary>
/// Deck definition that references multiple component templates.
/// Each template is reused with different attribute values and a generation formula.
/// </summary>
public class DeckDefinition
{
    public string DeckName = "";
    /// <summary>
    /// Default card size is 63 by 88; the other two values are passed to CardSizeData as given.
    /// </summary>
    public CardSizeData StandardCardSize = new(63f, 88f, 0.3f, 3f);

    /// <summary>
    /// Template to use for all card backs. If empty, cards have no backs.
    /// </summary>
    public string CardBackTemplateId = "";

    /// <summary>
    /// List of template references with their attribute values and generation formulas.
    /// Each template appears once but generates multiple cards.
    /// </summary>
    public List<DeckTemplateEntry> Templates = new();

    /// <summary>
    /// List of card instance file paths that make up this deck.
    /// Each path points to an individual .cardinstance file.
    /// </summary>
    public List<string> CardInstancePaths = new();

    /// <summary>Organize page generation groups (multiple groups per template).</summary>
    public List<DeckGenerationGroup> GenerationGroups = new();
    public List<SharedAttributeSet> SharedAttributes = new();

    /// <summary>
    /// Organize: per card instance id, monotonic bake version (persisted with deck).
    /// </summary>
    public Dictionary<string, string> CardThumbnailVersions = new();

    public PrintPreviewSettings PreviewSettings = new();

    /// <summary>Organize tab: persisted stamping config (same object used by Print tab).</summary>
    public DeckOrganizationData OrganizeData;

    public int SchemaVersion;
    public int GenerationVersion;

    /// <summary>All gen-group cards have atlas hashes / bakes (Organize 'Organize').</summary>
    public bool AreAllCardsBaked()
    {
        // True for an empty group list. A path-only group is never treated as baked unless it has
        // no paths.
        return GenerationGroups.All(g =>
        {
            if (g.HasInlineCards)
                return g.CardInstances.All(g.IsCardBaked);
            return g.CardInstancePaths.Count == 0;
        });
    }
    public bool ThumbnailStampsVerified;
    public bool AtlasRekeyPendingAfterDuplicate;
    public string FanThumbnailContentHash;
    public CardJitterLevel JitterLevel = CardJitterLevel.Medium;

    /// <summary>
    /// Returns true if the definition uses deprecated schema fields that should
    /// be upgraded to generation groups.
    /// </summary>
    public bool NeedsSchemaUpgrade =>
        SchemaVersion == 0 &&
        (GenerationGroups == null || GenerationGroups.Count == 0) &&
        Templates != null && Templates.Count > 0;

    /// <summary>
    /// Converts a legacy definition (SchemaVersion 0 or missing) to the generation group
    /// model. Creates one DeckGenerationGroup per DeckTemplateEntry, copies each entry's
    /// attributes, formulas and spreadsheet config onto its group, and clears the root
    /// CardInstancePaths.
    /// Safe to call repeatedly — no-ops when the definition is already up to date.
    /// </summary>
    /// <returns>true if migration was performed.</returns>
    public bool MigrateToGenerationGroups()
    {
        // Runs only for schema 0 decks with templates and no groups, so repeated calls return
        // false.
        if (!NeedsSchemaUpgrade)
            return false;

        GenerationGroups = new List<DeckGenerationGroup>();

        for (int i = 0; i < Templates.Count; i++)
        {
            DeckTemplateEntry te = Templates[i];

            // Each group gets a new Guid, so migrating the same legacy data twice would give
            // different ids.
            var group = new DeckGenerationGroup
            {
                Id = Guid.NewGuid().ToString(),
                Name = te.TemplateName,
                TemplateId = te.TemplateId,
                CardInstancePaths = new(),
                Attributes = te.Attributes ?? new(),
                CardGenerationFormulas = te.CardGenerationFormulas ?? new(),
                SpreadsheetConfig = te.SpreadsheetConfig ?? new SpreadsheetConfig(),
            };

            GenerationGroups.Add(group);
        }

        // Root paths are dropped, and the new groups start with no paths, so legacy file-backed
        // cards are not carried over.
        CardInstancePaths = new();
        // Setting version 1 stops NeedsSchemaUpgrade from firing again.
        SchemaVersion = 1;
        return true;
    }

    /// <summary>True when v1 model should persist full instances per group.</summary>
    public bool NeedsInlineCardMigration =>
        SchemaVersion <= 1 &&
        GenerationGroups != null &&
        GenerationGroups.Exists(g =>
            g.CardInstancePaths is { Count: > 0 } &&
            (g.CardInstances == null || g.CardInstances.Count == 0));

    /// <summary>Clears file path lists after inline migration (call once after populating CardInstances).</summary>
    public void FinalizeInlineCardMigration()
    {
        if (GenerationGroups != null)
        {
            foreach (DeckGenerationGroup g in GenerationGroups)
            {
                // Paths are cleared only where inline cards exist; groups still without inline
                // cards keep their paths.
                if (g.HasInlineCards)
                    g.CardInstancePaths = new List<string>();
            }
        }

        CardInstancePaths = new List<string>();
        // Only ever raises the version; a newer schema is left as it is.
        if (SchemaVersion < 2)
            SchemaVersion = 2;
    }
}
