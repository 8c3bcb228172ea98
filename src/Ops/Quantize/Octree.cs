/*
 * Reduces a 32768-bin color histogram to at most a target number of mean colors. Bin maps an RGB
 * color to its bin. Reduce takes per-bin counts and channel sums and adds them up the implicit
 * octree. It then folds the smallest subtrees until the occupied-cell count fits the target, and
 * emits each surviving cell's rounded mean as packed RGBA. First and LevelOf convert between node
 * ids and levels for both steps.
 */
using System;
using System.Collections.Generic;

namespace OneImage.Ops.Quantize;

/// <summary>
/// Octree palette reduction over a 5-bit-per-channel color grid.
/// The grid has 32768 cells, and each cell holds a pixel count and
/// the sums of its RGB values.
///
/// The octree is stored as an implicit array. Level 0 is the root
/// and level 5 holds the 32768 leaf cells. A node's id is
/// first(level) + <c>index</c>, where first(level) = (8^level − 1)/7
/// is the start of that level. A node's parent is
/// <c>First(level-1) + (index >> 3)</c> and its eight children are
/// <c>First(level+1) + ((index << 3) + n)</c>. Counts and sums are
/// held cumulatively: each node holds the totals of its subtree.
///
/// The reduction folds level-4 nodes first, and then a parent once
/// all of its occupied children are folded. A min-heap keyed by
/// (pixel count, id) orders the folds, so the smallest count goes
/// first and ties go to the lower id. Folding stops once at most the
/// target number of cells remain.
///
/// The accepted cells are the folded nodes and the level-5 leaves
/// that lie under no folded node. An explicit stack collects them,
/// starting from the root and pushing each node's occupied children
/// in descending order so the lowest id is popped first. The
/// palette is the mean of each accepted cell, rounded half-up. It is
/// ordered by count descending, with ties by ascending id.
/// </summary>
internal static class Octree
{
    /// <summary>The 32768 cells of the 5-bit-per-channel grid.</summary>
    public const int Bins = 32768;

    private const int Levels = 5;

    /// <summary>The bin index of an RGB color. Each channel keeps the
    /// top five of its 8 bits. The bits are interleaved as red, green,
    /// blue, one bit of each (three in total) per level, root bit
    /// first. This interleaving makes a node's eight children
    /// contiguous.</summary>
    public static int Bin(int r, int g, int b)
    {
        // Example: (255, 0, 0) keeps r = 31 and g = b = 0, so every level contributes binary 100
        // and the bin is 4·(8^4 + 8^3 + 8^2 + 8 + 1) = 18724.
        r >>= 3;
        g >>= 3;
        b >>= 3;
        int index = 0;
        for (int i = 4; i >= 0; i--)
            index = (index << 3) | (((r >> i) & 1) << 2) | (((g >> i) & 1) << 1) | ((b >> i) & 1);
        return index;
    }

    /// <summary>First node id of a level: (8^level − 1)/7.</summary>
    private static int First(int level) => ((1 << (3 * level)) - 1) / 7;

