using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using System;
using System.Reflection;
using System.Linq;
using BetterTweaks.Combat;
using BetterTweaks.Optimization;
using BetterTweaks.Configuration;
using BetterTweaks.Patching;
using BetterTweaks.Services;
using UnityEngine;

namespace BetterTweaks
{
  [BepInPlugin(Guid, "BetterTweaks", Version)] public sealed class Plugin : BaseUnityPlugin
  {
    public const string Guid = "lorrira.bettertweaks", Version = "1.1.0";
    internal static Plugin Instance;
    internal static Settings Settings;
    internal static readonly OwnedOverrides Overrides = new OwnedOverrides();
    private Harmony harmony;
    internal static string LoadError;
    void Awake()
    {
      // LoadError starts non-null and is cleared only after every install below has run, so an
      // exception anywhere in setup leaves loading and saving blocked.
      Instance = this; LoadError = "Initialization has not completed. Inspect the BetterTweaks log before loading a character."; harmony = new Harmony(Guid);
      // The load and save guards are patched before the try block, so they are in place even when
      // a feature install throws.
      var patches = new PatchRegistry(harmony, Logger); patches.Add(typeof(Player),"Load",new[]{typeof(ZPackage)},typeof(Plugin),"BeforeLoad",null,null); patches.Add(typeof(Player),"Save",new[]{typeof(ZPackage)},typeof(Plugin),"BeforeSave",null,null);
      try
      {
      Settings = new Settings(Config, Logger); OptimizationFeatures.Install(patches); InventorySlots.Install(patches); EquipmentActions.Install(patches); ControlOverrides.Install(patches); ResourceAccess.Install(patches); ForgeRecipes.Install(patches); CraftingStations.Install(patches); BuildingTools.Install(patches); TerrainRadius.Install(patches); TerrainLimits.Install(patches); FreePlacement.Install(patches); CameraInput.Install(patches); LowerGroundFeatures.Install(patches); UnlockAllFeatures.Install(patches); WeatherProtection.Install(patches); BuildingExtras.Install(patches); BuildingEffects.Install(patches); ProductionFeatures.Install(patches); WardFeatures.Install(patches); TurretFeatures.Install(patches); CreatureLoot.Install(patches); WorldFeatures.Install(patches); MapFeatures.Install(patches); Recycling.Install(patches); PlayerFeatures.Install(patches); FoodFeatures.Install(patches); FoodAndBuffs.Install(patches); MagicFeatures.Install(patches); EquipmentRules.Install(patches);
      // Patch failures do not throw here; the registry collects them and they still block loading
      // through LoadError. Refresh is subscribed last, so a failed setup never reacts to settings
      // changes.
      CombatRuntime.Install(harmony,Logger); SessionProtocol.Install(patches); Settings.EditRequested+=SessionProtocol.RequestEdit; LoadError=null; if(patches.Failures.Count != 0) LoadError="Unsupported game methods: "+string.Join(", ",patches.Failures); Settings.Changed+=Refresh;
      Logger.LogInfo($"BetterTweaks {Version}; game assembly {typeof(Player).Assembly.GetName().Version}; Unity {Application.unityVersion}; BepInEx {typeof(BaseUnityPlugin).Assembly.GetName().Version}.");
      }
      catch(Exception e){ LoadError="Initialization failed; character loading and saving are blocked. "+e.Message; Logger.LogError(e); }
      if(LoadError!=null) Logger.LogError(LoadError);
    }
    void Start()
    {
      // Nothing is started when setup failed.
      if(LoadError!=null) return;
      try { ControlOverrides.Refresh(); OptimizationFeatures.Start(); }
      catch(Exception e){LoadError="Control initialization failed: "+e.Message;Logger.LogError(e);}
    }
    static bool BeforeLoad()
    {
      // Returning true lets the original Load run; throwing aborts it and carries the reason to
      // the caller.
      if(LoadError==null)return true; throw new InvalidOperationException("BetterTweaks blocked character loading. "+LoadError);
    }
    static void BeforeSave()
    {
      if(LoadError!=null)throw new InvalidOperationException("BetterTweaks blocked character saving. "+LoadError);
    }
    void Refresh()
    {
      if(LoadError!=null)return;
      // Shared overrides are restored first so each feature reapplies from the original values.
      Overrides.Restore(); OptimizationFeatures.Refresh(); PlayerFeatures.Refresh(); FoodAndBuffs.Refresh(); SummonFeatures.Refresh(); LanternUtility.Refresh(); ForgeRecipes.Refresh(); CraftingStations.Refresh(); BuildingExtras.Refresh(); WardFeatures.Refresh(); BuildingTools.Refresh(); LowerGroundFeatures.Refresh(); TerrainRadius.Tick(); if(!Settings.On("BuildCamera.General","Enabled")) CameraInput.Exit(); InventorySlots.Refresh(); ControlOverrides.Refresh();
    }
    void Update()
    {
      // The ticks before the local-player check run even with no local player; the ones after need
      // one.
      if(Settings==null || LoadError!=null)return; SessionProtocol.Tick(); CosmeticParticles.Tick(); MapFeatures.Tick(); MapPins.Tick(); TerrainRadius.Tick(); CameraInput.Tick(); FreePlacement.Tick(); if(Player.m_localPlayer==null)return;
      BuildingTools.Tick(); EquipmentRules.Tick(); ResourceAccess.Tick(); Recycling.Tick();
    }
    void OnGUI()
    { if(LoadError!=null){ GUI.Box(new Rect(20,20,Mathf.Min(Screen.width-40,900),100),"BetterTweaks: character loading/saving blocked\n"+LoadError);return;} }
    void OnDestroy()
    {
      // Settings may still be null if Awake failed before creating it, hence the checks. Patches
      // are removed before the settings are disposed.
      OptimizationFeatures.Close(); CombatRuntime.Close(); if(Settings!=null)Settings.Changed-=Refresh; if(Settings!=null)Settings.EditRequested-=SessionProtocol.RequestEdit; BuildingExtras.Close(); CameraInput.Exit(); TerrainRadius.Close(); FreePlacement.Close(); BuildingTools.Close(); LowerGroundFeatures.Close(); UnlockAllFeatures.Close(); InventorySlots.Close(); SessionProtocol.Close(); PlayerFeatures.Close(); FoodFeatures.Close(); FoodAndBuffs.Close(); SummonFeatures.Close(); Overrides.Restore(); EquipmentRules.Close(); CraftingStations.Close(); ForgeRecipes.Close(); ControlOverrides.Close(); LanternUtility.Close(); EquipmentActions.Close(); ContainerWindow.Close(); InventoryDiagnostics.Close(); UtilityVisibility.Close(); WardFeatures.Close(); MapFeatures.Close(); MapPins.Close(); if(harmony!=null)PatchRegistry.Unpatch(harmony); ConfigFileLayout.Close(); Settings?.Dispose(); Settings=null; Instance=null;
    }
    /// <summary>
    /// Instance is null after OnDestroy, so logging then does nothing.
    /// </summary>
    internal static void Warn(string text)=>Instance?.Logger.LogWarning(text);
    internal static void Info(string text)=>Instance?.Logger.LogInfo(text);
  }
}
