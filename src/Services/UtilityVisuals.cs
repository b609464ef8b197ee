/*
 * Shows extra equipped utility items on a player's character model and shares them with other
 * clients. Publish, patched onto Humanoid.SetupVisEquipment, encodes the visible extras as
 * hash:variant:quality entries joined by semicolons and, on the owning client, stores that string
 * in the object's ZDO under a fixed key. Render, patched onto VisEquipment.UpdateEquipmentVisuals,
 * reads the string back, or the local copy when there is no ZDO. It hands the string to a
 * per-visual UtilityVisualState component that validates it and attaches models through private
 * VisEquipment members found by reflection. Every component is tracked so Close can remove them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using BetterTweaks.Configuration;
using BetterTweaks.Patching;

namespace BetterTweaks.Services;

internal static class UtilityVisuals
{
    const string Key = "lorrira.bettertweaks.utility.visuals.v1";
    static readonly FieldInfo View = typeof(VisEquipment).GetField("m_nview",BindingFlags.Instance | BindingFlags.NonPublic);
    static readonly FieldInfo Lod = typeof(VisEquipment).GetField("m_lodGroup",BindingFlags.Instance | BindingFlags.NonPublic);
    static readonly MethodInfo Attach = typeof(VisEquipment).GetMethod("AttachArmor",BindingFlags.Instance | BindingFlags.NonPublic,null,new[]{typeof(int),typeof(int),typeof(int)},null);
    static readonly MethodInfo UpdateLod = typeof(VisEquipment).GetMethod("UpdateLodgroup",BindingFlags.Instance | BindingFlags.NonPublic);
    static readonly HashSet<UtilityVisualState> states = new();

    internal static void Install(PatchRegistry patches)
    {
        // Installation fails outright if any reflected member is missing.
        if(View==null||Lod==null||Attach==null||UpdateLod==null) throw new MissingMemberException("Required extra-utility visual APIs are unavailable.");
        UtilityVisibility.Install(patches);
        patches.Add(typeof(Humanoid),"SetupVisEquipment",new[]{typeof(VisEquipment),typeof(bool)},typeof(UtilityVisuals),null,nameof(Publish));
        patches.Add(typeof(VisEquipment),"UpdateEquipmentVisuals",Type.EmptyTypes,typeof(UtilityVisuals),null,nameof(Render));
    }

    static ZNetView NetworkView(VisEquipment visual) => (ZNetView)View.GetValue(visual);

    static void Publish(Humanoid __instance,VisEquipment visEq)
    {
        // Skips non-players, a null visual, and players whose equipment EquipmentSlots.Changing
        // reports as changing.
        if(!(__instance is Player p)||visEq==null||EquipmentSlots.Changing(p)) return;
        var network=NetworkView(visEq);
        var zdo=network?.GetZDO();
        // Only the ZDO owner publishes; with no ZDO the value is still kept locally.
        if(zdo!=null&&!network.IsOwner()) return;
        var equipped=InventorySlots.EquipmentFor(p)?EquipmentSlots.VisibleExtras(p):Enumerable.Empty<ItemDrop.ItemData>();
        // The stable hash of the drop prefab name lets each client resolve the prefab through
        // ObjectDB; items without a drop prefab are left out.
        var value=string.Join(";",equipped.Where(i=>i.m_dropPrefab!=null)
            .Select(i=>i.m_dropPrefab.name.GetStableHashCode().ToString(CultureInfo.InvariantCulture)+":"+i.m_variant.ToString(CultureInfo.InvariantCulture)+":"+i.m_quality.ToString(CultureInfo.InvariantCulture)));
        // The ZDO is written only when the value differs.
        if(zdo!=null&&zdo.GetString(Key,"")!=value) zdo.Set(Key,value);
        var state=visEq.GetComponent<UtilityVisualState>();
        // Components are created lazily, only once there is something to show.
        if(state==null&&value.Length>0) state=Create(visEq);
        if(state!=null) state.LocalAppearance=value;
    }

    static UtilityVisualState Create(VisEquipment visual)
    {
        var state=visual.gameObject.AddComponent<UtilityVisualState>();
        state.Visual=visual; states.Add(state); return state;
    }

    static void Render(VisEquipment __instance)
    {
        if(ObjectDB.instance==null||Plugin.LoadError!=null) return;
        var state=__instance.GetComponent<UtilityVisualState>();
        var network=NetworkView(__instance);
        // The networked value wins whenever a ZDO exists; otherwise the locally published
        // appearance is used.
        string value=network!=null&&network.GetZDO()!=null?network.GetZDO().GetString(Key,""):state?.LocalAppearance??"";
        if(state==null)
        {
            if(value.Length==0) return;
            state=Create(__instance);
        }
        state.Apply(value);
    }

    internal static List<GameObject> AttachItem(VisEquipment visual,int hash,int variant,int quality)
        => (List<GameObject>)Attach.Invoke(visual,new object[]{hash,variant,quality});
    /// <summary>
    /// Each object is deactivated and taken out of the visual's LOD group before being destroyed,
    /// then the list is emptied in place so the caller keeps reusing it.
    /// </summary>
    internal static void Remove(VisEquipment visual,List<GameObject> objects)
    {
        var group=visual==null?null:(LODGroup)Lod.GetValue(visual);
        foreach(var item in objects) if(item!=null)
        {
            item.SetActive(false);
            if(group!=null) Utils.RemoveFromLodgroup(group,item);
            UnityEngine.Object.Destroy(item);
        }
        objects.Clear();
    }

    internal static void RefreshLod(VisEquipment visual) => UpdateLod.Invoke(visual,null);
    internal static void Forget(UtilityVisualState state) => states.Remove(state);
    /// <summary>
    /// Models are cleared immediately, while the components themselves are destroyed by Unity
    /// later, so the set is emptied here rather than left to OnDestroy.
    /// </summary>
    internal static void Close()
    {
        foreach(var state in states.ToArray()) if(state!=null) { state.Clear(); UnityEngine.Object.Destroy(state); }
        states.Clear();
    }
}

/// <summary>
/// Holds one visual's attached utility models and the last appearance string handled, so repeated
/// Render calls with an unchanged string do nothing.
/// </summary>
internal sealed class UtilityVisualState : MonoBehaviour
{
    internal VisEquipment Visual; internal string LocalAppearance="";
    string applied=""; bool failed;
    readonly List<GameObject> attached=new();

    internal void Apply(string appearance)
    {
        // A visual that once threw stays disabled; an identical string is skipped.
        if(failed||appearance==applied) return;
        var parsed=new List<Tuple<int,int,int>>();
        // Overlong strings, more than two entries, bad numbers, out-of-range variant or quality,
        // and duplicate hashes clear the models and record the string, so the same bad value is
        // not parsed again each update.
        if(appearance.Length>128) { Clear(); applied=appearance; return; }
        if(appearance.Length>0)
        {
            var entries=appearance.Split(';');
            if(entries.Length>2) { Clear(); applied=appearance; return; }
            foreach(var text in entries)
            {
                var part=text.Split(':');
                if(part.Length!=3||!Number(part[0],out int hash)||!Number(part[1],out int variant)||!Number(part[2],out int quality)||variant<0||quality<1||quality>10000||parsed.Any(e=>e.Item1==hash)) { Clear(); applied=appearance; return; }
                var prefab=ObjectDB.instance.GetItemPrefab(hash);
                // An unknown prefab clears without recording the string, so it is retried on the
                // next update.
                if(prefab==null) { Clear(); return; }
                var drop=prefab.GetComponent<ItemDrop>();
                if(drop==null||drop.m_itemData.m_shared.m_itemType!=ItemDrop.ItemData.ItemType.Utility) { Clear(); applied=appearance; return; }
                int icons=drop.m_itemData.m_shared.m_icons?.Length??0;
                // The variant must index the item's icons; an item with no icons allows only
                // variant 0.
                if(variant>=Math.Max(1,icons)) { Clear(); applied=appearance; return; }
                parsed.Add(Tuple.Create(hash,variant,quality));
            }
        }
        Clear();
        try
        {
            foreach(var item in parsed) { var objects=UtilityVisuals.AttachItem(Visual,item.Item1,item.Item2,item.Item3); if(objects!=null) attached.AddRange(objects); }
            UtilityVisuals.RefreshLod(Visual); applied=appearance;
        }
        catch(Exception error)
        {
            // Any exception from the reflected calls removes partial attachments and turns this
            // component off for good.
            Clear(); failed=true;
            Plugin.Warn("Extra-utility appearance disabled for this character visual: "+error.GetBaseException().Message);
        }
    }

    static bool Number(string text,out int value)
        => int.TryParse(text,NumberStyles.Integer,CultureInfo.InvariantCulture,out value);
    /// <summary>
    /// Resetting applied to null makes the next Apply rebuild, even for an empty string.
    /// </summary>
    internal void Clear() { UtilityVisuals.Remove(Visual,attached); applied=null; }
    void OnDestroy() { Clear(); UtilityVisuals.Forget(this); }
}
