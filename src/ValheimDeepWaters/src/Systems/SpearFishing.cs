using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>
/// Spearing fish near the surface: a spear's stab reaches a fish in front of the player, a thrown
/// spear reaches one where it hits or enters the water. Craftable leisters take bigger fish and
/// land them more often than the vanilla spears.
/// </summary>
internal static class SpearFishing
{
    private sealed class Leister
    {
        public string Prefab = "", CloneOf = "", Name = "", Desc = "";
        public float MaxKg, Chance;
        /// <summary>
        /// Leisters that set no station are crafted at the forge, at level 1 unless given.
        /// </summary>
        public string Station = "forge";
        public int Level = 1;
        public (string Item, int Amount)[] Recipe = System.Array.Empty<(string, int)>();
    }

    /// <summary>The vanilla spears, matched by their name token: the heaviest fish each takes and
    /// its base chance to land it. The first match wins.</summary>
    private static readonly (string Name, float MaxKg, float Chance)[] VanillaSpears =
    {
        ("$item_spear_wood",       1.5f, 0.20f),
        ("$item_spear_flint",      2.5f, 0.25f),
        ("$item_spear_bronze",     4f,  0.28f),
        ("$item_spear_ancientbark",6f,  0.30f),
        ("$item_spear_wolffang",   8f,  0.32f),
        ("$item_spear_chitin",     12f, 0.42f),
        ("$item_spear_carapace",   12f, 0.34f),
        ("$item_spear_splitner",   16f, 0.36f),
        ("$item_spear_gold",       20f, 0.38f),
    };

    /// <summary>Any other spear: only small fish, and a low chance.</summary>
    private const float PlainSpearMaxKg = 2.5f;
    private const float PlainSpearChance = 0.25f;
    /// <summary>
    /// Metres under the water surface; deeper fish cannot be speared.
    /// </summary>
    private const float ShallowDepth = 5.0f;
    /// <summary>
    /// Added to the attack's own range for a stab.
    /// </summary>
    private const float StabReach = 2f;
    /// <summary>
    /// Flat radius around where a thrown spear strikes.
    /// </summary>
    private const float ThrowReach = 1.5f;

    private static string PrefabByToken(string token)
    {
        // Jotunn's prefab cache first; then the ObjectDB items, or the scene's prefabs if the
        // ObjectDB is not filled yet
        System.Collections.Generic.IEnumerable<UnityEngine.GameObject> prefabs = null;
        // A failing cache is logged at debug level and the search falls through to the ObjectDB or
        // scene.
        try { foreach (var o in Jotunn.Managers.PrefabManager.Cache.GetPrefabs(typeof(ItemDrop)).Values)
                if (o is ItemDrop id && id.m_itemData?.m_shared?.m_name == token) return id.gameObject.name; }
        catch (System.Exception e) { Plugin.Log.LogDebug($"Spear fishing: prefab cache ({e.Message})."); }
        // The ObjectDB is used only once it has items; before that the scene's prefab list is
        // searched.
        prefabs = ObjectDB.instance != null && ObjectDB.instance.m_items.Count > 0
            ? ObjectDB.instance.m_items
            : ZNetScene.instance != null ? ZNetScene.instance.m_prefabs : null;
        // With neither available there is no prefab; Register then skips that leister with a
        // warning.
        if (prefabs == null) return null;
        foreach (var prefab in prefabs) {
            var item = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (item != null && item.m_itemData.m_shared.m_name == token) return prefab.name;
        }
        return null;
    }

    private static readonly Dictionary<string, Leister> ByPrefab = new();

