/*
 * Plans and applies moving an item stack to a grid cell of another inventory list, or of the same
 * list. Plan checks the request and both grids, then picks one outcome: no change, move, split off
 * part of the stack, merge onto a stackable target, or swap with the target. It returns null when
 * the drop is refused. Apply carries out the chosen plan without rechecking anything, so the lists
 * should not change between the two calls. InventoryInsertion separately plans spreading an amount
 * over existing partial stacks and then free cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BetterTweaks.Persistence;

sealed class InventoryDrop
{
    internal Kind Operation; internal ItemDrop.ItemData Item,Target,Split;
    internal int Amount; internal bool Complete;
    internal Vector2i Position,OriginalPosition;

    internal static InventoryDrop Plan(IList<ItemDrop.ItemData> source,IList<ItemDrop.ItemData> destination,ItemDrop.ItemData item,int amount,Vector2i position,
        Func<ItemDrop.ItemData,Vector2i,IEnumerable<ItemDrop.ItemData>,bool> sourceAllows,
        Func<ItemDrop.ItemData,Vector2i,IEnumerable<ItemDrop.ItemData>,bool> destinationAllows)
    {
        // Rejects a missing item, an item not in the source list, or an amount outside 1 to the
        // item's stack size.
        if(item==null || !source.Contains(item) || amount<=0 || amount>item.m_stack) return null;
        var target=destination.FirstOrDefault(i=>i.m_gridPos==position);
        var plan=new InventoryDrop{Item=item,Target=target,Position=position,OriginalPosition=item.m_gridPos,Amount=amount,Complete=true};
        // Dropping an item on its own cell is accepted before the equipped check, so even equipped
        // items get NoChange here.
        if(item==target) { plan.Operation=Kind.NoChange; return plan; }
        if(item.m_equipped) return null;
        // The destination is checked as if the item and any target had already left, since both
        // vacate their cells in a move or swap.
        var remainingDestination=destination.Where(i=>i!=item && i!=target).ToArray();
        if(!destinationAllows(item,position,remainingDestination)) return null;
        if(target==null)
        {
            plan.Operation=amount==item.m_stack?Kind.Move:Kind.Split;
            // A partial amount into an empty cell becomes a clone that holds the requested count
            // and is never equipped; the original keeps its full count until Apply subtracts it.
            if(plan.Operation==Kind.Split) { plan.Split=item.Clone(); plan.Split.m_stack=amount; plan.Split.m_equipped=false; }
            return plan;
        }
        if(!target.m_equipped && target.m_shared.m_maxStackSize>1 && InventoryRecords.CanStack(item,target))
        {
            // Merging is capped by the target's free room; e.g. max 50, target 45, amount 10 gives
            // Amount 5 and Complete false. A full target is rejected.
            plan.Amount=Math.Min(amount,Math.Max(0,target.m_shared.m_maxStackSize-target.m_stack));
            if(plan.Amount==0) return null;
            plan.Operation=Kind.Stack; plan.Complete=plan.Amount==amount; return plan;
        }
        // Only whole, unequipped stacks swap, and the source must accept the target at the item's
        // old cell.
        if(amount!=item.m_stack || target.m_equipped) return null;
        var remainingSource=source.Where(i=>i!=item && i!=target);
        if(!sourceAllows(target,item.m_gridPos,remainingSource)) return null;
        plan.Operation=Kind.Swap;
        return plan;
    }

    internal void Apply(IList<ItemDrop.ItemData> source,IList<ItemDrop.ItemData> destination)
    {
        switch(Operation)
        {
            case Kind.Move: source.Remove(Item); destination.Add(Item); Item.m_gridPos=Position; break;
            case Kind.Split: Item.m_stack-=Amount; Split.m_gridPos=Position; destination.Add(Split); break;
            // A stack that a merge empties is removed from the source.
            case Kind.Stack: Item.m_stack-=Amount; Target.m_stack+=Amount; if(Item.m_stack==0) source.Remove(Item); break;
            case Kind.Swap: source.Remove(Item); destination.Remove(Target); Item.m_gridPos=Position; Target.m_gridPos=OriginalPosition; destination.Add(Item); source.Add(Target); break;
        }
    }

    internal enum Kind { NoChange, Move, Split, Stack, Swap, Rejected }
}

sealed class InventoryInsertion
{
    /// <summary>
    /// Existing stacks to top up, each paired with the amount to add.
    /// </summary>
    internal readonly List<(ItemDrop.ItemData,int)> Stacks=new();
    /// <summary>
    /// Empty cells to fill with new stacks, each with its count.
    /// </summary>
    internal readonly List<(Vector2i cell,int amount)> NewStacks=new();

    /// <summary>
    /// Tops up compatible, unequipped existing stacks first, in destination order, then fills free
    /// non-negative cells in the given order, each up to the max stack size. Returns null if the
    /// whole amount cannot be placed; e.g. 120 with max 50 and no partial stacks gives new stacks
    /// of 50, 50 and 20.
    /// </summary>
    internal static InventoryInsertion Plan(ItemDrop.ItemData source,int amount,IEnumerable<ItemDrop.ItemData> destination,
        IEnumerable<Vector2i> cells,Func<ItemDrop.ItemData,bool> mayStack)
    {
        if(source==null || amount<=0 || source.m_shared.m_maxStackSize<=0) return null;
        var existing=destination.ToArray(); var result=new InventoryInsertion();
        int remaining=amount;
        foreach(var target in existing)
        {
            if(source==target || target.m_equipped || !mayStack(target) || !InventoryRecords.CanStack(source,target)) continue;
            int available=Math.Min(remaining,Math.Max(0,target.m_shared.m_maxStackSize-target.m_stack));
            if(available==0) continue;
            result.Stacks.Add((target,available)); remaining-=available;
            if(remaining==0) return result;
        }
        var occupied=new HashSet<Vector2i>(existing.Select(i=>i.m_gridPos));
        foreach(var cell in cells)
        {
            // occupied.Add also skips cells repeated in the input.
            if(cell.x<0 || cell.y<0 || !occupied.Add(cell)) continue;
            int quantity=Math.Min(remaining,source.m_shared.m_maxStackSize);
            result.NewStacks.Add((cell,quantity)); remaining-=quantity;
            if(remaining==0) return result;
        }
        return null;
    }
}
