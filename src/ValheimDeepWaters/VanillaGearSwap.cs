using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimDeepWaters;

/// When a plain vanilla fishing rod or a bait stack is dropped, the client that owns
/// the drop swaps in the VDW version of the same kind: the VDW rod, or the VDW bait
/// (worm/leech/shrimp...) that lists this mod's fish. The replacement is instantiated
/// with the same position/rotation as the original, keeps the stack size, and the
/// original is destroyed right after, so other players see the swap replicate as a
/// normal drop.
///
/// VDW forms have their own names and are never replaced again.
///
/// Gating: only on the client that owns the drop
/// (<c>IsValid() &amp;&amp; IsOwner()</c> in Start).
[HarmonyPatch(typeof(ItemDrop), "Start")]
internal static class VanillaGearSwap
{
	static readonly Dictionary<string, string> Baits = new()
	{
		["FishingBait"] = "worm",
		["FishingBaitForest"] = "worm",
		["FishingBaitSwamp"] = "leech",
		["FishingBaitOcean"] = "shrimp",
		["FishingBaitCave"] = "frost_bait",
		["FishingBaitDeepNorth"] = "frost_bait",
		["FishingBaitPlains"] = "minnow",
	};

	static string Replacement(string name)
	{
		if (name == "FishingRod") return "VDW_FishingRod";
		if (!name.StartsWith("FishingBait")) return null;
		return "VDW_Bait_" + (Baits.TryGetValue(name, out var id) ? id : "worm");
	}

	static void Postfix(ItemDrop __instance)
	{
		if (!VdwConfig.Enabled.Value || !ZNetScene.instance) return;

		var nview = __instance.GetComponent<ZNetView>();
		if (!nview || !nview.IsValid() || !nview.IsOwner()) return; // not owned here

		var to = Replacement(Utils.GetPrefabName(__instance.gameObject));
		if (to == null) return;

		var prefab = ZNetScene.instance.GetPrefab(to);
		if (!prefab) return; // VDW gear not loaded - leave the vanilla item alone

		var t = __instance.transform;
		var newItem = Object.Instantiate(prefab, t.position, t.rotation).GetComponent<ItemDrop>();
		if (newItem && newItem.m_itemData.m_shared.m_maxStackSize > 1)
			newItem.SetStack(Mathf.Clamp(__instance.m_itemData.m_stack, 1, newItem.m_itemData.m_shared.m_maxStackSize));
		ZNetScene.instance.Destroy(__instance.gameObject);
	}
}
