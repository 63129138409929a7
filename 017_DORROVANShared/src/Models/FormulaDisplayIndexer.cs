/*
 * Turns a formula tree and per-attribute value counts into display-row indexing using integer
 * arithmetic only. The constructor walks the tree once. An Outer group yields one multiplicative
 * group per child. An Inner group yields its Outer child's groups plus one additive group per
 * other child, or a single group when it has no Outer child. A lone attribute yields one group.
 * Strides and TotalDisplayRows are then fixed, and the lookup methods read only that state; the
 * class itself changes nothing after construction.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;

namespace DORROVAN.Shared.Models;

/// <summary>
/// Analyzes a FormulaNode tree structure and provides a robust, decimal-free, sequential indexing system.
/// Eliminates JavaScript floating-point division precision bugs by computing mixed-radix integers.
/// </summary>
public sealed class IndexerGroupInfo
{
    /// <summary>
    /// Multiplicative groups take their position among the Outer node's children. Additive groups
    /// number their own sequence from 0, so the two kinds can share a value and IsAdditiveTerm
    /// tells them apart.
    /// </summary>
    public int GroupIndex;
    /// <summary>
    /// The largest value count among the group's attributes, or 0 when the group holds none;
    /// sequential rows at or past it are hidden for non-additive groups.
    /// </summary>
    public int GroupDisplayCount;
    /// <summary>
    /// For a multiplicative group, this is the product of the display counts of every later
    /// multiplicative group with a positive count; for an additive group it is 1.
    /// </summary>
    public int Stride;
    public bool IsAdditiveTerm;
    /// <summary>
    /// Keys are compared case-insensitively; an attribute missing from the supplied counts is
    /// stored with count 0.
    /// </summary>
    public Dictionary<string, int> AttributeValueCounts = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class FormulaDisplayIndexer
{
    public int TotalDisplayRows { get; private set; }
    public int MaxGroupDisplayCount { get; private set; }
    
    public IReadOnlyList<IndexerGroupInfo> Groups => _groups;

    private readonly List<IndexerGroupInfo> _groups = new();
    /// <summary>
    /// Each attribute maps to the last group that registered it, so a name repeated in two branches
    /// resolves to the later group.
    /// </summary>
    private readonly Dictionary<string, IndexerGroupInfo> _attributeToGroup = new(StringComparer.OrdinalIgnoreCase);

    public FormulaDisplayIndexer(FormulaNode? formula, IReadOnlyDictionary<string, int>? attributeValueCounts)
    {
        // Either null leaves no groups, so both totals stay 0 and every lookup returns the hidden
        // default result.
        if (formula == null || attributeValueCounts == null)
            return;

        // 1. Analyze tree structure into outer-product groups and inner-sum terms
        AnalyzeFormula(formula, attributeValueCounts);

        // 2. Calculate mixed-radix strides and compute grid totals
        ComputeStridesAndTotals();
    }

    /// <summary>
    /// Calculates sequential logical coordinate index for a given display row and attribute.
    /// Pure integer math avoids all decimal division precision issues.
    /// </summary>
    public CellIndexResult GetSequentialIndex(int rowIndex, string attributeName)
    {
        // This hidden result at value 0 is what unknown attributes and attributes with a zero
        // count receive.
        var result = new CellIndexResult { ValueIndex = 0, IsHidden = true };
        if (!_attributeToGroup.TryGetValue(attributeName, out var group))
            return result;

        if (!group.AttributeValueCounts.TryGetValue(attributeName, out int valCount) || valCount == 0)
            return result;

        result.GroupIndex = group.GroupIndex;
        result.IsAdditiveTerm = group.IsAdditiveTerm;

        // Example: an attribute with 3 values in a group whose display count is 5 gives row 4 →
        // value 1, cycled and visible; row 5 → hidden.
        result.ValueIndex = rowIndex % valCount;
        
        if (group.IsAdditiveTerm)
        {
            result.IsHidden = false;
            // Additive terms repeat their values for every row and are never hidden, only flagged
            // as cycled after the first pass.
            result.IsCycled = rowIndex >= valCount;
        }
        else
        {
            result.IsHidden = rowIndex >= group.GroupDisplayCount;
            result.IsCycled = rowIndex >= valCount && rowIndex < group.GroupDisplayCount;
        }

        return result;
    }

    /// <summary>
    /// Calculates sequential Cartesian intersection row index for rendering Outer Product grids:
    /// groupValue = rowIndex / stride % groupDisplayCount.
    /// </summary>
    public CellIndexResult GetCartesianIndex(int rowIndex, string attributeName)
    {
        var result = new CellIndexResult { ValueIndex = 0, IsHidden = true };
        if (!_attributeToGroup.TryGetValue(attributeName, out var group))
            return result;

        if (!group.AttributeValueCounts.TryGetValue(attributeName, out int valCount) || valCount == 0)
            return result;

        // Both are clamped to at least 1, so a group with zero stride or display count cannot
        // cause a division or modulo by zero.
        int stride = Math.Max(1, group.Stride);
        int groupDisplayCount = Math.Max(1, group.GroupDisplayCount);

        // Integer division floors for non-negative row indices
        int flooredQuotient = rowIndex / stride;
        // Example: groups with counts 3 and 4 have strides 4 and 1; row 7 gives 7/4 % 3 = 1 in the
        // first group and 7/1 % 4 = 3 in the second.
        int groupValue = flooredQuotient % groupDisplayCount;

        result.GroupIndex = group.GroupIndex;
        result.IsAdditiveTerm = group.IsAdditiveTerm;
        // An attribute with fewer values than its group wraps: with a group count of 4, value 3
        // becomes 3 % 2 = 1 for a 2-value attribute.
        result.ValueIndex = groupValue % valCount; // modulo wraps repeated values back to base range
        result.IsHidden = false;
        result.IsCycled = false; // cartesian cells represent true intersections row combinations

        return result;
    }

    /// <summary>
    /// Returns true if the provided attribute is bound to this deck formula.
    /// </summary>
    public bool HasAttribute(string attributeName)
    {
        return _attributeToGroup.ContainsKey(attributeName);
    }

    /// <summary>
    /// Gets indexing metadata grouping info for the requested attribute.
    /// </summary>
    public IndexerGroupInfo? GetGroupForAttribute(string attributeName)
    {
        _attributeToGroup.TryGetValue(attributeName, out var group);
        return group;
    }

    private void AnalyzeFormula(FormulaNode formula, IReadOnlyDictionary<string, int> valueCounts)
    {
        // A node that is neither an Outer group, an Inner group nor an attribute produces no
        // groups at all.
        if (formula.Type == FormulaNodeType.Group && formula.Operator == FormulaOperator.Outer)
        {
            AnalyzeOuterProduct(formula, valueCounts);
        }
        else if (formula.Type == FormulaNodeType.Group && formula.Operator == FormulaOperator.Inner)
        {
            AnalyzeInnerRoot(formula, valueCounts);
        }
        else if (formula.Type == FormulaNodeType.Attribute)
        {
            var group = new IndexerGroupInfo { IsAdditiveTerm = false, GroupIndex = 0 };
            AddAttributeToGroup(group, formula.AttributeName!, valueCounts);
            _groups.Add(group);
            // The display count is computed after the attributes are added, so a group holding no
            // named attributes gets 0.
            group.GroupDisplayCount = group.AttributeValueCounts.Values.DefaultIfEmpty(0).Max();
        }
    }

    private void AnalyzeOuterProduct(FormulaNode outerNode, IReadOnlyDictionary<string, int> valueCounts)
    {
        if (outerNode.Children == null)
            return;

        int idx = 0;
        foreach (var child in outerNode.Children)
        {
            var group = new IndexerGroupInfo { IsAdditiveTerm = false, GroupIndex = idx++ };
            CollectAttributesIntoGroup(group, child, valueCounts);
            _groups.Add(group);
            group.GroupDisplayCount = group.AttributeValueCounts.Values.DefaultIfEmpty(0).Max();
        }
    }

    private void AnalyzeInnerRoot(FormulaNode innerRoot, IReadOnlyDictionary<string, int> valueCounts)
    {
        if (innerRoot.Children == null)
            return;

        // Find outer product child (the main permutations sequence)
        var innerProductChild = innerRoot.Children.FirstOrDefault(c => c.Type == FormulaNodeType.Group && c.Operator == FormulaOperator.Outer);
        
        if (innerProductChild != null)
        {
            AnalyzeOuterProduct(innerProductChild, valueCounts);
            
            // Remaining children are additive cycling terms
            int idx = 0;
            foreach (var child in innerRoot.Children)
            {
                if (child != innerProductChild)
                {
                    // The idx counter advances only for additive children, so these indices start
                    // at 0 regardless of where the Outer child sits.
                    var group = new IndexerGroupInfo { IsAdditiveTerm = true, GroupIndex = idx++ };
                    CollectAttributesIntoGroup(group, child, valueCounts);
                    _groups.Add(group);
                    group.GroupDisplayCount = group.AttributeValueCounts.Values.DefaultIfEmpty(0).Max();
                }
            }
        }
        else
        {
            // Plain inner sum (flat additive terms)
            var group = new IndexerGroupInfo { IsAdditiveTerm = false, GroupIndex = 0 };
            CollectAttributesIntoGroup(group, innerRoot, valueCounts);
            _groups.Add(group);
            group.GroupDisplayCount = group.AttributeValueCounts.Values.DefaultIfEmpty(0).Max();
        }
    }

    private void CollectAttributesIntoGroup(IndexerGroupInfo group, FormulaNode? node, IReadOnlyDictionary<string, int> valueCounts)
    {
        if (node == null)
            return;

        if (node.Type == FormulaNodeType.Attribute)
        {
            AddAttributeToGroup(group, node.AttributeName!, valueCounts);
        }
        else if (node.Type == FormulaNodeType.Group && node.Children != null)
        {
            foreach (var child in node.Children)
            {
                CollectAttributesIntoGroup(group, child, valueCounts);
            }
        }
    }

    private void AddAttributeToGroup(IndexerGroupInfo group, string attrName, IReadOnlyDictionary<string, int> valueCounts)
    {
        if (string.IsNullOrEmpty(attrName))
            return;

        // An attribute with no entry in the counts dictionary is still registered, with count 0,
        // so it resolves later but stays hidden.
        int count = valueCounts.TryGetValue(attrName, out int c) ? c : 0;
        group.AttributeValueCounts[attrName] = count;
        _attributeToGroup[attrName] = group;
    }

    private void ComputeStridesAndTotals()
    {
        var multGroups = _groups.Where(g => !g.IsAdditiveTerm).ToList();
        int totalMult = 1;
        bool hasDisplayValue = false;

        // Iterate from last group to first group to compute mixed-radix strides
        for (int i = multGroups.Count - 1; i >= 0; i--)
        {
            multGroups[i].Stride = totalMult;
            int gdc = multGroups[i].GroupDisplayCount;
            // A group with display count 0 does not multiply the product, so it cannot collapse
            // the total to zero.
            if (gdc > 0)
            {
                hasDisplayValue = true;
                // If the next multiplication would overflow, the product is clamped to
                // int.MaxValue instead.
                if (totalMult <= int.MaxValue / Math.Max(gdc, 1))
                    totalMult *= gdc;
                else
                    totalMult = int.MaxValue;
            }
        }

        foreach (var g in _groups.Where(g => g.IsAdditiveTerm))
        {
            g.Stride = 1;
            if (g.GroupDisplayCount > 0)
                hasDisplayValue = true;
        }

        // This maximum covers multiplicative groups only; additive display counts are not
        // included.
        MaxGroupDisplayCount = multGroups.Count > 0 ? multGroups.Max(g => g.GroupDisplayCount) : 0;
        int maxAdditive = _groups.Where(g => g.IsAdditiveTerm).Select(g => g.GroupDisplayCount).DefaultIfEmpty(0).Max();
        
        // The total is the larger of the product and the longest additive term. With counts 3 and
        // 4 plus an additive term of 5, the total is 12. If no group has a positive count, the
        // total is 0.
        TotalDisplayRows = hasDisplayValue ? Math.Max(totalMult, maxAdditive) : 0;
    }
}
