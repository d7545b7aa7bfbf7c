/*
 * Keeps a player's fishing tackle in a separate one-row, eight-column Inventory that is cached for
 * one player at a time and stored as base64 in that player's custom data. Slot lookups from the
 * content registries decide where each item belongs, and the public methods move gear between this
 * pouch, the player's inventory and reachable tackle boxes, or sum the seated gear into rod stats.
 * Harmony patches tie the pouch into the game's load, save, equip, repair, upgrade, death and
 * grave handling. Load runs first, through Get or the Player.Load patch, and attaches the change
 * handler that saves the pouch and rechecks the held rod.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>
/// The tackle slots kept beside the inventory: rod, bait, hook or lure, weight and leader, plus reel,
/// line and float when VdwConfig.SeparateTackle is on.
/// </summary>
internal static class Tackle
{
    // Slot layout. Old saves had two slots; their items shift right by one when a save is read under this layout.
    public const int RodSlot = 0, BaitSlot = 1, HookSlot = 2, WeightSlot = 3, LeaderSlot = 4, ReelSlot = 5, LineSlot = 6, FloatSlot = 7, Slots = 8;
    /// <summary>
    /// The old key holds the two-slot layout; Load reads it only when the new key is missing or
    /// empty, and removes it once the items have been moved across.
    /// </summary>
    private const string SaveKey = "vdw_tackle2", OldSaveKey = "vdw_tackle";

    // One Inventory saved in the player's custom data, cached per player.
    private static Inventory _inv;
    /// <summary>
    /// Only one pouch is cached. Get reloads when a different player is passed, and every patch
    /// compares against this owner before touching the pouch.
    /// </summary>
    private static Player _owner;

    /// <summary>Gear presets, saved per character by prefab name.</summary>
    public const int Loadouts = 3;

    /// <summary>
    /// The slot number is appended to this key. Each value is the eight slot keys joined with '|',
    /// with an empty entry for an empty slot.
    /// </summary>
    private const string LoadoutKey = "vdw_loadout_";

    /// <summary>Leader length in metres, per character; 2 when nothing is saved.</summary>
    private const string LeaderKey = "vdw_leader_len";

    /// <summary>
    /// Set by EquipFromTacklePatch for the length of one EquipItem call and read by
    /// ContainsTackleRodPatch; its finalizer clears it again.
    /// </summary>
    [ThreadStatic] private static bool _equippingFromTackle;

    /// <summary>
    /// The grave marks: TombstonePatch writes them on death, GraveReturn reads and removes them,
    /// and PutRodInSlot strips them from both rods it handles.
    /// </summary>
    private const string SlotKey = "vdw_tackle_slot";
    private const string WasEquippedKey = "vdw_was_equipped";

    /// <summary>
    /// Set while PutRodInSlot or GraveReturn moves items, so the Inventory.Changed calls those
    /// moves raise don't send GraveReturn back into itself.
    /// </summary>
    [ThreadStatic] private static bool _returning;

    /// <summary>
    /// Kept in ascending order, because StepLeader walks it by index and LeaderLength clamps to its
    /// first and last entries (0.5 to 40).
    /// </summary>
    public static readonly float[] LeaderLengths = { 0.5f, 1, 1.5f, 2, 2.5f, 3, 4, 5, 6, 8, 10, 12, 15, 20, 25, 30, 40 };

    /// <summary>Whether reel, line and float have their own slots.</summary>
    public static bool Separate => VdwConfig.SeparateTackle?.Value ?? true;

    /// <summary>
    /// Slots 0 to 4 are always in use; reel, line and float (5 to 7) are in use only when Separate
    /// is on.
    /// </summary>
    public static bool SlotInUse(int slot) => slot < ReelSlot || Separate;

    /// <summary>
    /// Lazily builds or switches the cached pouch, so callers never get a pouch that belongs to
    /// another player.
    /// </summary>
    public static Inventory Get(Player player)
    {
        if (_inv == null || _owner != player) Load(player);
        return _inv;
    }

    /// <summary>
    /// Every slot sits in row 0, so the slot number is the column.
    /// </summary>
    public static ItemDrop.ItemData ItemIn(Player player, int slot) => Get(player).GetItemAt(slot, 0);

    /// <summary>The slot tackle lives in, whatever else it is.</summary>
    public static int SlotFor(ItemDrop.ItemData item)
    {
        // A null item, shared data or name gives -1. The checks run in this order, so a name found
        // in several registries takes the first match. Tackle that isn't a leader, reel or line
        // lands in WeightSlot, and a reel or line gives -1 while Separate is off, which makes Tidy
        // push it out. Bait flagged as a lure goes to HookSlot rather than BaitSlot.
        string n = item?.m_shared?.m_name; if (n == null) return -1;
        if (ContentRegistry.RodByItemName.ContainsKey(n)) return RodSlot;
        if (ContentRegistry.TackleByItemName.TryGetValue(n, out TackleDefinition gear))
            return gear.IsLeader ? LeaderSlot : gear.IsReel ? (Separate ? ReelSlot : -1) : gear.IsLine ? (Separate ? LineSlot : -1) : WeightSlot;
        if (ContentRegistry.BaitByItemName.TryGetValue(n, out BaitDefinition bait)) return bait.IsLure ? HookSlot : BaitSlot;
        if (ContentRegistry.HookByItemName.ContainsKey(n)) return HookSlot;
        if (Separate && FishingBuffs.FloatByItemName(n) != null) return FloatSlot;
        return -1;
    }

    /// <summary>
    /// Returns null while reel and line share other slots, so GearEffect and EffectiveRod ignore
    /// anything left there.
    /// </summary>
    public static TackleDefinition ReelOn(Player player) => Separate ? GearIn(player, ReelSlot) : null;

    public static TackleDefinition LineOn(Player player) => Separate ? GearIn(player, LineSlot) : null;

    public static BuffDefinition FloatOn(Player player) =>
        Separate ? FishingBuffs.FloatByItemName(ItemIn(player, FloatSlot)?.m_shared?.m_name) : null;

    /// <summary>The summed effect of reel, line and float on one stat.</summary>
    public static float GearEffect(Player player, string stat)
    {
        // Adds only the stats that each seated piece defines. For example, a reel giving 0.1 and a
        // float giving 0.05, with no line seated, return 0.15.
        if (!Separate) return 0f;
        float total = 0f;
        TackleDefinition reel = ReelOn(player);
        if (reel != null && reel.Effects.TryGetValue(stat, out float r)) total += r;
        TackleDefinition line = LineOn(player);
        if (line != null && line.Effects.TryGetValue(stat, out float l)) total += l;
        BuffDefinition bobber = FloatOn(player);
        if (bobber != null && bobber.Effects.TryGetValue(stat, out float f)) total += f;
        return total;
    }

    /// <summary>The rod at its quality, with the seated line's capacity and strength added.</summary>
    public static RodDefinition EffectiveRod(Player player, RodDefinition def, int quality)
    {
        // When Scaled hands back the registry definition itself, the ReferenceEquals check copies
        // it before the line's values are added, so the shared definition is never changed.
        RodDefinition rod = RodUpgrades.Scaled(def, quality);
        TackleDefinition line = LineOn(player);
        if (line != null)
        {
            if (ReferenceEquals(rod, def)) rod = def.Copy();
            rod.LineCapacity += line.LineCapacity;
            // The sum is capped at 99.9; a rod at 90 with a line adding 15 gets 99.9.
            rod.BreakTension = Mathf.Min(99.9f, rod.BreakTension + line.LineStrength);
        }
        return rod;
    }

    /// <summary>The prefab name, or the shared name when there's no prefab.</summary>
    private static string KeyOf(ItemDrop.ItemData it) =>
        it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name;

    /// <summary>
    /// A key that exists with an empty value counts as no loadout.
    /// </summary>
    public static bool HasLoadout(Player player, int n) =>
        player.m_customData.TryGetValue(LoadoutKey + n, out string v) && !string.IsNullOrEmpty(v);

    /// <summary>
    /// Records all eight slots, including unused reel, line and float slots. A rod and bait with
    /// nothing else seated give two names followed by six empty entries.
    /// </summary>
    public static void SaveLoadout(Player player, int n)
    {
        string[] names = new string[Slots];
        for (int i = 0; i < Slots; i++) { ItemDrop.ItemData it = ItemIn(player, i); names[i] = it != null ? KeyOf(it) : ""; }
        player.m_customData[LoadoutKey + n] = string.Join("|", names);
        player.Message(MessageHud.MessageType.Center, $"Tackle saved as loadout {n}.");
    }

    /// <summary>Read a preset back out: take whatever sits in each slot out (to your inventory when the
    /// preset leaves that slot empty), then seat the preset's gear from wherever it's carried. Tells
    /// you which named pieces it couldn't.</summary>
    public static void ApplyLoadout(Player player, int n)
    {
        // A missing or empty preset only shows a hint and changes nothing.
        if (!player.m_customData.TryGetValue(LoadoutKey + n, out string v) || string.IsNullOrEmpty(v))
        { player.Message(MessageHud.MessageType.Center, $"Loadout {n} is empty. Shift+click it to save your tackle to it."); return; }
        // A stored string with fewer entries than Slots reads its missing slots as empty through
        // the bounds check below.
        string[] names = v.Split('|');
        var missing = new List<string>();
        for (int s = 0; s < Slots; s++)
        {
            // Unused slots are skipped, so gear stored for reel, line or float is neither removed
            // nor applied while Separate is off.
            if (!SlotInUse(s)) continue;
            string want = s < names.Length ? names[s] : "";
            ItemDrop.ItemData at = ItemIn(player, s);
            // A slot that already holds the wanted key is left alone, which keeps its stack and
            // quality.
            if (at != null && KeyOf(at) == want) continue;

            // Whether the current rod is held is read before ClearSlot unequips it, so the
            // replacement rod can be held again.
            bool rodActive = s == RodSlot && at != null && player.IsItemEquiped(at);
            // If the occupant can't be taken out, the slot is skipped entirely and nothing is
            // seated over it.
            if (at != null && !ClearSlot(player, s, at)) { player.Message(MessageHud.MessageType.Center, "No room to take the " + Loc.Text(at.m_shared.m_name) + " out of your tackle."); continue; }
            // An empty preset entry means the slot only needed clearing.
            if (string.IsNullOrEmpty(want)) continue;

            at = ItemIn(player, s);
            int slot = s;
            // Among carried items with the wanted key that also belong in this slot, the highest
            // quality wins, then the biggest stack.
            ItemDrop.ItemData item = Carried(player).Where(i => KeyOf(i) == want && SlotFor(i) == slot)
                                   .OrderByDescending(i => i.m_quality).ThenByDescending(i => i.m_stack).FirstOrDefault();
            if (item == null) { missing.Add(PrettyName(want)); continue; }

            // PutRodInSlot takes the rod out of the player's own inventory, so a matching rod
            // found only in a tackle box is reported as missing with a note.
            if (s == RodSlot) { if (!player.GetInventory().ContainsItem(item)) { missing.Add(PrettyName(want) + " (in your tackle box)"); continue; } PutRodInSlot(player, item, rodActive); }
            else Equip(player, item);
        }
        player.Message(MessageHud.MessageType.Center, missing.Count == 0 ? $"Loadout {n} on."
            : $"Loadout {n} on. Not carrying: {string.Join(", ", missing)}");
    }

    /// <summary>
    /// Fails for a rod that is held during an active hand fishing session. Otherwise the rod is
    /// unequipped and moved to the inventory if it fits. Other gear goes to the inventory first,
    /// then to the worn tackle box, and the method fails when neither has room.
    /// </summary>
    private static bool ClearSlot(Player player, int slot, ItemDrop.ItemData item)
    {
        if (slot == RodSlot)
        {
            if (FishingController.HandSession != null && player.IsItemEquiped(item)) return false;
            if (player.IsItemEquiped(item)) player.UnequipItem(item, false);
            if (!player.GetInventory().CanAddItem(item)) return false;
            Get(player).RemoveItem(item);
            player.GetInventory().AddItem(item);
            return true;
        }
        Inventory mine = player.GetInventory(), worn = TackleBoxes.WornContents(player);
        Inventory dest = mine.CanAddItem(item) ? mine : worn != null && worn.CanAddItem(item) ? worn : null;
        if (dest == null) return false;
        dest.MoveItemToThis(Get(player), item);
        return true;
    }

    /// <summary>
    /// Falls back to the raw prefab name when ObjectDB is missing or has no prefab by that name.
    /// </summary>
    private static string PrettyName(string prefab)
    {
        GameObject go = ObjectDB.instance?.GetItemPrefab(prefab);
        ItemDrop.ItemData.SharedData shared = go != null ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
        return shared == null ? prefab : Loc.Text(shared.m_name);
    }

    /// <summary>
    /// Returns null for a plain hook, or for bait in the hook slot that isn't flagged as a lure.
    /// </summary>
    public static BaitDefinition LureOn(Player player)
    {
        string n = ItemIn(player, HookSlot)?.m_shared?.m_name;
        if (n == null || !ContentRegistry.BaitByItemName.TryGetValue(n, out BaitDefinition bait) || !bait.IsLure) return null;
        return bait;
    }

    /// <summary>Seat an item in its slot, from the inventory or a reachable tackle box, swapping out
    /// a different item that's already there.</summary>
    public static bool Equip(Player player, ItemDrop.ItemData item)
    {
        // Items without a slot are refused; rods go through PutRodInSlot and are held.
        int slot = SlotFor(item); if (slot < 0) return false;
        if (slot == RodSlot) return PutRodInSlot(player, item, true);
        Inventory pouch = Get(player);
        Inventory bag = player.GetInventory();
        List<Inventory> boxes = TackleBoxes.Reachable(player);
        Inventory firstBox = boxes.FirstOrDefault();
        // The source is the inventory first, then the first reachable box that holds the item; if
        // neither holds it, the inventory is used.
        Inventory from = bag.ContainsItem(item) ? bag : boxes.FirstOrDefault(b => b.ContainsItem(item)) ?? bag;
        ItemDrop.ItemData here = pouch.GetItemAt(slot, 0);
        // An occupant with the same shared name is not moved out; only a different item is
        // swapped.
        if (here != null && here.m_shared.m_name != item.m_shared.m_name)
        {
            // The swapped-out piece goes to the inventory, or else to the first reachable box,
            // which need not be the box the new item came from.
            Inventory spot = bag.CanAddItem(here) ? bag : firstBox != null && firstBox.CanAddItem(here) ? firstBox : null;
            if (spot == null) { player.Message(MessageHud.MessageType.Center, "No room in your inventory to swap it out."); return false; }
            spot.MoveItemToThis(pouch, here);
        }
        // The whole stack is moved into this slot's column in row 0.
        return pouch.MoveItemToThis(from, item, item.m_stack, slot, 0);
    }

    /// <summary>
    /// Inventory items come before tackle-box items; the pouch itself is not included.
    /// </summary>
    private static IEnumerable<ItemDrop.ItemData> Carried(Player player) =>
        player.GetInventory().GetAllItems().Concat(TackleBoxes.Reachable(player).SelectMany(b => b.GetAllItems()));

    /// <summary>
    /// Returns false, moving nothing, when the inventory has no room for the item.
    /// </summary>
    public static bool Unequip(Player player, ItemDrop.ItemData item)
    {
        if (!player.GetInventory().CanAddItem(item)) return false;
        // The rod is removed and re-added by hand instead of with MoveItemToThis, the same way
        // ClearSlot handles it.
        if (SlotFor(item) == RodSlot)
        {
            Get(player).RemoveItem(item);
            player.GetInventory().AddItem(item);
            return true;
        }
        player.GetInventory().MoveItemToThis(Get(player), item);
        return true;
    }

    public static ItemDrop.ItemData RodIn(Player player) => ItemIn(player, RodSlot);

    public static TackleDefinition WeightOn(Player player) => GearIn(player, WeightSlot);

    public static TackleDefinition LeaderOn(Player player) => GearIn(player, LeaderSlot);

    private static TackleDefinition GearIn(Player player, int slot)
    {
        string n = ItemIn(player, slot)?.m_shared?.m_name;
        if (n == null || !ContentRegistry.TackleByItemName.TryGetValue(n, out TackleDefinition gear)) return null;
        return gear;
    }

    public static float LeaderLength(Player player)
    {
        // Parsed with the invariant culture, so "2.5" reads the same in every locale. A missing or
        // unparsable value gives 2, and other values are clamped to 0.5 to 40.
        return player.m_customData.TryGetValue(LeaderKey, out string v)
                && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float n)
            ? Mathf.Clamp(n, LeaderLengths[0], LeaderLengths[LeaderLengths.Length - 1]) : 2f;
    }

    public static void StepLeader(Player player, int dir)
    {
        // The index stops at the first length not below the current value minus 0.01, so a saved
        // 2.2 starts at 2.5 (index 4); +1 gives 3 and -1 gives 2. The result is clamped to the
        // table's ends.
        float cur = LeaderLength(player); int i = 0;
        while (i + 1 < LeaderLengths.Length && LeaderLengths[i] < cur - 0.01f) i++;
        i = Mathf.Clamp(i + dir, 0, LeaderLengths.Length - 1);
        // Written with the invariant culture so LeaderLength can parse it back.
        player.m_customData[LeaderKey] = LeaderLengths[i].ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Put a rod in the rod slot, swapping the one there into the inventory, and optionally hold it.</summary>
    public static bool PutRodInSlot(Player player, ItemDrop.ItemData rod, bool hold)
    {
        Inventory inv = Get(player);
        Inventory bag = player.GetInventory();
        ItemDrop.ItemData had = inv.GetItemAt(RodSlot, 0);
        // A rod that is already seated skips all moves; only the hold step applies.
        if (had != rod)
        {
            // The previous flag is restored afterwards, so a call made from GraveReturn keeps the
            // flag set.
            bool was = _returning;
            _returning = true;
            try
            {
                // Clearing the grave marks on both rods stops GraveReturn from moving either one
                // again later.
                foreach (ItemDrop.ItemData d in new[] { rod, had }) if (d != null) { d.m_customData.Remove(SlotKey); d.m_customData.Remove(WasEquippedKey); }

                if (had != null)
                {
                    // Room is needed only when the incoming rod isn't in the inventory, because
                    // removing it from there frees a cell for the old rod.
                    if (!bag.ContainsItem(rod) && !bag.HaveEmptySlot())
                    {
                        player.Message(MessageHud.MessageType.Center, "No room in your inventory to swap it out.");
                        return false;
                    }

                    // The old rod is unequipped before it leaves the pouch.
                    if (player.IsItemEquiped(had)) player.UnequipItem(had, false);
                    inv.RemoveItem(had);
                    bag.RemoveItem(rod);
                    bag.AddItem(had);
                }
                else bag.RemoveItem(rod);

                // If the pouch refuses the rod, it goes back to the inventory and a warning is
                // logged. The method still returns true and may still equip the rod.
                if (!inv.AddItem(rod, new Vector2i(RodSlot, 0)))
                {
                    bag.AddItem(rod);
                    Plugin.Log.LogWarning("Tackle: couldn't put the rod in the rod slot; it's in your inventory.");
                }
            }
            finally { _returning = was; }
        }
        // Holding equips the rod only when it isn't already equipped.
        if (hold && !player.IsItemEquiped(rod)) player.EquipItem(rod, true);
        return true;
    }

    /// <summary>Draw or stow the rod in the rod slot.</summary>
    public static void ToggleRod(Player player)
    {
        // With an empty rod slot, the first rod in the inventory is seated and held.
        ItemDrop.ItemData rod = RodIn(player);
        if (rod == null)
        {
            // No rod seated in the pouch, but maybe one in the inventory to draw from.
            ItemDrop.ItemData maybe = player.GetInventory().GetAllItems().FirstOrDefault(i => SlotFor(i) == RodSlot);
            if (maybe != null) { PutRodInSlot(player, maybe, true); return; }
            player.Message(MessageHud.MessageType.Center, "No rod in your tackle. Put one in the rod slot (right-click it in your inventory).");
            return;
        }
        // Otherwise this switches the seated rod between held and stowed.
        if (player.IsItemEquiped(rod)) player.UnequipItem(rod, true);
        else player.EquipItem(rod, true);
    }

    /// <summary>A held rod that is neither in the tackle nor the inventory gets put away; a rod still
    /// marked as equipped takes its place.</summary>
    public static void CheckHeldRod(Player player)
    {
        // Runs after every pouch change. A held rod that is in neither the pouch nor the inventory
        // is unequipped, and any other rod still flagged as equipped is equipped in its place.
        ItemDrop.ItemData held = player.GetCurrentWeapon();
        if (held == null || SlotFor(held) != RodSlot) return;
        Inventory pouch = Get(player);
        if (pouch.ContainsItem(held) || player.GetInventory().ContainsItem(held)) return;
        player.UnequipItem(held, false);
        ItemDrop.ItemData other = pouch.GetAllItems().Concat(player.GetInventory().GetAllItems())
            .FirstOrDefault(i => i.m_equipped && SlotFor(i) == RodSlot);
        // The stale flag is cleared before EquipItem so the call starts from an unequipped item.
        if (other != null) { other.m_equipped = false; player.EquipItem(other, false); }
    }

    /// <summary>Swap the slot to the next kind of carried bait, hook or lure, by name.</summary>
    public static void CycleSlot(Player player, int slot)
    {
        // The label for the bait slot reads "trailer" while a lure is seated in the hook slot.
        string what = slot == BaitSlot ? (LureOn(player) != null ? "trailer" : "bait") : "hook or lure";
        string current = ItemIn(player, slot)?.m_shared.m_name;
        // Carried items for this slot are grouped by shared name and sorted by that name.
        List<IGrouping<string, ItemDrop.ItemData>> kinds = Carried(player).Where(i => SlotFor(i) == slot)
            .GroupBy(i => i.m_shared.m_name).OrderBy(g => g.Key).ToList();
        if (kinds.Count == 0)
        {
            player.Message(MessageHud.MessageType.Center, current == null ? "You have no " + what + " to put in your tackle." : "No other " + what + " in your inventory.");
            return;
        }
        // Takes the first name that sorts ordinally after the seated one and wraps to the first
        // group. With groups A, B and C, B goes to C, C wraps to A, and an empty slot picks A. The
        // biggest stack in that group is chosen.
        ItemDrop.ItemData next = (kinds.FirstOrDefault(g => string.CompareOrdinal(g.Key, current ?? "") > 0) ?? kinds[0])
            .OrderByDescending(i => i.m_stack).First();
        if (Equip(player, next))
            player.Message(MessageHud.MessageType.Center, $"{char.ToUpper(what[0]) + what.Substring(1)}: {Loc.Text(next.m_shared.m_name)} x{ItemIn(player, slot)?.m_stack ?? 0}");
    }

    /// <summary>Spend one from the slot; when the stack runs out, refill it from the biggest stack of the
    /// same item in the inventory, then in the tackle boxes.</summary>
    public static void UseOne(Player player, int slot)
    {
        // An empty slot spends nothing.
        Inventory inv = Get(player); ItemDrop.ItemData it = inv.GetItemAt(slot, 0);
        if (it == null) return;
        string name = it.m_shared.m_name; inv.RemoveItem(it, 1);
        // Refilling happens only once the last item in the stack is gone.
        if (inv.GetItemAt(slot, 0) != null) return;
        // The biggest inventory stack with the same shared name is taken before any box stack.
        // Equip then finds the slot empty, so nothing is swapped.
        ItemDrop.ItemData next = player.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == name).OrderByDescending(i => i.m_stack).FirstOrDefault()
                        ?? TackleBoxes.Reachable(player).SelectMany(b => b.GetAllItems()).Where(i => i.m_shared.m_name == name).OrderByDescending(i => i.m_stack).FirstOrDefault();
        if (next != null) Equip(player, next);
    }

    private static void Load(Player player)
    {
        // Each call builds a fresh pouch, so a handler attached to an earlier pouch no longer
        // affects the cache.
        _owner = player;
        _inv = new Inventory("Tackle", null, Slots, 1);
        if (player.m_customData.TryGetValue(SaveKey, out string saved) && !string.IsNullOrEmpty(saved))
        {
            try { _inv.Load(new ZPackage(saved)); }
            catch (Exception e) { Plugin.Log.LogWarning("Tackle: could not load saved slots (" + e.Message + ")."); }
        }
        else if (player.m_customData.TryGetValue(OldSaveKey, out string old) && !string.IsNullOrEmpty(old))
        {
            try
            {
                // Old saves hold two columns. Shifting x by one puts old column 0 in BaitSlot and
                // column 1 in HookSlot, and the old key is dropped once every item is added.
                var oldInv = new Inventory("Tackle", null, 2, 1);
                oldInv.Load(new ZPackage(old));
                foreach (ItemDrop.ItemData it in oldInv.GetAllItems().ToList())
                    _inv.AddItem(it, new Vector2i(it.m_gridPos.x + 1, 0));
                player.m_customData.Remove(OldSaveKey);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Tackle: could not load saved slots (" + e.Message + ")."); }
        }
        // Items left in the wrong column by a save made under other settings are moved before the
        // change handler is attached.
        Tidy(player, _inv);
        // Every later change writes the pouch back to custom data and rechecks the held rod.
        _inv.m_onChanged += () => { Save(player); CheckHeldRod(player); };
        ItemDrop.ItemData rod = _inv.GetItemAt(RodSlot, 0);
        // A rod saved as equipped has its flag cleared and is equipped again, as CheckHeldRod
        // does.
        if (rod != null && rod.m_equipped) { rod.m_equipped = false; player.EquipItem(rod, false); }
    }

    /// <summary>Reel and line recipes only exist while they have their own slots.</summary>
    public static void ApplySeparateSetting()
    {
        // Only recipes whose item prefab name starts with the reel or line prefix are switched;
        // float recipes are not touched. The local pouch is then tidied so gear that lost its slot
        // moves out.
        if (ObjectDB.instance == null) return;
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            string n = recipe?.m_item != null ? recipe.m_item.name : null;
            if (n == null) continue;
            if (n.StartsWith("VDW_Tackle_reel_") || n.StartsWith("VDW_Tackle_line_")) recipe.m_enabled = Separate;
        }
        if (Player.m_localPlayer != null) TidyNow(Player.m_localPlayer);
    }

    public static void TidyNow(Player player)
    {
        // Acts only on the cached owner's pouch.
        if (_inv != null && _owner == player) Tidy(player, _inv);
    }

    /// <summary>Move each item to its own slot, or out to the inventory when it has none or the slot is taken.</summary>
    private static void Tidy(Player player, Inventory inv)
    {
        // Iterates over a copy because moving items changes the list. An item in the wrong column
        // moves to its own column when that column is empty. Otherwise it goes to the inventory if
        // there is room, and if there isn't, it stays where it is.
        foreach (ItemDrop.ItemData it in inv.GetAllItems().ToList())
        {
            int slot = SlotFor(it);
            if (slot == it.m_gridPos.x) continue;
            if (slot >= 0 && inv.GetItemAt(slot, 0) == null) it.m_gridPos = new Vector2i(slot, 0);
            else
            {
                Inventory bag = player.GetInventory();
                if (bag != null && bag.CanAddItem(it)) bag.MoveItemToThis(inv, it);
            }
        }
    }

    private static void Save(Player player)
    {
        // Writes nothing for a player other than the cached owner.
        if (_inv == null || _owner != player) return;
        var pkg = new ZPackage();
        _inv.Save(pkg);
        player.m_customData[SaveKey] = pkg.GetBase64();
    }

    // While the seated rod is being equipped, the inventory is told it holds the rod.
    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    private static class EquipFromTacklePatch
    {
        private static void Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            // True only while the cached owner equips an item that sits in the pouch.
            _equippingFromTackle = item != null && __instance == _owner && _inv != null && _inv.ContainsItem(item);
        }

        private static void Finalizer()
        {
            // As a Harmony finalizer this also runs when EquipItem throws, so the flag can't stay
            // set.
            _equippingFromTackle = false;
        }
    }

    [HarmonyPatch(typeof(Inventory), "ContainsItem")]
    private static class ContainsTackleRodPatch
    {
        private static void Postfix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Only the owner's own inventory is affected, and only while the flag is set, so every
            // other ContainsItem call answers normally.
            if (!__result && _equippingFromTackle && _owner != null && __instance == _owner.GetInventory()
                && _inv != null && _inv.ContainsItem(item))
                __result = true;
        }
    }

    // Worn tackle shows up for repair.
    [HarmonyPatch(typeof(Inventory), "GetWornItems")]
    private static class RepairTackleRodPatch
    {
        private static void Postfix(Inventory __instance, List<ItemDrop.ItemData> worn)
        {
            // Adds damaged, repairable pouch items to the owner's worn list, skipping any already
            // listed.
            if (_owner == null || _inv == null || __instance != _owner.GetInventory()) return;
            foreach (ItemDrop.ItemData it in _inv.GetAllItems())
                if (it.m_shared.m_useDurability && it.m_shared.m_canBeReparied && it.m_durability < it.GetMaxDurability() && !worn.Contains(it))
                    worn.Add(it);
        }
    }

    // The seated rod shows up in the upgrade list.
    [HarmonyPatch(typeof(Inventory), "GetAllItems", new Type[] { typeof(string), typeof(List<ItemDrop.ItemData>) })]
    private static class UpgradeListsTackleRodPatch
    {
        private static void Postfix(Inventory __instance, string name, List<ItemDrop.ItemData> items)
        {
            // Adds the seated rod when its shared name matches the name being listed.
            if (_owner == null || _inv == null || __instance != _owner.GetInventory()) return;
            ItemDrop.ItemData rod = _inv.GetItemAt(RodSlot, 0);
            if (rod != null && rod.m_shared.m_name == name && !items.Contains(rod)) items.Add(rod);
        }
    }

    // Upgrading the seated rod takes it into the inventory first.
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    private static class UpgradeFromSlotPatch
    {
        /// <summary>
        /// Looked up by reflection; if the field is missing, the prefix always lets crafting run
        /// unchanged.
        /// </summary>
        private static readonly FieldInfo UpgradeItem = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");

        private static bool Prefix(InventoryGui __instance, Player player)
        {
            // Crafting that doesn't target a pouch item runs unchanged. Upgrading a pouch item
            // needs an empty inventory cell and moves the item there before the original crafting
            // runs, and returning false cancels the craft.
            if (_owner != player || _inv == null || !(UpgradeItem?.GetValue(__instance) is ItemDrop.ItemData item) || !_inv.ContainsItem(item))
                return true;
            if (!player.GetInventory().HaveEmptySlot())
            {
                player.Message(MessageHud.MessageType.Center, "Make room in your inventory to upgrade the rod.");
                return false;
            }
            _inv.RemoveItem(item);
            player.GetInventory().AddItem(item);
            return true;
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    private static class RecipesCopyPatch
    {
        /// <summary>
        /// Reapplies the enabled flags whenever recipes are copied in, so they follow the current
        /// setting.
        /// </summary>
        private static void Postfix() => ApplySeparateSetting();
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private static class RecipesAwakePatch
    {
        /// <summary>
        /// Also reapplies them when ObjectDB wakes.
        /// </summary>
        private static void Postfix() => ApplySeparateSetting();
    }

    [HarmonyPatch(typeof(Player), "Load")]
    private static class PlayerLoadPatch
    {
        /// <summary>
        /// Reloads the pouch after the game has loaded the player, so the cache never carries over
        /// from another character.
        /// </summary>
        private static void Postfix(Player __instance) => Load(__instance);
    }

    [HarmonyPatch(typeof(Player), "Save")]
    private static class PlayerSavePatch
    {
        /// <summary>
        /// Writes the pouch into custom data before the game saves it.
        /// </summary>
        private static void Prefix(Player __instance) => Save(__instance);
    }

    // On death the tackle goes into the inventory, marked with its slot and whether it was equipped.
    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    private static class TombstonePatch
    {
        private static void Prefix(Player __instance)
        {
            // Inventory items that were equipped are stamped with the player ID. Each pouch item
            // is then stamped with its column and moved into the inventory, so everything goes
            // into the grave with the marks GraveReturn reads.
            if (_owner != __instance || _inv == null) return;
            foreach (ItemDrop.ItemData it in __instance.GetInventory().GetAllItems())
                if (it.m_equipped) it.m_customData[WasEquippedKey] = __instance.GetPlayerID().ToString();
            foreach (ItemDrop.ItemData it in _inv.GetAllItems().ToList())
            {
                it.m_customData[SlotKey] = it.m_gridPos.x.ToString();
                if (it.m_equipped) it.m_customData[WasEquippedKey] = __instance.GetPlayerID().ToString();
                __instance.GetInventory().MoveItemToThis(_inv, it);
            }
        }
    }

    // Marked items picked back up from the grave return to their slot and are equipped again.
    [HarmonyPatch(typeof(Inventory), "Changed")]
    private static class GraveReturn
    {
        private static void Postfix(Inventory __instance)
        {
            Player player = Player.m_localPlayer;
            // Acts only on the living local owner's own inventory, and not while items are being
            // returned.
            if (_returning || player == null || player.IsDead() || __instance != player.GetInventory() || _owner != player || _inv == null) return;
            List<ItemDrop.ItemData> marked = __instance.GetAllItems()
                .Where(i => i.m_customData.ContainsKey(SlotKey) || i.m_customData.ContainsKey(WasEquippedKey)).ToList();
            if (marked.Count == 0) return;
            // Moving items raises Changed again; the flag makes those nested calls return at once.
            _returning = true;
            try
            {
                foreach (ItemDrop.ItemData it in marked)
                {
                    // Items are re-equipped only when the stored ID matches this player.
                    bool wasEquipped = it.m_customData.TryGetValue(WasEquippedKey, out string id) && id == player.GetPlayerID().ToString();
                    it.m_customData.Remove(WasEquippedKey);
                    if (it.m_customData.TryGetValue(SlotKey, out string s))
                    {
                        it.m_customData.Remove(SlotKey);
                        // An item goes back to its slot only when the stored column parses, still
                        // matches SlotFor (settings may have changed since death) and that slot is
                        // empty. Otherwise it stays in the inventory and is only re-equipped if it
                        // was equipped.
                        if (int.TryParse(s, out int slot) && slot == SlotFor(it) && _inv.GetItemAt(slot, 0) == null)
                        {
                            if (slot == RodSlot) PutRodInSlot(player, it, wasEquipped);
                            else _inv.MoveItemToThis(__instance, it, it.m_stack, slot, 0);
                            continue;
                        }
                    }
                    if (wasEquipped && !it.m_equipped && it.IsEquipable()) player.EquipItem(it, false);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Tackle: couldn't put your gear back from the grave (" + e.Message + ")."); }
            finally { _returning = false; }
        }
    }

    // The grave gets an extra row holding the tackle.
    [HarmonyPatch(typeof(Inventory), "MoveInventoryToGrave")]
    private static class GravePatch
    {
        private static readonly FieldInfo HeightField = AccessTools.Field(typeof(Inventory), "m_height");
        private static readonly FieldInfo ItemsField = AccessTools.Field(typeof(Inventory), "m_inventory");
        private static readonly MethodInfo ChangedMethod = AccessTools.Method(typeof(Inventory), "Changed");

        private static void Postfix(Inventory __instance, Inventory original)
        {
            Player player = Player.m_localPlayer;
            // Only a grave filled from the local owner's inventory gets the extra row, and only
            // when the pouch still holds items.
            if (player == null || _owner != player || _inv == null || original != player.GetInventory()) return;
            List<ItemDrop.ItemData> items = _inv.GetAllItems().ToList();
            if (items.Count == 0) return;
            if (HeightField == null || ItemsField == null || !(ItemsField.GetValue(__instance) is List<ItemDrop.ItemData> list)) return;
            // The new row goes below the existing rows; the pouch items fill columns 0 onward, in
            // pouch order.
            int row = (int)HeightField.GetValue(__instance);
            HeightField.SetValue(__instance, row + 1);
            for (int i = 0; i < items.Count; i++)
            {
                _inv.RemoveItem(items[i]);
                items[i].m_gridPos = new Vector2i(i, row);
                list.Add(items[i]);
            }
            // Changed is called by reflection with both arguments false once the items have been
            // added.
            ChangedMethod?.Invoke(__instance, new object[] { false, false });
        }
    }
}
