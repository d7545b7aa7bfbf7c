using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>
/// Everything that comes out of the water other than fish: rank gifts, finds, and the collector's
/// biome bonuses.
///
/// Every item is looked up at call time (see <see cref="Resolve"/>), so items that are not
/// registered are simply skipped.
/// </summary>
static class Rewards
{
    const string BonusKey = "vdw_rank_bonus";
    const string CaughtInKey = "vdw_caught_in";
    const string SetsKey = "vdw_biome_sets";

    public const int PersonalBestPoints = 5;
    public const int BiomeSetPoints = 25;

    // Per-catch find chance is between these, scaled by how big or hard to hook the fish is.
    const float MinFindChance = 0.01f, MaxFindChance = 0.04f;

    // ---- items ---------------------------------------------------------------------------------

    /// <summary>
    /// Resolve an item by prefab name, or, for an id starting with '$', by its localization token.
    /// </summary>
    public static GameObject Resolve(string id)
    {
        if (ObjectDB.instance == null) return null;
        if (!id.StartsWith("$", StringComparison.Ordinal))
            return ObjectDB.instance.GetItemPrefab(id);
        return ObjectDB.instance.m_items.FirstOrDefault(p =>
            p != null && p.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name == id);
    }

    public static bool Exists(string id) => Resolve(id) != null;

    /// <summary>Hand an item to the player outright.</summary>
    public static bool Give(Player player, string id, int amount)
    {
        ItemDrop drop = Resolve(id)?.GetComponent<ItemDrop>();
        if (drop == null || amount <= 0) return false;
        Drops.Give(player, drop, amount, player.transform.position + Vector3.up * 0.5f);
        return true;
    }

    /// <summary>Give a bundle of items and name what was actually awarded (missing items are simply skipped).</summary>
    public static string GiveAll(Player player, IEnumerable<(string id, int amount)> items)
    {
        var awarded = new List<string>();
        foreach ((string id, int amount) in items)
            if (Give(player, id, amount))
                awarded.Add(Describe(id, amount));
        return string.Join(", ", awarded);
    }

    public static string Describe(string id, int amount)
    {
        ItemDrop drop = Resolve(id)?.GetComponent<ItemDrop>();
        string name = drop != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : id;
        if (id == "Coins") return string.Format("{0:N0} coins", amount);
        return amount <= 1 ? name : string.Format("{0} {1}", amount, name);
    }

    // ---- rank bonus points ----------------------------------------------------------------------

    public static int BonusPoints(Player p)
    {
        return p.m_customData.TryGetValue(BonusKey, out string s) && int.TryParse(s, out int n) ? n : 0;
    }

    public static void AddBonusPoints(Player p, int n) =>
        p.m_customData[BonusKey] = (BonusPoints(p) + n).ToString(CultureInfo.InvariantCulture);

    // ---- collector's biome sets -----------------------------------------------------------------

    // The ten biomes you can fish, easiest first, with the bait and coins each set's bonus hands out.
    static readonly (string key, string name, string bait, int coins)[] BiomeOrder =
    {
        ("Meadows", "Meadows", "grub", 100), ("BlackForest", "Black Forest", "leech", 150),
        ("Swamp", "Swamp", "stinkbait", 200), ("Mountain", "Mountain", "frost_bait", 250),
        ("Ocean", "Ocean", "shrimp", 250), ("Plains", "Plains", "large_minnow", 300),
        ("DeepOcean", "Deep Ocean", "deep_bait", 350), ("Mistlands", "Mistlands", "deep_bait", 400),
        ("AshLands", "Ashlands", "deep_bait", 450), ("DeepNorth", "Deep North", "northern_bait", 500),
    };

    public sealed class BiomeSet
    {
        public string Key = "", Name = "", Bait = "";
        public int Coins;
        public List<FishDefinition> Fish = new();
    }

    static List<BiomeSet> _sets;

    /// <summary>Built once: each fish files under every biome it lives in, so a mixed pool needs the full set.</summary>
    public static List<BiomeSet> Sets()
    {
        if (_sets != null) return _sets;
        var list = BiomeOrder
            .Select(b => new BiomeSet { Key = b.key, Name = b.name, Bait = b.bait, Coins = b.coins })
            .ToList();
        foreach (FishDefinition f in ContentRegistry.Fish.Values.Where(f => !f.Legendary && !BossFish.IsBoss(f.Id)))
            foreach (string key in BiomesOf(f))
                list.FirstOrDefault(s => s.Key == key)?.Fish.Add(f);
        return _sets = list.Where(s => s.Fish.Count > 0).ToList();
    }

