/*
 * Adds a "Lower Ground" piece to the hoe menu by cloning the hoe's single positive terrain-raise
 * piece, negating its raise delta, and registering the clone as a terrain operation in each
 * ObjectDB it meets. Register runs after ObjectDB.UpdateRegisters, and Refresh runs it again for
 * every remembered database, so changing the LowerGround "enabled" setting inserts or removes the
 * clone directly after the raise piece. The clone, its icon texture and sprite, and the sets of
 * touched piece tables and databases are shared static state that Remove fully undoes. Any
 * exception sets failed, which blocks registration until Close resets it.
 */
using BepInEx;
using BetterTweaks.Patching;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace BetterTweaks.Services
{
    internal static class LowerGroundFeatures
    {
        internal const string PrefabName = "LowerGround_Hoe";
        /// <summary>
        /// Inactive container that survives scene loads; the clone is parented under it, so it
        /// stays inactive in the hierarchy and serves only as a prefab template.
        /// </summary>
        private static GameObject root;
        private static GameObject lower;
        private static Texture2D iconTexture;
        private static Sprite iconSprite;
        /// <summary>
        /// Every table and database that was changed is remembered so that Refresh can revisit them
        /// and Remove can undo the changes.
        /// </summary>
        private static readonly HashSet<PieceTable> tables = new HashSet<PieceTable>();
        private static readonly HashSet<ObjectDB> databases = new HashSet<ObjectDB>();
        /// <summary>
        /// Latches after the first failure so later UpdateRegisters calls do not retry a setup that
        /// already broke.
        /// </summary>
        private static bool failed;

        internal static void Install(PatchRegistry patches)
        {
            patches.Add(typeof(ObjectDB), nameof(ObjectDB.UpdateRegisters), Type.EmptyTypes,
                typeof(LowerGroundFeatures), null, nameof(Register));
        }

        internal static void Refresh()
        {
            // A snapshot is iterated because Register adds to this set, and on failure Remove
            // clears it. Databases that Unity has destroyed are skipped.
            foreach (ObjectDB database in databases.ToArray())
                if (database) Register(database);
            // Covers the current database when UpdateRegisters has not yet reached it.
            if (ObjectDB.instance && !databases.Contains(ObjectDB.instance)) Register(ObjectDB.instance);
        }

        private static void Register(ObjectDB __instance)
        {
            if (failed) return;
            try
            {
                GameObject hoe = __instance.GetItemPrefab("Hoe");
                if (!hoe) return;
                ItemDrop drop = hoe.GetComponent<ItemDrop>();
                PieceTable table = drop.m_itemData.m_shared.m_buildPieces;
                // A missing table is treated as an error and disables the feature, but a table
                // without a raise piece (index -1) just returns without setting failed.
                if (!table) throw new InvalidOperationException("Hoe has no build piece table.");
                int index = FindRaise(table);
                if (index < 0) return;
                // The clone is built only once, from the first raise piece found; later databases
                // reuse the same prefab.
                if (!lower) Create(table.m_pieces[index]);

                TerrainOp sink = lower.GetComponent<TerrainOp>();
                int hash = PrefabName.GetStableHashCode();
                // Refuses to replace a different terrain op already stored under the same stable
                // hash.
                if (__instance.m_terrainOpsByHash.TryGetValue(hash, out TerrainOp existing) && existing != sink)
                    throw new InvalidOperationException("Lower Ground terrain-operation ID is already in use.");
                // The database and table are recorded before they are changed, so a later
                // exception lets Remove roll back what was done.
                databases.Add(__instance);
                tables.Add(table);
                if (!__instance.m_terrainOps.Contains(sink)) __instance.m_terrainOps.Add(sink);
                __instance.m_terrainOpsByHash[hash] = sink;

                bool changed;
                // Example: with the raise piece at index 3, the clone goes to index 4. When
                // disabled, List.Remove reports whether the clone was actually present.
                if (Plugin.Settings.On("LowerGround", "enabled"))
                {
                    changed = !table.m_pieces.Contains(lower);
                    if (changed) table.m_pieces.Insert(index + 1, lower);
                }
                else changed = table.m_pieces.Remove(lower);
                // The local player's piece list is rebuilt only when the table's contents really
                // changed.
                if (changed && Player.m_localPlayer)
                    Fields.Call(Player.m_localPlayer, "UpdateAvailablePiecesList");
            }
            catch (Exception exception)
            {
                // Rollback and logging happen once; the failed flag then blocks every later
                // Register call.
                failed = true;
                Remove();
                Plugin.Warn("Lower Ground is unavailable: " + exception);
            }
        }

        /// <summary>
        /// Returns the index of the one piece that has Piece and TerrainOp components with raising
        /// enabled and a positive delta, or -1 if none qualifies. If two pieces qualify it throws
        /// instead of choosing one.
        /// </summary>
        private static int FindRaise(PieceTable table)
        {
            int found = -1;
            for (int index = 0; index < table.m_pieces.Count; index++)
            {
                GameObject piece = table.m_pieces[index];
                TerrainOp op = piece ? piece.GetComponent<TerrainOp>() : null;
                if (!piece || !piece.GetComponent<Piece>() || !op || op.m_settings == null ||
                    !op.m_settings.m_raise || op.m_settings.m_raiseDelta <= 0f) continue;
                if (found >= 0) throw new InvalidOperationException("Multiple positive terrain-raise pieces in the hoe menu.");
                found = index;
            }
            return found;
        }

        private static void Create(GameObject source)
        {
            // The search includes inactive children, so a network view anywhere in the source
            // makes it unusable.
            if (source.GetComponentsInChildren<ZNetView>(true).Length != 0)
                throw new InvalidOperationException("Raise Ground has incompatible network components.");
            root = new GameObject("BetterTweaks_LowerGround_Prefabs");
            root.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(root);
            // The copy goes under the inactive root with local transform values kept, so setting
            // it active below has no effect in the scene.
            lower = UnityEngine.Object.Instantiate(source, root.transform, false);
            lower.name = PrefabName;
            lower.SetActive(true);

            TerrainOp.Settings positive = source.GetComponent<TerrainOp>().m_settings;
            // A JSON round trip produces a separate Settings object, so negating the delta leaves
            // the raise piece unchanged. Example: a delta of 0.5 becomes -0.5 on the clone only.
            TerrainOp.Settings clone = JsonUtility.FromJson<TerrainOp.Settings>(JsonUtility.ToJson(positive));
            clone.m_raiseDelta = -positive.m_raiseDelta;
            lower.GetComponent<TerrainOp>().m_settings = clone;
            Piece piece = lower.GetComponent<Piece>();
            piece.m_name = "Lower Ground";
            piece.m_description = "Lower the ground.";
            // The clone has no build cost.
            piece.m_resources = Array.Empty<Piece.Requirement>();
            // With no graphics device (for example a headless server) no icon is loaded and the
            // piece keeps the icon copied from the source.
            if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null) piece.m_icon = LoadIcon();
        }

        /// <summary>
        /// Reads the embedded PNG and decodes it with ImageConversion.LoadImage, found by
        /// reflection; decoding resizes the 2x2 placeholder and, with the true argument, marks the
        /// texture non-readable. The texture and sprite are kept in fields so Remove can destroy
        /// them.
        /// </summary>
        private static Sprite LoadIcon()
        {
            using (Stream source = typeof(Plugin).Assembly.GetManifestResourceStream(
                "BetterTweaks.LowerGround.Icon.png"))
            using (MemoryStream buffer = new MemoryStream())
            {
                if (source == null) throw new InvalidOperationException("Embedded Lower Ground icon is missing.");
                source.CopyTo(buffer);
                iconTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "LowerGround_Icon" };
                // With throwOnError set, a missing module throws here, and Register's handler
                // turns that into a disabled feature.
                Type conversion = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", true);
                MethodInfo load = AccessTools.Method(conversion, "LoadImage",
                    new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
                if (load == null || !(bool)load.Invoke(null, new object[] { iconTexture, buffer.ToArray(), true }))
                    throw new InvalidOperationException("Embedded Lower Ground icon could not be decoded.");
                iconTexture.wrapMode = TextureWrapMode.Clamp;
                // The sprite covers the whole decoded texture and has a centred pivot.
                iconSprite = Sprite.Create(iconTexture,
                    new Rect(0f, 0f, iconTexture.width, iconTexture.height), new Vector2(0.5f, 0.5f));
                iconSprite.name = "LowerGround_Icon";
                return iconSprite;
            }
        }

        /// <summary>
        /// Takes the clone out of every recorded table, then removes its terrain op from each live
        /// database and deletes the hash entry only when it still points to this clone. After that
        /// it destroys the Unity objects and nulls the fields, so the next Register builds a new
        /// clone.
        /// </summary>
        private static void Remove()
        {
            foreach (PieceTable table in tables)
                if (table) table.m_pieces.Remove(lower);
            TerrainOp sink = lower ? lower.GetComponent<TerrainOp>() : null;
            foreach (ObjectDB database in databases)
                if (database)
                {
                    database.m_terrainOps.Remove(sink);
                    int hash = PrefabName.GetStableHashCode();
                    if (database.m_terrainOpsByHash.TryGetValue(hash, out TerrainOp value) && value == sink)
                        database.m_terrainOpsByHash.Remove(hash);
                }
            tables.Clear();
            databases.Clear();
            if (root) UnityEngine.Object.Destroy(root);
            if (iconSprite) UnityEngine.Object.Destroy(iconSprite);
            if (iconTexture) UnityEngine.Object.Destroy(iconTexture);
            lower = null;
            root = null;
            iconSprite = null;
            iconTexture = null;
        }

        /// <summary>
        /// Unlike a failure rollback, this also clears failed so that registration can be tried
        /// again.
        /// </summary>
        internal static void Close()
        {
            Remove();
            failed = false;
        }
    }
}
