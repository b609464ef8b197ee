/*
 * Registers diagnostic and recovery console commands for the local player and controls whether
 * storage entries appear in the texts dialog. Install hands two hooks to the patch registry:
 * Register runs around the terminal's InitTerminal, and Texts runs around the dialog's
 * UpdateTextsList. Add wraps each command and records whatever command held that name before.
 * Close later uses the shared owned and previous maps to undo the registration, so Register must
 * fill them before Close empties them.
 */
using System.Collections.Generic;
using HarmonyLib;
using System;
using System.Linq;
using System.IO;
using BetterTweaks.Patching;

namespace BetterTweaks.Services
{
    internal static class InventoryDiagnostics
    {
        internal static void Install(PatchRegistry p)
        {
            p.Add(typeof(Terminal), "InitTerminal", Type.EmptyTypes, typeof(InventoryDiagnostics), null, "Register");
            p.Add(typeof(TextsDialog), "UpdateTextsList", Type.EmptyTypes, typeof(InventoryDiagnostics), null, "Texts");
        }

        private static Dictionary<string, Terminal.ConsoleCommand> Commands
        {
            // Reads Terminal's static "commands" field by reflection on every access, so each read
            // sees the current map.
            get { return (Dictionary<string, Terminal.ConsoleCommand>)AccessTools.Field(typeof(Terminal), "commands").GetValue(null); }
        }

        /// <summary>
        /// Per command name, the command that held the name before this class replaced it, or null
        /// if the name was unused.
        /// </summary>
        private static readonly Dictionary<string, Terminal.ConsoleCommand> previous = new Dictionary<string, Terminal.ConsoleCommand>();
        /// <summary>
        /// The wrappers this class created; Close compares against them by reference.
        /// </summary>
        private static readonly Dictionary<string, Terminal.ConsoleCommand> owned = new Dictionary<string, Terminal.ConsoleCommand>();

        private static void Add(string name, string description, Action<Terminal.ConsoleEventArgs, Player> action)
        {
            Terminal.ConsoleCommand old;
            // When the name is unused, TryGetValue leaves old null, and that null tells Close to
            // remove the name instead of restoring it.
            Commands.TryGetValue(name, out old);
            previous[name] = old;
            // Before calling the action, the wrapper checks for a local player and for a plugin
            // load error, and prints a message instead of running if either check fails.
            owned[name] = new Terminal.ConsoleCommand(name, description, args =>
            {
                Player player = Player.m_localPlayer;
                if (player == null) { args.Context.AddString("No local player"); return; }
                if (Plugin.LoadError != null) { args.Context.AddString(Plugin.LoadError); return; }
                action(args, player);
            }, true);
        }

