using System;
using System.Collections.Generic;

namespace DORROVAN.Shared.Models
{
    // Types of nodes in the formula tree
    public enum FormulaNodeType
    {
        Attribute = 0,
        Group = 1
    }

    // Operators for the inner product (represented as brackets).
    // Inner product = Hadamard product (element-wise, NOT matrix multiplication).
    public enum FormulaOperator
    {
        Outer = 0,   // Outer product - pairs every term in left with every term in right
        Inner = 1    // ( ) brackets - element-wise product of siblings
    }

    // Represents a node in the formula tree
    // Used to track what operations are defined where
    public class FormulaNode
    {
        public FormulaNodeType Type;
        public FormulaOperator Operator;
        public string AttributeName = "";
        public string BindingId = "";
        public int Count;
        public List<FormulaNode> Children = new List<FormulaNode>();

        // Extract all column names used in this formula (ordered by occurrence)
        public static List<string> ExtractColumnNames(FormulaNode node)
        {
            List<string> result = new List<string>();
            if (node == null) return result;

            CollectAttributes(node, result);
            return result;
        }

        // Extract column pairs (bindingId, columnName) used in this formula
        public static List<(string bindingId, string columnName)> ExtractColumns(FormulaNode node)
        {
            var result = new List<(string bindingId, string columnName)>();
            if (node == null) return result;

            CollectColumnPairs(node, result);
            return result;
        }

        private static void CollectColumnPairs(FormulaNode node, List<(string, string)> result)
        {
            // Attributes with an empty name are skipped, so the result can be shorter than the
            // number of attribute nodes.
            if (node.Type == FormulaNodeType.Attribute)
            {
                if (!string.IsNullOrEmpty(node.AttributeName))
                    result.Add((node.BindingId ?? "", node.AttributeName));
            }
            else if (node.Children != null)
            {
                foreach (var child in node.Children)
                    CollectColumnPairs(child, result);
            }
        }

        private static void CollectAttributes(FormulaNode node, List<string> result)
        {
            if (node.Type == FormulaNodeType.Attribute)
            {
                // Names are deduplicated and keep the position of their first occurrence. The pair
                // list below keeps duplicates and turns a null BindingId into an empty string.
                if (!string.IsNullOrEmpty(node.AttributeName) && !result.Contains(node.AttributeName))
                    result.Add(node.AttributeName);
            }
            else if (node.Children != null)
            {
                foreach (var child in node.Children)
                    CollectAttributes(child, result);
            }
        }

        // Calculate expected row count for this node and its descendants
        // getValueCount: function that returns actual loaded value count for attribute, or -1 if not loaded
        public int CalculateRowCount(Func<string, int> getValueCount)
        {
            if (Type == FormulaNodeType.Attribute)
            {
                // Use actual loaded values if available, otherwise fall back to Count
                int actualCount = getValueCount != null ? getValueCount(AttributeName) : -1;
                if (actualCount < 0) actualCount = Count;
                return Math.Max(actualCount, 1);
            }

            if (Children == null || Children.Count == 0)
                return 1;

            // With A yielding 3 rows and B yielding 4, Outer gives 3 * 4 = 12 rows and Inner gives
            // max(3, 4) = 4 rows. An empty group counts as 1, which is neutral for both.
            if (Operator == FormulaOperator.Outer)
            {
                // Outer product: multiply counts
                int product = 1;
                foreach (var child in Children)
                    product *= child.CalculateRowCount(getValueCount);
                return product;
            }
            else
            {
                // Inner product: max counts (broadcast)
                int max = 1;
                foreach (var child in Children)
                    max = Math.Max(max, child.CalculateRowCount(getValueCount));
                return max;
            }
        }

        // Create a deep copy of this node and its children
        public FormulaNode Clone()
        {
            var clone = new FormulaNode
            {
                Type = this.Type,
                Operator = this.Operator,
                AttributeName = this.AttributeName,
                BindingId = this.BindingId,
                Count = this.Count,
                Children = new List<FormulaNode>()
            };

            if (this.Children != null)
            {
                foreach (var child in this.Children)
                {
                    clone.Children.Add(child.Clone());
                }
            }

            return clone;
        }

