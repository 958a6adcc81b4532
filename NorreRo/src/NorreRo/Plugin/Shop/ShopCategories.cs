/*
 * Builds views over an in-memory list of category rows linked by parent id: top-level and child
 * lists, an indented picker list, descendant id and slug sets, and a root-to-node path. Most
 * methods first index the rows by id, so IsRoot can treat a zero, self or dangling parent_id as
 * top level. Every walk keeps a visited set or a step cap, so looping parent links end instead of
 * running forever.
 */
using System.Collections.Generic;
using System.Linq;

namespace NorreRo.Plugin.Shop;

// Categories are a tree (parent_id pointing at another category's id; the
// top-level ones hold the sentinel 0 rather than NULL).
// Keep this purely in-memory over an already-fetched list: the admin grid,
// the shop nav and the picker all walk the same tree.
internal static class ShopCategories
{
    // Sort first, Name second, both case-insensitive: the order every caller
    // expects, so build it once rather than repeating the two-level OrderBy at
    // every use.
    private static IOrderedEnumerable<Category> Ordered(IEnumerable<Category> cats)
        => cats.OrderBy(c => c.Sort).ThenBy(c => c.Name, System.StringComparer.OrdinalIgnoreCase);

    // A row is a root if it has no parent - either the 0 sentinel, a parent_id
    // equal to its own id, or a parent_id pointing at something that doesn't
    // exist any more.
    private static bool IsRoot(Category c, IReadOnlyDictionary<long, Category> byId)
        => c.ParentId == 0 || c.ParentId == c.Id || !byId.ContainsKey(c.ParentId);

