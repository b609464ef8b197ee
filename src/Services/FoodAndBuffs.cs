/*
 * Retunes food, rest, guardian-power and mead behaviour, and adds two forge recipes and a toggle
 * for alternative building placement, all through Harmony patches that each class registers in its
 * Install method. Overrides go through Plugin.Overrides or an OwnedOverrides instance, so Refresh
 * methods can reapply settings to live objects. FoodAndBuffs scales food burn times and lets meads
 * skip their own cooldown checks. FoodFeatures tracks the burn time each active food started with,
 * rescaling remaining time and saving those values with the player. Close methods drop the cached
 * players and objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Configuration;
using BetterTweaks.Configuration;
using BetterTweaks.Patching;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BetterTweaks.Services;

internal static class FoodAndBuffs {
	static Settings S => Plugin.Settings;
	/// <summary>
	/// Unscaled burn time for each shared item definition, recorded once, so that reapplying the
	/// multiplier never compounds on an already scaled value.
	/// </summary>
	static readonly Dictionary<ItemDrop.ItemData.SharedData, float> foodBase = new Dictionary<ItemDrop.ItemData.SharedData, float>();
	/// <summary>
	/// Players seen in Awake, revisited by Refresh; destroyed ones are pruned there, and Forget
	/// removes one directly.
	/// </summary>
	static readonly HashSet<Player> players = new HashSet<Player>();
	/// <summary>
	/// Database and item count that meadEffects was built from; MeadIcons rebuilds the set when
	/// either differs.
	/// </summary>
	static ObjectDB meadDatabase;
	static int meadItemCount;
	/// <summary>
	/// Name hashes of the status effects that mead items apply.
	/// </summary>
	static readonly HashSet<int> meadEffects = new HashSet<int>();
	/// <summary>
	/// SEMan whose effect checks are being bypassed while CanConsumeItem runs for a free mead, or
	/// null; kept per thread so checks on other threads see their own value.
	/// </summary>
	[ThreadStatic] static SEMan checkingMead;

	internal static void Install(PatchRegistry p) {
		p.Add(typeof(ObjectDB), "Awake", [], typeof(FoodAndBuffs), null, nameof(ApplyFoods));
		p.Add(typeof(ObjectDB), "UpdateRegisters", [], typeof(FoodAndBuffs), null, nameof(CacheMeads));
		p.Add(typeof(ZNetScene), "Awake", [], typeof(FoodAndBuffs), null, nameof(ApplyFoods));
		p.Add(typeof(Player), "Awake", [], typeof(FoodAndBuffs), null, nameof(PlayerAwake));
		p.Add(typeof(Player), nameof(Player.SetGuardianPower), [typeof(string)], typeof(FoodAndBuffs), null, nameof(Power));
		p.Add(typeof(Player), nameof(Player.GetTotalFoodValue), [typeof(float).MakeByRefType(), typeof(float).MakeByRefType(), typeof(float).MakeByRefType()], typeof(FoodAndBuffs), nameof(FoodValues), null);
		p.Add(typeof(SE_Cozy), nameof(SE_Cozy.Setup), [typeof(Character)], typeof(FoodAndBuffs), null, nameof(Cozy));
		p.Add(typeof(SE_Rested), nameof(SE_Rested.Setup), [typeof(Character)], typeof(FoodAndBuffs), null, nameof(Rested));
		p.Add(typeof(Player), nameof(Player.CanConsumeItem), [typeof(ItemDrop.ItemData), typeof(bool)], typeof(FoodAndBuffs), nameof(BeginMeadCheck), null, nameof(EndMeadCheck));
		p.Add(typeof(SEMan), nameof(SEMan.HaveStatusEffect), [typeof(int)], typeof(FoodAndBuffs), nameof(MeadCheck), null);
		p.Add(typeof(SEMan), nameof(SEMan.HaveStatusEffectCategory), [typeof(string)], typeof(FoodAndBuffs), nameof(MeadCheck), null);
		p.Add(typeof(SEMan), nameof(SEMan.GetHUDStatusEffects), [typeof(List<StatusEffect>)], typeof(FoodAndBuffs), null, nameof(MeadIcons));
		p.Add(typeof(Player), nameof(Player.ConsumeItem), [typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool)], typeof(FoodAndBuffs), nameof(Drink), null);
	}

	/// <summary>
	/// Runs after ObjectDB and ZNetScene wake and from Refresh. For example, an original burn time
	/// of 1800 with a multiplier of 1.5 gives 2700, and a multiplier of zero still leaves 0.01.
	/// </summary>
	static void ApplyFoods() {
		if (ObjectDB.instance == null)
			return;
		CacheMeads();
		foreach (var obj in ObjectDB.instance.m_items) {
			var item = obj.GetComponent<ItemDrop>();
			if (item == null || item.m_itemData.m_shared.m_foodBurnTime <= 0)
				continue;
			var shared = item.m_itemData.m_shared;
			// Only the first sighting records the original; later passes read it back instead of
			// the current scaled value.
			if (!foodBase.TryGetValue(shared, out var original))
				foodBase.Add(shared, original = shared.m_foodBurnTime);
			Plugin.Overrides.Set(shared, nameof(ItemDrop.ItemData.SharedData.m_foodBurnTime), () => shared.m_foodBurnTime, value => shared.m_foodBurnTime = value, Mathf.Max(0.01f, original * S.Percent("Food", "foodDurationMultiplier")));
		}
	}

	/// <summary>
	/// Prefix on GetTotalFoodValue: with degradation disabled, each food contributes its full
	/// values for as long as time remains, and zero after that.
	/// </summary>
	static void FoodValues(Player __instance) {
		if (!S.Get<bool>("Food", "disableFoodDegradation"))
			return;
		foreach (var food in __instance.GetFoods()) {
			var shared = food.m_item.m_shared;
			food.m_health = food.m_time > 0 ? shared.m_food : 0;
			food.m_stamina = food.m_time > 0 ? shared.m_foodStamina : 0;
			food.m_eitr = food.m_time > 0 ? shared.m_foodEitr : 0;
		}
	}

	/// <summary>
	/// With the tweak on, the delay before Cozy turns into Rested becomes one second.
	/// </summary>
	static void Cozy(SE_Cozy __instance) {
		if (S.Tweak("Shorter Rested Delay"))
			Plugin.Overrides.Set(__instance, nameof(SE_Cozy.m_delay), () => __instance.m_delay, value => __instance.m_delay = value, 1);
	}

	static void Rested(SE_Rested __instance) =>
		Plugin.Overrides.Set(__instance, nameof(SE_Rested.m_TTLPerComfortLevel), () => __instance.m_TTLPerComfortLevel, value => __instance.m_TTLPerComfortLevel = value, S.Get<float>("Player", "restSecondsPerComfortLevel"));

	static void PlayerAwake(Player __instance) => players.Add(__instance);

	/// <summary>
	/// Postfix on SetGuardianPower: reads the private guardian effect and sets its duration and
	/// cooldown from settings; nothing happens if no power is set.
	/// </summary>
	static void Power(Player __instance) {
		var effect = Fields.Get<StatusEffect>(__instance, "m_guardianSE");
		if (effect == null)
			return;
		Plugin.Overrides.Set(effect, nameof(StatusEffect.m_ttl), () => effect.m_ttl, value => effect.m_ttl = value, S.Get<float>("Player", "guardianBuffDuration"));
		Plugin.Overrides.Set(effect, nameof(StatusEffect.m_cooldown), () => effect.m_cooldown, value => effect.m_cooldown = value, S.Get<float>("Player", "guardianBuffCooldown"));
	}

	static bool FreeMead(ItemDrop.ItemData item) => S.Get<bool>("Food", "removeMeadCooldowns") && IsMead(item);

	/// <summary>
	/// A mead is a consumable with no health value and a consume effect, recognised by a prefab
	/// name starting with "Mead" or by its shared name.
	/// </summary>
	static bool IsMead(ItemDrop.ItemData item) =>
		item?.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && item.m_shared.m_food <= 0 && item.m_shared.m_consumeStatusEffect != null && (item.m_dropPrefab != null && item.m_dropPrefab.name.StartsWith("Mead", StringComparison.Ordinal) || item.m_shared.m_name.StartsWith("$item_mead", StringComparison.Ordinal) || item.m_shared.m_name == "$item_barleywine");

	/// <summary>
	/// Postfix on GetHUDStatusEffects: hides cooldown icons that belong to mead effects while mead
	/// cooldowns are disabled.
	/// </summary>
	static void MeadIcons(List<StatusEffect> __0) {
		if (!S.Get<bool>("Food", "removeMeadCooldowns") || ObjectDB.instance == null)
			return;
		// The cache goes stale when a new ObjectDB appears or items are registered after it was
		// built.
		if (meadDatabase != ObjectDB.instance || meadItemCount != ObjectDB.instance.m_items.Count)
			CacheMeads();
		__0.RemoveAll(effect => effect.m_cooldownIcon && meadEffects.Contains(effect.NameHash()));
	}

	static void CacheMeads() {
		if (ObjectDB.instance == null)
			return;
		meadDatabase = ObjectDB.instance;
		meadItemCount = meadDatabase.m_items.Count;
		meadEffects.Clear();
		foreach (var obj in meadDatabase.m_items) {
			// Unity null checks catch destroyed prefabs as well as missing ones.
			var item = obj == null ? null : obj.GetComponent<ItemDrop>()?.m_itemData;
			if (IsMead(item))
				meadEffects.Add(item.m_shared.m_consumeStatusEffect.NameHash());
		}
	}

	/// <summary>
	/// Prefix on CanConsumeItem. The previous marker goes into __state so a nested call restores
	/// the outer one instead of clearing it.
	/// </summary>
	static void BeginMeadCheck(Player __instance, ItemDrop.ItemData __0, out SEMan __state) {
		__state = checkingMead;
		checkingMead = FreeMead(__0) ? __instance.GetSEMan() : null;
	}

	/// <summary>
	/// Finalizer, so the marker is restored even when CanConsumeItem throws; the exception passes
	/// through unchanged.
	/// </summary>
	static Exception EndMeadCheck(SEMan __state, Exception __exception) {
		checkingMead = __state;
		return __exception;
	}

	/// <summary>
	/// Prefix on both effect lookups: for the marked SEMan it reports false and skips the original,
	/// so the mead seems not to be active yet.
	/// </summary>
	static bool MeadCheck(SEMan __instance, ref bool __result) {
		if (__instance != checkingMead)
			return true;
		__result = false;
		return false;
	}

	/// <summary>
	/// Prefix on ConsumeItem: for a free mead that may be consumed, it removes any effect with the
	/// same name or category first, so the new dose replaces the running one. The CanConsumeItem
	/// call goes through the mead bypass above.
	/// </summary>
	static void Drink(Player __instance, ItemDrop.ItemData __1, bool __2) {
		if (!FreeMead(__1) || !__instance.CanConsumeItem(__1, __2))
			return;
		var sem = __instance.GetSEMan();
		var effect = __1.m_shared.m_consumeStatusEffect;
		foreach (var status in sem.GetStatusEffects().ToArray())
			if (status.NameHash() == effect.NameHash() || !string.IsNullOrEmpty(effect.m_category) && status.m_category == effect.m_category)
				sem.RemoveStatusEffect(status, true);
	}

	/// <summary>
	/// Reapplies every setting to live objects: food burn times, tracked food durations, guardian
	/// powers, and any active Cozy or Rested effects.
	/// </summary>
	internal static void Refresh() {
		ApplyFoods();
		FoodFeatures.Refresh();
		// Unity's null comparison also matches players whose objects were destroyed.
		players.RemoveWhere(player => player == null);
		foreach (var player in players) {
			Power(player);
			if (player.GetSEMan() is { } sem)
				foreach (var effect in sem.GetStatusEffects()) {
					if (effect is SE_Cozy cozy)
						Cozy(cozy);
					if (effect is SE_Rested rested)
						Rested(rested);
				}
		}
	}

	internal static void Close() {
		players.Clear();
		foodBase.Clear();
		checkingMead = null;
		meadEffects.Clear();
		meadDatabase = null;
		meadItemCount = 0;
	}

	internal static void Forget(Player player) => players.Remove(player);
}

/// <summary>
/// Records the burn time each eaten food was started with, keyed weakly on the Food object, so that
/// when the multiplier changes the remaining time keeps the same fraction.
/// </summary>
internal static class FoodFeatures {
	const string Key = "lorrira.bettertweaks.foodDurations.v1";
	static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Player.Food, Duration> durations = new System.Runtime.CompilerServices.ConditionalWeakTable<Player.Food, Duration>();
	static readonly HashSet<Player> players = new HashSet<Player>();

	internal static void Install(PatchRegistry p) {
		p.Add(typeof(Player), nameof(Player.Load), [typeof(ZPackage)], typeof(FoodFeatures), null, nameof(Loaded));
		p.Add(typeof(Player), nameof(Player.Save), [typeof(ZPackage)], typeof(FoodFeatures), nameof(Save), null);
		p.Add(typeof(Player), "EatFood", [typeof(ItemDrop.ItemData)], typeof(FoodFeatures), null, nameof(Ate));
	}

	/// <summary>
	/// Accepts only finite, positive values under ten million; anything else falls back to the
	/// current burn time or is left out of the save.
	/// </summary>
	static bool Valid(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && value > 0 && value < 10000000;

	/// <summary>
	/// Postfix on Player.Load: takes saved start durations from custom data, guarded by a length
	/// cap, a depth limit, no type names and at most three entries.
	/// </summary>
	static void Loaded(Player __instance) {
		players.Add(__instance);
		Dictionary<string, float> stored = null;
		if (__instance.m_customData.TryGetValue(Key, out var json) && json.Length <= 4096)
			try {
				stored = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, float>>(json, new Newtonsoft.Json.JsonSerializerSettings { MaxDepth = 2, TypeNameHandling = Newtonsoft.Json.TypeNameHandling.None });
				if (stored?.Count > 3)
					stored = null;
			} catch (Exception e) { Plugin.Warn("Ignored invalid food-duration metadata: " + e.Message); }
		foreach (var food in __instance.GetFoods()) {
			durations.Remove(food);
			var fresh = food.m_item.m_shared.m_foodBurnTime;
			float value;
			// A missing or invalid stored value counts as the current burn time, so that food is
			// not rescaled.
			var duration = stored != null && stored.TryGetValue(food.m_name, out value) && Valid(value) ? value : fresh;
			durations.Add(food, new Duration { Value = duration });
		}
		RefreshPlayer(__instance);
	}

	static void Ate(Player __instance, bool __result) {
		if (!__result)
			return;
		players.Add(__instance);
		// Runs only when EatFood succeeded, and stamps every current food with today's burn time,
		// not just the one eaten.
		foreach (var food in __instance.GetFoods()) durations.GetValue(food, _ => new Duration()).Value = food.m_item.m_shared.m_foodBurnTime;
	}

	/// <summary>
	/// Prefix on Player.Save: refreshes first so the stored values match the times being saved.
	/// Entries are keyed by food name, so a repeated name keeps its last value.
	/// </summary>
	static void Save(Player __instance) {
		RefreshPlayer(__instance);
		var values = new Dictionary<string, float>();
		foreach (var food in __instance.GetFoods())
			if (food.m_item != null && Valid(food.m_item.m_shared.m_foodBurnTime))
				values[food.m_name] = food.m_item.m_shared.m_foodBurnTime;
		__instance.m_customData[Key] = Newtonsoft.Json.JsonConvert.SerializeObject(values);
	}

	static void RefreshPlayer(Player player) {
		foreach (var food in player.GetFoods()) {
			if (food.m_item == null)
				continue;
			var fresh = food.m_item.m_shared.m_foodBurnTime;
			var duration = durations.GetValue(food, _ => new Duration());
			// Keeps the fraction left. For example, 900 of 1800 seconds becomes 1350 of 2700 when
			// the burn time rises to 2700.
			if (Valid(fresh) && Valid(duration.Value) && fresh != duration.Value && food.m_time > 0)
				food.m_time = Mathf.Clamp01(food.m_time / duration.Value) * fresh;
			duration.Value = fresh;
			// Food strength is the fraction left raised to 0.3: half left gives about 0.81, none
			// left gives zero, and with degradation off any time left counts in full.
			var strength = food.m_time <= 0 ? 0 : Plugin.Settings.Get<bool>("Food", "disableFoodDegradation") ? 1 : Mathf.Pow(Mathf.Clamp01(food.m_time / Mathf.Max(.01f, fresh)), .3f);
			food.m_health = food.m_item.m_shared.m_food * strength;
			food.m_stamina = food.m_item.m_shared.m_foodStamina * strength;
			food.m_eitr = food.m_item.m_shared.m_foodEitr * strength;
		}
	}

	internal static void Refresh() {
		players.RemoveWhere(player => player == null);
		foreach (var player in players)
			RefreshPlayer(player);
	}

	internal static void Close() => players.Clear();
	internal static void Forget(Player player) => players.Remove(player);

	sealed class Duration { internal float Value; }
}
/// <summary>
/// Adds a forge recipe that turns one iron into a chain, and moves lantern recipes to the forge,
/// each behind a setting.
/// </summary>
internal static class ForgeRecipes {
	static ObjectDB owner;
	static Recipe chains;
	static readonly OwnedOverrides overrides = new OwnedOverrides();

	internal static void Install(PatchRegistry patches) => patches.Add(typeof(ObjectDB), "UpdateRegisters", [], typeof(ForgeRecipes), null, nameof(Registered));

	/// <summary>
	/// Postfix on UpdateRegisters. Earlier station overrides are restored first, and the chain
	/// recipe is taken out of a previous database before it is tied to the new one.
	/// </summary>
	static void Registered(ObjectDB __instance) {
		overrides.Restore();
		if (owner != __instance) {
			RemoveChains();
			owner = __instance;
		}

		// The forge is found as the first recipe station named "forge"; without one, or before
		// settings load, nothing is added.
		var forge = __instance.m_recipes.Select(r => r.m_craftingStation).FirstOrDefault(station => station && station.name == "forge");
		if (forge == null || Plugin.Settings == null)
			return;

		var chain = __instance.GetItemPrefab("Chain")?.GetComponent<ItemDrop>();
		var iron = __instance.GetItemPrefab("Iron")?.GetComponent<ItemDrop>();
		if (Plugin.Settings.On("Crafting", "Craftable Chains") && chain && iron) {
			// The recipe is built once and reused, so repeated registration never creates
			// duplicates.
			if (!chains) {
				chains = ScriptableObject.CreateInstance<Recipe>();
				chains.name = "Recipe_BetterTweaks_Chain";
				chains.m_item = chain;
				chains.m_amount = 1;
				chains.m_minStationLevel = 1;
				chains.m_enabled = true;
				chains.m_craftingStation = forge;
				chains.m_resources = new[] { new Piece.Requirement { m_resItem = iron, m_amount = 1, m_amountPerLevel = 0, m_recover = true } };
			}
			if (!__instance.m_recipes.Contains(chains))
				__instance.m_recipes.Add(chains);
		} else
			RemoveChains();

		if (Plugin.Settings.On("Crafting", "Craft Lantern at Forge"))
			foreach (var recipe in __instance.m_recipes.Where(r => r.m_item && r.m_item.name == "Lantern"))
				overrides.Set(recipe, nameof(Recipe.m_craftingStation), () => recipe.m_craftingStation, value => recipe.m_craftingStation = value, forge);
	}

	/// <summary>
	/// Detaches the chain recipe from the owning database before destroying it, so the database
	/// holds no destroyed recipe.
	/// </summary>
	static void RemoveChains() {
		if (!chains)
			return;
		if (owner) owner.m_recipes.Remove(chains);
		Object.Destroy(chains);
		chains = null;
	}

	internal static void Refresh() { if (ObjectDB.instance) Registered(ObjectDB.instance); }
	internal static void Close() { overrides.Restore(); RemoveChains(); owner = null; }
}

/// <summary>
/// Lets one key toggle the alternative-placement input while building, in place of holding it, and
/// rewrites the build key hints to match.
/// </summary>
internal static class FreePlacement {
	static readonly OwnedOverrides hintOverrides = new OwnedOverrides();
	static Player owner;
	static bool toggled;
	static bool Enabled => Plugin.Settings.On("Building", "Free Placement Toggle");

	internal static void Install(PatchRegistry patches) {
		patches.AddTranspiler(typeof(Player), "UpdatePlacementGhost", typeof(FreePlacement), nameof(PlacementInput));
		patches.Add(typeof(KeyHints), "UpdateHints", [], typeof(FreePlacement), nameof(ResetHints), nameof(UpdateHints));
	}

	static void ResetHints() => hintOverrides.Restore();

	/// <summary>
	/// Postfix paired with the ResetHints prefix, so each pass starts from restored text. Only
	/// hints that mention alternative placement change, and only for keyboard input.
	/// </summary>
	static void UpdateHints(KeyHints __instance) {
		if (!Enabled || ZInput.IsGamepadActive() || !__instance.m_buildHints)
			return;
		var keyboardShortcut = Plugin.Settings.Get<KeyboardShortcut>("Building", "Snap Toggle Key");
		// Modifiers come first, then the main key, joined with " + ", so a single modifier and a
		// main key yield two display names.
		var keyName = keyboardShortcut.MainKey == KeyCode.None ? "None" : string.Join(" + ", keyboardShortcut.Modifiers.Concat([keyboardShortcut.MainKey]).Select(ZInput.KeyCodeToDisplayName));
		var local = Localization.instance;
		var templates = Fields.Get<Dictionary<TMPro.TMP_Text, string>>(local, "textMeshStrings");
		var texts = __instance.m_buildHints.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true);
		for (var index = 0; index < texts.Length; index++) {
			var text = texts[index];
			string template;
			string value = templates.TryGetValue(text, out template) ? template : text.text;
			if (text == __instance.m_buildAlternativePlacingKey && ZInput.IsNonClassicFunctionality())
				value = text.text.Replace(local.Localize("$KEY_AltKeys") + " + ", "").Replace(local.Localize("$KEY_AltPlace"), keyName);
			else if (value.Contains("$KEY_AltPlace"))
				value = local.Localize(value.Replace("$KEY_AltKeys + ", "").Replace("$KEY_AltPlace", keyName));
			else
				continue;
			// The setter checks the text still exists, because restoring can happen after the UI
			// object is destroyed.
			hintOverrides.Set(text, nameof(TMPro.TextMeshProUGUI.text), () => text ? text.text : null, newValue => {
				if (text)
					text.text = newValue;
			}, value);
		}
	}

	internal static void Tick() => UpdateToggle(Player.m_localPlayer, Enabled, InventorySlots.InputAllowed && SnapPressed());

	static bool SnapPressed() {
		var shortcut = Plugin.Settings.Get<KeyboardShortcut>("Building", "Snap Toggle Key");
		return shortcut.MainKey != KeyCode.None && ZInput.GetKeyDown(shortcut.MainKey, false) && shortcut.Modifiers.All(key => ZInput.GetKey(key, false));
	}

	/// <summary>
	/// A different local player or leaving place mode resets the toggle to off.
	/// </summary>
	static void UpdateToggle(Player player, bool enabled, bool pressed) {
		if (owner != player) {
			owner = player;
			toggled = false;
		}
		if (!enabled || !player || player.IsDead() || !player.InPlaceMode()) {
			toggled = false;
			return;
		}
		if (pressed) {
			toggled = !toggled;
			player.Message(MessageHud.MessageType.Center, toggled ? "Snapping off" : "Snapping on", 0, null, false);
		}
	}

	/// <summary>
	/// Stands in for ZInput.GetButton at the patched sites: "AltPlace" reports the toggle for the
	/// tracked local player, and every other button passes straight through.
	/// </summary>
	static bool PlacementButton(string name) => name == "AltPlace" && Enabled && owner == Player.m_localPlayer ? toggled : ZInput.GetButton(name);

	/// <summary>
	/// Transpiler for UpdatePlacementGhost: retargets each GetButton call whose string argument is
	/// "AltPlace" loaded just before it. Any count other than exactly two aborts the patch instead
	/// of changing placement only in part.
	/// </summary>
	static IEnumerable<CodeInstruction> PlacementInput(IEnumerable<CodeInstruction> instructions) {
		var code = new List<CodeInstruction>(instructions);
		var from = typeof(ZInput).GetMethod(nameof(ZInput.GetButton), [typeof(string)]);
		var to = typeof(FreePlacement).GetMethod(nameof(PlacementButton), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
		var replaced = 0;
		for (var index = 1; index < code.Count; index++)
			if (code[index - 1].opcode == System.Reflection.Emit.OpCodes.Ldstr && (string)code[index - 1].operand == "AltPlace" && code[index].Calls(from)) {
				code[index].operand = to;
				replaced++;
			}
		if (replaced != 2)
			throw new InvalidOperationException("Unsupported free-placement input sites: " + replaced);
		return code;
	}

	internal static void Close() { ResetHints(); owner = null; toggled = false; }
}