    /// <summary>Registers the craftable leisters, each cloned from a vanilla spear, with its own
    /// name, description, recipe, lowered combat damage and model.</summary>
    public static void Register()
    {
        foreach (var l in Leisters)
        {
            var prefab = PrefabByToken(l.CloneOf);
            // The token must also resolve to a prefab Jotunn knows, or the leister is skipped.
            if (prefab == null || PrefabManager.Instance.GetPrefab(prefab) == null)
            { Plugin.Log.LogWarning($"Spear fishing: no vanilla spear ({l.CloneOf}) to make the {l.Name} from."); continue; }

            var req = new List<RequirementConfig>();
            // Nothing extra per upgrade level, and each material is marked recoverable.
            foreach (var (item, amount) in l.Recipe) req.Add(new RequirementConfig(item, amount, 0, true));
            var cfg = new ItemConfig { Amount = 1, CraftingStation = l.Station, MinStationLevel = l.Level, Requirements = req.ToArray() };

            var custom = new CustomItem(l.Prefab, prefab, cfg);
            var shared = custom.ItemDrop.m_itemData.m_shared;
            // Tokens are "vdw_" plus the lower-cased prefab name, with "_desc" added for the
            // description.
            shared.m_name = Loc.Token("vdw_" + l.Prefab.ToLowerInvariant(), l.Name);
            shared.m_description = Loc.Token("vdw_" + l.Prefab.ToLowerInvariant() + "_desc",
                $"{l.Desc}\n\nSpear fish swimming near the surface: stab them, or throw it. Takes fish up to {Units.Kg(l.MaxKg, "0")}; they go straight into your bag.");
            // Combat damage is scaled by CombatFactor: 30 pierce becomes 18, and per-level gains
            // shrink alike.
            shared.m_damages.Modify(CombatFactor);
            shared.m_damagesPerLevel.Modify(CombatFactor);
            // its own model on the item, and a fitted one on the thrown projectile
            var modelsAs = "leister_" + l.Prefab.Substring("VDW_Leister_".Length);
            CustomModels.ApplyToPrefab(custom.ItemPrefab, modelsAs);
            var attack = shared.m_secondaryAttack;
            if (attack?.m_attackProjectile != null)
            {
                var projectile = PrefabManager.Instance.CreateClonedPrefab(l.Prefab + "_projectile", attack.m_attackProjectile);
                // The projectile is swapped only when both the clone and its fitted model succeed;
                // otherwise the throw keeps the vanilla projectile.
                if (projectile != null && CustomModels.ApplyFittedToVanilla(projectile, modelsAs))
                { PrefabManager.Instance.AddPrefab(new CustomPrefab(projectile, true)); attack.m_attackProjectile = projectile; }
            }

            ItemManager.Instance.AddItem(custom);
            // Only leisters that registered are entered here; a skipped one is never found by
            // SpearStats.
            ByPrefab[l.Prefab] = l;
        }
    }