    /// <summary>
    /// When two rows share an id, the first in list order wins here; methods that scan cats
    /// directly still see the later rows.
    /// </summary>
    private static Dictionary<long, Category> ById(IEnumerable<Category> cats)
        => cats.GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.First());

    /// <summary>Top-level categories, ordered the way every list should show them.</summary>
    public static IReadOnlyList<Category> Roots(IReadOnlyList<Category> cats)
    {
        var byId = ById(cats);
        return Ordered(cats.Where(c => IsRoot(c, byId))).ToList();
    }

    public static IReadOnlyList<Category> Children(IReadOnlyList<Category> cats, long parentId)
    {
        // Asking for parentId 0 always returns an empty list, because a parent_id of 0 makes a row
        // a root; the top level comes from Roots.
        var byId = ById(cats);
        // `c.Id != parentId`: a row whose parent_id equals its own id would
        // otherwise be returned as its own child.
        // `!IsRoot(c,...)` matches Flatten's rule: a row treated as a root is
        // not a child of parentId.
        return Ordered(cats.Where(c => c.ParentId == parentId && c.Id != parentId && !IsRoot(c, byId))).ToList();
    }

    /// <summary>
    /// The whole tree as a depth-annotated list, in display order - for the
    /// parent <c>&lt;select&gt;</c>.
    /// <para>
    /// Every row is emitted even when its parent is missing or it's part of a
    /// cycle with no genuine top-level entry: such rows appear as depth-0
    /// entries so the picker still shows them.
    /// </para>
    /// </summary>
    public static List<(Category Category, int Depth)> Flatten(IReadOnlyList<Category> cats)
    {
        var byId = ById(cats);
        // Roots are kept out of kids, so a self-parented row is never listed under itself and a
        // dangling parent_id builds no group.
        var kids = cats.Where(c => !IsRoot(c, byId))
                       .GroupBy(c => c.ParentId).ToDictionary(g => g.Key, g => Ordered(g).ToList());
        var result = new List<(Category, int)>();
        // Keyed by id, so each id is emitted once: a second row sharing an id never appears in the
        // result.
        var seen = new HashSet<long>();

        void Emit(Category c, int depth)
        {
            // Example: A (id 1, parent 2) and B (id 2, parent 1) form a loop with no genuine root.
            // If A sorts first, the second pass emits A at depth 0 and B at depth 1 beneath it,
            // and B's own turn returns here.
            if (!seen.Add(c.Id)) return; // cycle guard
            result.Add((c, depth));
            if (kids.TryGetValue(c.Id, out var ks))
                foreach (var k in ks) Emit(k, depth + 1);
        }

        // Genuine roots first, in display order (their whole subtree attaches
        // under them via the depth-indented Emit above).
        foreach (var c in Ordered(cats.Where(c => IsRoot(c, byId))))
            Emit(c, 0);

        // Then whatever the genuine-root pass left unvisited: a depth-0 entry per
        // row. What's left here is a cycle member with no genuine root.
        // `Emit` itself still keeps walking downward from its children.
        foreach (var c in Ordered(cats))
            Emit(c, 0);

        return result;
    }

    /// <summary>A category and every descendant of it - for rolling a parent's stock up the tree.</summary>
    public static HashSet<long> IdsUnder(IReadOnlyList<Category> cats, long id)
    {
        // The starting id is always in the result, even when no row has that id.
        var result = new HashSet<long> { id };
        var queue = new Queue<long>();
        queue.Enqueue(id);
        while (queue.Count > 0)
        {
            var cur = queue.Dequeue();
            // Every dequeued id rescans the whole list. With rows 2 (parent 1) and 3 (parent 2),
            // IdsUnder(cats, 1) returns {1, 2, 3}.
            foreach (var c in cats.Where(c => c.ParentId == cur && c.Id != cur)) // c.Id != cur: same self-loop guard as Children() above
            {
                // Add returns false for an id already collected, so a looping chain is enqueued
                // only once and the loop ends.
                if (result.Add(c.Id)) queue.Enqueue(c.Id);
            }
        }
        return result;
    }

    /// <summary>A category's own slug plus every descendant slug - for a parent's storefront page to list its subtree's products.</summary>
    public static HashSet<string> SlugsUnder(IReadOnlyList<Category> cats, string slug)
    {
        // The requested slug is always returned, so an unknown slug gives a one-element set. The
        // comparison is ordinal, so slugs that differ only in case stay separate.
        var result = new HashSet<string>(System.StringComparer.Ordinal) { slug };
        // If several rows share the slug, only the first row's subtree is walked.
        var root = cats.FirstOrDefault(c => c.Slug == slug);
        if (root == null) return result;
        var ids = IdsUnder(cats, root.Id);
        foreach (var c in cats.Where(c => ids.Contains(c.Id))) result.Add(c.Slug);
        return result;
    }

    /// <summary>
    /// The descendant-or-self slug set for EVERY category in one pass over
    /// children grouped by parent, keyed by slug.
    /// <para>
    /// Saves callers from running a separate <see cref="SlugsUnder"/> walk per
    /// category. Self-parenting edges are ignored and each walk keeps its own
    /// seen set, so cycles terminate. When several rows share a slug, the first
    /// row's walk is the one kept.
    /// </para>
    /// </summary>
    public static Dictionary<string, HashSet<string>> SlugsUnderAll(IReadOnlyList<Category> cats)
    {
        // Unlike IsRoot, this keeps parent 0 and dangling parent ids as keys. They are reached
        // only if a walk starts from such an id.
        var genuineKidsByParent = cats
            .Where(c => c.ParentId != c.Id)
            .GroupBy(c => c.ParentId)
            .ToDictionary(g => g.Key, g => g.Select(c => c.Id).ToList());
        // Keeps every slug for each id, so an id shared by several rows adds all of their slugs to
        // each walk that reaches it.
        var slugByRowId = cats
            .GroupBy(c => c.Id)
            .ToDictionary(g => g.Key, g => g.Select(c => c.Slug).ToList());

        var result = new Dictionary<string, HashSet<string>>(System.StringComparer.Ordinal);
        foreach (var c in cats)
        {
            if (result.ContainsKey(c.Slug)) continue; // first row of a shared slug
            // The set starts with the row's own id, so a loop leading back to it is not enqueued
            // again.
            var seen = new HashSet<long> { c.Id };
            var queue = new Queue<long>();
            queue.Enqueue(c.Id);
            while (queue.Count > 0)
            {
                if (!genuineKidsByParent.TryGetValue(queue.Dequeue(), out var kids)) continue;
                foreach (var kid in kids)
                    if (seen.Add(kid)) queue.Enqueue(kid);
            }
            var slugs = new HashSet<string>(System.StringComparer.Ordinal) { c.Slug };
            // Every id in seen came from cats, so the lookup always finds a key.
            foreach (var rowId in seen)
                slugs.UnionWith(slugByRowId[rowId]);
            result[c.Slug] = slugs;
        }
        return result;
    }

    /// <summary>Root-to-node path, e.g. for a product page's<br></br><c>Accessories › Cables</c> heading.</summary>
    public static List<Category> Path(IReadOnlyList<Category> cats, string slug)
    {
        var byId = ById(cats);
        var byParent = new List<Category>();
        // Takes the first row with the slug; a slug no row has gives an empty list.
        var cur = cats.FirstOrDefault(c => c.Slug == slug);
        var guard = 0;
        // The guard caps the path at 32 entries. On a deeper chain the climb stops early, leaving
        // out the outermost ancestors.
        while (cur != null && guard++ < 32)
        {
            // Inserting at the front while climbing leaves the list root first. For Cables under
            // Accessories, the result is [Accessories, Cables].
            byParent.Insert(0, cur);
            // The climb stops at parent 0, at a self parent, at a parent id with no row, or at a
            // parent already on the path.
            cur = cur.ParentId != 0 && cur.ParentId != cur.Id && byId.TryGetValue(cur.ParentId, out var up)
                  && byParent.All(p => p.Id != up.Id) // a cycle would otherwise just run out the guard
                ? up : null;
        }
        return byParent;
    }

    /// <summary>How a category reads in the parent picker: its ancestry path so
    /// two same-named categories under different parents stay distinguishable.</summary>
    public static string Label(IReadOnlyList<Category> cats, Category c)
        => string.Join(" › ", Path(cats, c.Slug).Select(p => p.Name));
}
