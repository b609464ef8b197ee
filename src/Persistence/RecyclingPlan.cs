using System;
using System.Collections.Generic;
using System.Linq;

namespace BetterTweaks.Persistence;

/// <summary>
/// A recycle worked out without touching the inventory. Counts holds the new stack sizes of items
/// that stay, and Items the whole list afterwards, with refund stacks as fresh clones.
/// </summary>
internal sealed class RecyclingPlan
{
    internal readonly Dictionary<ItemDrop.ItemData, int> Counts = new Dictionary<ItemDrop.ItemData, int>();
    internal readonly List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>();

    /// <summary>
    /// Removes amount of item; the caller's refunds cover only whole crafts. Each refund tops up
    /// unequipped stacks in the given cells first, in list order, then fills free cells in the
    /// given order; the cell of a fully recycled item counts as free. Null when the refunds do not
    /// fit.
    /// </summary>
    internal static RecyclingPlan Create(List<ItemDrop.ItemData> items, ItemDrop.ItemData item, int amount, List<ItemDrop.ItemData> refunds, IEnumerable<Vector2i> cells)
    {
        var plan = new RecyclingPlan();
        if (amount < item.m_stack) plan.Counts[item] = item.m_stack - amount;
        plan.Items.AddRange(items.Where(i => i != item || amount < item.m_stack));
        var order = cells.ToList(); var visible = new HashSet<Vector2i>(order);
        var used = new HashSet<Vector2i>(plan.Items.Select(i => i.m_gridPos));
        var targets = plan.Items.Where(i => i != item && !i.m_equipped && visible.Contains(i.m_gridPos)).ToList();
        var fresh = new List<ItemDrop.ItemData>();
        int Size(ItemDrop.ItemData stack) => plan.Counts.TryGetValue(stack, out var size) ? size : stack.m_stack;
        int next = 0;
        foreach (var refund in refunds)
        {
            int left = refund.m_stack;
            foreach (var target in targets.Concat(fresh))
            {
                if (left == 0) break;
                if (!InventoryRecords.CanStack(refund, target)) continue;
                int add = Math.Min(left, target.m_shared.m_maxStackSize - Size(target));
                if (add > 0) { plan.Counts[target] = Size(target) + add; left -= add; }
            }
            if (left == 0) continue;
            Vector2i? cell = null;
            while (cell == null && next < order.Count) { var candidate = order[next++]; if (candidate.x >= 0 && candidate.y >= 0 && used.Add(candidate)) cell = candidate; }
            if (cell == null) return null;
            var clone = refund.Clone(); clone.m_stack = left; clone.m_gridPos = cell.Value; clone.m_equipped = false;
            fresh.Add(clone); plan.Items.Add(clone);
        }
        // Top-ups of fresh clones go onto the clones, so Counts names only existing items.
        foreach (var clone in fresh) if (plan.Counts.TryGetValue(clone, out var size)) { clone.m_stack = size; plan.Counts.Remove(clone); }
        return plan;
    }
}