        // Create a group node with the given operator and children
        public static FormulaNode CreateGroup(FormulaOperator op, List<FormulaNode> children)
        {
            return new FormulaNode
            {
                Type = FormulaNodeType.Group,
                Operator = op,
                Children = children ?? new List<FormulaNode>()
            };
        }

        // Check if this formula contains an outer product anywhere
        public bool ContainsOuterProduct()
        {
            if (Type == FormulaNodeType.Group && Operator == FormulaOperator.Outer)
                return true;

            if (Children != null)
            {
                foreach (var child in Children)
                {
                    if (child.ContainsOuterProduct())
                        return true;
                }
            }

            return false;
        }

        // Get the row count of the left side of the outer product in a formula.
        // Returns -1 if no outer product exists.
        public static int GetOuterProductLeftCount(FormulaNode node)
        {
            FormulaNode outerNode = FindOuterNode(node);
            if (outerNode == null || outerNode.Children == null || outerNode.Children.Count < 2)
                return -1;

            // Left side is children[0]
            var leftAttrs = new List<FormulaNode>();
            CollectAttributeNodes(outerNode.Children[0], leftAttrs);
            return leftAttrs.Count;
        }

        // Find the outer product node (public access)
        public static FormulaNode FindOuterNodePublic(FormulaNode node)
        {
            return FindOuterNode(node);
        }

        // Find the outer product node in the tree
        private static FormulaNode FindOuterNode(FormulaNode node)
        {
            if (node == null) return null;

            if (node.Type == FormulaNodeType.Group && node.Operator == FormulaOperator.Outer)
                return node;

            if (node.Children != null)
            {
                foreach (var child in node.Children)
                {
                    var found = FindOuterNode(child);
                    if (found != null) return found;
                }
            }

            return null;
        }

        // Collect all attribute nodes from a subtree (ordered)
        public static void CollectAttributeNodes(FormulaNode node, List<FormulaNode> result)
        {
            if (node == null) return;

            if (node.Type == FormulaNodeType.Attribute)
            {
                result.Add(node);
            }
            else if (node.Children != null)
            {
                foreach (var child in node.Children)
                    CollectAttributeNodes(child, result);
            }
        }

        // Split an inner product into a dyadic outer product.
        // splitAfterIndex tells where to split: 0 means first attr goes to left of the outer.
        public static FormulaNode SplitInnerToOuterAtIndex(FormulaNode formula, int splitAfterIndex)
        {
            // A null formula yields null; every other invalid input returns the caller's own
            // instance uncloned, so callers must not assume they always get a fresh tree.
            if (formula == null) return null;

            // Flatten to inner product node
            var flat = formula.Clone();
            if (flat.Type != FormulaNodeType.Group || flat.Operator != FormulaOperator.Inner)
                flat = CreateGroup(FormulaOperator.Inner, new List<FormulaNode> { flat });

            var allAttrs = new List<FormulaNode>();
            CollectAttributeNodes(flat, allAttrs);

            // The valid range is 0 to attribute count minus 2, so both sides always get at least
            // one attribute; a formula with fewer than two attributes can never be split.
            if (splitAfterIndex < 0 || splitAfterIndex >= allAttrs.Count - 1)
                return formula; // Can't split there

            // Left: attrs[0..splitAfterIndex], Right: attrs[splitAfterIndex+1..end]
            var leftAttrs = new List<FormulaNode>();
            for (int i = 0; i <= splitAfterIndex; i++)
                leftAttrs.Add(allAttrs[i].Clone());

            var rightAttrs = new List<FormulaNode>();
            for (int i = splitAfterIndex + 1; i < allAttrs.Count; i++)
                rightAttrs.Add(allAttrs[i].Clone());

            // Build: Inner[Outer[Inner[leftAttrs], Inner[rightAttrs]]]
            var leftGroup = CreateGroup(FormulaOperator.Inner, leftAttrs);
            var rightGroup = CreateGroup(FormulaOperator.Inner, rightAttrs);
            var outerNode = CreateGroup(FormulaOperator.Outer, new List<FormulaNode> { leftGroup, rightGroup });
            return CreateGroup(FormulaOperator.Inner, new List<FormulaNode> { outerNode });
        }

