using System;
using System.Linq;
using BetterTweaks.Patching;
using UnityEngine;

namespace BetterTweaks.Services
{
  static class AmmoSlots
  {
    /// <summary>
    /// Inventory slot index whose item is kept equipped as ammunition.
    /// </summary>
    internal const int Index=28;
    /// <summary>
    /// Set while Changed calls EquipItem, so an inventory change raised during that call is
    /// ignored.
    /// </summary>
    static bool syncing;
    [ThreadStatic] static Player restoring;
    internal static bool IsAmmo(ItemDrop.ItemData item)=>item!=null&&(item.m_shared.m_itemType==ItemDrop.ItemData.ItemType.Ammo||item.m_shared.m_itemType==ItemDrop.ItemData.ItemType.AmmoNonEquipable);
    internal static void Install(PatchRegistry patches)
    {
      patches.Add(typeof(Player),"OnInventoryChanged",Array.Empty<Type>(),typeof(AmmoSlots),null,nameof(Changed),null);
      patches.Add(typeof(Player),"EquipInventoryItems",Array.Empty<Type>(),typeof(AmmoSlots),nameof(BeginRestore),null,nameof(EndRestore));
    }
    /// <summary>
    /// The previous value goes into __state and the finalizer puts it back, so nested calls unwind
    /// and an exception still clears the marker. The exception is returned unchanged.
    /// </summary>
    static void BeginRestore(Player __instance,out Player __state)
    {
      __state=restoring; restoring=__instance;
    }
    static Exception EndRestore(Player __state,Exception __exception)
    {
      restoring=__state; return __exception;
    }
    static void Changed(Player __instance)
    {
      if(syncing||restoring==__instance||!InventorySlots.AmmoFor(__instance)||EquipmentSlots.Changing(__instance)||Fields.Get<bool>(__instance,"m_isLoading"))return;
      var preferred=InventorySlots.At(__instance,Index);
      if(!IsAmmo(preferred)||__instance.GetAmmoItem()==preferred)return;
      syncing=true;
      try{__instance.EquipItem(preferred,false);}
      finally{syncing=false;}
    }
    internal static ItemDrop.ItemData Current(Player player)
    {
      if(player==null)return null;
      var inventory=player.GetInventory(); var item=player.GetAmmoItem();
      return IsAmmo(item)&&item.m_equipped&&item.m_stack>0&&inventory.ContainsItem(item)?item:null;
    }
    /// <summary>
    /// Sums every stack with the same shared name, e.g. stacks of 50 and 20 give 70. Null ammo
    /// gives 0.
    /// </summary>
    internal static int Count(Player player,ItemDrop.ItemData ammo)=>ammo==null?0:player.GetInventory().GetAllItems().Where(i=>i.m_shared.m_name==ammo.m_shared.m_name).Sum(i=>i.m_stack);
  }
}