    private static readonly Leister[] Leisters =
    {
        new() { Prefab = "VDW_Leister_flint",      CloneOf = "$item_spear_flint",      Name = "Flint Leister",       MaxKg = 3,  Chance = 0.55f, Station = "piece_workbench", Level = 1, Desc = "Three flint points bound to a light shaft, barbed to hold what they pierce. Made for the fish in the shallows.", Recipe = new[] { ("Wood", 4), ("Flint", 3), ("LeatherScraps", 2), ("VDW_Mat_scales", 2) } },
        new() { Prefab = "VDW_Leister_bronze",     CloneOf = "$item_spear_bronze",     Name = "Bronze Leister",      MaxKg = 8,  Chance = 0.62f, Level = 1, Desc = "Bronze tines, barbed and spread, on a fine-wood shaft.", Recipe = new[] { ("Bronze", 4), ("FineWood", 2), ("LeatherScraps", 2), ("VDW_Mat_scales", 3) } },
        new() { Prefab = "VDW_Leister_iron",       CloneOf = "$item_spear_ancientbark",Name = "Iron Leister",        MaxKg = 15, Chance = 0.68f, Level = 2, Desc = "Iron tines on an ancient-bark shaft. It holds a swamp fish that thrashes.", Recipe = new[] { ("Iron", 4), ("ElderBark", 2), ("LeatherScraps", 2), ("VDW_Mat_oil", 3) } },
        new() { Prefab = "VDW_Leister_silver",     CloneOf = "$item_spear_wolffang",   Name = "Silver Leister",      MaxKg = 25, Chance = 0.74f, Level = 3, Desc = "Silver tines barbed with wolf fang. Quick in cold water.", Recipe = new[] { ("Silver", 4), ("ElderBark", 2), ("WolfFang", 2), ("VDW_Mat_fins", 3) } },
        new() { Prefab = "VDW_Leister_blackmetal", CloneOf = "$item_spear_wolffang",   Name = "Black Metal Leister", MaxKg = 40, Chance = 0.80f, Level = 5, Desc = "Black metal tines on a linen-bound shaft. It takes the big fish of the plains' rivers.", Recipe = new[] { ("BlackMetal", 4), ("FineWood", 2), ("LinenThread", 2), ("VDW_Mat_roe", 3) } },
        new() { Prefab = "VDW_Leister_carapace",   CloneOf = "$item_spear_carapace",   Name = "Carapace Leister",    MaxKg = 60, Chance = 0.84f, Station = "blackforge", Level = 1, Desc = "Seeker carapace tines on a yggdrasil shaft, light and keen. Made for the misty waters.", Recipe = new[] { ("Carapace", 4), ("YggdrasilWood", 2), ("LinenThread", 2), ("VDW_Mat_ink", 3) } },
        new() { Prefab = "VDW_Leister_flametal",   CloneOf = "$item_spear_splitner",   Name = "Flametal Leister",    MaxKg = 80, Chance = 0.87f, Station = "blackforge", Level = 2, Desc = "Flametal tines on an ashwood shaft. It doesn't soften in the boiling seas.", Recipe = new[] { ("FlametalNew", 4), ("Blackwood", 2), ("LinenThread", 2), ("VDW_Mat_cinder", 3) } },
        new() { Prefab = "VDW_Leister_frostcore",  CloneOf = "$item_spear_gold",       Name = "Frostcore Leister",   MaxKg = 100,Chance = 0.90f, Station = "blackforge", Level = 3, Desc = "Frostcore tines on a frostwood shaft, lashed with moose sinew. The finest fish spear there is.", Recipe = new[] { ("FrostCore", 2), ("Frostwood", 2), ("MooseSinew", 2), ("VDW_Mat_rime", 3) } },
    };

    /// <summary>A thrown spear still in flight - Weapon is the spear. It strikes once it reaches the
    /// water or hits something, and gives up after four seconds.</summary>
    private sealed class ThrownSpear : MonoBehaviour
    {
        public ItemDrop.ItemData Weapon;
        private float _until;
        private bool _done;

        /// <summary>
        /// The four-second limit counts from the component's first frame.
        /// </summary>
        private void Start() => _until = Time.time + 4f;

        private void Update()
        {
            // Only this component is removed; the projectile itself flies on untouched.
            if (Time.time > _until || Weapon == null || Player.m_localPlayer == null) { Destroy(this); return; }
            var point = transform.position;
            var water = Floating.GetLiquidLevel(point, 1f, LiquidType.All);
            if (water < -1000f || point.y > water + 0.4f) return; // still above the water
            Strike(point);
        }

        /// <summary>The spear reaches the water or hits something: spear the nearest fish there.</summary>
        public void Strike(Vector3 point)
        {
            if (_done || Weapon == null || Player.m_localPlayer == null) return;
            _done = true; // the hit callback and the water check can both fire; one throw, one fish
            var fish = FishNear(point, ThrowReach);
            if (fish != null) TrySpear(Player.m_localPlayer, fish, Weapon, thrown: true);
            // Removes only this component, hit or miss.
            Destroy(this); // it is spent either way
        }
    }

    private const float WeightFactor = 0.85f; // speared fish come out lighter than rod-caught ones
    private const float CombatFactor = 0.6f;  // leisters deal less combat damage than the spears they are made from

    private static bool IsSpear(ItemDrop.ItemData item)
        => item != null && item.m_shared.m_skillType == Skills.SkillType.Spears;