        // Split a dyadic outer product into a flat inner product of its leaf attributes.
        // e.g., A(x)NN -> A(NN), NN(x)relu(0) -> NN(relu(0))
        public static FormulaNode RemoveOuterProduct(FormulaNode formula)
        {
            if (formula == null) return null;

            var allAttrs = new List<FormulaNode>();
            CollectAttributeNodes(formula, allAttrs);

            // With no attributes the original instance is returned, not a copy.
            if (allAttrs.Count == 0) return formula;
            // A single attribute comes back bare rather than wrapped in an Inner group, so callers
            // cannot rely on the root being a Group.
            if (allAttrs.Count == 1) return allAttrs[0].Clone();

            var cloned = new List<FormulaNode>();
            foreach (var attr in allAttrs)
                cloned.Add(attr.Clone());

            return CreateGroup(FormulaOperator.Inner, cloned);
        }

        // Create a simple attribute formula
        public static FormulaNode CreateAttribute(string attributeName, string bindingId = null)
        {
            return new FormulaNode
            {
                Type = FormulaNodeType.Attribute,
                AttributeName = attributeName ?? "",
                BindingId = bindingId ?? "",
                Children = new List<FormulaNode>()
            };
        }

        // Calculate the count from children (for inner/outer products)
        public int CalculateCount()
        {
            if (Type == FormulaNodeType.Attribute)
                return Count; // Attributes keep their original count

            if (Children == null || Children.Count == 0)
                return 1;

            if (Operator == FormulaOperator.Outer)
            {
                // Outer product: multiply counts
                int product = 1;
                foreach (var child in Children)
                    product *= child.CalculateCount();
                return product;
            }
            else
            {
                // Inner product: max counts (element-wise broadcast)
                int max = 1;
                foreach (var child in Children)
                    max = Math.Max(max, child.CalculateCount());
                return max;
            }
        }

