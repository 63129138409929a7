/*
 * Defines the spreadsheet's display enums and the per-deck settings object for view, row size,
 * data mode and side filter, along with its column and keyword-binding lists. A column is found
 * either by attribute name or by binding id. Each get-or-create helper appends a new column whose
 * display order is the list's current count, so display order follows creation order. Bindings are
 * found by id with a linear scan and created the first time they are requested.
 */
using System;

using System.Collections.Generic;


using DORROVAN.Shared.Data;



namespace DORROVAN.Shared.Models {
public enum SpreadsheetDataMode

{

    PerCard,

    DeckTotal,

    Percentage,

}



public enum SpreadsheetSideFilter

{

    Name,

    Text,

}



public enum SpreadsheetViewMode

{

    Navigation,



    Summary,



    Percentage,

}



public enum SpreadsheetSizeMode

{

    Mini,

    Normal,

}

public class SpreadsheetColumnConfig

{

    public string AttributeName;

    public string BindingId;        // links this column to a specific KeywordBinding
    public int DisplayOrder;

    public bool IsFrozen;

    public float WidthPixels = 100f;

    public bool IsVisible = true;



}



/// <summary>Holds all per-deck spreadsheet display preferences.</summary>

public class SpreadsheetConfig

{

    public SpreadsheetViewMode ActiveView;

    public SpreadsheetSizeMode RowSize;

    public SpreadsheetDataMode DataMode;

    public bool ShowLabels;

    public bool ReplaceOnRegenerate;

    public bool ShowQuantityColumn;

    public SpreadsheetSideFilter SideFilter;

    public List<SpreadsheetColumnConfig> Columns = new();

    public List<KeywordBinding> KeywordBindings = new();

    public List<string> ColumnOrder = new();



    public KeywordBinding GetBinding(string bindingId)

    {

        // A null or empty id, or a null list, yields null rather than throwing; null entries are
        // skipped during the scan.
        if (string.IsNullOrEmpty(bindingId) || KeywordBindings == null) return null;

        for (int i = 0; i < KeywordBindings.Count; i++)

        {

            if (KeywordBindings[i] != null && KeywordBindings[i].BindingId == bindingId) return KeywordBindings[i];

        }

        return null;

    }



    public KeywordBinding GetOrCreateBinding(string bindingId, string keywordId)

    {

        // When the id already exists, that binding is returned and keywordId is ignored. A null or
        // empty bindingId still adds a new binding, because GetBinding returns null for it.
        var existing = GetBinding(bindingId);

        if (existing != null) return existing;

        var created = new KeywordBinding(bindingId, keywordId);

        KeywordBindings.Add(created);

        return created;

    }



    /// <summary>Returns the existing column for this attribute name, or creates a new one with sensible defaults.</summary>
    public SpreadsheetColumnConfig GetOrCreateColumn(string attributeName)
    {
        // An empty name returns null, so no column keyed by an empty name is ever added.
        if (string.IsNullOrEmpty(attributeName)) return null;
        // Find returns the first match, so with duplicate names the earliest column wins.
        var existing = Columns.Find(c => c.AttributeName == attributeName);
        if (existing == null)
        {
            // DisplayOrder takes the current count: with three columns present, the new one gets 3
            // and sorts last.
            existing = new SpreadsheetColumnConfig
            {
                AttributeName = attributeName,
                DisplayOrder = Columns.Count,
                WidthPixels = 100f,
                IsVisible = true,
            };
            Columns.Add(existing);
        }
        return existing;
    }

    /// <summary>Returns the existing column for this KeywordBinding id, or creates a new one linked to it.</summary>
    public SpreadsheetColumnConfig GetOrCreateColumnByBinding(string bindingId, string displayName = null)
    {
        if (string.IsNullOrEmpty(bindingId)) return null;
        // Matching uses BindingId alone; columns created by name have a null BindingId and never
        // match here.
        var existing = Columns.Find(c => c.BindingId == bindingId);
        if (existing == null)
        {
            // A null displayName is stored as an empty AttributeName.
            existing = new SpreadsheetColumnConfig
            {
                BindingId = bindingId,
                AttributeName = displayName ?? "",
                DisplayOrder = Columns.Count,
                WidthPixels = 100f,
                IsVisible = true,
            };
            Columns.Add(existing);
        }
        return existing;
    }

    /// <summary>Ensures a column exists for each provided attribute name, appending new ones at the end.</summary>
    public void EnsureColumnsForAttributes(List<string> attributeNames)
    {
        if (attributeNames == null) return;
        foreach (var name in attributeNames)
        {
            // Existing names keep their order and width, and null or empty names are skipped by
            // GetOrCreateColumn.
            GetOrCreateColumn(name);
        }
    }

}
}