    /// <summary>
    /// Fold a histogram into the octree and reduce it to at most
    /// <paramref name="target"/> cells. Returns the accepted cells'
    /// means as packed RGBA bytes (alpha 255). They are in count
    /// descending order, with ties by ascending id.
    /// </summary>
    public static byte[] Reduce(long[] count, long[] sumR, long[] sumG, long[] sumB, int target)
    {
        int total = First(Levels + 1); // 37449 nodes total
        long[] c = new long[total],
            r = new long[total],
            g = new long[total],
            b = new long[total];
        // Per node, the number of occupied cells its subtree still counts as; once a node is
        // folded it counts as one.
        int[] childRemaining = new int[total];
        // Per node, how many children hold pixels and are not yet folded; when this reaches zero,
        // the node becomes a fold candidate.
        int[] occupiedChildren = new int[total];
        bool[] folded = new bool[total];

        int occupied = 0;
        for (int bin = 0; bin < Bins; bin++)
        {
            if (count[bin] == 0)
                continue;
            occupied++;
            // Walks from the leaf up to the root, dropping three index bits per level, so every
            // ancestor's totals include this bin.
            for (int level = Levels, index = bin; level >= 0; level--)
            {
                int nodeId = First(level) + index;
                c[nodeId] += count[bin];
                r[nodeId] += sumR[bin];
                g[nodeId] += sumG[bin];
                b[nodeId] += sumB[bin];
                childRemaining[nodeId]++;
                index >>= 3;
            }
        }

        // Occupied children per node, for the nodes of levels 0 to 3
        for (int level = 1; level < Levels; level++)
        for (int index = 0; index < 1 << (3 * level); index++)
        {
            if (c[First(level) + index] > 0)
                occupiedChildren[First(level - 1) + (index >> 3)]++;
        }

        var heap = new PriorityQueue<int, (long, int)>(); // min by (count, id)
        for (int i = 0; i < 1 << (3 * (Levels - 1)); i++)
        {
            int id = First(Levels - 1) + i;
            if (c[id] > 0)
                heap.Enqueue(id, (c[id], id));
        }

        // Each fold lowers occupied by its subtree size minus one. The loop also ends when the
        // heap is empty, so a target at or above the occupied count folds nothing.
        while (occupied > target && heap.TryDequeue(out int target0, out _))
        {
            int level = LevelOf(target0);
            // Example: a level-4 node with three occupied leaves has childRemaining 3, so folding
            // it removes two cells.
            int delta = childRemaining[target0] - 1;
            occupied -= delta;
            folded[target0] = true;
            // Every ancestor loses the same delta, so a later fold higher up subtracts only the
            // cells still separate under it.
            for (int up = target0, lu = level - 1; lu >= 0; lu--)
            {
                up = First(lu) + ((up - First(lu + 1)) >> 3);
                childRemaining[up] -= delta;
            }
            childRemaining[target0] = 1;
            if (level > 0)
            {
                int parent = First(level - 1) + ((target0 - First(level)) >> 3);
                // A parent enters the heap only after all its occupied children are folded, which
                // keeps the fold order bottom-up; the folded check stops a second entry.
                if (--occupiedChildren[parent] == 0 && !folded[parent])
                    heap.Enqueue(parent, (c[parent], parent));
            }
        }

        // Accepted cells: folded nodes and the level-5 leaves under
        // no folded node, collected with an explicit stack
        var accepted = new List<(long count, int id)>();
        var stack = new Stack<int>();
        stack.Push(0);
        while (stack.TryPop(out int id))
        {
            int level = LevelOf(id);
            // Descent stops at the first folded node, so leaves and folded nodes below it never
            // become separate cells.
            if (folded[id] || level == Levels)
                accepted.Add((c[id], id));
            else
            {
                int child = First(level + 1) + ((id - First(level)) << 3);
                // Pushing from child 7 down to 0 leaves the lowest id on top; the sort below still
                // decides the final order.
                for (int k = 7; k >= 0; k--)
                {
                    if (c[child + k] > 0)
                        stack.Push(child + k);
                }
            }
        }

        // An empty histogram leaves the root unfolded with no occupied children, so nothing is
        // accepted.
        if (accepted.Count == 0)
            return Array.Empty<byte>();
        accepted.Sort((a, bb) => a.count != bb.count
            ? bb.count.CompareTo(a.count)
            : a.id.CompareTo(bb.id));
        var rgba = new byte[accepted.Count * 4];
        for (int i = 0; i < accepted.Count; i++)
        {
            int id = accepted[i].id;
            long count0 = c[id];
            // Adding half the count rounds half up: sum 301 over count 2 gives (301 + 1) / 2 =
            // 151. The count is never zero, since only nodes with pixels are pushed or folded.
            rgba[i * 4] = (byte)((r[id] + (count0 / 2)) / count0);
            rgba[i * 4 + 1] = (byte)((g[id] + (count0 / 2)) / count0);
            rgba[i * 4 + 2] = (byte)((b[id] + (count0 / 2)) / count0);
            rgba[i * 4 + 3] = 255;
        }
        return rgba;
    }

    private static int LevelOf(int id)
    {
        int level = 0;
        // Scans the level starts upward from the root: id 4681 equals First(5), so it returns 5.
        while (id >= First(level + 1))
            level++;
        return level;
    }
}