    /// <summary>Stats for a spear: the heaviest fish it takes, its base chance, and the leister's
    /// name if it is one.</summary>
    private static (float MaxKg, float Chance, string Name) SpearStats(ItemDrop.ItemData weapon)
    {
        // Leisters are matched by drop-prefab name first; a spear without a drop prefab, or not
        // registered in ByPrefab, falls through to the name tokens.
        if (ByPrefab.TryGetValue((weapon.m_dropPrefab != null ? weapon.m_dropPrefab.name : ""), out var leister))
            return (leister.MaxKg, leister.Chance, leister.Name);
        // the vanilla spears, by name token
        var shown = weapon.m_shared.m_name ?? "";
        // StartsWith with ordinal comparison, so the table's order decides when two tokens could
        // both prefix a name; the first match wins.
        foreach (var (token, maxKg, chance) in VanillaSpears)
            if (shown.StartsWith(token, System.StringComparison.Ordinal)) return (maxKg, chance, null);
        return (PlainSpearMaxKg, PlainSpearChance, null); // anything unrecognised
    }

    /// <summary>The nearest active fish within reach (measured flat), optionally only in front of
    /// the given facing, that swims no deeper than the shallow depth and not far above the point.</summary>
    private static Fish FishNear(Vector3 at, float reach, Vector3? facing = null)
    {
        Fish best = null;
        // Starting at reach keeps only fish within reach; each closer fish shrinks it, so the
        // nearest wins and ties keep the first found.
        var bestDistance = reach;
        foreach (var updater in Fish.Instances)
        {
            if (updater is not Fish fish || fish == null || !fish.isActiveAndEnabled) continue;
            var position = fish.transform.position;
            var flat = new Vector3(position.x - at.x, 0f, position.z - at.z);
            var distance = flat.magnitude;
            if (distance > bestDistance) continue;
            // Within 0.4 m flat the facing test is skipped, so a fish almost underfoot counts
            // whatever the facing; otherwise it must lie within 60 degrees either side of the
            // flattened forward.
            if (facing is Vector3 forward && distance > 0.4f
                && Vector3.Angle(new Vector3(forward.x, 0f, forward.z), flat) > 60f) continue;
            var water = Floating.GetLiquidLevel(position, 1f, LiquidType.All);
            // Below -1000 means no liquid was found. A fish more than ShallowDepth under the
            // surface is skipped: surface at 30 and fish at 24 gives 6 > 5. So is one more than
            // 1.5 m above the point.
            if (water < -1000f || water - position.y > ShallowDepth || position.y - at.y > 1.5f) continue;
            best = fish;
            bestDistance = distance;
        }
        return best;
    }

    private static FishDefinition Def(Fish fish) =>
        ContentRegistry.FishIdByPrefab.TryGetValue(Utils.GetPrefabName(fish.gameObject), out var id)
        && ContentRegistry.Fish.TryGetValue(id, out var def) ? def : null;

