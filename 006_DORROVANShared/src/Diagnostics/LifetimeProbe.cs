namespace DORROVAN.Shared.Diagnostics
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// Diagnostics-only retention probe: tracks chosen object kinds weakly and, on demand, builds a
    /// root-to-instance retainer path for any instance the census reports still alive.
    /// <para>
    /// The retainer path names each strong edge from an app-owned static field (<c>Type.field</c>) or an
    /// individually registered root (<c>AddRoot</c>) onward, through instance fields, delegate targets and
    /// array indices, down to the tracked instance.
    /// </para>
    /// <para>
    /// <c>Track</c> and <c>AddRoot</c> are no-ops while <see cref="PerfDiag.Enabled"/> is false.
    /// </para>
    /// </summary>
    public static class LifetimeProbe
    {
        /// <summary>
        /// DeclaredOnly means each type's own statics only; inherited statics are reached when
        /// their declaring type is scanned in turn.
        /// </summary>
        private const BindingFlags StaticFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly;
        /// <summary>
        /// DeclaredOnly with the base-type walk in Children yields each level's private fields
        /// once, labelled with the declaring type.
        /// </summary>
        private const BindingFlags InstanceFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;

        private static readonly object s_gate = new object();
        /// <summary>
        /// Weak references only, so tracking never keeps an instance alive; dead entries are pruned
        /// by Census.
        /// </summary>
        private static readonly List<Entry> s_entries = new List<Entry>();
        /// <summary>
        /// Totals count every registration and are never decremented by pruning, so Tracked minus
        /// Alive gives the collected count.
        /// </summary>
        private static readonly Dictionary<string, int> s_trackedTotals = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Roots are held strongly until the process ends; Reset does not clear them.
        /// </summary>
        private static readonly List<(string Name, object Root)> s_extraRoots = new List<(string Name, object Root)>();

        /// <summary>Registers <paramref name="instance"/> under <paramref name="kind"/>. No-op when diagnostics are off. Call from the constructor.</summary>
        public static void Track(object instance, string kind)
        {
            // Null instances are ignored so they are neither counted nor left as dead entries.
            if (!PerfDiag.Enabled || instance == null)
            {
                return;
            }

            lock (s_gate)
            {
                s_entries.Add(new Entry(kind, new WeakReference(instance)));
                // A missing kind yields 0, so the first registration stores 1.
                s_trackedTotals.TryGetValue(kind, out int total);
                s_trackedTotals[kind] = total + 1;
            }
        }

        /// <summary>
        /// Current tracked-vs-alive count per kind. Pass <paramref name="collect"/> to force a full blocking
        /// collection first so the alive counts reflect true liveness (leaks are sticky, so this only moves
        /// counts down, never up).
        /// </summary>
        public static List<LifetimeKindReport> Census(bool collect)
        {
            if (collect && PerfDiag.Enabled)
            {
                // Only forced when diagnostics are on, so a disabled host never pays for a
                // blocking collection.
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true);
            }

            lock (s_gate)
            {
                var alive = new Dictionary<string, int>(StringComparer.Ordinal);
                // Pruning and counting happen in one pass; entries whose target has been collected
                // leave the list for good.
                s_entries.RemoveAll(delegate(Entry e)
                {
                    if (!e.Reference.IsAlive)
                    {
                        return true;
                    }

                    alive.TryGetValue(e.Kind, out int n);
                    alive[e.Kind] = n + 1;
                    return false;
                });

                var result = new List<LifetimeKindReport>(s_trackedTotals.Count);
                foreach (var kvp in s_trackedTotals)
                {
                    // Kinds with no surviving instance still report, with Alive left at 0.
                    alive.TryGetValue(kvp.Key, out int a);
                    result.Add(new LifetimeKindReport { Kind = kvp.Key, Tracked = kvp.Value, Alive = a });
                }

                // Ordinal sort gives a stable, culture-independent order, so reports from separate
                // runs can be compared line by line.
                result.Sort(delegate(LifetimeKindReport x, LifetimeKindReport y) { return string.CompareOrdinal(x.Kind, y.Kind); });
                return result;
            }
        }

        /// <summary>Clears all tracked entries and totals.</summary>
        public static void Reset()
        {
            lock (s_gate)
            {
                s_entries.Clear();
                s_trackedTotals.Clear();
            }
        }

        /// <summary>
        /// Registers a strong external root for the retainer BFS — typically a per-test graph
        /// (<c>AddRoot(graph, "workspace")</c>).
        /// </summary>
        public static void AddRoot(object root, string name)
        {
            if (!PerfDiag.Enabled || root == null)
            {
                return;
            }

            lock (s_gate)
            {
                s_extraRoots.Add((name, root));
            }
        }

        /// <summary>
        /// For every tracked <paramref name="kind"/> still alive, a shortest-ish strong-edge path from some
        /// root to it. At most <paramref name="maxPaths"/> paths are found; remaining instances of the kind
        /// are summarised on one trailing path flagged <see cref="RetainerPath.Truncated"/>.
        /// </summary>
        public static List<RetainerPath> FindRetainers(string kind, int maxPaths = 3, int maxNodes = 1500000, int maxDepth = 64)
        {
            // Targets are gathered under the lock, but the graph walk below runs outside it, so
            // Track can continue meanwhile.
            List<RetainerPath> results = new List<RetainerPath>();
            List<object> targets = new List<object>();
            lock (s_gate)
            {
                foreach (Entry e in s_entries)
                {
                    if (e.Kind == kind)
                    {
                        // Reading Target makes a strong local reference, keeping each target alive
                        // for the rest of the search.
                        object t = e.Reference.Target;
                        if (t != null)
                        {
                            targets.Add(t);
                        }
                    }
                }
            }

            if (targets.Count == 0)
            {
                // Empty result when nothing of this kind is alive or it was never tracked; no
                // summary entry is added.
                return results;
            }

            // Reference equality is required: a type overriding Equals or GetHashCode must not
            // merge distinct objects or throw during the walk.
            HashSet<object> remaining = new HashSet<object>(targets, ReferenceEqualityComparer.Instance);
            Dictionary<object, (object Parent, string Via)> parent = new Dictionary<object, (object, string)>(ReferenceEqualityComparer.Instance);
            Dictionary<object, int> depth = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
            Queue<object> queue = new Queue<object>();

            // Root scan: every static field of every loaded app assembly.
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!IsAppAssembly(asm.GetName().Name ?? string.Empty))
                {
                    continue;
                }

                Type[] types;
                try
                {
                    types = asm.GetTypes();
                }
                catch (ReflectionTypeLoadException rtle)
                {
                    // Partial load: keep the types that did resolve instead of dropping the whole
                    // assembly.
                    types = rtle.Types.Where(delegate(Type t) { return t != null; }).ToArray();
                }
                catch
                {
                    continue; // skip an assembly whose types cannot be loaded
                }

                foreach (Type type in types)
                {
                    try
                    {
                        // Open generic definitions have no static storage to read; closed
                        // instantiations are listed separately when loaded.
                        if (type.IsGenericTypeDefinition)
                        {
                            continue;
                        }

                        foreach (FieldInfo field in type.GetFields(StaticFlags))
                        {
                            // Constants have no storage and pointer fields cannot be boxed as
                            // references.
                            if (field.IsLiteral || field.FieldType.IsPointer)
                            {
                                continue;
                            }

                            object value;
                            try
                            {
                                // Reading a static field may run the type initializer, which can
                                // throw; such fields are skipped.
                                value = field.GetValue(null);
                            }
                            catch
                            {
                                continue;
                            }

                            Visit(value, null, "static " + type.Name + "." + field.Name, ref depth, ref parent, ref queue);
                        }
                    }
                    catch
                    {
                        // GetFields on a type with an unresolvable base/interface can throw; skip that type.
                    }
                }
            }

            // Extra roots are visited after every static, so a path through a static field is
            // preferred at equal depth.
            lock (s_gate)
            {
                foreach ((string Name, object Root) root in s_extraRoots)
                {
                    Visit(root.Root, null, "root " + root.Name, ref depth, ref parent, ref queue);
                }
            }

            int visited = 0;
            // Breadth-first order makes the first path found to each target as short as possible
            // given the node and depth caps.
            while (queue.Count > 0 && visited < maxNodes && results.Count < maxPaths)
            {
                object current = queue.Dequeue();
                visited++;

                // A target ends its branch: its own children are not expanded, so a path never
                // runs through one target into another.
                if (remaining.Contains(current))
                {
                    results.Add(new RetainerPath { Kind = kind, Hops = Unwind(current, parent), Truncated = false });
                    remaining.Remove(current);
                    continue;
                }

                // Nodes at maxDepth are still checked as targets but not expanded; with the
                // default of 64 a path has at most 65 hops.
                if (depth[current] >= maxDepth)
                {
                    continue;
                }

                foreach ((object Child, string Via) edge in Children(current))
                {
                    Visit(edge.Child, current, edge.Via, ref depth, ref parent, ref queue);
                }
            }

            // Unreached targets may be genuinely unrooted here, or cut off by maxNodes, maxDepth,
            // maxPaths or the array cap.
            if (remaining.Count > 0)
            {
                results.Add(new RetainerPath
                {
                    Kind = kind,
                    Hops = new List<string> { remaining.Count + " alive instance(s) not reached within " + visited + " objects / depth " + maxDepth },
                    Truncated = true,
                });
            }

            return results;
        }

        private static bool IsAppAssembly(string name)
        {
            // Only these assembly name prefixes are scanned for static roots; statics in framework
            // assemblies are never roots.
            return name.StartsWith("DORROVAN", StringComparison.Ordinal)
                || name.StartsWith("lanrovel", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("GameEngine", StringComparison.Ordinal)
                || name.StartsWith("RuleEngine", StringComparison.Ordinal);
        }

        private static bool IsLeaf(object o)
        {
            Type t = o.GetType();
            // Leaves are never entered into the parent map, so they can never appear as a hop.
            return t.IsPrimitive || t.IsEnum || o is string || o is WeakReference || o is MemberInfo || o is Type || o is Assembly;
        }

        private static void Visit(object o, object from, string via, ref Dictionary<object, int> depth, ref Dictionary<object, (object Parent, string Via)> parent, ref Queue<object> queue)
        {
            // First visit wins: the recorded parent keeps the breadth-first shortest edge, and the
            // check also keeps cycles from looping.
            if (o == null || parent.ContainsKey(o))
            {
                return;
            }

            if (IsLeaf(o))
            {
                return; // strings/primitives/types can't be an interesting strong holder
            }

            parent[o] = (from, via);
            // Roots sit at depth 0; a child is one deeper than the node that reached it, which is
            // always already recorded.
            depth[o] = from == null ? 0 : depth[from] + 1;
            queue.Enqueue(o);
        }

        /// <summary>Strong children of <paramref name="o"/> with the edge name; arrays are capped to keep pathological containers bounded.</summary>
        private static IEnumerable<(object Child, string Via)> Children(object o)
        {
            Type t = o.GetType();

            if (o is Array arr)
            {
                Type elementType = t.GetElementType();
                // Arrays of primitives or enums hold no references, so their elements are not
                // enumerated at all.
                if (elementType != null && (elementType.IsPrimitive || elementType.IsEnum))
                {
                    yield break; // byte[]/int[] hold no instance references
                }

                if (elementType == typeof(string))
                {
                    yield break;
                }

                int i = 0;
                foreach (object element in arr)
                {
                    if (element != null && !IsLeaf(element))
                    {
                        yield return (element, "[" + i + "]");
                    }

                    // Only the first 4096 elements are examined; later elements of larger arrays
                    // are never offered as children.
                    if (++i > 4096)
                    {
                        break; // bound a pathological degenerate array
                    }
                }

                yield break;
            }

            // Delegates are handled only through their targets; their private fields are not
            // walked.
            if (o is Delegate d)
            {
                if (d.Target != null)
                {
                    yield return (d.Target, t.Name + ".Target");
                }

                Delegate[] list;
                try
                {
                    list = d.GetInvocationList();
                }
                catch
                {
                    yield break;
                }

                // A single-cast delegate's target was already yielded above; only multicast lists
                // add more edges.
                if (list.Length > 1)
                {
                    foreach (Delegate sub in list)
                    {
                        if (sub.Target != null)
                        {
                            yield return (sub.Target, t.Name + "[].Target(" + sub.Method.Name + ")");
                        }
                    }
                }

                yield break;
            }

            // Walk up to but excluding object so private fields of every base class are included.
            for (Type current = t; current != null && current != typeof(object); current = current.BaseType)
            {
                FieldInfo[] fields;
                try
                {
                    fields = current.GetFields(InstanceFlags);
                }
                catch
                {
                    // A base level whose fields cannot be read stops the walk, and its higher
                    // bases are skipped too.
                    break;
                }

                foreach (FieldInfo field in fields)
                {
                    // Declared-type filter; fields typed as object or an interface are still read
                    // and checked with IsLeaf.
                    if (field.FieldType.IsPrimitive || field.FieldType.IsEnum || field.FieldType == typeof(string) || field.FieldType.IsPointer)
                    {
                        continue;
                    }

                    object value;
                    try
                    {
                        value = field.GetValue(o);
                    }
                    catch
                    {
                        continue; // inaccessible field
                    }

                    if (value != null && !IsLeaf(value))
                    {
                        yield return (value, current.Name + "." + field.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Edge labels along the path, root first and target last. Each label names the edge followed by
        /// the type of the object it reaches.
        /// </summary>
        private static List<string> Unwind(object target, Dictionary<object, (object Parent, string Via)> parent)
        {
            List<string> hops = new List<string>();
            object current = target;
            // Roots were stored with a null parent, so the walk stops after adding the root's own
            // hop.
            while (current != null && parent.TryGetValue(current, out (object Parent, string Via) edge))
            {
                // Each hop reads as "edge → type reached", e.g. "root workspace → Graph" then
                // "Graph._nodes → List`1".
                hops.Add(edge.Via + " → " + current.GetType().Name);
                current = edge.Parent;
            }

            hops.Reverse();
            return hops;
        }

        private sealed class Entry
        {
            public Entry(string kind, WeakReference reference)
            {
                this.Kind = kind;
                this.Reference = reference;
            }

            public string Kind { get; }

            public WeakReference Reference { get; }
        }
    }

    public sealed class RetainerPath
    {
        /// <summary>Tracked kind the path retains, e.g. "FrozenHull".</summary>
        public string Kind { get; set; } = string.Empty;

        /// <summary>
        /// Edge labels from the retaining root to the retained instance of <see cref="Kind"/>.
        /// <see cref="Truncated"/> paths carry a single summary hop instead.
        /// </summary>
        public List<string> Hops { get; set; } = new List<string>();

        /// <summary>True when this entry is the "N not reached" summary rather than a real path.</summary>
        public bool Truncated { get; set; }
    }

    public sealed class LifetimeKindReport
    {
        /// <summary>Total instances registered under <see cref="Kind"/> this run.</summary>
        public int Tracked { get; set; }

        /// <summary>Instances still alive at the time of the last census.</summary>
        public int Alive { get; set; }

        public string Kind { get; set; } = string.Empty;
    }
}
