using DORROVAN.Shared;
using DORROVAN.Shared.Data;
using DORROVAN.Shared.Logging;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace DORROVAN.Shared.Models;

// CardInstanceData is the per-card file under `cards/*.card.json`. The Workshop side (which
// owns the UI grid) builds these from each `TemplateData` envelope's CardDef + CardInstances
// dictionary, then hands them to the host, which does the file persistence.
//
// Schema note: this carries the complete CardModel for each card, expressed as a small list
// of stable-ID value entries.
public class CardInstanceData
{
	/// <summary>
	/// The JSON names are fixed by these attributes, so renaming a field never changes the file
	/// format.
	/// </summary>
	[JsonProperty("CardNumber")]
	public int CardNumber;

	[JsonProperty("CardGuid")]
	public string CardGuid = "";

	[JsonProperty("CardName")]
	public string CardName = "";

	[JsonProperty("SourceTemplateEnvelopeId")]
	public string SourceTemplateEnvelopeId = "";

	[JsonProperty("SourceTemplateName")]
	public string SourceTemplateName = "";

	[JsonProperty("CurrentCardValues")]
	public List<CardValueEntry> CurrentCardValues = new();

	/// <summary>
	/// Defaults to one copy when the property is absent from older files.
	/// </summary>
	[JsonProperty("Quantity")]
	public int Quantity = 1;

	[JsonProperty("FrontImagePath")]
	public string FrontImagePath = "";

	[JsonProperty("CreationInfo")]
	public string CreationInfo = "";

	[JsonProperty("FrontRenderHash")]
	public string FrontRenderHash = "";

	[JsonProperty("BackRenderHash")]
	public string BackRenderHash = "";
}

/// <summary>
/// Payload handed to the host when card instances are saved. The Workshop fills the layout and hash
/// maps, and the host paints the atlas and writes the files.
/// </summary>
public class CardInstancesSavedEventArgs
{
	/// <summary>DPI the legacy synthetic atlas-bake path used to pick its
	/// `AtlasCardWidthPx` / `AtlasCardHeightPx` defaults; a host without a
	/// `TemplateDef.LayoutDef` to anchor to passes this as `AtlasRenderDpi`.</summary>
	public const float DefaultLegacyAtlasRenderDpi = 114f;

	// Project context
	public string ProjectUid { get; set; }

	// Target file
	public string DeckAssetPath { get; set; }

	// Card definition with template-defined dimensions
	public List<CardThumbnailInfo> Cards { get; set; } = new();
	/// <summary>
	/// Optional; the host must handle its absence.
	/// </summary>
	public DORROVAN.Shared.Data.CardDefinition? CardDef { get; set; }

	// Keyword definitions referenced by the cards, needed by the host at save time.
	public DORROVAN.Shared.Data.KeywordManifest? KeywordManifest { get; set; }

	// Card dimensions
	public float CardWidthMm { get; set; }
	public float CardHeightMm { get; set; }
	public CardCornerRadii? CornerRadii { get; set; }

	// Generation metadata
	public int GenerationVersion { get; set; }
	public string GenerationGroupId { get; set; }
	public int TotalCardCountInGroup { get; set; } = 0;
	/// <summary>
	/// Maps each card to its position within GenerationGroupId. There is no default, so it may be
	/// null.
	/// </summary>
	public Dictionary<string, int> CardIndexInGroup { get; set; }

	// Atlas support for front image generation
	public Dictionary<string, string> AllContentHashes { get; set; } = new();
	/// <summary>
	/// Workshop-owned signature for the current front-atlas bake request.
	/// Built from stable inputs the Workshop can reason about on its own
	/// (per-card hashes, per-card content hashes, dimensions, pixel density,
	/// cell counts). The host compares this against a stored signature on the
	/// existing atlas PNG; if they match, no bake happens. Empty string
	/// disables the optimization (host falls back to always-bake semantics).
	/// </summary>
	public string AtlasBakeSignature { get; set; } = "";
	/// <summary>
	/// Null means there is no earlier atlas to reuse.
	/// </summary>
	public string? ExistingAtlasPath { get; set; }
	/// <summary>
	/// Zero leaves the cell size to the host.
	/// </summary>
	public int AtlasCardWidthPx { get; set; } = 0;
	public int AtlasCardHeightPx { get; set; } = 0;
	/// <summary>
	/// DPI at which the host should render card content into the front atlas cells.
	/// NaN means "the host's default".
	/// </summary>
	public float AtlasRenderDpi { get; set; }
	/// <summary>
	/// When true, host bypasses any row-count intelligence: takes the existing atlas PNG,
	/// overwrites every cell, and keeps the platform's existing column count + cell dims.
	/// Callers use this to recover from a suspected corrupted atlas file without data loss.
	/// </summary>
	public bool ForceFreshBake { get; set; } = false;

	// Typed parallel maps keyed by CardGuid giving each card's front and back render hash.
	public Dictionary<string, string> CardGuidToFrontHash { get; set; }
	/// <summary>
	/// Both hash maps start null. Readers must guard against null, unlike for AllContentHashes.
	/// </summary>
	public Dictionary<string, string> CardGuidToBackHash { get; set; }

	// Workshop-owned authoritative atlas cell maps. When non-null, the host paints
	// faces directly at these positions instead of running its own slot allocation.
	public Dictionary<string, AtlasCell>? ExistingFrontHashToCell { get; set; }
	/// <summary>
	/// A null value means host allocation, while an empty map still counts as authoritative.
	/// </summary>
	public Dictionary<string, AtlasCell>? ExistingBackHashToCell { get; set; }

	/// <summary>
	/// When true, Host runs library-layout-clearing maintenance: drops off-page
	/// mount entries and truncates the atlas PNG so the new bake doesn't
	/// inherit cross-layout source-rect leakage. False for ordinary
	/// rebuilds (such as edit saves).
	/// </summary>
	public bool RelayoutAtlas { get; set; } = false;

	/// <summary>
	/// Workshop-replayed front-atlas column count. Host paints every face at the
	/// identical column count Workshop's allocator committed to. 0 disables
	/// the lock; host re-allocates the cell grid from scratch.
	/// </summary>
	public int ExistingAtlasColumns { get; set; } = 0;

	/// <summary>
	/// Workshop has already mutated the CardInstanceData JSON for every card
	/// in this call before invoking Host. Host must skip both front and back
	/// CardValues mutation. All other Host work (atlas repaint, hash
	/// recomputation, file write) still proceeds normally.
	/// </summary>
	public bool EditScopedBake { get; set; } = false;

	/// <summary>
	/// Predicted BACK atlas cell representatives computed by the Workshop. Host
	/// uses these reps directly — no host-side allocation. Empty list = host
	/// falls back to its own allocation.
	/// </summary>
	public List<CardThumbnailInfo> BackAtlasReps { get; set; } = new();
}

public class CardThumbnailInfo
{
	/// <summary>
	/// None of these properties are initialised, so any may be null.
	/// </summary>
	public string CardInstancePath { get; set; }
	public string CardGuid { get; set; }
	public List<CardValueEntry> CardValues { get; set; }
	public string ContentHash { get; set; }
}