        // Create a simple formula: Inner[attribute, Inner[]]
        // Count = attribute.Count (for consistency with other components)
        // The empty group is the index space (zone 1)
        public static FormulaNode CreateSimpleFormula(FormulaNode attribute)
        {
            // Create empty group for zone 1
            var emptyGroup = CreateGroup(FormulaOperator.Inner, new List<FormulaNode>());
            // An empty group counts as 1, which leaves the formula count equal to the attribute's
            // count.
            emptyGroup.Count = emptyGroup.CalculateCount(); // Empty group = 1

            // Formula: Inner[attribute, Inner[]]
            var formula = CreateGroup(FormulaOperator.Inner, new List<FormulaNode> { attribute, emptyGroup });

            // Count is just from the attribute (used for backwards compatibility)
            formula.Count = formula.CalculateCount();
            return formula;
        }
        // Add a term with outer product: target ⊗ newAttribute
        // If formula is null, creates a simple formula
        // If formula has an outer product, adds to the first outer group
        public static FormulaNode AddOuterProductTerm(FormulaNode formula, FormulaNode newAttribute)
        {
            if (formula == null)
            {
                // First term: create simple formula
                return CreateSimpleFormula(newAttribute);
            }

            // Clone to avoid modifying original
            var result = formula.Clone();

            // If result is already Inner[...some stuff...], add to an existing Outer or create a new one
            if (result.Type == FormulaNodeType.Group && result.Operator == FormulaOperator.Inner)
            {
                // Look for existing Outer groups to add to
                FormulaNode targetGroup = null;
                if (result.Children != null)
                {
                    foreach (var child in result.Children)
                    {
                        if (child.Type == FormulaNodeType.Group && child.Operator == FormulaOperator.Outer)
                        {
                            targetGroup = child;
                            break;
                        }
                    }
                }

                // Siblings of the existing Outer stay in place; only the Outer gains one more
                // zone.
                if (targetGroup != null)
                {
                    // Add to existing outer group
                    var wrappedNew = CreateGroup(FormulaOperator.Inner, new List<FormulaNode> { newAttribute });
                    // A wrapped single attribute takes that attribute's Count, floored at 1.
                    wrappedNew.Count = wrappedNew.CalculateCount();
                    targetGroup.Children.Add(wrappedNew);
                    // Adding a zone multiplies the Outer count by the new term's count. For
                    // example, 12 becomes 12 * 2 = 24.
                    targetGroup.Count = targetGroup.CalculateCount();
                }
                else
                {
                    // No existing outer groups - create new one
                    // Find the meaningful children (attributes and non-empty groups)
                    var meaningfulChildren = new List<FormulaNode>();
                    if (result.Children != null)
                    {
                        foreach (var child in result.Children)
                        {
                            if (child.Type == FormulaNodeType.Attribute ||
                                (child.Type == FormulaNodeType.Group && child.Children?.Count > 0))
                            {
                                meaningfulChildren.Add(child.Clone());
                            }
                        }
                    }

                    var leftSide = CreateGroup(FormulaOperator.Inner, meaningfulChildren);
                    leftSide.Count = leftSide.CalculateCount();
                    var wrappedNew = CreateGroup(FormulaOperator.Inner, new List<FormulaNode> { newAttribute });
                    wrappedNew.Count = wrappedNew.CalculateCount();
                    var outer = CreateGroup(FormulaOperator.Outer, new List<FormulaNode> { leftSide, wrappedNew });
                    outer.Count = outer.CalculateCount();
                    result = CreateGroup(FormulaOperator.Inner, new List<FormulaNode> { outer });
                }
            }
            else if (result.Type == FormulaNodeType.Group && result.Operator == FormulaOperator.Outer)
            {
                // Outer at top level - append the new attribute wrapped in its own group
                var wrappedNew = CreateGroup(FormulaOperator.Inner, new List<FormulaNode> { newAttribute });
                wrappedNew.Count = wrappedNew.CalculateCount();
                result.Children.Add(wrappedNew);
                result.Count = result.CalculateCount();
            }
            else if (result.Type == FormulaNodeType.Attribute)
            {
                // Attribute at top level - create Outer with the new attribute
                // Inner[Outer[Inner[attr], Inner[newAttr]]]
                var attrGroup = CreateGroup(FormulaOperator.Inner, new List<FormulaNode> { result });
                attrGroup.Count = attrGroup.CalculateCount();
                var wrappedNew = CreateGroup(FormulaOperator.Inner, new List<FormulaNode> { newAttribute });
                wrappedNew.Count = wrappedNew.CalculateCount();
                var outer = CreateGroup(FormulaOperator.Outer, new List<FormulaNode> { attrGroup, wrappedNew });
                outer.Count = outer.CalculateCount();
                result = CreateGroup(FormulaOperator.Inner, new List<FormulaNode> { outer });
            }

            // Recalculate count
            result.Count = result.CalculateCount();
            return result;
        }