    /// <summary>Every biome a fish lives in: the biomes listed on it, or else its ocean water type.</summary>
    public static IEnumerable<string> BiomesOf(FishDefinition f)
    {
        if (f.Biomes != null && f.Biomes.Count > 0) return f.Biomes;
        if (f.Water == WaterType.DeepOcean) return new[] { "DeepOcean" };
        if (f.Water == WaterType.Ocean) return new[] { "Ocean" };
        return Array.Empty<string>();
    }

    // Which individual biomes each fish has ever been landed in, per player: "fishId:Swamp|Ocean;...".
    static Dictionary<string, HashSet<string>> CaughtInAll(Player p)
    {
        var all = new Dictionary<string, HashSet<string>>();
        if (!p.m_customData.TryGetValue(CaughtInKey, out string s) || string.IsNullOrEmpty(s)) return all;
        foreach (string entry in s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] kv = entry.Split(':');
            if (kv.Length == 2) all[kv[0]] = new HashSet<string>(kv[1].Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
        }
        return all;
    }

    public static bool RecordCaughtIn(Player p, string fishId, Heightmap.Biome biome, bool ocean, bool deep)
    {
        var keys = new List<string>();
        if (ocean) { keys.Add("Ocean"); if (deep) keys.Add("DeepOcean"); }
        switch (biome)
        {
            case Heightmap.Biome.None: case Heightmap.Biome.Ocean: break;
            default: keys.Add(biome.ToString()); break;
        }
        Dictionary<string, HashSet<string>> all = CaughtInAll(p);
        if (!all.TryGetValue(fishId, out HashSet<string> set)) all[fishId] = set = new HashSet<string>();
        bool added = false;
        foreach (string k in keys) added |= set.Add(k);
        if (added)
            p.m_customData[CaughtInKey] = string.Join(";", all.Select(kv => kv.Key + ":" + string.Join("|", kv.Value)));
        return added;
    }

    /// <summary>
    /// Whether a fish counts for a biome's set: it must be in the catch log, and either have been
    /// landed in that biome or live in only one biome.
    /// </summary>
    public static bool LoggedIn(Player p, FishDefinition f, string biomeKey, Dictionary<string, CatchEntry> log)
    {
        if (!log.ContainsKey(f.Id)) return false;
        if (CaughtInAll(p).TryGetValue(f.Id, out HashSet<string> set) && set.Contains(biomeKey)) return true;
        return BiomesOf(f).Count() == 1;
    }

    static HashSet<string> SetsDone(Player p) =>
        new(p.m_customData.TryGetValue(SetsKey, out string s) && !string.IsNullOrEmpty(s)
            ? s.Split(',') : Array.Empty<string>());

    public static bool SetDone(Player p, BiomeSet s) => SetsDone(p).Contains(s.Key);

    /// <summary>Award any biome set the player has now completed, exactly once each.</summary>
    public static string ClaimBiomeSets(Player player)
    {
        Dictionary<string, CatchEntry> log = CatchLog.Load(player);
        HashSet<string> done = SetsDone(player);
        string extra = "";
        foreach (BiomeSet s in Sets())
        {
            if (done.Contains(s.Key) || !s.Fish.All(f => LoggedIn(player, f, s.Key, log))) continue;
            done.Add(s.Key);
            string what = GiveAll(player, new[]
            {
                ("VDW_Bait_" + s.Bait, 10), ("Coins", s.Coins), ("VDW_Pennant_" + s.Key, 1),
            });
            AddBonusPoints(player, BiomeSetPoints);
            extra += string.Format("\n{0} set complete! {1}, +{2} rank points.", s.Name, what, BiomeSetPoints);
            MessageHud.instance?.QueueUnlockMsg(null, s.Name + " set complete", what);
        }
        player.m_customData[SetsKey] = string.Join(",", done);
        return extra;
    }

    // ---- finds ----------------------------------------------------------------------------------

