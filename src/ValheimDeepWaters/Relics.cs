/*
 * Limits four non-craftable items to a stack of one, gives each a source line and adds the scale
 * to the sea serpent's drops. The Sources map's keys choose which prefabs Register changes, and
 * SourceText looks names up in the same map.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>
/// The relics that can't be crafted: each stacks to one and gets a line saying where it comes from.
/// The serpent scale is added to the sea serpent's drops.
/// </summary>
static class Relics
{
    public const string Horn = "VDW_Buff_relic_horn";
    public const string Pearl = "VDW_Buff_relic_pearl";
    public const string Scale = "VDW_Buff_relic_scale";
    public const string GoldenHook = "VDW_Hook_golden";

    /// <summary>
    /// A chance of 0.03 is 3%, so about one serpent kill in 33 drops a scale.
    /// </summary>
    const float SerpentScaleChance = 0.03f;

    static readonly Dictionary<string, string> Sources = new()
    {
        [Horn] = "Hildir's prize for your 15th fishing bounty.",
        [Pearl] = "Given for logging every species in your catch log.",
        [GoldenHook] = "Very rarely found inside a legendary fish.",
        [Scale] = "Very rarely dropped by a sea serpent.",
    };

    public static string SourceText(string prefabName)
    {
        // Any name not in Sources gives null; a match gives two newlines, the fixed phrase, then
        // its source line.
        return Sources.TryGetValue(prefabName, out string source) ? "\n\nCan't be crafted. " + source : null;
    }

    public static void Register()
    {
        foreach (string name in Sources.Keys)
        {
            // A missing prefab, or one without ItemDrop, is skipped without a warning.
            var item = PrefabManager.Instance.GetPrefab(name)?.GetComponent<ItemDrop>();
            if (item != null) item.m_itemData.m_shared.m_maxStackSize = 1;
        }

        GameObject scaleItem = PrefabManager.Instance.GetPrefab(Scale);
        var serpent = PrefabManager.Instance.GetPrefab("Serpent")?.GetComponent<CharacterDrop>();
        // The stack limits are already set by this point, so returning here only leaves out the
        // drop.
        if (scaleItem == null || serpent == null)
        {
            Plugin.Log.LogWarning("Relics: the sea serpent or Jörmungandr's Scale wasn't found; serpents won't drop it.");
            return;
        }
        // Each call to Register appends another entry to the serpent's drop list.
        serpent.m_drops.Add(new CharacterDrop.Drop
        {
            m_prefab = scaleItem, m_amountMin = 1, m_amountMax = 1, m_chance = SerpentScaleChance,
            m_onePerPlayer = false, m_levelMultiplier = false, m_dontScale = true,
        });
    }
}