        // Insert an attribute into a specific zone of the formula
        // zoneNumber is 1-indexed: zone 1 = first child of the Outer group, zone 2 = second child, etc.
        public static FormulaNode InsertAttributeAtZone(FormulaNode targetFormula, FormulaNode droppedContent, int zoneNumber, bool insertAtStart = false)
        {
            if (targetFormula == null || droppedContent == null) return targetFormula;

            // The edit is made on a copy. A root that is not an Inner group is wrapped first, so
            // the zone lookup below always searches an Inner root's children.
            var result = targetFormula.Clone();
            if (result.Type != FormulaNodeType.Group || result.Operator != FormulaOperator.Inner)
            {
                result = CreateGroup(FormulaOperator.Inner, new List<FormulaNode> { result });
            }

            // Find the Outer group (the zones live inside it)
            FormulaNode outerGroup = null;
            // Only direct children of the root are considered. The zones are the children of the
            // first Outer found there.
            if (result.Children != null)
            {
                foreach (var child in result.Children)
                {
                    if (child.Type == FormulaNodeType.Group && child.Operator == FormulaOperator.Outer)
                    {
                        outerGroup = child;
                        break;
                    }
                }
            }

            // Extract attributes from dropped content
            var droppedAttrs = new List<FormulaNode>();
            if (droppedContent.Type == FormulaNodeType.Attribute)
            {
                droppedAttrs.Add(droppedContent.Clone());
            }
            else if (droppedContent.Type == FormulaNodeType.Group)
            {
                // From an Inner drop, only attributes and Outer groups are kept. Nested Inner
                // groups and their contents are left out.
                if (droppedContent.Operator == FormulaOperator.Inner)
                {
                    foreach (var child in droppedContent.Children!)
                    {
                        if (child.Type == FormulaNodeType.Attribute)
                            droppedAttrs.Add(child.Clone());
                        else if (child.Type == FormulaNodeType.Group && child.Operator == FormulaOperator.Outer)
                            droppedAttrs.Add(child.Clone());
                    }
                }
                else if (droppedContent.Operator == FormulaOperator.Outer)
                {
                    droppedAttrs.Add(droppedContent.Clone());
                }
            }

            // If nothing usable was dropped, the copy is returned unchanged apart from any Inner
            // wrapping.
            if (droppedAttrs.Count == 0) return result;

            // Without an Outer, the zone number plays no part; only insertAtStart decides the
            // position.
            if (outerGroup == null)
            {
                // No Outer — append/prepend attributes to the Inner wrapper directly
                if (result.Children == null) result.Children = new List<FormulaNode>();
                if (insertAtStart)
                    result.Children.InsertRange(0, droppedAttrs);
                else
                    result.Children.AddRange(droppedAttrs);
                result.Count = result.CalculateCount();
                return result;
            }

            // Zone numbers from 1 to totalZones address existing zones. Any larger number goes to
            // the Inner sibling handled below.
            int totalZones = outerGroup.Children?.Count ?? 0;

            if (zoneNumber <= totalZones)
            {
                // Insert into existing zone (inside the Outer)
                var zoneNode = outerGroup.Children[zoneNumber - 1];

                // A bare attribute zone is first wrapped in an Inner group, so that dropped items
                // join it element-wise. They do not become new zones.
                if (zoneNode.Type == FormulaNodeType.Attribute)
                {
                    var wrapped = CreateGroup(FormulaOperator.Inner, new List<FormulaNode> { zoneNode.Clone() });
                    wrapped.Count = wrapped.CalculateCount();
                    outerGroup.Children[zoneNumber - 1] = zoneNode = wrapped;
                }

                // A zone that is itself an Outer group gets nothing inserted, although the counts
                // are still recomputed.
                if (zoneNode.Type == FormulaNodeType.Group && zoneNode.Operator == FormulaOperator.Inner)
                {
                    if (zoneNode.Children == null) zoneNode.Children = new List<FormulaNode>();

                    if (insertAtStart)
                    {
                        // "top" zone → insert at beginning
                        zoneNode.Children.InsertRange(0, droppedAttrs);
                    }
                    else
                    {
                        // "bottom" zone → append at end
                        zoneNode.Children.AddRange(droppedAttrs);
                    }
                    zoneNode.Count = zoneNode.CalculateCount();
                }
            }
            else
            {
                // Beyond existing zones → add to an Inner group beside the Outer
                FormulaNode existingInnerZone = null;
                // The first Inner child beside the Outer is reused, so every drop beyond the last
                // zone lands in the same group. It is always appended there, even when
                // insertAtStart is set.
                foreach (var child in result.Children)
                {
                    if (child.Type == FormulaNodeType.Group && child.Operator == FormulaOperator.Inner && child != outerGroup)
                    {
                        existingInnerZone = child;
                        break;
                    }
                }

                // A new group starts empty with Count 1, then gets the dropped items right away.
                if (existingInnerZone == null)
                {
                    existingInnerZone = CreateGroup(FormulaOperator.Inner, new List<FormulaNode>());
                    existingInnerZone.Count = existingInnerZone.CalculateCount();
                    result.Children.Add(existingInnerZone);
                }

                if (existingInnerZone.Children == null) existingInnerZone.Children = new List<FormulaNode>();
                existingInnerZone.Children.AddRange(droppedAttrs);
                existingInnerZone.Count = existingInnerZone.CalculateCount();
            }

            // Zone counts were refreshed above, but the Outer group's own Count is not updated.
            // Only the root is recomputed, from the children's stored Counts.
            result.Count = result.CalculateCount();
            return result;
        }
    }
}
