using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>
/// Furniture for the bank: the rod holder you set a rod in, and the rod rack you store rods on.
/// Both are wood structures built from the Hammer at a workbench.
/// </summary>
static class RodHolders
{
    public const string HolderPrefab = "VDW_RodHolder";
    public const string RackPrefab = "VDW_RodRack";

    public static void Register()
    {
        try
        {
            var holder = new CustomPiece(HolderPrefab, "wood_pole", new PieceConfig
            {
                Name = Loc.Token("vdw_piece_rod_holder", "Rod Holder"),
                Description = Loc.Token("vdw_piece_rod_holder_desc",
                    "A forked stake for the bank. Set your rod in it with the line out and it keeps fishing: the tip twitches at a nibble and bends over when something takes it. A circle hook sets itself. Anyone can grab the rod and fight the fish."),
                PieceTable = "Hammer", Category = "Furniture", CraftingStation = "piece_workbench",
                Requirements = new[]
                {
                    new RequirementConfig("Wood", 4, 0, recover: true),
                    new RequirementConfig("LeatherScraps", 2, 0, recover: true),
                },
            });
            Setup(holder.PiecePrefab, "piece_rod_holder");
            holder.PiecePrefab.AddComponent<RodHolder>();
            PieceManager.Instance.AddPiece(holder);

            var rack = new CustomPiece(RackPrefab, "wood_pole", new PieceConfig
            {
                Name = Loc.Token("vdw_piece_rod_rack", "Rod Rack"),
                Description = Loc.Token("vdw_piece_rod_rack_desc",
                    "A round oak rack to keep up to ten rods, each standing in its socket and clip."),
                PieceTable = "Hammer", Category = "Furniture", CraftingStation = "piece_workbench",
                Requirements = new[]
                {
                    new RequirementConfig("FineWood", 8, 0, recover: true),
                    new RequirementConfig("Iron", 2, 0, recover: true),
                    new RequirementConfig("LeatherScraps", 4, 0, recover: true),
                },
            });
            Setup(rack.PiecePrefab, "piece_rod_rack");
            rack.PiecePrefab.AddComponent<RodRack>();
            PieceManager.Instance.AddPiece(rack);
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"Rod holders: couldn't register ({ex})");
        }
    }

    /// <summary>Apply the piece's model; the piece gives no structural support to other pieces.</summary>
    static void Setup(GameObject prefab, string model)
    {
        CustomModels.ApplyToPrefab(prefab, model);
        if (prefab.GetComponent<WearNTear>() is { } wear) wear.m_supports = false;
    }

    // ---- shared state helpers -------------------------------------------------------------------

    /// <summary>Store a rod on a piece's ZDO: its prefab name plus its item data.</summary>
    public static void SaveRod(ZDO zdo, int index, ItemDrop.ItemData item)
    {
        zdo.Set($"vdw_rodname_{index}", item?.m_dropPrefab != null ? item.m_dropPrefab.name : "");
        if (item != null) ItemDrop.SaveToZDO(item, zdo, index);
    }

    public static ItemDrop.ItemData LoadRod(ZDO zdo, int index)
    {
        string prefab = zdo.GetString($"vdw_rodname_{index}", "");
        if (prefab.Length == 0 || ObjectDB.instance == null) return null;
        GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData data = drop.m_itemData.Clone(); data.m_dropPrefab = go;
        ItemDrop.LoadFromZDO(data, zdo, index);
        data.m_equipped = false;
        return data;
    }

    /// <summary>Put a stored rod in the player's hand (their own inventory, if they can carry it); false if there is no room.</summary>
    public static bool GiveRodInHand(Player player, ItemDrop.ItemData rod)
    {
        if (!player.GetInventory().AddItem(rod)) { player.Message(MessageHud.MessageType.Center, "No room in your inventory for the rod."); return false; }
        // Put whatever rod they were holding away first, then slot this one in.
        ItemDrop.ItemData cur = player.GetCurrentWeapon();
        if (cur != null && !ReferenceEquals(cur, rod) && ContentRegistry.IsRod(cur))
            player.UnequipItem(cur, false);
        Tackle.PutRodInSlot(player, rod, true);
        return true;
    }

    public static void TakeRodFrom(Player player, ItemDrop.ItemData rod)
    {
        player.UnequipItem(rod, false);
        Inventory tack = Tackle.Get(player);
        if (tack.ContainsItem(rod)) tack.RemoveItem(rod);
        else player.GetInventory().RemoveItem(rod);
    }

    public static string RodName(ItemDrop.ItemData item) => item == null ? "" : Loc.Text(item.m_shared.m_name);
}