    public static float FindChance(FishDefinition f)
    {
        // Size or how lightly it bites, whichever is the greater.
        float size = Mathf.Clamp01(f.MaxWeightKg / 60f);
        float tough = Mathf.Clamp01(1f - f.BiteWeight / 6f);
        return Mathf.Lerp(MinFindChance, MaxFindChance, Mathf.Max(size, tough));
    }

    // What each water type can turn up, with the relative weight of each item.
    static readonly Dictionary<string, (string item, float weight)[]> FindTables = new()
    {
        ["Meadows"] = new[] { ("Amber", 8f), ("VDW_Find_old_ring", 1f) },
        ["BlackForest"] = new[] { ("Amber", 6f), ("AmberPearl", 2f), ("VDW_Find_old_ring", 1f) },
        ["Swamp"] = new[] { ("AmberPearl", 5f), ("Amber", 3f), ("VDW_Find_lost_lure", 1f) },
        ["Mountain"] = new[] { ("Ruby", 4f), ("Amber", 3f), ("VDW_Find_lost_lure", 1f) },
        ["Plains"] = new[] { ("Ruby", 5f), ("AmberPearl", 2f), ("VDW_Find_dvergr_coin", 1f) },
        ["Mistlands"] = new[] { ("Ruby", 3f), ("SilverNecklace", 2f), ("VDW_Find_dvergr_coin", 2f) },
        ["AshLands"] = new[] { ("Ruby", 3f), ("SilverNecklace", 3f) },
        ["DeepNorth"] = new[] { ("SilverNecklace", 3f), ("Ruby", 2f), ("VDW_Find_old_ring", 1f) },
        ["Ocean"] = new[] { ("SilverNecklace", 4f), ("AmberPearl", 3f), ("VDW_Find_sea_glass", 2f), ("VDW_Find_bottle", 1f) },
    };

    /// <summary>Roll once per catch; most catches (and any fish caught as bait) find nothing.</summary>
    public static GameObject RollFind(FishingSession s)
    {
        if (!string.IsNullOrWhiteSpace(s.Fish.CatchBait) || UnityEngine.Random.value >= FindChance(s.Fish))
            return null;

        string key = s.Ocean ? "Ocean" : s.Biome.ToString();
        if (!FindTables.TryGetValue(key, out var table)) table = FindTables["Meadows"];

        // Skip anything that isn't registered, then roll the remaining weights.
        var pool = table.Where(t => Exists(t.item)).ToList();
        if (pool.Count == 0) return null;
        float roll = UnityEngine.Random.value * pool.Sum(o => o.weight);
        foreach ((string item, float weight) in pool)
            if ((roll -= weight) <= 0f) return Resolve(item);
        return Resolve(pool[pool.Count - 1].item);
    }

    // ---- rank gifts -----------------------------------------------------------------------------

    // Items for each rank; every rank also gets coins, and the cap ranks an angler's cap.
    // Items that aren't registered are skipped.
    static readonly (string item, int amount)[][] RankGifts =
    {
        Array.Empty<(string, int)>(),
        new[] { ("VDW_Buff_angler_minor", 2) },
        new[] { ("VDW_Buff_chum_basic", 1), ("VDW_Hook_small", 3) },
        new[] { ("VDW_Buff_steady_minor", 2) },
        new[] { ("VDW_Buff_angler_medium", 2) },
        new[] { ("VDW_Buff_chum_blood", 1), ("VDW_Hook_heavy", 2) },
        new[] { ("VDW_Buff_grip_medium", 2) },
        new[] { ("VDW_Buff_angler_major", 2) },
        new[] { ("VDW_Buff_steady_major", 1), ("VDW_Mat_trophy", 1) },
        new[] { ("VDW_Buff_angler_north", 2) },
    };

    /// <summary>Everything a rank-up hands over, with what was actually awarded as its description.</summary>
    public static string RankGift(Player player, int rankIndex)
    {
        if (rankIndex <= 0 || rankIndex >= RankGifts.Length) return "";
        IEnumerable<(string item, int amount)> gift = RankGifts[rankIndex]
            .Concat(new[] { ("Coins", 50 * (rankIndex + 1)) });
        if (CapRanks.Contains(rankIndex)) gift = gift.Concat(new[] { ("VDW_AnglerCap_" + (rankIndex + 1), 1) });
        return GiveAll(player, gift);
    }

    static readonly int[] CapRanks = { 3, 6, 9 };
}
