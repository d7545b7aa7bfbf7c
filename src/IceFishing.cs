using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimDeepWaters;

/// <summary>
/// Ice fishing: the auger item, the holes it drills, and the questions about ice that go with them.
/// </summary>
internal static class IceFishing
{
    public const string AugerPrefab = "VDW_IceAuger";
    public const string HolePrefab = "VDW_IceHole";

    /// <summary>How long a hole lasts before it's slush again.</summary>
    public const float RefreezeSeconds = 1200f;

    /// <summary>Under this much water there's no room for a hole at all - it would just bottom out.</summary>
    internal const float MinWaterUnderIce = 1f;

    private const float DrillReach = 1.6f; // how far out from you, along the way you're facing
    private const float CastToHoleReach = 4f; // how far from a hole you can be and still put a line down it

    // ---------- registration ----------

    public static void Register()
    {
        try
        {
            var item = new CustomItem(AugerPrefab, "SpearFlint", new ItemConfig
            {
                Amount = 1,
                CraftingStation = "forge",
                MinStationLevel = 3,
                Requirements = new[]
                {
                    new RequirementConfig("Iron", 4, 0, true),
                    new RequirementConfig("FineWood", 2, 0, true),
                    new RequirementConfig("Silver", 2, 0, true),
                },
            });

            var s = item.ItemDrop.m_itemData.m_shared;
            s.m_name = Loc.Token("vdw_ice_auger", "Ice Auger");
            s.m_description = Loc.Token("vdw_ice_auger_desc", "A long spiral bit with a T-handle. Drill a hole through the ice of a frozen lake or river and fish down it - some fish live only under the ice. The hole freezes over again after a while.");
            s.m_damages = default;
            s.m_damagesPerLevel = default;
            s.m_toolTier = 0;
            s.m_skillType = Skills.SkillType.Pickaxes;

            // No weapon behaviour at all - no hit on terrain, nothing spawned, nothing harvested.
            foreach (var attack in new[] { s.m_attack, s.m_secondaryAttack })
            {
                if (attack != null)
                {
                    attack.m_hitTerrain = false;
                    attack.m_spawnOnTrigger = null;
                    attack.m_harvest = false;
                    attack.m_attackProjectile = null;
                }
            }

            // The drill, not a swing: no secondary attack.
            if (s.m_secondaryAttack != null)
            {
                s.m_secondaryAttack.m_attackAnimation = "";
            }

            CustomModels.ApplyToPrefab(item.ItemPrefab, IceDrill.AugerModel);
            ItemManager.Instance.AddItem(item);

            // The hole itself - an invisible, persistent prefab we put in the world where the player drills.
            var hole = PrefabManager.Instance.CreateEmptyPrefab(HolePrefab, true);
            foreach (var c in hole.GetComponentsInChildren<Collider>(true))
            {
                Object.DestroyImmediate(c);
            }

            // The placeholder mesh Jotunn's empty prefab comes with.
            foreach (var r in hole.GetComponentsInChildren<Renderer>(true))
            {
                Object.DestroyImmediate(r);
            }

            foreach (var m in hole.GetComponentsInChildren<MeshFilter>(true))
            {
                Object.DestroyImmediate(m);
            }

            var nv = hole.GetComponent<ZNetView>();
            if (nv != null)
            {
                nv.m_persistent = true; // survives world reload
            }

            hole.AddComponent<IceHole>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(hole, false));
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Ice fishing: couldn't register ({e})");
        }
    }

    // ---------- ice ----------

    /// <summary>
    /// "Any solid thing you can walk on" is too wide: terrain, characters and building pieces are never
    /// ice. Ice is the collider with (almost) no friction, or one under an object named for ice.
    /// </summary>
    public static bool IsIce(Collider c)
    {
        if (c == null || c.isTrigger)
        {
            return false;
        }

        if (c.GetComponentInParent<Heightmap>() != null || c.GetComponentInParent<Character>() != null
            || c.GetComponentInParent<Piece>() != null)
        {
            return false;
        }

        var mat = c.sharedMaterial;
        if (mat != null && mat.dynamicFriction <= 0.02f && mat.staticFriction <= 0.05f)
        {
            return true;
        }

        for (var t = c.transform; t != null; t = t.parent)
        {
            if (t.name.IndexOf("ice", StringComparison.OrdinalIgnoreCase) >= 0
                && t.name.IndexOf("price", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return true;
            }
        }

        return false;
    }

    private static readonly RaycastHit[] Hits = new RaycastHit[16];

    /// <summary>
    /// The ice at a point, if any: its height and the water depth *under* it. This asks the world the
    /// same question everything else asks: the highest surface over the point that *is* ice.
    ///
    /// The probe starts at a fixed height above the point rather than at it - a ray from inside a floor
    /// starts inside it and can't hit it - and skips characters, items, holes and shelters.
    /// </summary>
    public static bool IceAt(Vector3 at, out float iceY, out float waterUnder)
    {
        iceY = 0f;
        waterUnder = 0f;

        var n = Physics.RaycastNonAlloc(new Vector3(at.x, at.y + 6f, at.z), Vector3.down, Hits, 14f, ~0, QueryTriggerInteraction.Ignore);
        Collider best = null;
        var bestDist = float.MaxValue;
        for (var i = 0; i < n; i++)
        {
            var h = Hits[i];
            if (h.collider == null || h.collider.GetComponentInParent<Character>() != null
                || h.collider.GetComponentInParent<ItemDrop>() != null
                || h.collider.GetComponentInParent<IceHole>() != null
                || h.collider.GetComponentInParent<IceShelter>() != null)
            {
                continue;
            }

            if (h.distance < bestDist)
            {
                bestDist = h.distance;
                best = h.collider;
                iceY = h.point.y;
            }
        }

        if (best == null || !IsIce(best))
        {
            return false;
        }

        var water = ZoneSystem.instance != null ? WaterLevel() : 30f;
        var ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : iceY - 2f;
        waterUnder = Mathf.Min(iceY, Mathf.Max(water, iceY - 0.2f)) - ground;
        return true;
    }

    /// <summary>
    /// The sea level, read off ZoneSystem's own field; 30 if it can't be read.
    /// </summary>
    private static float WaterLevel()
    {
        try
        {
            return (float)AccessTools.Field(typeof(ZoneSystem), "m_waterLevel").GetValue(ZoneSystem.instance);
        }
        catch
        {
            return 30f;
        }
    }

    /// <summary>
    /// "Not frozen", if there's one of your own holes at the exact spot - you just cleared it with [E].
    /// </summary>
    public static bool FrozenAt(Vector3 at, float waterLevel)
    {
        if (IceHole.Near(at, 0.8f) != null)
        {
            return false;
        }

        return IceAt(at, out var iceY, out _) && iceY > waterLevel - 0.6f;
    }

    // ---------- holes ----------

    /// <summary>
    /// The way down in front of the fisher - near enough to be hitting it, not the nearest hole in the
    /// world. "In front" is the camera's facing with the body's facing as a fallback: looking straight
    /// down at the ice makes the xz look direction ~0.
    /// </summary>
    public static bool HoleInFront(Player player, out Vector3 dir, out Vector3 spot, out float distance, out float depth)
    {
        dir = player.transform.forward;
        spot = player.transform.position;
        distance = 0f;
        depth = 0f;

        var look = player.GetLookDir();
        look.y = 0f;
        if (look.sqrMagnitude < 0.01f)
        {
            look = player.transform.forward; // nearly vertical - the body's own facing is the only xz available
        }

        look.Normalize();

        IceHole best = null;
        var bestDist = float.MaxValue;
        foreach (var h in IceHole.All)
        {
            if (h == null)
            {
                continue;
            }

            var to = h.transform.position - player.transform.position;
            to.y = 0f;
            var d = to.magnitude;
            if (d > CastToHoleReach)
            {
                continue;
            }

            // Close under your feet counts regardless of facing - you're aiming at it, by being there.
            if (d > 0.6f && Vector3.Angle(look, to) > 55f)
            {
                continue;
            }

            if (d < bestDist)
            {
                bestDist = d;
                best = h;
            }
        }

        if (best == null)
        {
            return false;
        }

        var toHole = best.transform.position - player.transform.position;
        toHole.y = 0f;
        dir = toHole.sqrMagnitude > 0.01f ? toHole.normalized : look;
        spot = best.transform.position;
        distance = Mathf.Max(0.5f, bestDist);
        depth = Mathf.Max(1f, best.Depth);
        return true;
    }

    /// <summary>
    /// How much of the full cast window this setup gets through a hole: more with an ice rod, less without.
    /// </summary>
    public static float WindowFactor(FishingSession s) => s.IceHole ? (s.Rod.IceRod ? 1.25f : 0.5f) : 1f;

    public static bool IsAuger(ItemDrop.ItemData item) => item?.m_dropPrefab != null && item.m_dropPrefab.name == AugerPrefab;

    /// <summary>
    /// Puts a hole into the ice at <paramref name="at"/>, if there's ice there with water under it and no
    /// hole already.
    /// </summary>
    internal static void MakeHole(Player player, Vector3 at)
    {
        if (!IceAt(at, out var iceY, out var water) || water < MinWaterUnderIce)
        {
            return; // not ice, or ice with nothing under it to fish from
        }

        if (IceHole.Near(at, 0.9f) != null)
        {
            return;
        }

        var prefab = ZNetScene.instance?.GetPrefab(HolePrefab);
        if (prefab == null)
        {
            return;
        }

        var holeObj = Object.Instantiate(prefab, new Vector3(at.x, iceY + 0.01f, at.z), Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        holeObj.GetComponent<IceHole>()?.Init(water);

        // The ring of slush around the hole - a few small fx, nothing dramatic.
        foreach (var fx in new[] { "fx_icefloor_destruction", "vfx_iceblocker_destroyed" })
        {
            var p = PrefabManager.Cache.GetPrefab<GameObject>(fx);
            if (p != null)
            {
                Object.Instantiate(p, holeObj.transform.position, Quaternion.identity);
                break;
            }
        }

        player.RaiseSkill(Skills.SkillType.Fishing, 0.5f);
        player.Message(MessageHud.MessageType.Center, $"You drill through the ice. {water:0.#} m of water under it.");
    }

    // ---------- diagnostic ----------

    /// <summary>
    /// What the ground under the player is, as a collider list - for when "it says ice" doesn't
    /// match what's lying on the floor.
    /// </summary>
    public static string Describe(Player player)
    {
        var lines = new List<string>();
        foreach (var (label, at) in new[]
                 {
                     ("under you", player.transform.position),
                     ("in front", player.transform.position + player.transform.forward * DrillReach),
                 })
        {
            var n = Physics.RaycastNonAlloc(new Vector3(at.x, at.y + 6f, at.z), Vector3.down, Hits, 14f, ~0, QueryTriggerInteraction.Ignore);
            var parts = Hits.Take(n)
                .Where(h => h.collider != null && h.collider.GetComponentInParent<Character>() == null)
                .OrderBy(h => h.distance)
                .Take(3)
                .Select(h =>
                {
                    var col = h.collider;
                    var mat = col.sharedMaterial;
                    var root = col.transform.root != null ? col.transform.root.name : col.name;
                    return $"{root}/{col.name} layer={LayerMask.LayerToName(col.gameObject.layer)} "
                        + $"y={h.point.y:0.00} friction={(mat != null ? $"{mat.dynamicFriction:0.00}/{mat.staticFriction:0.00}" : "none")} "
                        + $"ice={IsIce(col)}";
                })
                .ToList();

            // What the game's own questions say about this point.
            var ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : 0f;
            var diag = IceAt(at, out var iceY, out var under);
            lines.Add($"{label}: {string.Join(" | ", parts)}");
            lines.Add($"   ground {ground:0.00}, water level {WaterLevel():0.00}, ice {(diag ? $"yes at {iceY:0.00}, {under:0.0} m of water under it" : "no")}, biome {WorldGenerator.instance?.GetBiome(at)}");
        }

        return string.Join("\n", lines);
    }
}
