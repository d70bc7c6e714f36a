/*
 * Adds a set of unique gear to another loot assembly by reflection. Register resolves that
 * assembly's catalog methods with exact signatures and builds the affix and gear dictionaries its
 * readers parse. It validates everything in batches before changing the native registries, then
 * patches item creation to set icons and adds loot entries, rolling those back on failure.
 * Equipped rolls are read through a cache kept per player and per frame. RevivalReservations
 * rewrites the reservation tick so leased minion IDs are not removed, and SpawnAliases maps short
 * spawn names to prefab names for completion and execution.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Valheiman.Api;

namespace BeyondUniques
{
    internal static class PovUniqueGear
    {
        /// <summary>
        /// Keyed by prefab name with ordinal comparison, so SetIcon only matches object names of
        /// exactly the same case; Add throws if two uniques share a prefab.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        /// <summary>
        /// Best (roll, orbitRadius) per unique, valid only for equipmentOwner during
        /// equipmentFrame; EquippedEffect clears it whenever either changes.
        /// </summary>
        private static readonly Dictionary<UniqueDefinition, (float roll, float orbitRadius)> Equipped = new();
        private static Player equipmentOwner;
        /// <summary>
        /// Starts at -1 so the first lookup always resets the cache, since Time.frameCount is never
        /// negative.
        /// </summary>
        private static int equipmentFrame = -1;

        /// <summary>
        /// Matches declared methods by exact parameter types and also checks the return type, so a
        /// changed signature fails here at startup instead of when the method is invoked.
        /// </summary>
        internal static MethodInfo Require(Type type, string name, Type result, params Type[] parameters)
        {
            var method = AccessTools.DeclaredMethod(type, name, parameters);
            if (method == null || method.ReturnType != result)
                throw new MissingMethodException(type.FullName, name);
            return method;
        }

        /// <summary>
        /// GetType with throwOnError true throws when the type is absent rather than returning
        /// null.
        /// </summary>
        internal static Type TypeInPov(string name) => typeof(Pov).Assembly.GetType(name, true);

        /// <summary>
        /// Order matters: every affix is parsed before any is added, and every gear definition is
        /// read and checked before any goes into defs. Loot entries are added last, so a refusal
        /// partway leaves no half-registered definition.
        /// </summary>
        internal static void Register(Harmony patches)
        {
            var catalogType = TypeInPov("PassiveTree.Loot.LootCatalog");
            var affixType = TypeInPov("PassiveTree.Loot.LootCatalog+AffixDef");
            var gearType = TypeInPov("PassiveTree.Loot.UniqueGear");
            var defType = TypeInPov("PassiveTree.Loot.UniqueGear+Def");
            var readAffix = Require(catalogType, "ReadAffix", affixType, typeof(Dictionary<string, object>));
            var addAffix = Require(catalogType, "AddAffix", typeof(void), affixType);
            var findAffix = Require(catalogType, "Find", affixType, typeof(string));
            var readGear = Require(gearType, "ReadOne", defType, typeof(Dictionary<string, object>), typeof(List<string>), typeof(bool));
            var find = Require(gearType, "Find", defType, typeof(string));
            var make = Require(gearType, "Make", typeof(GameObject), typeof(GameObject), defType);
            var tierProperty = AccessTools.PropertyGetter(defType, "TierId");
            var idField = AccessTools.Field(defType, "Id");
            var defs = AccessTools.Field(gearType, "defs")?.GetValue(null) as IDictionary
                ?? throw new MissingMemberException("PoV Unique gear registry is unavailable.");
            var rarityType = TypeInPov("PassiveTree.ItemRarity");
            var fixRarity = Require(TypeInPov("PassiveTree.Rarity"), "Fix", typeof(void), typeof(string), rarityType);
            var uniqueRarity = Enum.Parse(rarityType, "Unique");
            if (tierProperty?.ReturnType != typeof(string) || idField?.FieldType != typeof(string))
                throw new MissingMemberException("PoV Unique gear identity changed.");
            // Ensure is invoked before Find, ReadAffix and Problems are used.
            Require(catalogType, "Ensure", typeof(void)).Invoke(null, null);
            var problems = AccessTools.Field(catalogType, "Problems")?.GetValue(null) as List<string>
                ?? throw new MissingMemberException("PoV loot validation messages are unavailable.");
            var gear = new Dictionary<UniqueDefinition, Dictionary<string, object>>();
            var nativeAffixes = new Dictionary<string, object>();
            // Rejects IDs the catalog already knows, and nativeAffixes.Add throws on an ID
            // repeated within this batch. The Problems count is noted first so the error cites
            // only messages ReadAffix appended during this call: with 3 entries before and 5
            // after, GetRange(3, 2) reports the two new ones.
            void ParseAffix(UniqueDefinition unique, StatLine line, string id, int index)
            {
                if (findAffix.Invoke(null, new object[] { id }) != null)
                    throw new InvalidOperationException("Duplicate affix: " + id);
                var mark = problems.Count;
                var affix = readAffix.Invoke(null, new object[] { CreateAffix(unique, line, id, index) });
                nativeAffixes.Add(id, affix ?? throw new InvalidOperationException("PoV refused affix " + id + ": " + string.Join("; ", problems.GetRange(mark, problems.Count - mark))));
            }
            foreach (var unique in UniqueCatalog.All)
            {
                // A prefab already in the native gear registry aborts the whole registration.
                if (find.Invoke(null, new object[] { unique.Prefab }) != null)
                    throw new InvalidOperationException("Prefab already belongs to another registration: " + unique.Prefab);
                Icons.Add(unique.Prefab, LoadIcon(unique));
                var rows = new List<object>();
                for (var index = 0; index < unique.Affixes.Length; index++)
                {
                    var id = unique.AffixId(index);
                    ParseAffix(unique, unique.Affixes[index], id, index);
                    rows.Add(new Dictionary<string, object> { ["affix"] = id });
                }
                // Wayward also registers the slot-4 radius line under AffixSlotId(4). It gets no
                // row, so new gear does not carry it, but the catalog still knows it, and ReadRoll
                // accepts it as the legacy radius ID.
                if (unique == UniqueCatalog.Wayward) ParseAffix(unique, UniqueCatalog.OldWaywardRadius, unique.AffixSlotId(UniqueCatalog.OldWaywardRadiusSlot), UniqueCatalog.WaywardRadiusIndex);
                gear.Add(unique, CreateGear(unique, rows));
            }
            // Added only once all affixes parsed, and before the gear definitions that name them
            // by ID in their rows are read.
            foreach (var affix in nativeAffixes.Values) addAffix.Invoke(null, new[] { affix });
            var parsed = new Dictionary<string, object>();
            foreach (var row in gear)
            {
                var definitionProblems = new List<string>();
                var definition = readGear.Invoke(null, new object[] { row.Value, definitionProblems, false });
                // A definition is accepted only with no reported problems and with its Id equal to
                // the prefab and its TierId equal to "U-" plus Key, the same tier ID CreateAffix
                // gives every affix.
                if (definition == null || definitionProblems.Count != 0 || (string)idField.GetValue(definition) != row.Key.Prefab || (string)tierProperty.Invoke(definition, null) != "U-" + row.Key.Key)
                    throw new InvalidOperationException("PoV refused " + row.Key.Prefab + ": " + string.Join("; ", definitionProblems));
                parsed.Add(row.Key.Prefab, definition);
            }
            foreach (var row in parsed)
            {
                // defs.Add throws if the key is present, and fixRarity marks each new prefab with
                // the Unique rarity.
                defs.Add(row.Key, row.Value);
                fixRarity.Invoke(null, new object[] { row.Key, uniqueRarity });
            }
            // The postfix runs after every Make call and assigns the icon once the object exists.
            patches.Patch(make, postfix: new HarmonyMethod(typeof(PovUniqueGear), nameof(SetIcon)));
            // Records loot entries already added so that a refusal or any exception removes them
            // before rethrowing.
            var installed = new List<string>();
            try
            {
                foreach (var unique in UniqueCatalog.All)
                {
                    // The crown remains a registered gear definition when VoidDamage is off; only
                    // its loot table entry is skipped.
                    if (unique == UniqueCatalog.VoidCrown && !VoidDamage.Enabled) continue;
                    if (!Loot.AddItem(CreateLootEntry(unique)))
                        throw new InvalidOperationException("PoV refused the loot table entry for " + unique.Name + ".");
                    installed.Add(unique.Prefab);
                }
            }
            catch
            {
                foreach (var prefab in installed) Loot.RemoveItem(prefab);
                throw;
            }
        }

        private static LootItem CreateLootEntry(UniqueDefinition unique)
        {
            // Every unique gets the same weight of 5; its level becomes the minimum drop level.
            var item = new LootItem { Item = unique.Prefab, Category = LootCategory.UniqueGear, Drops = unique.NaturalDrop, Weight = 5f, MinLevel = unique.Level };
            // A null DropPlaces leaves Places as the entry's default.
            if (unique.DropPlaces != null) item.Places.AddRange(unique.DropPlaces);
            return item;
        }

        /// <summary>
        /// Builds the dictionary shape ReadOne parses: numbers as doubles, loot false, revision 1.
        /// Only Twinwake gets the noEquipEffect base flag. The implicit line carries a single stat.
        /// </summary>
        private static Dictionary<string, object> CreateGear(UniqueDefinition unique, List<object> rows)
        {
            var implicitLine = unique.Implicit;
            return new Dictionary<string, object>
            {
                ["id"] = unique.Prefab, ["key"] = unique.Key, ["name"] = unique.Name, ["flavor"] = unique.Flavor,
                ["kind"] = unique.Kind, ["donor"] = unique.Donor, ["level"] = (double)unique.Level, ["rev"] = 1d, ["loot"] = false,
                ["defence"] = unique.Defence, ["rows"] = rows,
                ["base"] = unique == UniqueCatalog.Twinwake ? new Dictionary<string, object> { ["noEquipEffect"] = 1d } : new Dictionary<string, object>(),
                ["implicit"] = new Dictionary<string, object>
                {
                    ["id"] = "mellarel.implicit." + unique.Key, ["text"] = implicitLine.Text, ["stats"] = new List<object> { implicitLine.Stat }, ["form"] = implicitLine.Form,
                    ["subjects"] = implicitLine.Subjects, ["scale"] = implicitLine.Scale, ["min"] = (double)implicitLine.Min, ["max"] = (double)implicitLine.Max
                }
            };
        }

        /// <summary>
        /// Each affix forms its own group with one special tier "U-" plus Key. Weight is 0 and
        /// generation is off. Indices 0 and 1 are prefixes and later ones suffixes, so index 2
        /// becomes a suffix. The first affix always has scale 0, and only the Void Crown's first
        /// line goes through LinkCrownTerms.
        /// </summary>
        private static Dictionary<string, object> CreateAffix(UniqueDefinition unique, StatLine line, string id, int index)
        {
            var text = unique == UniqueCatalog.VoidCrown && index == 0 ? VoidPresentation.LinkCrownTerms(line.Text) : line.Text;
            return new Dictionary<string, object>
            {
                ["id"] = id, ["rev"] = 1d, ["group"] = id, ["text"] = text, ["place"] = index < 2 ? "Prefix" : "Suffix",
                ["target"] = "character", ["weight"] = 0d, ["generation"] = false, ["scaled"] = false,
                ["mods"] = new List<object> { new Dictionary<string, object> { ["stat"] = line.Stat, ["form"] = line.Form, ["scale"] = index == 0 ? 0d : (double)line.Scale, ["subjects"] = line.Subjects } },
                ["tiers"] = new List<object> { new Dictionary<string, object> { ["id"] = "U-" + unique.Key, ["min"] = (double)line.Min, ["max"] = (double)line.Max, ["minLevel"] = 0d, ["weight"] = 0d, ["step"] = (double)line.Step, ["special"] = true } }
            };
        }

        private static Sprite LoadIcon(UniqueDefinition unique)
        {
            // The resource name comes from the Key: a Key of abc looks for
            // BeyondUniques.Icons.abc.png in this assembly.
            var resource = "BeyondUniques.Icons." + unique.Key + ".png";
            // A missing resource throws, which aborts Register before the icon is stored.
            using var stream = typeof(PovUniqueGear).Assembly.GetManifestResourceStream(resource) ?? throw new InvalidOperationException("Missing embedded icon " + resource + ".");
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            // The 2x2 size is only initial; LoadImage resizes the texture to the PNG's own
            // dimensions and marks it non-readable.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = unique.Prefab + "_Icon" };
            if (!ImageConversion.LoadImage(texture, memory.ToArray(), true)) throw new InvalidOperationException("Unreadable icon for " + unique.Name + ".");
            // Uses the whole texture with a centred pivot.
            return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// __result is Make's return value. Destroyed or null objects, names without a stored icon
        /// and objects without an ItemDrop are left untouched.
        /// </summary>
        private static void SetIcon(GameObject __result)
        {
            if (!__result || !Icons.TryGetValue(__result.name, out var icon) || !__result.TryGetComponent<ItemDrop>(out var drop)) return;
            var shared = drop.m_itemData.m_shared;
            shared.m_icons = new[] { icon };
            // Hollowheart additionally loses every Frost damage modifier; FindAll builds a new
            // list instead of editing the shared one in place.
            if (__result.name != UniqueCatalog.Hollowheart.Prefab || shared.m_damageModifiers == null) return;
            shared.m_damageModifiers = shared.m_damageModifiers.FindAll(modifier => modifier.m_type != HitData.DamageType.Frost);
        }

        internal static float EquippedRoll(Player player, UniqueDefinition unique) => EquippedEffect(player, unique).roll;
        /// <summary>
        /// Dropping one entry forces the next lookup in the same frame to rescan the equipment for
        /// that unique.
        /// </summary>
        internal static void InvalidateEquipped(UniqueDefinition unique) => Equipped.Remove(unique);

        internal static (float roll, float orbitRadius) EquippedOrbit(Player player) => EquippedEffect(player, UniqueCatalog.Wayward);

        /// <summary>
        /// When Equipment.On, rings count only in an open Ring cell with no queued equip action,
        /// while other kinds need m_equipped. Helmets are always rechecked in the inventory's
        /// equipped items. Legs, chest and trinket are rechecked there only when Equipment is off.
        /// With nothing worn the cached result is (0, 0), not the 2 radius ReadRoll defaults to.
        /// </summary>
        private static (float roll, float orbitRadius) EquippedEffect(Player player, UniqueDefinition unique)
        {
            if (equipmentOwner != player || equipmentFrame != Time.frameCount)
            {
                Equipped.Clear();
                equipmentOwner = player;
                equipmentFrame = Time.frameCount;
            }
            if (Equipped.TryGetValue(unique, out var cached)) return cached;
            (float roll, float orbitRadius) current = default;
            if (Equipment.On) foreach (var cell in Equipment.Cells)
            {
                var item = Equipment.ItemIn(player, cell.Id);
                if (item == null) continue;
                var worn = unique.Kind == "ring"
                    ? cell.Kind == CellKind.Ring && Equipment.IsOpen(player, cell.Id) && !player.IsEquipActionQueued(item)
                    : item.m_equipped;
                if (worn) current = Choose(current, ReadRoll(item, unique));
            }
            // && binds tighter than ||, so the helmet case applies whether or not Equipment is on.
            if (unique.Kind == "helmet" || !Equipment.On && unique.Kind is "legs" or "chest" or "trinket")
                foreach (var item in player.GetInventory().GetEquippedItems()) if (item.m_equipped) current = Choose(current, ReadRoll(item, unique));
            Equipped.Add(unique, current);
            return current;
        }

        /// <summary>
        /// A higher roll wins; on equal rolls the larger radius wins; otherwise current is kept.
        /// For example, current (5, 2) and candidate (5, 3) give (5, 3).
        /// </summary>
        private static (float roll, float orbitRadius) Choose((float roll, float orbitRadius) current, (float roll, float orbitRadius) candidate)
            => candidate.roll > current.roll || candidate.roll == current.roll && candidate.orbitRadius > current.orbitRadius ? candidate : current;

        private static (float roll, float orbitRadius) ReadRoll(ItemDrop.ItemData item, UniqueDefinition unique)
        {
            // Other prefabs, and items that use durability and have none left, contribute nothing.
            if (item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != unique.Prefab || item.m_shared.m_useDurability && item.m_durability <= 0f) return default;
            var primary = unique.AffixId(0);
            var radiusId = ReferenceEquals(unique, UniqueCatalog.Wayward) ? unique.AffixId(UniqueCatalog.WaywardRadiusIndex) : null;
            var legacyRadiusId = radiusId == null ? null : unique.AffixSlotId(UniqueCatalog.OldWaywardRadiusSlot);
            // Radius defaults to 2 when a primary roll exists but no radius affix is found.
            float value = 0f, radius = OrbitRules.DefaultRadius;
            foreach (var affix in Items.Affixes(item))
            {
                // A primary affix counts only inside the first stat line's Min..Max range;
                // out-of-range values are skipped.
                if (affix.Id == primary && affix.Value >= unique.Affixes[0].Min && affix.Value <= unique.Affixes[0].Max)
                {
                    value = affix.Value;
                    // Only non-Wayward uniques stop at the first valid primary affix; Wayward
                    // keeps scanning for its radius.
                    if (radiusId == null) break;
                }
                else if (radiusId != null && (affix.Id == radiusId || affix.Id == legacyRadiusId)) radius = OrbitRules.Radius(affix.Value);
            }
            // Without a positive primary roll the radius is discarded and (0, 0) is returned.
            return value > 0f ? (value, radius) : default;
        }
    }

    /// <summary>
    /// Runs a lease protocol over the native held dictionary. TryKeep puts the ID in Pending, which
    /// stops the patched Tick from queuing its removal. TryTransfer can move the entry to another
    /// ID, and Finish releases the ID and drops the entry if it still sits under it.
    /// </summary>
    internal static class RevivalReservations
    {
        private static readonly HashSet<ZDOID> Pending = new();
        /// <summary>
        /// This is the native dictionary object itself, so Add and Remove here change the native
        /// reservations directly.
        /// </summary>
        private static IDictionary held;
        private static FieldInfo amountField, deadlineField;
        private static Action<ZDOID> nativeDrop;

        internal sealed class Lease
        {
            public Lease(ZDOID id, object entry, float amount) { Id = id; Entry = entry; Amount = amount; }
            internal ZDOID Id { get; }
            internal object Entry { get; }
            internal float Amount { get; }
        }

        internal static void Install(Harmony patches)
        {
            var owner = PovUniqueGear.TypeInPov("PassiveTree.MinionReserve");
            var entry = PovUniqueGear.TypeInPov("PassiveTree.MinionReserve+Hold_");
            held = AccessTools.DeclaredField(owner, "held")?.GetValue(null) as IDictionary ?? throw new MissingFieldException(owner.FullName, "held");
            amountField = AccessTools.DeclaredField(entry, "Amount") ?? throw new MissingFieldException(entry.FullName, "Amount");
            deadlineField = AccessTools.DeclaredField(entry, "Until") ?? throw new MissingFieldException(entry.FullName, "Until");
            // Entries must be a reference type: TryTransfer edits the deadline in place, and
            // StillHeld compares by reference. Both would act on a boxed copy if the entry were a
            // struct.
            if (!entry.IsClass || amountField.FieldType != typeof(float) || deadlineField.FieldType != typeof(double)) throw new InvalidOperationException("PoV's held reservation shape changed.");
            var drop = PovUniqueGear.Require(owner, "Drop", typeof(void), typeof(ZDOID));
            var tick = PovUniqueGear.Require(owner, "Tick", typeof(void), typeof(Player));
            // The delegate is built once so Finish can call the native Drop without reflection.
            nativeDrop = (Action<ZDOID>)drop.CreateDelegate(typeof(Action<ZDOID>));
            patches.Patch(tick, transpiler: new HarmonyMethod(typeof(RevivalReservations), nameof(KeepDownedReservations)));
        }

        /// <summary>
        /// Returns true with a null lease when nothing is held. Returns false for an amount that is
        /// not a finite non-negative float, or for an ID already leased. Otherwise the ID stays in
        /// Pending until Finish is called.
        /// </summary>
        internal static bool TryKeep(ZDOID id, out Lease lease)
        {
            lease = null;
            // The IDictionary indexer yields null for a missing key, which counts as nothing held.
            if (held[id] is not { } entry) return true;
            if (amountField.GetValue(entry) is not float amount || float.IsNaN(amount) || float.IsInfinity(amount) || amount < 0f || !Pending.Add(id)) return false;
            lease = new Lease(id, entry, amount);
            return true;
        }

        /// <summary>
        /// False once the native side has removed or replaced the entry, or after TryTransfer moved
        /// it to another key.
        /// </summary>
        internal static bool StillHeld(Lease lease) => held[lease.Id] == lease.Entry;

        internal static void Finish(Lease lease)
        {
            // Accepts the null lease that TryKeep returns when nothing was held.
            if (lease == null) return;
            Pending.Remove(lease.Id);
            // After a successful transfer the old ID no longer holds the entry, so nothing is
            // dropped and the moved reservation survives.
            if (StillHeld(lease)) nativeDrop(lease.Id);
        }

        /// <summary>
        /// Takes the list in place of the instance receiver, so it fits the stack layout of the
        /// List.Add call it replaces; leased IDs are never queued for removal.
        /// </summary>
        private static void QueueRemoval(List<ZDOID> removals, ZDOID id) { if (!Pending.Contains(id)) removals.Add(id); }

        /// <summary>
        /// Fails for ZDOID.None, for a lease whose entry is gone, or for a target that already
        /// holds a reservation. A deadline of 100 with 12 downed seconds becomes 112, and
        /// double.MaxValue is left as it is. The same entry object is added under the new key
        /// before the old key is removed.
        /// </summary>
        internal static bool TryTransfer(Lease lease, ZDOID id, double downSeconds)
        {
            if (id == ZDOID.None || !StillHeld(lease) || held.Contains(id)) return false;
            var deadline = (double)deadlineField.GetValue(lease.Entry);
            if (deadline < double.MaxValue) deadlineField.SetValue(lease.Entry, deadline + downSeconds);
            held.Add(id, lease.Entry); held.Remove(lease.Id);
            return true;
        }

        /// <summary>
        /// Requires exactly four List&lt;ZDOID&gt;.Add calls in Tick and throws otherwise, so a
        /// changed method is never partly patched. Each call is redirected to QueueRemoval.
        /// </summary>
        private static IEnumerable<CodeInstruction> KeepDownedReservations(IEnumerable<CodeInstruction> instructions)
        {
            var add = typeof(List<ZDOID>).GetMethod(nameof(List<ZDOID>.Add));
            var rows = instructions.ToList();
            var calls = rows.Where(row => row.Calls(add)).ToArray();
            if (calls.Length != 4) throw new InvalidOperationException("PoV's reservation teardown path changed.");
            foreach (var row in calls) ReplaceCall(row, nameof(QueueRemoval));
            return rows;
        }

        private static void ReplaceCall(CodeInstruction instruction, string replacement)
        {
            // The instance callvirt becomes a static call; the list and ID already on the stack
            // become its two arguments.
            instruction.opcode = OpCodes.Call;
            instruction.operand = typeof(RevivalReservations).GetMethod(replacement,
                BindingFlags.Static | BindingFlags.NonPublic);
        }
    }

    internal static class SpawnAliases
    {
        private const string Spawn = "spawn ";

        /// <summary>
        /// Only the spawn command with a loaded scene is changed. The SpawnId of each unique whose
        /// prefab exists and is not already offered, ignoring case, goes ahead of the existing
        /// options. The original list, which may be null, is returned when nothing is added.
        /// </summary>
        internal static List<string> Complete(Terminal.ConsoleCommand command, List<string> options)
        {
            var scene = ZNetScene.instance;
            if (!string.Equals(command.Command, "spawn", StringComparison.OrdinalIgnoreCase) || scene == null) return options;
            List<string> aliases = null;
            foreach (var unique in UniqueCatalog.All)
            {
                if (!scene.GetPrefab(unique.Prefab)) continue;
                if (options?.Exists(option => string.Equals(option, unique.SpawnId, StringComparison.OrdinalIgnoreCase)) == true) continue;
                // The list is created on the first alias found and sized for every unique plus the
                // existing options.
                aliases ??= new List<string>(UniqueCatalog.All.Length + (options?.Count ?? 0));
                aliases.Add(unique.SpawnId);
            }
            if (aliases == null) return options;
            if (options != null) aliases.AddRange(options);
            return aliases;
        }

        /// <summary>
        /// Swaps the first word after "spawn " for the matching unique's Prefab, ignoring case, and
        /// keeps the rest. If a SpawnId is abc, "spawn   ABC 3" becomes "spawn " plus that Prefab
        /// plus " 3", so the extra spaces collapse to one.
        /// </summary>
        internal static string Resolve(string command)
        {
            if (!command.StartsWith(Spawn, StringComparison.OrdinalIgnoreCase)) return command;
            var start = Spawn.Length;
            while (start < command.Length && command[start] == ' ') start++;
            var end = command.IndexOf(' ', start);
            // Without a later space the name runs to the end and Substring(end) adds nothing.
            if (end < 0) end = command.Length;
            var name = command.AsSpan(start, end - start);
            foreach (var unique in UniqueCatalog.All)
                if (name.Equals(unique.SpawnId.AsSpan(), StringComparison.OrdinalIgnoreCase)) return Spawn + unique.Prefab + command.Substring(end);
            return command;
        }
    }
}