        private static void Register()
        {
            // A second terminal initialisation is ignored; registration can only run again after
            // Close clears owned.
            if (owned.Count != 0) return;
            Add("bettertweaks_validate", "Validate and rehome inventory/slot items", (args, player) =>
            {
                InventorySlots.Validate(player);
                args.Context.AddString("Slot validation complete; overflow is available in recovery.");
            });
            Add("invcheck", "Print inventory cells, assignments and equipment", (args, player) =>
            {
                var inv = player.GetInventory();
                args.Context.AddString(string.Format("Inventory {0}x{1}, {2} stacks; visible rows {3}; recovery {4}",
                    inv.GetWidth(), inv.GetHeight(), inv.NrOfItems(), InventorySlots.Rows,
                    InventorySlots.RecoveryFor(player)?.NrOfItems() ?? 0));
                foreach (var i in inv.GetAllItems().ToArray())
                {
                    // Items with no bettertweaks_slot entry are reported as "grid".
                    string s; i.m_customData.TryGetValue("bettertweaks_slot", out s);
                    args.Context.AddString(string.Format("{0} x{1} at {2}, {3}{4}",
                        i.m_shared.m_name, i.m_stack, i.m_gridPos, s ?? "grid", i.m_equipped ? " [equipped]" : ""));
                }
            });
            Add("bettertweaks_backups", "List archived slot snapshot hashes", (args, player) =>
            {
                string d = InventorySlots.BackupDirectory(player);
                if (!Directory.Exists(d)) { args.Context.AddString("No archived slot backups."); return; }
                foreach (string f in Directory.EnumerateFiles(d, "*.bettertweaks-backup.txt"))
                    args.Context.AddString(Path.GetFileName(f).Split('.')[0]);
            });
            Add("bettertweaks_restorebackup", "[archive hash] Explicitly recover a slot snapshot; use bettertweaks_backups to list archives", (args, player) =>
            {
                // Success is judged by stack counts in inventory plus recovery: 10 before and 12
                // after prints success, while an unchanged 10 prints the failure list.
                int before = player.GetInventory().NrOfItems() + (InventorySlots.RecoveryFor(player)?.NrOfItems() ?? 0);
                string archive = null;
                // Without an argument, archive stays null and RestoreBackup is called with null.
                if (args.Args.Length > 1)
                {
                    string hash = args.Args[1];
                    // The hash must be exactly 64 hex digits, so the file name can contain no path
                    // separators or dots.
                    if (hash.Length != 64 || hash.Any(c => !Uri.IsHexDigit(c)))
                    { args.Context.AddString("Expected a 64-character archive hash from bettertweaks_backups."); return; }
                    // Upper-casing means lower-case and upper-case input name the same file.
                    string path = Path.Combine(InventorySlots.BackupDirectory(player), hash.ToUpperInvariant() + ".bettertweaks-backup.txt");
                    // Files larger than 16 * 1024 * 1024 = 16,777,216 bytes are refused before any
                    // reading.
                    if (!File.Exists(path) || new FileInfo(path).Length > 16 * 1024 * 1024)
                    { args.Context.AddString("Backup archive missing or too large."); return; }
                    archive = File.ReadAllText(path);
                }
                InventorySlots.RestoreBackup(player, true, archive);
                int after = player.GetInventory().NrOfItems() + (InventorySlots.RecoveryFor(player)?.NrOfItems() ?? 0);
                args.Context.AddString(after > before
                    ? "Slot backup restored."
                    : "No backup restored: missing, invalid, disabled, consumed, occupied or overlapping records.");
            });
            Add("breakequipment", "Break equipped items that use durability", (args, player) =>
            {
                // Only equipped items that use durability are set to zero; all other items are
                // left untouched.
                foreach (var i in player.GetInventory().GetAllItems().Where(i => i.m_equipped && i.m_shared.m_useDurability))
                    i.m_durability = 0;
                args.Context.AddString("Equipped items broken.");
            });
            Add("dropall", "Drop the entire player inventory", (args, player) =>
            {
                // The loop walks a copied array, so any change DropItem makes to the inventory
                // does not affect the enumeration.
                foreach (var i in player.GetInventory().GetAllItems().ToArray()) player.DropItem(player.GetInventory(), i, i.m_stack);
                args.Context.AddString("Inventory drop requested.");
            });
        }

        private static bool StorageKey(string key)
        {
            // A key counts as storage data if it starts with any of three prefixes, compared
            // ordinally.
            return key.StartsWith("<|>", StringComparison.Ordinal) || key.StartsWith("bettertweaks_", StringComparison.Ordinal)
                || key.StartsWith("lorrira.bettertweaks.", StringComparison.Ordinal);
        }

        private static void Texts(TextsDialog __instance)
        {
            var list = Fields.Get<List<TextsDialog.TextInfo>>(__instance, "m_texts");
            // With the setting off, storage topics are removed from the list; with it on, the
            // local player's matching custom data is appended as topic and text pairs.
            if (!Plugin.Settings.On("Equipment.Toggles", "View Debug Save Data")) { list.RemoveAll(t => StorageKey(t.m_topic)); return; }
            if (Player.m_localPlayer != null)
                foreach (var e in Player.m_localPlayer.m_customData.Where(e => StorageKey(e.Key))) list.Add(new TextsDialog.TextInfo(e.Key, e.Value));
        }

        internal static void Log(string text)
        {
            // Messages are written only while the logging setting is on.
            if (Plugin.Settings.On("Equipment.Logging", "Logging Enabled")) Plugin.Info(text);
        }

        internal static void Close()
        {
            foreach (var c in owned)
            {
                Terminal.ConsoleCommand current;
                // A name is restored only if its entry is still this class's wrapper, so a command
                // registered over it since then is left in place.
                if (Commands.TryGetValue(c.Key, out current) && object.ReferenceEquals(current, c.Value))
                {
                    if (previous[c.Key] == null) Commands.Remove(c.Key);
                    else Commands[c.Key] = previous[c.Key];
                }
            }
            // Clearing both maps lets Register run again.
            owned.Clear();
            previous.Clear();
        }
    }
}
