using BetterTweaks.Patching;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BetterTweaks.Services;

internal static class UnlockAllFeatures
{
    private const string Command = "unlockallbuilds";
    private const string RecipeCommand = "unlockallrecipes";
    private static FieldInfo knownRecipes;
    private static MethodInfo refreshPieces;
    private static MethodInfo refreshCrafting;
    private static Terminal.ConsoleCommand owned;
    private static Terminal.ConsoleCommand previous;
    private static Terminal.ConsoleCommand ownedRecipes;
    private static Terminal.ConsoleCommand previousRecipes;
    private static Dictionary<string, Terminal.ConsoleCommand> Commands =>
        (Dictionary<string, Terminal.ConsoleCommand>)AccessTools.Field(typeof(Terminal), "commands").GetValue(null);

    /// <summary>
    /// Throws at install if a reflected member is missing or has another type, so the commands fail
    /// at load and not when run.
    /// </summary>
    internal static void Install(PatchRegistry patches)
    {
        // Cache reflection once at the compatibility boundary.
        knownRecipes = typeof(Player).GetField("m_knownRecipes", BindingFlags.Instance | BindingFlags.NonPublic);
        refreshPieces = typeof(Player).GetMethod("UpdateAvailablePiecesList", BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        refreshCrafting = typeof(InventoryGui).GetMethod("UpdateCraftingPanel", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(bool) }, null);
        if (knownRecipes?.FieldType != typeof(HashSet<string>) || refreshPieces == null || refreshCrafting == null)
            throw new MissingMemberException("Recipe unlock commands require Player recipe storage and UI refresh methods.");
        patches.Add(typeof(Terminal), nameof(Terminal.InitTerminal), Type.EmptyTypes, typeof(UnlockAllFeatures), null, nameof(Register), null);
    }

    private static void Register()
    {
        // InitTerminal can run more than once; the commands are created only once.
        if (owned != null)
            return;
        // Any existing command with the same name is remembered so Close can put it back.
        Commands.TryGetValue(Command, out previous);
        owned = new Terminal.ConsoleCommand(
            Command,
            "Permanently learn all loaded vanilla and modded build pieces for this character, without unlock popups. " +
                "Requires Building / Unlock Build Recipes Command.",
            args => RunCommand(args, false));
        Commands.TryGetValue(RecipeCommand, out previousRecipes);
        ownedRecipes = new Terminal.ConsoleCommand(
            RecipeCommand,
            "Permanently learn all loaded crafting and cooking recipes for this character, without discovery popups. " +
                "Requires Crafting / Unlock Crafting Recipes Command.",
            args => RunCommand(args, true));
    }