    private static void TrySpear(Player player, Fish fish, ItemDrop.ItemData weapon, bool thrown)
    {
        var def = Def(fish);
        // Fish not in the content registry are ignored silently.
        if (def == null) return;
        // Legendary, boss and deep-ocean fish are never taken by a spear, whatever its size.
        if (def.Legendary || BossFish.IsBoss(def.Id) || def.Water == WaterType.DeepOcean)
        { player.Message(MessageHud.MessageType.Center, $"The {def.Name} is too wary for a spear. It needs a rod."); return; }

        var (maxKg, chance, gearName) = SpearStats(weapon);
        // A rolled 10 kg becomes 8.5 kg, but never drops below the species' minimum: with a 9 kg
        // minimum it stays 9.
        var size = Mathf.Max(def.MinWeightKg, FishingController.RollWeight(def, 0) * WeightFactor);
        var at = fish.transform.position;
        // Too heavy means the fish is lost with no skill gain; a miss below still gives 0.2 spear
        // skill.
        if (size > maxKg)
        { player.Message(MessageHud.MessageType.Center, gearName != null ? $"The {def.Name} is too big for the {gearName} - it tears free." : $"The {def.Name} is too big for that spear - it tears free."); FishingFx.FishSplash(at, 0.8f, big: true); return; }

        // spear and fishing skill raise the chance; a throw is harder than a stab
        var impale = player.GetSkillFactor(Skills.SkillType.Spears) * 0.2f + player.GetSkillFactor(Skills.SkillType.Fishing) * 0.1f;
        // Bronze Leister 0.62, spear skill factor 0.5 (+0.10), fishing factor 0.4 (+0.04), thrown
        // (-0.10) gives 0.66; a stab would give 0.81. Clamped to 0..1.
        chance = Mathf.Clamp01(chance + impale + (thrown ? -0.1f : 0.05f));
        if (Random.value > chance)
        { player.Message(MessageHud.MessageType.Center, thrown ? "A splash - the fish darts away." : "Missed - the fish darts away."); FishingFx.FishSplash(at, CombatFactor, big: true); player.RaiseSkill(Skills.SkillType.Spears, 0.2f); return; }

        // speared - the fish is removed and the catch goes straight into the bag
        var nview = fish.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid()) return;
        // Ownership is taken before the destroy so this client removes the networked fish as its
        // owner.
        nview.ClaimOwnership();
        nview.Destroy();
        var biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at) : Heightmap.Biome.None;
        var water = Floating.GetLiquidLevel(at, 1f, LiquidType.All);
        // With no solid height, ground is taken 1 m under the water; Depth is floored at 0.5 m
        // either way.
        var ground = ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out var solid)
            ? solid
            : water - 1f;
        var session = new FishingSession
        {
            Fish = def,
            FishWeight = size,
            Variant = RareFish.Roll(def),
            Biome = biome,
            Ocean = biome == Heightmap.Biome.Ocean,
            Depth = Mathf.Max(0.5f, water - ground),
            Spot = at,
            WaterY = water,
        };
        // The bag redirect holds only for Land; finally resets it even if Land throws, so later
        // drops fall normally.
        Drops.IntoBag = true;
        string line;
        try { line = FishingController.Land(player, session, at, "Speared"); }
        finally { Drops.IntoBag = false; }
        // FightStrength 3 gives 1 + 1.5 = 2.5 skill; a negative strength counts as 0.
        player.RaiseSkill(Skills.SkillType.Spears, 1 + Mathf.Max(0f, def.FightStrength) * 0.5f);
        FishingFx.FishSplash(at, 1.1f, big: true);
        player.Message(MessageHud.MessageType.Center, line);
    }

    /// <summary>A spear's stab: when the local player's spear attack triggers, the nearest fish in
    /// front of them within the attack's range plus the stab reach is speared.</summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    private static class StabPatch
    {
        private static readonly AccessTools.FieldRef<Attack, Humanoid> Character =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> Weapon =
            AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");

        private static void Postfix(Attack __instance)
        {
            // Any failure is logged as a warning so it never breaks the attack itself.
            try
            {
                if (!VdwConfig.Enabled.Value) return;
                if (__instance.m_attackType == Attack.AttackType.Projectile) return; // throws are handled by ThrowPatch
                // Only the local player's stab counts, since TrySpear messages and destroys on
                // this client.
                if (Character(__instance) is not Player player || player != Player.m_localPlayer) return;
                var weapon = Weapon(__instance);
                if (!IsSpear(weapon)) return;
                // Reach is the attack's range plus StabReach, measured flat from the player.
                var fish = FishNear(player.transform.position, __instance.m_attackRange + StabReach, player.transform.forward);
                if (fish != null) TrySpear(player, fish, weapon, thrown: false);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Spear fishing (stab): {e.Message}"); }
        }
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    private static class ThrowPatch
    {
        private static void Postfix(Projectile __instance, Character owner, ItemDrop.ItemData item)
        {
            if (!VdwConfig.Enabled.Value || owner != Player.m_localPlayer || !IsSpear(item)) return;
            // Only the local player's spear throws are tracked.
            __instance.gameObject.AddComponent<ThrownSpear>().Weapon = item;
        }
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
    private static class ThrowHitPatch
    {
        /// <summary>
        /// A prefix, so the strike uses the hit point before the projectile's own hit handling;
        /// _done stops the later water check from striking again.
        /// </summary>
        private static void Prefix(Projectile __instance, Vector3 hitPoint)
        {
            var spear = __instance != null ? __instance.GetComponent<ThrownSpear>() : null;
            if (spear != null) spear.Strike(hitPoint);
        }
    }
}
