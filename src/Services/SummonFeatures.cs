/*
 * Extends a skeleton-summoning staff through Harmony patches: casting, spawning, unsummoning,
 * refunds, gear, key hints and tooltip. The thread-static `current` holds the active Cast. It is
 * set when the staff's primary attack starts and swapped back in around Attack triggers and each
 * step of the spawn coroutine, so health and eitr drained from the caster in that window go into
 * Paid and EitrPaid, and skeletons that wake in that window are added to the cast. SaveCost splits
 * the paid totals over the cast's live skeletons and writes each share to its ZDO. The staff's
 * secondary attack unsummons: the local player pays eitr, plays the attack visuals and sends one
 * RPC per peer that owns some of their skeletons. Each peer dismisses those skeletons after an
 * effect delay and replies with a health refund, which is applied once every peer has answered or
 * a timeout ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BetterTweaks.Patching;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace BetterTweaks.Services
{
    internal static class SummonFeatures
    {
        /// <summary>
        /// Four tiers of seven prefab names, laid out the way Gear indexes a loadout: slots 0–1 are
        /// main-weapon choices, 2–3 off-hand choices, 4–6 chest, legs and cape.
        /// </summary>
        internal static readonly string[][] melee =
        {
            new[] { "SwordBronze", "MaceBronze", "ShieldWood", "ShieldBronzeBuckler", "ArmorBronzeChest", "ArmorBronzeLegs", "CapeDeerHide" },
            new[] { "SwordIron", "MaceIron", "ShieldIronBuckler", "ShieldBanded", "ArmorIronChest", "ArmorIronLegs", "CapeLinen" },
            new[] { "SwordSilver", "MaceSilver", "ShieldSilver", "ShieldSerpentscale", "ArmorWolfChest", "ArmorWolfLegs", "CapeWolf" },
            new[] { "SwordBlackmetal", "MaceNeedle", "ShieldBlackmetal", "ShieldCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs", "CapeLox" }
        };

        /// <summary>
        /// Same layout as melee, but the off-hand slots are null because Gear picks an off-hand
        /// only for melee skeletons; a repeated bow in slots 0–1 makes that tier's weapon fixed.
        /// </summary>
        internal static readonly string[][] ranged =
        {
            new[] { "BowFineWood", "BowFineWood", null, null, "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "CapeTrollHide" },
            new[] { "BowHuntsman", "BowHuntsman", null, null, "ArmorRootChest", "ArmorRootLegs", "CapeDeerHide" },
            new[] { "BowDraugrFang", "BowDraugrFang", null, null, "ArmorFenringChest", "ArmorFenringLegs", "CapeLinen" },
            new[] { "BowDraugrFang", "BowSpineSnap", null, null, "ArmorPaddedCuirass", "ArmorPaddedGreaves", "CapeFeather" }
        };

        /// <summary>
        /// Binds each started staff Attack to its Cast. The weak table lets an entry disappear with
        /// its Attack, and Add throws on an existing key, which is why callers Remove first.
        /// </summary>
        private static readonly ConditionalWeakTable<Attack, Cast> attacks = new ConditionalWeakTable<Attack, Cast>();
        /// <summary>
        /// The cast whose costs and spawns are being recorded right now; every patch that changes
        /// it saves the previous value and restores it afterwards, so nested calls unwind
        /// correctly.
        /// </summary>
        [ThreadStatic] private static Cast current;
        /// <summary>
        /// Records the cast a SpawnAbility was set up under, so its later Spawn coroutine finds
        /// that cast even after `current` has been restored.
        /// </summary>
        private static readonly ConditionalWeakTable<SpawnAbility, Cast> abilities = new ConditionalWeakTable<SpawnAbility, Cast>();
        /// <summary>
        /// Friendly skeletons seen in Awake and not yet destroyed, kept so Refresh can reapply
        /// speed settings.
        /// </summary>
        private static readonly HashSet<Humanoid> skeletons = new HashSet<Humanoid>();
        private static readonly int QualityKey = "lorrira.bettertweaks.summon.quality.v1".GetStableHashCode();
        private static readonly int RangedKey = "lorrira.bettertweaks.summon.ranged.v1".GetStableHashCode();
        /// <summary>
        /// Player id of the summoner on each skeleton's ZDO; DismissSummons writes 0 to release a
        /// skeleton.
        /// </summary>
        internal static readonly int OwnerKey = "lorrira.bettertweaks.summon.owner.v1".GetStableHashCode();
        internal static readonly int CostKey = "lorrira.bettertweaks.summon.cost.v1".GetStableHashCode();
        internal static readonly int EitrCostKey = "lorrira.bettertweaks.summon.eitr.v1".GetStableHashCode();
        /// <summary>
        /// Holds the original values of key-hint objects changed by Hints, so ResetHints can write
        /// them back.
        /// </summary>
        private static readonly OwnedOverrides hintOverrides = new OwnedOverrides();
        private const string UnsummonRpc = "BM_Unsummon_v1";
        private const string RefundRpc = "BM_SummonRefund_v1";
        /// <summary>
        /// The one unsummon request still awaiting refunds; while it is non-null, Unsummon refuses
        /// to start another.
        /// </summary>
        private static Refund pending;
        /// <summary>
        /// Player whose unsummon animation is playing; IsUnsummoning uses it to suppress the real
        /// attack triggers and play effects only.
        /// </summary>
        private static Player visualCaster;
        private static ItemDrop.ItemData visualWeapon;
        /// <summary>
        /// Incremented for each request so ReceiveRefund can ignore late replies that belong to an
        /// earlier request.
        /// </summary>
        private static long nextRefund;
        private const float ExtraDeathDelay = 0.5f;
        private const float RefundTimeoutSeconds = 5f;
        /// <summary>
        /// Skeletons currently inside a DismissSummons run; a second request for the same id is
        /// skipped, so no skeleton is dismissed or refunded twice.
        /// </summary>
        private static readonly HashSet<ZDOID> dismissing = new HashSet<ZDOID>();

        internal static void Install(PatchRegistry patches)
        {
            // By their signatures, BeginAttack, Started and EndAttack act as prefix, postfix and
            // finalizer; the finalizer restores `current` even if StartAttack throws.
            patches.Add(typeof(Humanoid), "StartAttack", new[] { typeof(Character), typeof(bool) }, typeof(SummonFeatures), "BeginAttack", "Started", "EndAttack");
            patches.Add(typeof(Humanoid), "OnAttackTrigger", Type.EmptyTypes, typeof(SummonFeatures), "UnsummonTrigger");
            patches.Add(typeof(Humanoid), "OnWeaponTrailStart", Type.EmptyTypes, typeof(SummonFeatures), "UnsummonTrail");
            // Each Attack method that can fire the staff projectile is wrapped so `current`
            // becomes that Attack's cast for the call; only Update takes a float argument.
            foreach (string method in new[] { "Update", "FireProjectileBurst", "DoAreaAttack", "DoMeleeAttack", "DoNonAttack" })
            {
                patches.Add(typeof(Attack), method, method == "Update" ? new[] { typeof(float) } : Type.EmptyTypes, typeof(SummonFeatures), "BeginTrigger", null, "EndTrigger");
            }
            // Health and eitr are read before and after each drain, so only the amount actually
            // removed from the caster is counted.
            patches.Add(typeof(Character), "UseHealth", new[] { typeof(float) }, typeof(SummonFeatures), "BeforeCost", "AfterCost");
            patches.Add(typeof(Player), "UseEitr", new[] { typeof(float) }, typeof(SummonFeatures), "BeforeEitr", "AfterEitr");
            // The two RPC handlers are registered in a postfix of ZNet.Awake.
            patches.Add(typeof(ZNet), "Awake", Type.EmptyTypes, typeof(SummonFeatures), null, "RegisterRpc");
            patches.Add(typeof(SpawnAbility), "Setup", new[] { typeof(Character), typeof(Vector3), typeof(float), typeof(HitData), typeof(ItemDrop.ItemData), typeof(ItemDrop.ItemData) }, typeof(SummonFeatures), "Setup");
            patches.Add(typeof(SpawnAbility), "Spawn", Type.EmptyTypes, typeof(SummonFeatures), null, "Spawn");
            patches.Add(typeof(Humanoid), "Awake", Type.EmptyTypes, typeof(SummonFeatures), null, "Awake");
            patches.Add(typeof(Humanoid), "OnDestroy", Type.EmptyTypes, typeof(SummonFeatures), "Forget");
            patches.Add(typeof(Humanoid), "GiveDefaultItems", Type.EmptyTypes, typeof(SummonFeatures), "Gear");
            patches.Add(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) }, typeof(SummonFeatures), null, "Tooltip");
            patches.Add(typeof(KeyHints), "UpdateHints", Type.EmptyTypes, typeof(SummonFeatures), "ResetHints", "Hints");
        }

        /// <summary>
        /// Runs before every UpdateHints so the game sees its own values again; Hints then
        /// reapplies the overrides for that frame.
        /// </summary>
        private static void ResetHints() => hintOverrides.Restore();

        /// <summary>
        /// Applies only while unsuming is enabled and the local player holds the staff. The staff
        /// is matched by its shared name token.
        /// </summary>
        private static void Hints(KeyHints __instance)
        {
            Player player = Player.m_localPlayer;
            if (!MagicSettings.Unsummoning || !player || player.GetCurrentWeapon()?.m_shared.m_name != "$item_staffskeleton") return;
            // Both the keyboard and gamepad secondary-attack rows are forced active and
            // relabelled.
            GameObject[] rows = { __instance.m_secondaryAttackKB, __instance.m_secondaryAttackGP };
            for (int i = 0; i < rows.Length; ++i)
            {
                GameObject row = rows[i];
                if (!row) continue;
                // The getter and setter let the override store read the current value and later
                // put it back.
                hintOverrides.Set<bool>(row, "active", () => row && row.activeSelf, (bool value) => { if (row) row.SetActive(value); }, true);
                TextMeshProUGUI[] texts = row.GetComponentsInChildren<TextMeshProUGUI>(true);
                for (int j = 0; j < texts.Length; ++j)
                {
                    TextMeshProUGUI text = texts[j];
                    string label = text.text;
                    // Both the raw token and its localized text are replaced; the regex then
                    // catches a literal phrase, e.g. "Secondary Attack" becomes "Unsummon".
                    foreach (string key in new[] { "$hud_secondaryattack", "$hud_secondary" })
                        label = label.Replace(key, "Unsummon").Replace(Localization.instance.Localize(key), "Unsummon");
                    label = Regex.Replace(label, @"\bsecondary\s+attack\b", "Unsummon", RegexOptions.IgnoreCase);
                    // Text that did not change is skipped, so no needless override is recorded.
                    if (label == text.text) continue;
                    hintOverrides.Set<string>(text, "text", () => { return !text ? null : text.text; }, (string value) => { if (text) text.text = value; }, label);
                }
            }
        }

        /// <summary>
        /// `__0` is the item being described. The percent uses format "0.#", so 50 prints "50" and
        /// 12.5 prints "12.5".
        /// </summary>
        private static void Tooltip(ItemDrop.ItemData __0, ref string __result)
        {
            if (MagicSettings.Unsummoning && __0?.m_shared.m_name == "$item_staffskeleton")
                __result += "\n\n<color=orange>Unsummon</color> (secondary attack)\nDismiss your skeletons and recover " + MagicSettings.HealthPercent.ToString("0.#") + "% of their original health cost. Costs " + UnsummonEitr.ToString("0.#") + " Eitr.";
        }

        /// <summary>
        /// State for one staff cast: the caster, its quality tier, the totals drained, and the
        /// skeletons it produced.
        /// </summary>
        internal sealed class Cast
        {
            internal Player Player;
            internal int Quality;
            internal float Paid;
            internal float EitrPaid;
            internal bool Cancelled;
            /// <summary>
            /// Retired marks a summon whose share is frozen and no longer recalculated.
            /// </summary>
            internal sealed class Summon { internal ZDOID Id; internal float Cost; internal float EitrCost; internal bool Retired; }
            internal readonly List<Summon> Summons = new List<Summon>();

            /// <summary>
            /// Recomputes each live summon's share of the cost. Summons that are retired, gone,
            /// owned elsewhere or released keep their last share, and that share is subtracted from
            /// the total. Example: Paid 60, one summon retired at 20, two live: each live summon
            /// gets (60 − 20) / 2 = 20. When none are live, nothing is written.
            /// </summary>
            internal void SaveCost()
            {
                if (!Player || ZDOMan.instance == null) return;
                float retiredHealth = 0f, retiredEitr = 0f;
                var live = new List<(Summon summon, ZDO zdo)>();
                foreach (var entry in Summons)
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(entry.Id);
                    // A summon retires once its ZDO is missing, is owned by another peer, or no
                    // longer carries this player's id. DismissSummons zeroes OwnerKey, which also
                    // triggers this.
                    if (entry.Retired || zdo == null || !zdo.IsOwner() || zdo.GetLong(OwnerKey, 0L) != Player.GetPlayerID())
                    {
                        entry.Retired = true;
                        retiredHealth += entry.Cost;
                        retiredEitr += entry.EitrCost;
                    }
                    else live.Add((entry, zdo));
                }
                foreach (var (entry, zdo) in live)
                {
                    // The Max keeps a share from going negative when retired shares exceed the
                    // total paid.
                    entry.Cost = Mathf.Max(0f, Paid - retiredHealth) / live.Count;
                    entry.EitrCost = Mathf.Max(0f, EitrPaid - retiredEitr) / live.Count;
                    if (zdo.IsOwner())
                    {
                        zdo.Set(CostKey, entry.Cost);
                        zdo.Set(EitrCostKey, entry.EitrCost);
                    }
                }
            }
        }

        /// <summary>
        /// Carries the outer `current` from the StartAttack prefix to its finalizer.
        /// </summary>
        internal sealed class AttackScope { internal Cast Previous; }

        /// <summary>
        /// `__1` is the secondary-attack flag. `current` is cleared first so unrelated attacks
        /// never inherit an outer cast. While an unsummon is in progress the original is skipped
        /// and the result echoes the flag. The staff's secondary never runs the original: it
        /// reports false when unsuming is disabled, otherwise calls Unsummon for a living local
        /// player and reports true. Primary attacks start a Cast whose quality is clamped, e.g.
        /// item quality 5 becomes tier 4.
        /// </summary>
        private static bool BeginAttack(Humanoid __instance, bool __1, ref bool __result, out AttackScope __state)
        {
            __state = new AttackScope { Previous = current };
            current = null;
            if (IsUnsummoning(__instance)) { __result = __1; return false; }
            ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
            if (!(__instance is Player player) || weapon?.m_shared.m_name != "$item_staffskeleton") return true;
            if (__1)
            {
                if (!MagicSettings.Unsummoning) { __result = false; return false; }
                if (player == Player.m_localPlayer && !player.IsDead() && player.GetHealth() > 0f) Unsummon(player);
                __result = true; return false;
            }
            current = new Cast { Player = player, Quality = Mathf.Clamp(weapon.m_quality, 1, 4) };
            return true;
        }

        /// <summary>
        /// Once StartAttack succeeds, the Attack it created is bound to the new cast so later
        /// trigger calls can find it.
        /// </summary>
        private static void Started(Humanoid __instance, bool __result)
        {
            if (!__result || current == null) return;
            Attack attack = Fields.Get<Attack>(__instance, "m_currentAttack");
            if (attack != null) { attacks.Remove(attack); attacks.Add(attack, current); }
        }

        /// <summary>
        /// Returning the exception lets Harmony rethrow it after `current` is restored.
        /// </summary>
        private static Exception EndAttack(AttackScope __state, Exception __exception) { if (__state != null) current = __state.Previous; return __exception; }

        /// <summary>
        /// Selects the cast for this Attack call. An unbound staff Attack keeps the current cast;
        /// any other Attack clears it, so its costs are not charged to a summon.
        /// </summary>
        private static void BeginTrigger(Attack __instance, out Cast __state)
        {
            __state = current;
            current = attacks.TryGetValue(__instance, out Cast cast) ? cast : Fields.Get<ItemDrop.ItemData>(__instance, "m_weapon")?.m_shared.m_name == "$item_staffskeleton" ? current : null;
        }

        private static Exception EndTrigger(Cast __state, Exception __exception) { current = __state; return __exception; }
        /// <summary>
        /// A zero state means either "not the caster" or "health was already zero"; AfterCost skips
        /// both cases.
        /// </summary>
        private static void BeforeCost(Character __instance, out float __state) => __state = current?.Player == __instance ? __instance.GetHealth() : 0f;
        /// <summary>
        /// Only drops count, e.g. health 100 → 70 adds 30; healing during the call adds nothing.
        /// The split is refreshed immediately.
        /// </summary>
        private static void AfterCost(Character __instance, float __state) { if (current?.Player == __instance && __state > 0f) { current.Paid += Mathf.Max(0f, __state - __instance.GetHealth()); current.SaveCost(); } }
        private static void BeforeEitr(Player __instance, out float __state) => __state = current?.Player == __instance ? __instance.GetEitr() : 0f;
        /// <summary>
        /// Unlike health, eitr is counted even when it started at zero.
        /// </summary>
        private static void AfterEitr(Player __instance, float __state) { if (current?.Player == __instance) { current.EitrPaid += Mathf.Max(0f, __state - __instance.GetEitr()); current.SaveCost(); } }
        /// <summary>
        /// Any old binding is removed before re-adding, because ConditionalWeakTable.Add throws on
        /// an existing key.
        /// </summary>
        private static void Setup(SpawnAbility __instance) { abilities.Remove(__instance); if (current != null) abilities.Add(__instance, current); }

        /// <summary>
        /// Wraps the spawn coroutine so each step runs with `current` set to the cast. Skeletons
        /// that wake during a step are therefore stamped and added to that cast, and the split is
        /// recalculated after each step.
        /// </summary>
        private sealed class SpawnIterator : IEnumerator, IDisposable
        {
            private readonly IEnumerator inner;
            private readonly Cast cast;
            internal SpawnIterator(IEnumerator inner, Cast cast) { this.inner = inner; this.cast = cast; }
            public object Current => inner.Current;
            public bool MoveNext()
            {
                // Stops the coroutine once the cast is cancelled or the caster begins unsumming,
                // and marks the cast cancelled so every later step also stops.
                if (cast.Cancelled || IsUnsummoning(cast.Player)) { cast.Cancelled = true; Dispose(); return false; }
                Cast previous = current; current = cast;
                try { bool result = inner.MoveNext(); cast.SaveCost(); return result; }
                finally { current = previous; }
            }
            public void Reset() => inner.Reset();
            public void Dispose() => (inner as IDisposable)?.Dispose();
        }

        /// <summary>
        /// The cast is taken from the Setup binding first, falling back to whatever is current when
        /// Spawn is called.
        /// </summary>
        private static void Spawn(SpawnAbility __instance, ref IEnumerator __result)
        { Cast cast = abilities.TryGetValue(__instance, out Cast owned) ? owned : current; if (cast != null) __result = new SpawnIterator(__result, cast); }
        /// <summary>
        /// Friendly skeletons are recognised by an ordinal prefix match on the GameObject name.
        /// </summary>
        private static bool Friendly(Humanoid human) { return human.name.StartsWith("Skeleton_Friendly", StringComparison.Ordinal); }

        /// <summary>
        /// Every friendly skeleton is tracked and gets speed overrides. Only one that wakes during
        /// a tracked cast on a peer that owns it gets stamped with quality, ranged flag and owner,
        /// and is added to the cast.
        /// </summary>
        private static void Awake(Humanoid __instance)
        {
            if (!Friendly(__instance)) return;
            skeletons.Add(__instance);
            Stats(__instance);
            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (current == null || nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            ZDO zdo = nview.GetZDO();
            zdo.Set(QualityKey, current.Quality);
            float chance = MagicSettings.ArcherChance;
            // ArcherChance is a percent. 100 or more is always ranged, because Random.value can
            // return exactly 1; 25 means Random.value < 0.25.
            zdo.Set(RangedKey, chance >= 100f || UnityEngine.Random.value < chance / 100f);
            zdo.Set(OwnerKey, current.Player.GetPlayerID());
            current.Summons.Add(new Cast.Summon { Id = zdo.m_uid });
            current.SaveCost();
        }

        /// <summary>
        /// Also drops any stat overrides stored for the destroyed skeleton.
        /// </summary>
        private static void Forget(Humanoid __instance) { skeletons.Remove(__instance); Plugin.Overrides.Forget(__instance); }
        /// <summary>
        /// True for the player playing the unsummon visuals or awaiting refunds.
        /// </summary>
        private static bool IsUnsummoning(Humanoid human) { return human && (human == visualCaster || human == pending?.Player); }

        /// <summary>
        /// Uses the attack's origin joint on the visual model, falling back to the player transform
        /// when there is no visual, no joint name or no such child.
        /// </summary>
        private static Transform CastOrigin(Player player, Attack attack)
        {
            GameObject visual = player.GetVisual();
            return !visual || string.IsNullOrEmpty(attack.m_attackOriginJoint) ? player.transform :
                Utils.FindChild(visual.transform, attack.m_attackOriginJoint) ?? player.transform;
        }

        private static void CastEffects(Player player, EffectList shared, EffectList attack, Transform origin, Transform parent)
        {
            shared.Create(origin.position, player.transform.rotation, parent, 1f, -1, player.GetZDOID());
            attack.Create(origin.position, player.transform.rotation, parent, 1f, -1, player.GetZDOID());
        }

        /// <summary>
        /// While unsumming, the real trigger is suppressed so no projectile or spawn happens; the
        /// visual caster gets only the trigger effects.
        /// </summary>
        private static bool UnsummonTrigger(Humanoid __instance)
        {
            if (!IsUnsummoning(__instance)) return true;
            if (__instance == visualCaster && visualWeapon != null)
            {
                ItemDrop.ItemData.SharedData shared = visualWeapon.m_shared;
                CastEffects(visualCaster, shared.m_triggerEffect, shared.m_attack.m_triggerEffect, CastOrigin(visualCaster, shared.m_attack), null);
            }
            return false;
        }

        /// <summary>
        /// Same as UnsummonTrigger, for trail-start effects; here the effects are parented to the
        /// player.
        /// </summary>
        private static bool UnsummonTrail(Humanoid __instance)
        {
            if (!IsUnsummoning(__instance)) return true;
            if (__instance == visualCaster && visualWeapon != null)
            {
                ItemDrop.ItemData.SharedData shared = visualWeapon.m_shared;
                CastEffects(visualCaster, shared.m_trailStartEffect, shared.m_attack.m_trailStartEffect, CastOrigin(visualCaster, shared.m_attack), visualCaster.transform);
            }
            return false;
        }

        /// <summary>
        /// Waits 0.1 s of real time, then polls each frame until the attack ends or the player is
        /// gone. Afterwards it clears the visual state only if it still belongs to this player.
        /// </summary>
        private static IEnumerator EndVisualCast(Player player)
        {
            yield return new WaitForSecondsRealtime(0.1f);
            while (player && player.InAttack()) yield return null;
            if (visualCaster == player) { visualCaster = null; visualWeapon = null; }
        }

        private static float UnsummonEitr => MagicSettings.UnsummonEitr;
        private static void RegisterRpc()
        {
            ZRoutedRpc.instance.Register<ZPackage>(UnsummonRpc, ReceiveUnsummon);
            ZRoutedRpc.instance.Register<ZPackage>(RefundRpc, ReceiveRefund);
        }

        /// <summary>
        /// Finds every ZDO tagged with this player's id that has an owning peer and health above
        /// zero, grouped by owning peer. With no such skeleton nothing is spent; if eitr is short,
        /// the bar flashes and nothing happens.
        /// </summary>
        private static void Unsummon(Player player)
        {
            if (pending != null || visualCaster || ZDOMan.instance == null || ZRoutedRpc.instance == null) return;
            long owner = player.GetPlayerID();
            if (owner == 0) return;
            var groups = ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.Long, OwnerKey)
                .Select(id => ZDOMan.instance.GetZDO(id))
                .Where(zdo => zdo != null && zdo.GetLong(OwnerKey, 0L) == owner && zdo.HasOwner() && SummonHealth(zdo) > 0f)
                .GroupBy(zdo => zdo.GetOwner())
                .ToArray();
            if (groups.Length == 0) return;
            if (player.GetEitr() < UnsummonEitr) { if (Hud.instance) Hud.instance.EitrBarEmptyFlash(); return; }

            player.UseEitr(UnsummonEitr);
            // Any running attack is stopped. If it was a staff cast, that cast is marked cancelled
            // so its spawn coroutine ends at its next step.
            Attack active = Fields.Get<Attack>(player, "m_currentAttack");
            if (active != null)
            {
                if (attacks.TryGetValue(active, out Cast cast)) cast.Cancelled = true;
                active.Stop();
            }
            Fields.Set(player, "m_currentAttack", null);
            Attack attack = player.GetCurrentWeapon()?.m_shared.m_attack;
            // Picks the animation trigger. A chain attack uses its first link (suffix "0");
            // otherwise, with three random variants, the suffix is 0, 1 or 2.
            if (attack != null && !string.IsNullOrEmpty(attack.m_attackAnimation))
            {
                visualCaster = player;
                visualWeapon = player.GetCurrentWeapon();
                Transform origin = CastOrigin(player, attack);
                CastEffects(player, visualWeapon.m_shared.m_startEffect, attack.m_startEffect, origin, origin);
                string animation = attack.m_attackAnimation;
                if (attack.m_attackChainLevels > 1) animation += "0";
                else if (attack.m_attackRandomAnimations >= 2) animation += UnityEngine.Random.Range(0, attack.m_attackRandomAnimations).ToString();
                player.GetZAnim()?.SetTrigger(animation);
                player.StartCoroutine(EndVisualCast(player));
            }
            // The refund waits for one reply from each owning peer.
            var refund = new Refund { Id = ++nextRefund, Player = player };
            foreach (var group in groups) refund.Waiting.Add(group.Key);
            pending = refund;
            // Package order — request id, caster ZDOID, count, skeleton ZDOIDs — must match the
            // reads in ReceiveUnsummon and DismissSummons.
            foreach (var group in groups)
            {
                var package = new ZPackage();
                package.Write(refund.Id);
                package.Write(player.GetZDOID());
                package.Write(group.Count());
                foreach (ZDO zdo in group) package.Write(zdo.m_uid);
                ZRoutedRpc.instance.InvokeRoutedRPC(group.Key, UnsummonRpc, package);
            }
            // If every reply already completed the refund during the sends, pending has been
            // cleared and no timeout is needed.
            if (pending == refund) ZNetScene.instance.StartCoroutine(RefundTimeout(refund));
        }

        /// <summary>
        /// Acts only if the caster's ZDO is owned by the sender, unsuming is enabled here, and the
        /// caster has a player id and health left.
        /// </summary>
        private static void ReceiveUnsummon(long sender, ZPackage package)
        {
            long request = package.ReadLong();
            ZDO causer = ZDOMan.instance.GetZDO(package.ReadZDOID());
            if (causer == null || causer.GetOwner() != sender || !MagicSettings.Unsummoning) return;
            long owner = causer.GetLong(ZDOVars.s_playerID, 0L);
            if (owner == 0 || SummonHealth(causer) <= 0f) return;
            ZNetScene.instance.StartCoroutine(DismissSummons(sender, request, owner, package));
        }

        /// <summary>
        /// Returns the SpawnAbility on the staff's projectile prefab, used for its effects and
        /// delay; null when any link is missing.
        /// </summary>
        private static SpawnAbility StaffAbility()
        {
            ItemDrop staff = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("StaffSkeleton")?.GetComponent<ItemDrop>() : null;
            return staff?.m_itemData.m_shared.m_attack?.m_attackProjectile?.GetComponent<SpawnAbility>();
        }

        /// <summary>
        /// Plays the skeleton's death effects. Any ragdoll gets the skeleton's level colours and
        /// current velocity and drops no items.
        /// </summary>
        private static void UnsummonEffects(Humanoid human)
        {
            Vector3 point = human.transform.position;
            Quaternion rotation = human.transform.rotation;
            foreach (GameObject effect in human.m_deathEffects.Create(point, rotation, human.transform))
            {
                Ragdoll ragdoll = effect.GetComponent<Ragdoll>();
                if (!ragdoll) continue;
                float hue = 0f, saturation = 0f, value = 0f;
                LevelEffects levels = human.GetComponentInChildren<LevelEffects>();
                if (levels) levels.GetColorChanges(out hue, out saturation, out value);
                Rigidbody body = human.GetComponent<Rigidbody>();
                ragdoll.m_dropItems = false;
                ragdoll.Setup(body ? body.linearVelocity : Vector3.zero, hue, saturation, value, null, human.GetLevel(), false);
            }
        }

        /// <summary>
        /// Accepts a reply only for the current request and only from a peer still awaited.
        /// Removing that peer makes duplicate replies no-ops. Non-finite or non-positive amounts
        /// are dropped.
        /// </summary>
        private static void ReceiveRefund(long sender, ZPackage package)
        {
            long id = package.ReadLong();
            float health = package.ReadSingle(), eitr = package.ReadSingle();
            Refund refund = pending;
            if (refund == null || refund.Id != id || !refund.Waiting.Remove(sender)) return;
            if (!float.IsNaN(health) && !float.IsInfinity(health) && health > 0f) refund.Health += health;
            if (!float.IsNaN(eitr) && !float.IsInfinity(eitr) && eitr > 0f) refund.Eitr += eitr;
            if (refund.Waiting.Count == 0) FinishRefund(refund);
        }

        /// <summary>
        /// Reads current health; when it is unset, falls back to max health, then to 0.
        /// </summary>
        private static float SummonHealth(ZDO zdo) => zdo.GetFloat(ZDOVars.s_health, zdo.GetFloat(ZDOVars.s_maxHealth, 0f));

        /// <summary>
        /// Phase one validates each id: owned here, same summoner, alive, a friendly skeleton
        /// prefab, not already being dismissed. It pins the pre-spawn effects to each loaded
        /// skeleton. Phase two re-checks after the wait, because state may change meanwhile, then
        /// releases and destroys each skeleton and adds up its refund.
        /// </summary>
        private static IEnumerator DismissSummons(long sender, long request, long owner, ZPackage package)
        {
            var dismissed = new List<ZDOID>();
            var deathGuards = new List<UnityEngine.Animations.PositionConstraint>();
            SpawnAbility ability = StaffAbility();
            bool delayed = false;
            float refundHealth = 0f, refundEitr = 0f;
            int count = package.ReadInt();
            try
            {
                for (int i = 0; i < count; ++i)
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(package.ReadZDOID());
                    if (zdo == null || !zdo.IsOwner() || zdo.GetLong(OwnerKey, 0L) != owner || SummonHealth(zdo) <= 0f) continue;
                    GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                    if (!prefab || !prefab.name.StartsWith("Skeleton_Friendly", StringComparison.Ordinal)) continue;
                    GameObject instance = ZNetScene.instance.FindInstance(zdo.m_uid);
                    Humanoid human = instance ? instance.GetComponent<Humanoid>() : null;
                    if (human && human.IsDead() || !dismissing.Add(zdo.m_uid)) continue;
                    dismissed.Add(zdo.m_uid);
                    if (human && ability)
                    {
                        foreach (GameObject effect in ability.m_preSpawnEffects.Create(human.transform.position, human.transform.rotation))
                        {
                            // The constraint makes the effect follow the skeleton; world-space
                            // particles are switched to local so they move with it too.
                            var guard = effect.AddComponent<UnityEngine.Animations.PositionConstraint>();
                            guard.AddSource(new UnityEngine.Animations.ConstraintSource { sourceTransform = human.transform, weight = 1f });
                            guard.weight = 1f;
                            guard.translationOffset = UnityEngine.Vector3.zero;
                            guard.locked = true;
                            guard.constraintActive = true;
                            deathGuards.Add(guard);
                            foreach (ParticleSystem particles in effect.GetComponentsInChildren<ParticleSystem>(true))
                            {
                                ParticleSystem.MainModule main = particles.main;
                                if (main.simulationSpace == ParticleSystemSimulationSpace.World) main.simulationSpace = ParticleSystemSimulationSpace.Local;
                            }
                        }
                        // `delayed` is set only when ability is non-null, so the wait below can
                        // read ability safely.
                        delayed = true;
                    }
                }
                // Waits the staff's pre-spawn delay plus 0.5 s.
                if (delayed) yield return new WaitForSecondsRealtime(Mathf.Max(0f, ability.m_preSpawnDelay) + ExtraDeathDelay);
                foreach (ZDOID id in dismissed)
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(id);
                    if (zdo == null || !zdo.IsOwner() || zdo.GetLong(OwnerKey, 0L) != owner || SummonHealth(zdo) <= 0f) continue;
                    GameObject instance = ZNetScene.instance.FindInstance(id);
                    Humanoid human = instance ? instance.GetComponent<Humanoid>() : null;
                    if (human && human.IsDead()) continue;
                    float healthCost = zdo.GetFloat(CostKey, 0f);
                    // The keys are cleared before destruction, so the summon no longer matches any
                    // owner search and the caster's SaveCost retires it.
                    zdo.Set(OwnerKey, 0L);
                    zdo.Set(CostKey, 0f);
                    zdo.Set(EitrCostKey, 0f);
                    if (human)
                    {
                        skeletons.Remove(human);
                        if (ability) ability.m_spawnEffects.Create(human.transform.position, human.transform.rotation);
                        UnsummonEffects(human);
                    }
                    // A loaded skeleton is destroyed through the scene; one that is not loaded has
                    // only its ZDO destroyed.
                    if (instance) ZNetScene.instance.Destroy(instance);
                    else ZDOMan.instance.DestroyZDO(zdo);
                    // Example: a cost share of 30 with HealthPercent 50 gives 15.
                    refundHealth += RefundAmount(healthCost, 0f, MagicSettings.HealthPercent);
                }
            }
            finally
            {
                // Runs even if the coroutine is stopped mid-wait, so guards are removed and ids
                // leave `dismissing`; the Unity null check skips effects already destroyed.
                foreach (var guard in deathGuards) { if (guard) { guard.constraintActive = false; UnityEngine.Object.Destroy(guard); } }
                foreach (ZDOID id in dismissed) dismissing.Remove(id);
            }
            var refund = new ZPackage();
            refund.Write(request);
            refund.Write(refundHealth);
            refund.Write(refundEitr);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RefundRpc, refund);
        }

        /// <summary>
        /// Waits 5 s longer than the longest dismissal delay, e.g. pre-spawn delay 1 gives 6.5 s.
        /// It finishes only if the same request is still pending.
        /// </summary>
        private static IEnumerator RefundTimeout(Refund refund)
        {
            yield return new WaitForSecondsRealtime(RefundTimeoutSeconds + Mathf.Max(0f, StaffAbility()?.m_preSpawnDelay ?? 0f) + ExtraDeathDelay);
            if (pending == refund) FinishRefund(refund);
        }

        /// <summary>
        /// pending is cleared first, so a new unsummon is possible even if the player is gone or
        /// dead and nothing is applied.
        /// </summary>
        private static void FinishRefund(Refund refund)
        {
            pending = null;
            Player player = refund.Player;
            if (player && player == Player.m_localPlayer && !player.IsDead() && player.GetHealth() > 0f)
            {
                // Healing is capped at missing health: max 100, health 80, refund 30 heals 20.
                if (refund.Health > 0f) player.Heal(Mathf.Min(refund.Health, Mathf.Max(0f, player.GetMaxHealth() - player.GetHealth())), true);
                if (refund.Eitr > 0f) player.AddEitr(refund.Eitr);
            }
        }

        /// <summary>
        /// Returns flat + paid × percent. Non-finite paid counts as 0, negative paid as 0, and
        /// percent is clamped to 0–100%; paid 40 at 150% gives 40.
        /// </summary>
        internal static float RefundAmount(float paid, float flat, float percent)
        {
            return flat + (float.IsNaN(paid) || float.IsInfinity(paid) ? 0f : Mathf.Max(0f, paid)) * Mathf.Clamp01(percent / 100f);
        }

        /// <summary>
        /// Goes through Plugin.Overrides so the original speeds can be restored later.
        /// </summary>
        private static void Stats(Humanoid human)
        {
            Plugin.Overrides.Set(human, "m_speed", () => human.m_speed, (float value) => human.m_speed = value, MagicSettings.WalkSpeed);
            Plugin.Overrides.Set(human, "m_runSpeed", () => human.m_runSpeed, (float value) => human.m_runSpeed = value, MagicSettings.RunSpeed);
        }

        /// <summary>
        /// Replaces default gear only for a stamped friendly skeleton owned here. In every other
        /// case, or when the main pick is null or any prefab is missing, the original method runs.
        /// The RNG is seeded from the ZDOID hash, so picks follow the skeleton's id.
        /// </summary>
        private static bool Gear(Humanoid __instance)
        {
            if (!Friendly(__instance) || ObjectDB.instance == null) return true;
            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return true;
            ZDO zdo = nview.GetZDO();
            int quality = zdo.GetInt(QualityKey, 0);
            if (quality < 1) return true;
            bool ranged = zdo.GetBool(RangedKey, false);
            var random = new System.Random(zdo.m_uid.GetHashCode());
            string weapon = ranged ? "skeleton_bow2" : "skeleton_sword2";
            var itemsToGive = new List<string>();
            string[] loadout = MagicSettings.Loadout(ranged, quality);
            // The main weapon comes from slot 0 or 1; melee adds an off-hand from slot 2 or 3;
            // slots 4 onward are always added.
            string main = loadout[random.Next(2)];
            if (main == null) return true;
            itemsToGive.Add(main);
            if (!ranged) itemsToGive.Add(loadout[2 + random.Next(2)]);
            itemsToGive.AddRange(loadout.Skip(4));
            GameObject[] items = itemsToGive.Where(n => n != null).Select(n => ObjectDB.instance.GetItemPrefab(n)).ToArray();
            ItemDrop weaponItem = ObjectDB.instance.GetItemPrefab(weapon)?.GetComponent<ItemDrop>();
            if (items.Any(p => p == null) || weaponItem == null) return true;
            for (int i = 0; i < items.Length; ++i)
            {
                ItemDrop.ItemData item = __instance.PickupPrefab(items[i], 0);
                if (item == null) continue;
                // The first item gets a shallow copy of the skeleton weapon's shared data, and its
                // damages are then scaled by SummonDamage. The copy means the scaling is not
                // written into the prefab's shared object itself.
                if (i == 0) item.m_shared = (ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(weaponItem.m_itemData.m_shared, null);
                if (i == 0) item.m_shared.m_damages.Modify(MagicSettings.SummonDamage);
                // Non-weapon items are equipped directly.
                if (!item.IsWeapon()) __instance.EquipItem(item, false);
            }
            return false;
        }

        /// <summary>
        /// Drops destroyed skeletons (Unity null) and reapplies the current speed settings to the
        /// rest.
        /// </summary>
        internal static void Refresh()
        {
            skeletons.RemoveWhere(s => s == null);
            foreach (Humanoid skeleton in skeletons) Stats(skeleton);
        }

        /// <summary>
        /// Restores the hints and resets all static state.
        /// </summary>
        internal static void Close()
        {
            ResetHints(); skeletons.Clear(); dismissing.Clear(); current = null; pending = null; visualCaster = null; visualWeapon = null;
        }

        /// <summary>
        /// Reflection by the object's runtime type on every call.
        /// </summary>
        private static class Fields
        {
            internal static T Get<T>(object obj, string name) { return (T)AccessTools.Field(obj.GetType(), name).GetValue(obj); }
            internal static void Set(object obj, string name, object value) { AccessTools.Field(obj.GetType(), name).SetValue(obj, value); }
        }

        /// <summary>
        /// One unsummon request: its id, the caster, totals received so far, and the peer ids still
        /// expected to reply.
        /// </summary>
        private sealed class Refund
        {
            internal long Id;
            internal Player Player;
            internal float Health, Eitr;
            internal readonly HashSet<long> Waiting = new HashSet<long>();
        }
    }
}
