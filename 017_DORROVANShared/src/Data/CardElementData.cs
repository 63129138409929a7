using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using DORROVAN.Shared.Logging;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Remote card element data - includes Type for proper serialization.
    /// </summary>
    [System.Serializable]
    public abstract class CardElementData : IDuplicatable
    {
        public string KeywordId = "";

        // Core element properties
        public string ElementName;
        public bool ReceivesShadow = true; // Default to true - most elements want shadows
        public BlockType BlockType;
        public LengthValue PositionX;
        public LengthValue PositionY;
        public CardAnchorPoint Anchor;
        public float RotationDegrees;
        public LengthValue Width;
        public LengthValue Height;
        public bool IsVisible;
        public bool MirrorHorizontal;
        public bool MirrorVertical;
        public bool CastsShadow;
        public bool CloneToQuadrants;

        // Style properties
        public bool HasCustomFillColor;
        public BlockColor CustomFillColor = (BlockColor)DORROVANColor.White;

        // NoColor toggle: when true, render nothing for fill.
        public bool IsNoColorFill;

        public bool HasCustomStroke;
        public StrokeData CustomStroke = StrokeData.Default;

        // NoColor toggle: when true, the primary stroke is not drawn.
        public bool IsNoColorStroke;

        /// <summary>Optional additional outlines rendered outward from this card element.</summary>
        public List<StrokeData> ExtraStrokes = new List<StrokeData>();

        // Highlight effect rendered on top of this element. Empty color fields = not configured.
        public string HighlightFillColor = "";
        public string HighlightStrokeColor = "";
        public float HighlightStrokeWidthMm = 2.4f;

        /// <summary>
        /// Optional additional stroke rings rendered when this element is highlighted.
        /// Mirrors <see cref="ExtraStrokes"/> but for the highlight effect.
        /// </summary>
        public List<StrokeData> HighlightStrokes = new List<StrokeData>();

        // Shape properties
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
        public BlockShape BlockShape;
        public bool ShapeRegular;
        public ShapeData CustomShape;

        /// <summary>
        /// Corner rounding radius in mm.
        /// </summary>
        public float CornerRadiusMm;

        public CornerStyle CornerStyle;

        // Marks the element as part of the reference-pips system.
        public bool IsReferencePip;

        // --- Multi-seat attachable group flags ---
        // RotatePositionWithSeat = true: element position swings with the seat at seat placement.
        // RotateOrientationWithSeat = true: element orientation (rotation) follows the seat angle.
        public bool RotatePositionWithSeat;
        public bool RotateOrientationWithSeat;

        /// <summary>
        /// Height in mm this element claims above the table face.
        /// </summary>
        public float? ZSeparationAboveMm;

        /// <summary>
        /// Height in mm this element claims below the table face.
        /// </summary>
        public float? ZSeparationBelowMm;

        /// <summary>
        /// This is left out of JSON when null, and an incoming null is skipped rather than
        /// assigned, so the initializer's object survives loading.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public ElementRenderingData Rendering = new ElementRenderingData();

        /// <summary>
        /// The base returns null, so callers must handle null for element kinds that do not
        /// override it.
        /// </summary>
        public virtual Type GetElementType()
        {
            return null; // Override in derived classes
        }

    /// <summary>
    /// Default constructor that auto-generates element ID
    /// </summary>
    protected CardElementData()
        {
            // Field initializers run before this body, including ElementId = "" and the four-slot
            // QuadrantSettings array. The values set here therefore win.
            ElementName = "New Element";
            Width = LengthValue.FromMillimeters(20.0f);
            Height = LengthValue.FromMillimeters(20.0f);
            IsVisible = true;
            // Each new element gets a fresh id in the default hyphenated Guid form. Clone
            // re-stamps copies the same way.
            ElementId = Guid.NewGuid().ToString();

            // Initialize quadrant settings
            QuadrantSettings = new QuadrantCloneSettings[4];
            // Exactly four slots are created, each filled so no quadrant entry is null. The field
            // initializer alone would leave four nulls.
            for (int i = 0; i < 4; i++)
            {
                QuadrantSettings[i] = new QuadrantCloneSettings();
            }
        }

    /// <summary>
    /// Constructor that auto-generates element ID
    /// </summary>
    protected CardElementData(string name = "New Element", float width = 20.0f, float height = 20.0f)
        {
            // A call with no arguments binds to the parameterless constructor, not to this one
            // with its defaults. Both bodies must be kept in step.
            ElementName = name;
            Width = LengthValue.FromMillimeters(width);
            Height = LengthValue.FromMillimeters(height);
            IsVisible = true;
            ElementId = Guid.NewGuid().ToString();

            // Initialize quadrant settings
            QuadrantSettings = new QuadrantCloneSettings[4];
            for (int i = 0; i < 4; i++)
            {
                QuadrantSettings[i] = new QuadrantCloneSettings();
            }
        }

        // Clone/child properties
        public string ElementId = "";
        /// <summary>
        /// A null or empty value marks an independent element. Any other value makes IsClone and
        /// IsChild true, whether or not that id exists.
        /// </summary>
        public string ParentElementId = "";
        /// <summary>
        /// Names are matched by exact, case-sensitive comparison. They must match the names used by
        /// GetSynchronizedProperties and SynchronizeProperty.
        /// </summary>
        public List<string> OverriddenProperties = new List<string>();
        
        // Quadrant settings for 4-way seat cloning
        public QuadrantCloneSettings[] QuadrantSettings = new QuadrantCloneSettings[4];

        /// <summary>
        /// Check if this element is a clone
        /// </summary>
        public bool IsClone => !string.IsNullOrEmpty(ParentElementId);

        /// <summary>
        /// Check if this element is a child (clone) of another element
        /// </summary>
        public bool IsChild => IsClone;

        /// <summary>
        /// Check if this element is a parent (has children)
        /// </summary>
        public bool IsParent(IEnumerable<CardElementData> allElements)
        {
            // A child is never reported as a parent, even when another element names its id as
            // ParentElementId. Only direct children are counted.
            if (allElements == null || IsChild) return false;
            return allElements.Any(element => element.ParentElementId == ElementId);
        }

        /// <summary>
        /// Check if a property is overridden (customized)
        /// </summary>
        public bool IsPropertyOverridden(string propertyName)
        {
            return OverriddenProperties.Contains(propertyName);
        }

        /// <summary>
        /// Override a property to make it no longer sync with parent
        /// </summary>
        public void OverrideProperty(string propertyName)
        {
            // This keeps the list free of duplicates, so the single Remove in UnoverrideProperty
            // is enough to restore syncing.
            if (!IsPropertyOverridden(propertyName))
            {
                OverriddenProperties.Add(propertyName);
            }
        }

        /// <summary>
        /// Remove property override, making it sync with parent again
        /// </summary>
        public void UnoverrideProperty(string propertyName)
        {
            // List.Remove drops only the first match. A list loaded with a repeated name stays
            // overridden after one call. An absent name is ignored.
            OverriddenProperties.Remove(propertyName);
        }

        /// <summary>
        /// Get list of properties that should be synchronized with parent
        /// </summary>
        public virtual List<string> GetSynchronizedProperties()
        {
            // With this empty default, SynchronizeFromParent copies nothing and CanModifyProperty
            // allows every property.
            return new List<string>(); // Override in derived classes
        }

        /// <summary>
        /// Get the list of enabled card plugins for this element
        /// </summary>
        /// <returns>List of enabled plugin references, or null if element doesn't support plugins</returns>
        public virtual List<PluginReference> GetEnabledPlugins()
        {
            return null; // Override in derived classes that support plugins
        }

        /// <summary>
        /// Set the list of enabled card plugins for this element
        /// </summary>
        /// <param name="plugins">List of plugin references to enable</param>
        public virtual void SetEnabledPlugins(List<PluginReference> plugins)
        {
            // Override in derived classes that support plugins
        }

        /// <summary>
        /// Check if this element supports card plugins
        /// </summary>
        public virtual bool SupportsPlugins => false;

        /// <summary>
        /// Get list of properties that can be overridden by clones
        /// </summary>
        public virtual List<string> GetOverridableProperties()
        {
            // A new list is built on every call, so IsOverridableProperty allocates each time. The
            // names must match the field names passed to OverrideProperty.
            return new List<string>
            {
                "PositionX", "PositionY", "Width", "Height", "RotationDegrees",
                "MirrorHorizontal", "MirrorVertical", "IsVisible", "Anchor",
                "HasCustomFillColor", "CustomFillColor", "IsNoColorFill",
                "HasCustomStroke", "CustomStroke", "IsNoColorStroke", "ExtraStrokes",
                "BlockShape", "CustomShape",
                "CornerRadiusMm", "CornerStyle", "IsReferencePip",
                "ZSeparationAboveMm", "ZSeparationBelowMm"
            };
        }

        /// <summary>
        /// Check if a property can be overridden by clones
        /// </summary>
        public bool IsOverridableProperty(string propertyName)
        {
            return GetOverridableProperties().Contains(propertyName);
        }

        /// <summary>
        /// Create a clone (copy/instance) of this element - same parent definition
        /// </summary>
        public virtual CardElementData CreateClone(string cloneName = null)
        {
            // Clone and CreateChild both go through this method, so a derived class without an
            // override fails on either.
            throw new NotImplementedException("CreateClone must be implemented in derived classes");
        }

        /// <summary>
        /// Duplicate this element - creates an independent copy, preserving properties
        /// </summary>
        public CardElementData Clone()
        {
            var duplicate = CreateClone(null);
            // The copy gets its own id so it never shares one with its source or with the source's
            // children.
            duplicate.ElementId = Guid.NewGuid().ToString();
            // Duplicating a child yields an independent element, not a sibling under the same
            // parent.
            duplicate.ParentElementId = ""; // Independent element
            duplicate.OverriddenProperties.Clear();
            return duplicate;
        }

        /// <summary>
        /// Create a child (instance) of this element - same parent definition
        /// </summary>
        public virtual CardElementData CreateChild(string childName = null, DORROVANVector2? position = null)
        {
            // With no name given, an element named "Deck" produces "Deck Child".
            var child = CreateClone(childName ?? ElementName + " Child");
            child.ParentElementId = ElementId;
            // Overrides are cleared before the position is applied, so a new child's only
            // overrides are PositionX and PositionY.
            child.OverriddenProperties.Clear(); // All properties inherited initially

            // Apply the specific position if provided
            if (position.HasValue)
            {
                // The vector components are taken as millimetres.
                child.PositionX = LengthValue.FromMillimeters(position.Value.x);
                child.PositionY = LengthValue.FromMillimeters(position.Value.y);

                // Mark position as overridden so it won't sync with parent
                child.OverrideProperty("PositionX");
                child.OverrideProperty("PositionY");
            }

            return child;
        }

        /// <summary>
        /// Synchronize non-overridden properties from parent element.
        /// </summary>
        public virtual void SynchronizeFromParent(CardElementData parent)
        {
            // This does not check that parent.ElementId equals ParentElementId, so the caller must
            // pass the right parent.
            if (parent == null || !IsChild) return;

            var syncProperties = GetSynchronizedProperties();
            foreach (string property in syncProperties)
            {
                // Overridden properties keep the child's own value.
                if (!IsPropertyOverridden(property))
                {
                    SynchronizeProperty(parent, property);
                }
            }
        }

        /// <summary>
        /// Synchronize a specific property from parent element
        /// </summary>
        public virtual void SynchronizeProperty(CardElementData parent, string propertyName)
        {
            // Only BlockType and IsReferencePip are copied here, and any other name is silently
            // ignored. Derived classes must handle the other names they list for syncing.
            switch (propertyName)
            {
                case "BlockType":
                    BlockType = parent.BlockType;
                    break;
                case "IsReferencePip":
                    IsReferencePip = parent.IsReferencePip;
                    break;
            }
        }

        /// <summary>
        /// Find all child elements that belong to this parent element
        /// </summary>
        public static List<CardElementData> FindChildElements(CardElementData parent, IEnumerable<CardElementData> allElements)
        {
            if (parent == null || allElements == null)
                return new List<CardElementData>();
                
            // Only direct children are returned, never grandchildren.
            return allElements.Where(element => element.ParentElementId == parent.ElementId).ToList();
        }

        /// <summary>
        /// Synchronize all child elements of this parent element
        /// </summary>
        public void SynchronizeAllChildren(IEnumerable<CardElementData> allElements)
        {
            var children = FindChildElements(this, allElements);
            foreach (var child in children)
            {
                child.SynchronizeFromParent(this);
            }
        }

        /// <summary>
        /// Convert this element from child to independent element
        /// </summary>
        public void ConvertToIndependent()
        {
            if (!IsChild) return;

            ParentElementId = "";
            // Overrides mean nothing without a parent, so they are dropped together with the link.
            OverriddenProperties.Clear(); // No more parent to sync with
        }

        /// <summary>
        /// Find all child elements whose parent no longer exists in the collection
        /// </summary>
        public static List<CardElementData> FindOrphanedChildren(IEnumerable<CardElementData> allElements)
        {
            if (allElements == null) return new List<CardElementData>();
            
            // The input is materialised once, so it is enumerated a single time and both the id
            // set and the filter see the same elements.
            var elementList = allElements.ToList();
            var parentIds = new HashSet<string>(elementList.Select(e => e.ElementId));
            
            // A child counts as orphaned when no element in this same collection has its
            // ParentElementId. A parent held elsewhere does not count.
            return elementList.Where(element => 
                element.IsChild && !parentIds.Contains(element.ParentElementId)
            ).ToList();
        }

        /// <summary>
        /// Convert all orphaned child elements to independent elements
        /// This should be called when loading a design to handle cases where parent was deleted
        /// </summary>
        public static int CleanupOrphanedChildren(IEnumerable<CardElementData> allElements)
        {
            // The orphan list is built before any child changes, so detaching one cannot alter
            // which others are found. A null collection returns 0.
            var orphanedChildren = FindOrphanedChildren(allElements);
            foreach (var child in orphanedChildren)
            {
                child.ConvertToIndependent();
            }
            return orphanedChildren.Count;
        }

        /// <summary>
        /// Check if a property change should be blocked (property is synchronized)
        /// </summary>
        public bool CanModifyProperty(string propertyName)
        {
            // Overrides are not consulted here. For a child, every synchronized property is
            // blocked, even one listed in OverriddenProperties.
            if (!IsChild) return true; // Parent elements can always modify

            var syncProperties = GetSynchronizedProperties();
            return !syncProperties.Contains(propertyName); // Can modify if not synchronized
        }

        /// <summary>
        /// Check if BlockType can be changed
        /// </summary>
        public bool CanChangeBlockType()
        {
            return !IsChild; // Child elements cannot change BlockType
        }

        /// <summary>
        /// Called after resize operations to update calculated properties
        /// Override in derived classes to implement type-specific updates
        /// </summary>
        public virtual void OnAfterResize()
        {
        }

        /// <summary>
        /// Called immediately after JSON deserialization to perform post-load initialization.
        /// Override in derived classes to populate non-serialized data.
        /// </summary>
        public virtual void OnAfterDeserialization()
        {
        }

        /// <summary>
        /// Try to set a property on this element by name. Base implementation handles all
        /// shared properties; derived classes override, call base first, then add their own.
        /// Returns true if the property was recognized and set.
        /// </summary>
        public virtual bool TrySetProperty(string propertyName, string valueJson, JsonSerializerSettings jsonSettings)
        {
            // valueJson must be JSON text: "true" for a bool, "2.5" for a float, and quoted
            // strings such as "\"Front\"". Malformed text throws from JsonConvert rather than
            // returning false. Names not listed, such as PositionX or Width, return false.
            switch (propertyName)
            {
                case "HasCustomFillColor":
                    this.HasCustomFillColor = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                    return true;
                case "CustomFillColor":
                    this.CustomFillColor = JsonConvert.DeserializeObject<BlockColor>(valueJson, jsonSettings);
                    return true;
                case "IsNoColorFill":
                    this.IsNoColorFill = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                    return true;
                case "HasCustomStroke":
                    this.HasCustomStroke = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                    return true;
                case "CustomStroke":
                    this.CustomStroke = JsonConvert.DeserializeObject<StrokeData>(valueJson, jsonSettings);
                    return true;
                case "IsNoColorStroke":
                    this.IsNoColorStroke = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                    return true;
                case "ExtraStrokes":
                    // A JSON null yields an empty list, never a null list.
                    this.ExtraStrokes = JsonConvert.DeserializeObject<List<StrokeData>>(valueJson, jsonSettings) ?? new List<StrokeData>();
                    return true;
                case "ElementName":
                    // A JSON null becomes an empty name.
                    this.ElementName = JsonConvert.DeserializeObject<string>(valueJson, jsonSettings) ?? "";
                    return true;
                case "IsVisible":
                    this.IsVisible = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                    return true;
                case "CastsShadow":
                    this.CastsShadow = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                    return true;
                case "ReceivesShadow":
                    this.ReceivesShadow = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                    return true;
                case "IsReferencePip":
                    this.IsReferencePip = JsonConvert.DeserializeObject<bool>(valueJson, jsonSettings);
                    return true;
                case "CornerRadiusMm":
                    this.CornerRadiusMm = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings);
                    return true;
                case "CornerStyle":
                    this.CornerStyle = JsonConvert.DeserializeObject<CornerStyle>(valueJson, jsonSettings);
                    return true;
                case "CustomShape":
                    this.CustomShape = JsonConvert.DeserializeObject<ShapeData>(valueJson, jsonSettings);
                    return true;
                case "HighlightFillColor":
                    this.HighlightFillColor = JsonConvert.DeserializeObject<string>(valueJson, jsonSettings) ?? "";
                    return true;
                case "HighlightStrokeColor":
                    this.HighlightStrokeColor = JsonConvert.DeserializeObject<string>(valueJson, jsonSettings) ?? "";
                    return true;
                case "HighlightStrokeWidthMm":
                    this.HighlightStrokeWidthMm = JsonConvert.DeserializeObject<float>(valueJson, jsonSettings);
                    return true;
                case "HighlightStrokes":
                    this.HighlightStrokes = JsonConvert.DeserializeObject<List<StrokeData>>(valueJson, jsonSettings) ?? new List<StrokeData>();
                    return true;
                case "ZSeparationAboveMm":
                    // A JSON null clears the value back to unset.
                    this.ZSeparationAboveMm = JsonConvert.DeserializeObject<float?>(valueJson, jsonSettings);
                    return true;
                case "ZSeparationBelowMm":
                    this.ZSeparationBelowMm = JsonConvert.DeserializeObject<float?>(valueJson, jsonSettings);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Walks every BlockColor in this element that may hold a <see cref="BlockColor.TextureGuid"/>
        /// reference, calling <see cref="BlockColor.UpdateReferencesForDuplication"/> in place.
        /// </summary>
        /// <returns>True if any color changed.</returns>
        public virtual bool UpdateReferencesForDuplication(
            System.Collections.Generic.IDictionary<string, string> guidTranslations,
            string sourceCatalogUid,
            string targetCatalogUid)
        {
            // Each color is updated through a local and stored back only when the call reports a
            // change.
            bool changed = false;

            // CustomFillColor
            var fill = this.CustomFillColor;
            // The fill color is always passed through. The stroke colors below are skipped when
            // their TextureGuid is empty.
            if (fill.UpdateReferencesForDuplication(guidTranslations, sourceCatalogUid, targetCatalogUid))
            {
                this.CustomFillColor = fill;
                changed = true;
            }

            // CustomStroke.color
            if (!string.IsNullOrEmpty(this.CustomStroke.color.TextureGuid))
            {
                var stroke = this.CustomStroke;
                if (stroke.color.UpdateReferencesForDuplication(guidTranslations, sourceCatalogUid, targetCatalogUid))
                {
                    this.CustomStroke = stroke;
                    changed = true;
                }
            }

            // ExtraStrokes[i].color
            for (int i = 0; i < this.ExtraStrokes.Count; i++)
            {
                // Entries without a TextureGuid are left untouched.
                if (string.IsNullOrEmpty(this.ExtraStrokes[i].color.TextureGuid)) continue;
                var sd = this.ExtraStrokes[i];
                if (sd.color.UpdateReferencesForDuplication(guidTranslations, sourceCatalogUid, targetCatalogUid))
                {
                    // The entry is written back by index so the list holds the updated value.
                    this.ExtraStrokes[i] = sd;
                    changed = true;
                }
            }

            return changed;
        }
    }

    /// <summary>
    /// Data structure for storing quadrant clone settings per seat
    /// </summary>
    [System.Serializable]
    public class QuadrantCloneSettings
    {
        /// <summary>
        /// Quadrant clones stay off until enabled.
        /// </summary>
        public bool Enabled = false;
        public float Rotation = 0.0f;
        public float RotationOffset = 0.0f;
        public bool MirrorHorizontal = false;
        public bool MirrorVertical = false;
        /// <summary>
        /// The default of 1.0 keeps the clone at the element's own size.
        /// </summary>
        public float Scale = 1.0f; // Scale multiplier for this clone
        public LengthValue PositionOffsetX = LengthValue.FromMillimeters(0f);

        public LengthValue PositionOffsetY = LengthValue.FromMillimeters(0f);
    }
}