    private static void RunCommand(Terminal.ConsoleEventArgs args, bool crafting)
    {
        string command = crafting ? RecipeCommand : Command;
        string toggle = crafting ? "Crafting / Unlock Crafting Recipes Command" : "Building / Unlock Build Recipes Command";
        string noun = crafting ? "crafting and cooking" : "build";
        // Runs only in the F5 console and only with no extra arguments. The matching setting must
        // also be on.
        if (!(args.Context is Console))
            args.Context?.AddString($"Run '{command}' in the F5 console.");
        else if (args.Length != 1)
            args.Context.AddString($"Usage: {command}");
        else if (!Plugin.Settings.On(crafting ? "UnlockAllRecipes" : "UnlockAll", "enabled"))
            args.Context.AddString($"{command} is disabled. Enable {toggle} first.");
        else
        {
            var player = Player.m_localPlayer;
            var game = Game.instance;
            if (!player || !game || !ObjectDB.instance || player.IsDead())
                args.Context.AddString($"Enter a world with a living character before running '{command}'.");
            else if (Plugin.LoadError != null || SaveSystem.HasSessionFlag((SaveSystemSessionFlags)1))
                args.Context.AddString("Character saving is blocked in this session; no recipes were changed.");
            else
            {
                int learned = 0;
                try
                {
                    var tables = Resources.FindObjectsOfTypeAll<PieceTable>();
                    var names = crafting
                        ? CollectRecipes(ObjectDB.instance.m_recipes, tables)
                        : Collect(tables);
                    if (names.Count == 0)
                        args.Context.AddString("No " + noun + " recipes are loaded; no recipes were changed.");
                    else
                    {
                        // The profile is saved before the piece list and crafting panel are
                        // refreshed.
                        learned = Learn(player, names);
                        game.SavePlayerProfile(false);
                        refreshPieces.Invoke(player, null);
                        if (crafting && InventoryGui.instance && InventoryGui.IsVisible())
                            refreshCrafting.Invoke(InventoryGui.instance, new object[] { false });
                        args.Context.AddString($"Learned {learned} new {noun} recipes ({names.Count} unique loaded recipes). Character save requested.");
                        Plugin.Info($"{command}: learned {learned} {noun} recipes; character save requested.");
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Warn(command + " failed: " + ex);
                    // learned still holds the count when the failure happens after Learn, so the
                    // message reports what was already added.
                    args.Context.AddString($"Unlock failed after learning {learned} recipes. Check BepInEx/LogOutput.log; save normally before quitting if any were learned.");
                }
            }
        }
    }

    /// <summary>
    /// Counts only names not already known; duplicates and already learned recipes add nothing.
    /// </summary>
    internal static int Learn(Player player, IEnumerable<string> names)
    {
        var set = (HashSet<string>)knownRecipes.GetValue(player);
        int learned = 0;
        foreach (string name in names)
            if (set.Add(name))
                learned++;
        return learned;
    }

    internal static HashSet<string> CollectRecipes(IEnumerable<Recipe> recipes, IEnumerable<PieceTable> tables)
    {
        // Ordinal comparison, so names that differ only in case are kept apart.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var recipe in recipes)
            if (recipe && recipe.m_item && !string.IsNullOrWhiteSpace(recipe.m_item.m_itemData.m_shared.m_name))
                names.Add(recipe.m_item.m_itemData.m_shared.m_name);
        foreach (var table in tables)
            if (table && table.m_pieces != null)
                foreach (var entry in table.m_pieces)
                {
                    var piece = entry ? entry.GetComponent<Piece>() : null;
                    // Besides crafted items, only pieces in categories 7, 8 and 6 are included.
                    if (piece && (piece.m_category == (Piece.PieceCategory)7 || piece.m_category == (Piece.PieceCategory)8 || piece.m_category == (Piece.PieceCategory)6)
                        && !string.IsNullOrWhiteSpace(piece.m_name))
                        names.Add(piece.m_name);
                }
        return names;
    }

    internal static HashSet<string> Collect(IEnumerable<PieceTable> tables)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var table in tables)
            if (table && table.m_pieces != null)
                foreach (var entry in table.m_pieces)
                {
                    var piece = entry ? entry.GetComponent<Piece>() : null;
                    if (piece && !string.IsNullOrWhiteSpace(piece.m_name))
                        names.Add(piece.m_name);
                }
        return names;
    }

    internal static void Close()
    {
        // The previous command is put back only if the table still holds this instance. An entry
        // replaced since then is left alone.
        if (owned != null && Commands.TryGetValue(Command, out var current) && current == owned)
        {
            if (previous != null)
                Commands[Command] = previous;
            else
                Commands.Remove(Command);
        }
        if (ownedRecipes != null && Commands.TryGetValue(RecipeCommand, out var currentRecipes) && currentRecipes == ownedRecipes)
        {
            if (previousRecipes != null)
                Commands[RecipeCommand] = previousRecipes;
            else
                Commands.Remove(RecipeCommand);
        }
        previousRecipes = null;
        ownedRecipes = null;
        previous = null;
        owned = null;
        knownRecipes = null;
        refreshCrafting = refreshPieces = null;
    }
}
