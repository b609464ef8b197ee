using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BetterTweaks.Combat;
using BetterTweaks.Patching;
using BetterTweaks.Optimization;
using UnityEngine;

namespace BetterTweaks.Services
{
  static class BuildingEffects
  {
    /// <summary>
    /// Effect context for the current call chain. Each entry point saves the previous value and its
    /// finalizer restores it, so nested contexts unwind.
    /// </summary>
    [ThreadStatic] static string category;
    static Configuration.Settings S=>Plugin.Settings;
    public static void Install(PatchRegistry p)
    {
      // Filter strips prefabs before Create, Particles stops dust left inside the spawned objects,
      // and RestoreEffects puts the original array back even if Create throws.
      p.Add(typeof(EffectList),"Create",new[]{typeof(Vector3),typeof(Quaternion),typeof(Transform),typeof(float),typeof(int),typeof(ZDOID)},typeof(BuildingEffects),nameof(Filter),"Particles",nameof(RestoreEffects));
      p.Add(typeof(Player),"PlacePiece",new[]{typeof(Piece),typeof(Vector3),typeof(Quaternion),typeof(bool),typeof(bool)},typeof(BuildingEffects),nameof(Place),null,nameof(End));
      Context(p,typeof(TerrainModifier),"OnPlaced"); Context(p,typeof(TerrainOp),"OnPlaced"); Context(p,typeof(Attack),"DoAreaAttack"); Context(p,typeof(Attack),"DoNonAttack"); Context(p,typeof(Attack),"DoMeleeAttack"); Context(p,typeof(Attack),"FireProjectileBurst"); Context(p,typeof(Character),"OnDeath"); Context(p,typeof(Ragdoll),"DestroyNow"); Context(p,typeof(Projectile),"OnHit",typeof(Collider),typeof(Vector3),typeof(bool),typeof(Vector3));
      p.Add(typeof(FootStep),"DoEffect",new[]{typeof(FootStep.StepEffect),typeof(Vector3)},typeof(BuildingEffects),nameof(Step),null,nameof(RestoreStep)); p.Add(typeof(FootStep),"SetEffectCreator",new[]{typeof(GameObject)},typeof(BuildingEffects),null,nameof(StepParticles),null); Context(p,typeof(WearNTear),"Destroy",typeof(HitData),typeof(bool));
    }
    static void Context(PatchRegistry p,Type type,string method,params Type[] args)=>p.Add(type,method,args,typeof(BuildingEffects),nameof(Begin),null,nameof(End));
    static void Begin(object __instance,System.Reflection.MethodBase __originalMethod,out string __state)
    {
      __state=category; var type=__originalMethod.DeclaringType;
      if(type==typeof(Attack))
      {
        var weapon=Fields.Get<ItemDrop.ItemData>(__instance,"m_weapon"); var tool=BuildingTools.ToolName(weapon); var character=Fields.Get<Character>(__instance,"m_character"); var archery=weapon!=null&&(weapon.m_shared.m_skillType==Skills.SkillType.Bows||weapon.m_shared.m_skillType==Skills.SkillType.Crossbows);
        // The order decides overlaps: a hoe or cultivator beats a creature wielder. Anything
        // matching no rule stays null and is not filtered.
        category=tool=="Hoe"?"Hoe Dust":tool=="Cultivator"?"Cultivator Dust":character!=null&&!(character is Player)?"Creature Dust":archery?"Archery Dust":weapon!=null&&(weapon.m_shared.m_itemType==ItemDrop.ItemData.ItemType.OneHandedWeapon||weapon.m_shared.m_itemType==ItemDrop.ItemData.ItemType.TwoHandedWeapon||weapon.m_shared.m_itemType==ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft||weapon.m_shared.m_skillType==Skills.SkillType.Unarmed)?"Melee Dust":null;
        return;
      }
      if(type==typeof(Projectile))
      {
        var projectile=(Projectile)__instance; var owner=Fields.Get<Character>(projectile,"m_owner"); category=owner!=null&&!(owner is Player)?"Creature Dust":projectile.m_skill==Skills.SkillType.Bows||projectile.m_skill==Skills.SkillType.Crossbows?"Archery Dust":null; return;
      }
      if(type==typeof(Character)||type==typeof(Ragdoll)){category=__instance is Player?null:"Creature Dust";return;}
      if(type==typeof(WearNTear)){category="Build Dust";return;}
      // Only the terrain OnPlaced hooks reach here. A Cultivator context already set by Place is
      // kept; anything else becomes Hoe Dust.
      if(category!="Cultivator Dust")category="Hoe Dust";
    }
    /// <summary>
    /// Piece names decide when the held tool does not; e.g. a piece named paved_road placed with
    /// another tool still gives Hoe Dust.
    /// </summary>
    static void Place(Player __instance,Piece __0,out string __state)
    { __state=category; string tool=BuildingTools.ToolName(Fields.Get<ItemDrop.ItemData>(__instance,"m_rightItem")); string piece=__0.name.ToLowerInvariant(); category=tool=="Cultivator"||piece.Contains("replant")||piece.Contains("cultivate")?"Cultivator Dust":tool=="Hoe"||piece.Contains("road")||piece.Contains("raise")||piece.Contains("path_")||piece.Contains("paved")?"Hoe Dust":"Build Dust"; }
    static Exception End(string __state,Exception __exception){category=__state; return __exception;}
    /// <summary>
    /// Combat categories have their own settings. Every other category is looked up by its own name
    /// under Effects.Dust Toggles.
    /// </summary>
    static bool Enabled(string kind)
    { switch(kind){case "Archery Dust":return S.On("Archery","Hide Archery Dust"); case "Melee Dust":return S.On("Melee","Hide Melee Dust"); case "Creature Dust":return S.On("Enemies","Hide Creature Dust"); default:return S.On("Effects.Dust Toggles",kind);} }
    static void Particles(GameObject[] __result)
    {
      // Only combat categories need this pass. Filter removes whole dust prefabs, but dust can
      // also sit as a child of a prefab that stays.
      if(category==null||(category!="Archery Dust"&&category!="Melee Dust"&&category!="Creature Dust")||!Enabled(category))return;
      foreach(var effect in __result)if(effect!=null)HideDustParticles(effect);
    }
    static void HideDustParticles(GameObject effect)
    {
      foreach(var particles in effect.GetComponentsInChildren<ParticleSystem>(true))
      {
        bool dust=false;
        // Walks from the particle system up to the effect root and stops there, so a dust-named
        // parent above the effect is not counted.
        for(var transform=particles.transform;transform!=null;transform=transform==effect.transform?null:transform.parent)
          if(IsDust(transform.gameObject)){dust=true;break;}
        if(dust)particles.Stop(false,ParticleSystemStopBehavior.StopEmittingAndClear);
      }
    }
    static bool IsDust(GameObject prefab)=>prefab.name.IndexOf("dust",StringComparison.OrdinalIgnoreCase)>=0;
    static void StepParticles(FootStep __instance,GameObject __0)
    {
      var character=Fields.Get<Character>(__instance,"m_character");
      if(character!=null&&!(character is Player)&&Enabled("Creature Dust"))HideDustParticles(__0);
    }
    static void Step(FootStep __instance,FootStep.StepEffect effect,out GameObject[] __state)
    {
      __state=null; var character=Fields.Get<Character>(__instance,"m_character");
      // The prefab array is swapped only when a dust prefab is present, so most steps allocate
      // nothing.
      if(character==null||character is Player||!Enabled("Creature Dust")||!effect.m_effectPrefabs.Any(p=>p!=null&&IsDust(p)))return;
      __state=effect.m_effectPrefabs; effect.m_effectPrefabs=__state.Where(p=>p==null||!IsDust(p)).ToArray();
    }
    static Exception RestoreStep(FootStep.StepEffect effect,GameObject[] __state,Exception __exception){if(__state!=null)effect.m_effectPrefabs=__state;return __exception;}
    static bool IsVfx(EffectList.EffectData e)
    { if(e?.m_prefab==null)return false; string name=e.m_prefab.name.ToLowerInvariant(); return name.Contains("vfx")||name.StartsWith("fx_")||name.Contains("dust"); }
    static void Filter(EffectList __instance,out EffectList.EffectData[] __state)
    {
      __state=null; if(category==null||!Enabled(category))return;
      // Combat categories remove only dust prefabs. Build, hoe and cultivator categories remove
      // every vfx, fx_ or dust prefab. Null entries are always kept.
      Func<EffectList.EffectData,bool> remove=category=="Archery Dust"||category=="Melee Dust"||category=="Creature Dust"?(e=>e?.m_prefab!=null&&IsDust(e.m_prefab)):(Func<EffectList.EffectData,bool>)IsVfx;
      if(!__instance.m_effectPrefabs.Any(remove))return;
      __state=__instance.m_effectPrefabs; __instance.m_effectPrefabs=__state.Where(e=>!remove(e)).ToArray();
    }
    static Exception RestoreEffects(EffectList __instance,EffectList.EffectData[] __state,Exception __exception)
    {if(__state!=null)__instance.m_effectPrefabs=__state;return __exception;}
  }
  static class BuildingExtras
  {
    static readonly HashSet<Fireplace> fires=new HashSet<Fireplace>();
    static readonly OwnedOverrides overrides=new OwnedOverrides();
    static readonly HashSet<string> torches=new HashSet<string>{"piece_groundtorch_wood","piece_groundtorch","piece_groundtorch_green","piece_groundtorch_blue","piece_walltorch","piece_brazierceiling01","piece_brazierfloor01","piece_brazierfloor02","piece_jackoturnip"};
    internal static void Install(PatchRegistry patches)
    {
      patches.Add(typeof(Player),"UpdatePlacementGhost",new[]{typeof(bool)},typeof(BuildingExtras),null,nameof(Crops),null);
      patches.Add(typeof(Fireplace),"Awake",Array.Empty<Type>(),typeof(BuildingExtras),null,nameof(FireAwake),null);
    }
    static void Crops(Player __instance)
    {
      // Only a placement the game already accepts is checked, so other invalid states keep their
      // own status.
      if(!Plugin.Settings.On("Player","cropNotifier")||__instance.GetPlacementStatus()!=Player.PlacementStatus.Valid)return;
      var ghost=Fields.Get<GameObject>(__instance,"m_placementGhost"); var plant=ghost!=null?ghost.GetComponent<Plant>():null;
      if(plant==null)return;
      int mask=LayerMask.GetMask("Default","static_solid","Default_small","piece","piece_nonsolid");
      // The ghost's own colliders are skipped. The first other plant within the grow radius marks
      // the spot as needing more space.
      foreach(var c in Physics.OverlapSphere(ghost.transform.position,plant.m_growRadius,mask))if(!c.transform.IsChildOf(ghost.transform)&&c.GetComponentInParent<Plant>()!=null){Fields.Set(__instance,"m_placementStatus",Player.PlacementStatus.MoreSpace);ghost.GetComponent<Piece>()?.SetInvalidPlacementHeightlight(true);return;}
    }
    static void FireAwake(Fireplace __instance)
    { fires.RemoveWhere(fire=>{if(fire!=null)return false;overrides.Forget(fire);return true;}); fires.Add(__instance); Configure(__instance); }
    /// <summary>
    /// The prefab name picks the torch or fire setting. The overrides set keeps the original value
    /// so Restore can put it back.
    /// </summary>
    static void Configure(Fireplace fire)
    { bool torch=torches.Contains(Utils.GetPrefabName(fire.gameObject)); if(Plugin.Settings.On("FireSource",torch?"torches":"fires"))overrides.Set(fire,"infiniteFuel",()=>fire.m_infiniteFuel,value=>fire.m_infiniteFuel=value,true); }
    /// <summary>
    /// Restoring first lets a setting that was turned off revert. Destroyed fires compare equal to
    /// null and are dropped before reapplying.
    /// </summary>
    internal static void Refresh(){overrides.Restore(); fires.RemoveWhere(fire=>fire==null); foreach(var fire in fires)Configure(fire);}
    internal static void Close(){overrides.Restore();fires.Clear();}
  }
}
