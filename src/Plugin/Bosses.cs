/*
 * Defines seven great fish with their catch conditions, summoning weather and music, and builds a
 * trophy item and a material item for them. Register clones prefabs into the Trophies and
 * Materials dictionaries, and OnLanded must run after it because it reads those dictionaries to
 * drop a first-catch trophy and one or two materials. BossWeather.Share writes the id of the fish
 * being summoned to the local player's ZDO. Near scans every player's ZDO at most twice a second,
 * and two Harmony postfixes turn the nearest result into an environment and a music override.
 * OmenSwirl is a standalone spinning dark disc laid on the water.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimDeepWaters
{
    /// <summary>One of the great fish, and what it takes to summon one.</summary>
    internal sealed class BossInfo
    {
        /// <summary>
        /// Matched exactly by ForFish, IsBoss and BossWeather.Near, and used to build item prefab
        /// names and localisation keys, so it must be unique within All.
        /// </summary>
        public string FishId;
        public string Title;               // "Stormcaller of the Rivers"
        public string MaterialName;        // the material the rod is built from
        public string MaterialDescription; // when empty, a default description is used
        public string Omen;
        public string Hint;

        public string BossPrefab;          // the boss whose music the fish borrows
        public string MaterialBase;        // vanilla prefab the material is cloned from

        public string LureId;              // the lure that calls it up
        /// <summary>
        /// ScaleFor returns this, and ItemScalePatch multiplies a dropped item's local scale by it.
        /// For example, queen_eel at 2 is drawn twice the normal size, while 1 leaves the model
        /// untouched.
        /// </summary>
        public float Scale = 1f;

        /// <summary>Water conditions the fish must be fished in.</summary>
        public Func<Vector3, bool, float, Heightmap.Biome, bool> Conditions;

        /// <summary>Weather that wakes it, as EnvMan environment names, in order of preference.</summary>
        public string[] Weathers;

        /// <summary>
        /// Boss music. Defaults to the boss's own music; an explicit value replaces it, and an empty string
        /// silences it (the fish keeps its weather).
        /// </summary>
        public string Music;

        /// <summary>The weather above, chosen from what the installed game actually has.</summary>
        public string Environment;

        public bool Serpent;
    }

    /// <summary>
    /// The great fish of the deep. Each has a lure, an omen, a spot to look, and a trophy of its own.
    /// </summary>
    internal static class BossFish
    {
        /// <summary>
        /// ForFish and ForLure return the first entry that matches, so ids and lures are expected
        /// to be distinct. Each Conditions lambda receives the spot, whether it is ocean, the water
        /// depth and the biome there. The ocean and Near checks use the spot, while the lake and
        /// river checks use the biome argument.
        /// </summary>
        public static readonly List<BossInfo> All = new List<BossInfo>
        {
            new BossInfo
            {
                // Weather("Thunder") is a case-insensitive substring test on the current
                // environment name, so "ThunderStorm" also passes. The Weathers array is separate:
                // EnvFor uses it to pick the environment forced while this fish is summoned.
                FishId = "eikthyr_elver", Title = "Stormcaller of the Rivers",
                BossPrefab = "Eikthyr", LureId = "lure_antler", Omen = "Lightning stirs beneath the river...",
                Hint = "It hunts the rivers of the Meadows while thunder rolls.",
                MaterialName = "Storm Barbel", MaterialBase = "HardAntler",
                Weathers = new[] { "Eikthyr", "ThunderStorm" },
                Conditions = (spot, ocean, depth, biome) => !ocean && biome == Heightmap.Biome.Meadows
                    && Weather("Thunder"),
            },
            new BossInfo
            {
                FishId = "elder_bass", Title = "Ancient of the Black Lakes",
                BossPrefab = "gd_king", LureId = "lure_root", Omen = "The roots beneath the lake are moving...",
                Hint = "It rises in the lakes of the Black Forest, at night.",
                MaterialName = "Elder Scale", MaterialBase = "Root",
                Weathers = new[] { "GDKing", "DeepForest Mist", "Misty" },
                Conditions = (spot, ocean, depth, biome) => !ocean && biome == Heightmap.Biome.BlackForest && EnvMan.IsNight(),
            },
            new BossInfo
            {
                FishId = "bonemass_catfish", Title = "Rot of the Mire",
                BossPrefab = "Bonemass", LureId = "lure_ooze", Omen = "Something foul rises from the mire...",
                Hint = "It stirs in the waters of the Swamp when the rain falls.",
                MaterialName = "Mire Whisker", MaterialBase = "Ooze",
                Weathers = new[] { "Bonemass", "SwampRain", "Rain" },
                Conditions = (spot, ocean, depth, biome) => !ocean && biome == Heightmap.Biome.Swamp && EnvMan.IsWet(),
            },
            new BossInfo
            {
                FishId = "moder_scale", Title = "Wyrm of the Deep",
                BossPrefab = "Dragon", LureId = "lure_wyrm", Omen = "The cold deep stirs...",
                Hint = "It hunts the cold seas off the Deep North, in storms and snow.",
                MaterialName = "Frostwyrm Scale", MaterialBase = "FreezeGland",
                Weathers = new[] { "Moder", "SnowStorm", "Twilight_SnowStorm" },
                Conditions = (spot, ocean, depth, biome) => ocean && Near(spot, Heightmap.Biome.DeepNorth)
                    && Weather("Snow", "Storm", "Thunder"),
            },
            new BossInfo
            {
                FishId = "yagluthgill", Title = "Ember of the Drowned King",
                BossPrefab = "GoblinKing", LureId = "lure_ember", Omen = "Embers glow beneath the waves...",
                Hint = "It rises in the deep sea off the Plains, at night.",
                MaterialName = "Ember Gill", MaterialBase = "SurtlingCore",
                Weathers = new[] { "GoblinKing", "Ashrain", "ThunderStorm" },
                Conditions = (spot, ocean, depth, biome) => ocean && depth >= DeepWater
                    && Near(spot, Heightmap.Biome.Plains) && EnvMan.IsNight(),
            },
            new BossInfo
            {
                FishId = "queen_eel", Title = "Mother of the Abyss",
                BossPrefab = "SeekerQueen", LureId = "lure_chitin", Omen = "Something vast uncoils in the deep...",
                Hint = "It hunts the deep sea off the Mistlands.",
                MaterialName = "Queen's Fang", MaterialBase = "Carapace", Scale = 2f, Serpent = true,
                Weathers = new[] { "Queen", "Mistlands_thunder", "Mistlands_rain" },
                Conditions = (spot, ocean, depth, biome) => ocean && depth >= DeepWater
                    && Near(spot, Heightmap.Biome.Mistlands),
            },
            new BossInfo
            {
                FishId = "fimbul_salmon", Title = "Herald of the Long Winter",
                BossPrefab = "FrozenKing", LureId = "lure_crown", Omen = "The river freezes over around your line...",
                Hint = "It hunts the rivers of the Deep North, at night.",
                MaterialName = "Rimefrost Fin", MaterialBase = "FrostCore", Scale = 1.9f,
                MaterialDescription = "Taken from the Fimbul Salmon. A smith can forge it into a hook that never bends.",
                Weathers = new[] { "FrozenKing", "SnowStorm", "Twilight_SnowStorm" },
                Conditions = (spot, ocean, depth, biome) => !ocean && biome == Heightmap.Biome.DeepNorth
                    && EnvMan.IsNight(),
            },
        };

        /// <summary>
        /// Minimum depth for the two deep-sea fish, yagluthgill and queen_eel.
        /// </summary>
        private const float DeepWater = 15f;
        /// <summary>
        /// Near samples rings at half this radius and at the full radius, so 150 and 300 units out.
        /// </summary>
        private const float NearRadius = 300f;
        /// <summary>
        /// Key in the player's m_customData that holds a comma-separated list of fish ids whose
        /// trophy this player has already received.
        /// </summary>
        private const string TrophiesKey = "vdw_trophies";

        /// <summary>One trophy per first capture, keyed by fish id, valued by its prefab.</summary>
        public static readonly Dictionary<string, GameObject> Trophies = new Dictionary<string, GameObject>();

        /// <summary>The boss material prefabs, keyed by fish id.</summary>
        public static readonly Dictionary<string, GameObject> Materials = new Dictionary<string, GameObject>();

        /// <summary>The boss for a fish id. null for any other fish.</summary>
        public static BossInfo ForFish(string fishId) => All.FirstOrDefault(b => b.FishId == fishId);

        /// <summary>The boss that specific lure calls up. null for any other lure.</summary>
        public static BossInfo ForLure(string baitId) => All.FirstOrDefault(b => b.LureId == baitId);

        /// <summary>
        /// RegisterTrophy uses this to choose between the "beat" and "landed" trophy wording.
        /// </summary>
        public static bool IsBoss(string fishId) => All.Any(b => b.FishId == fishId);

        /// <summary>The scale the world model is drawn at.</summary>
        public static float ScaleFor(string fishId) => ForFish(fishId)?.Scale ?? 1f;

        /// <summary>
        /// Adds "The " unless the name already starts with it, in any letter case. "Elder Bass"
        /// becomes "The Elder Bass", while "the Wyrm" is returned unchanged.
        /// </summary>
        public static string Phrase(string name) =>
            name.StartsWith("The ", StringComparison.OrdinalIgnoreCase) ? name : "The " + name;

        // ----------------------------------------------------------------------------------
        // The weather that wakes a fish, and the waters it waits in
        // ----------------------------------------------------------------------------------

        /// <summary>True when the current environment's name contains any of the keys.</summary>
        private static bool Weather(params string[] keys)
        {
            // Falls back to "" when EnvMan or its current environment is missing. No non-empty key
            // is found in "", so Weather is then false.
            string env = EnvMan.instance?.GetCurrentEnvironment()?.m_name ?? "";
            // True if any key appears anywhere in the name. "Twilight_SnowStorm" matches both
            // "Snow" and "Storm".
            return keys.Any(k => env.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>The biome at the spot, or one within two rings around it.</summary>
        private static bool Near(Vector3 spot, Heightmap.Biome biome)
        {
            WorldGenerator world = WorldGenerator.instance;
            // Without a world generator no biome can be read, so every Near-based condition fails.
            if (world == null) return false;
            // Checks the spot itself first, so a match there costs a single lookup.
            if (world.GetBiome(spot) == biome) return true;

            // Two rings of 12 samples each, so at most 25 biome lookups counting the centre.
            for (int ring = 1; ring <= 2; ring++)
            {
                for (int i = 0; i < 12; i++)
                {
                    // Sample i sits at i × 30 degrees around the spot. The offsets are only in X
                    // and Z.
                    float angle = i / 12f * Mathf.PI * 2f;
                    // Ring 1 gives 300 × 1 / 2 = 150, and ring 2 gives 300 × 2 / 2 = 300.
                    float radius = NearRadius * ring / 2f;
                    Vector3 p = spot + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                    if (world.GetBiome(p) == biome) return true;
                }
            }
            return false;
        }

        // ----------------------------------------------------------------------------------
        // Registration
        // ----------------------------------------------------------------------------------

        public static void Register()
        {
            // Trophies go to the mod's own legendary fish.
            foreach (FishDefinition fish in ContentRegistry.Fish.Values.Where(f => f.Legendary && !f.IsVanilla))
            {
                // Each fish is wrapped separately, so one failing clone is logged and the rest
                // still register. A failed fish simply gets no Trophies entry.
                try { RegisterTrophy(fish); }
                catch (Exception ex) { Plugin.Log.LogError($"Trophy for '{fish.Id}' failed: {ex.Message}"); }
            }
            // Materials are attempted for every boss. RegisterMaterial itself returns early when
            // the fish or the base prefab is missing.
            foreach (BossInfo boss in All)
            {
                try { RegisterMaterial(boss); }
                catch (Exception ex) { Plugin.Log.LogError($"Boss material for '{boss.FishId}' failed: {ex.Message}"); }
            }
        }

        /// <summary>
        /// Builds a trophy item from the fish's own item prefab and records it under the fish id.
        /// </summary>
        private static void RegisterTrophy(FishDefinition fish)
        {
            // A fish with no item prefab gets no trophy, and OnLanded then drops none for it.
            if (!ContentRegistry.FishItems.TryGetValue(fish.Id, out GameObject fishPrefab))
                return;

            // Clone name "VDW_Trophy_" plus the fish id, for example VDW_Trophy_elder_bass.
            GameObject trophy = PrefabManager.Instance.CreateClonedPrefab("VDW_Trophy_" + fish.Id, fishPrefab);

            // A trophy is not a live fish.
            var asFish = trophy.GetComponent<Fish>();
            // DestroyImmediate removes the component at once, rather than at the end of the frame,
            // so it is already gone when the clone is handed to ItemManager below.
            if (asFish != null) UnityEngine.Object.DestroyImmediate(asFish);

            ItemDrop.ItemData.SharedData shared = trophy.GetComponent<ItemDrop>().m_itemData.m_shared;
            // Localisation keys are "vdw_trophy_<id>" and "vdw_trophy_<id>_desc".
            shared.m_name = Loc.Token("vdw_trophy_" + fish.Id, fish.Name + " Trophy");
            shared.m_description = Loc.Token("vdw_trophy_" + fish.Id + "_desc",
                IsBoss(fish.Id)
                    ? $"Proof you beat the {fish.Name}. Hang it on a Trophy Mount."
                    : $"Proof you landed the {fish.Name}. Hang it on a Trophy Mount.");
            // Turns the cloned fish into a plain trophy: it stacks to 20, has one quality level,
            // weighs 2 and is worth 0.
            shared.m_itemType = ItemDrop.ItemData.ItemType.Trophy;
            shared.m_maxStackSize = 20;
            shared.m_maxQuality = 1;
            shared.m_weight = 2f;
            shared.m_value = 0;
            // Clears the consume effect and food values the fish prefab may carry, so the trophy
            // cannot be eaten for any effect.
            shared.m_consumeStatusEffect = null;
            shared.m_food = shared.m_foodStamina = shared.m_foodEitr = 0f;

            // The dictionary entry is written only after AddItem succeeds. Any exception above
            // leaves Trophies without this fish.
            ItemManager.Instance.AddItem(new CustomItem(trophy, false));
            Trophies[fish.Id] = trophy;
        }

        /// <summary>
        /// A boss material is its own inventory object, cloned from a prefab the game already has.
        /// </summary>
        private static void RegisterMaterial(BossInfo boss)
        {
            // Skips bosses whose fish is not in the registry, or whose MaterialBase prefab cannot
            // be found by name.
            FishDefinition fish = ContentRegistry.Fish.TryGetValue(boss.FishId, out FishDefinition f) ? f : null;
            if (fish == null || PrefabManager.Instance.GetPrefab(boss.MaterialBase) == null)
                return;

            // Cloned from the vanilla prefab named in MaterialBase, under the name
            // "VDW_BossMat_<id>".
            var item = new CustomItem("VDW_BossMat_" + boss.FishId, boss.MaterialBase);
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_name = Loc.Token("vdw_bossmat_" + boss.FishId, boss.MaterialName);
            // The default description is used when MaterialDescription is null or empty. Of the
            // seven entries, only fimbul_salmon supplies its own.
            shared.m_description = Loc.Token("vdw_bossmat_" + boss.FishId + "_desc",
                string.IsNullOrEmpty(boss.MaterialDescription)
                    ? $"Taken from the {fish.Name}. One from each of the six great fish strings the Leviathan Rod."
                    : boss.MaterialDescription);
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_maxStackSize = 20;
            shared.m_weight = 1f;
            shared.m_consumeStatusEffect = null;
            shared.m_food = shared.m_foodStamina = shared.m_foodEitr = 0f;

            // Applies the model registered under "bossmat_<id>" to the new prefab before it is
            // added.
            CustomModels.ApplyToPrefab(item.ItemPrefab, "bossmat_" + boss.FishId);

            ItemManager.Instance.AddItem(item);
            // Recorded only on success. OnLanded drops materials only for ids present here.
            Materials[boss.FishId] = item.ItemPrefab;
        }

        // ----------------------------------------------------------------------------------
        // A landed boss
        // ----------------------------------------------------------------------------------

        /// <summary>
        /// The player has it. Returns what went on the ground, or "" so the catch screen says nothing
        /// extra. A great fish drops one or two materials, its trophy once.
        /// </summary>
        public static string OnLanded(Player player, FishDefinition fish, Vector3 dropPos)
        {
            // Each drop appends a "\n+ …" line, so an untouched "" means nothing extra was
            // dropped.
            string got = "";
            BossInfo boss = ForFish(fish.Id);

            // The && order matters. ClaimFirst records the claim as a side effect, so it runs only
            // when a trophy actually exists to hand out.
            if (Trophies.TryGetValue(fish.Id, out GameObject trophy) && ClaimFirst(player, fish.Id))
            {
                Drop(player, trophy, 1, dropPos);
                // The name is run through Loc.Text so the catch screen shows the localised trophy
                // name.
                got += "\n+ " + Loc.Text(trophy.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            }

            // A legendary fish that is not a boss stops here, with its trophy at most and no
            // server-wide message.
            if (boss == null)
                return got;

            if (Materials.TryGetValue(fish.Id, out GameObject material))
            {
                // Random.value lies in [0, 1], so below 0.5 gives 2 materials and anything else
                // gives 1, roughly even odds.
                int count = UnityEngine.Random.value < 0.5f ? 2 : 1;
                Drop(player, material, count, dropPos);
                // Appends a line such as "\n+ 2 Storm Barbel".
                got += $"\n+ {count} {Loc.Text(material.GetComponent<ItemDrop>().m_itemData.m_shared.m_name)}";
            }

            // Sent for every landed boss, even when no material was registered for it.
            MessageHud.instance?.MessageAll(MessageHud.MessageType.Center,
                player.GetPlayerName() + " has landed the " + fish.Name + "!");
            return got;
        }

        /// <summary>Gives the player the given amount of the prefab's item.</summary>
        private static void Drop(Player player, GameObject prefab, int amount, Vector3 pos)
        {
            // Prefabs without an ItemDrop are skipped without any message.
            var itemDrop = prefab.GetComponent<ItemDrop>();
            if (itemDrop != null)
                Drops.Give(player, itemDrop, amount, pos + Vector3.up * 0.4f);
        }

        private static bool ClaimFirst(Player player, string fishId)
        {
            // A missing key leaves claimed null, which is treated as an empty list.
            player.m_customData.TryGetValue(TrophiesKey, out string claimed);
            // Empty entries are dropped, so "" or a stray comma adds no blank id.
            HashSet<string> set = new HashSet<string>((claimed ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            // HashSet.Add returns false for an id already listed, which is how a second catch gets
            // no trophy.
            if (!set.Add(fishId)) return false;
            // With "eikthyr_elver" already stored, catching elder_bass stores both ids joined by a
            // comma. The order within the string is not fixed.
            player.m_customData[TrophiesKey] = string.Join(",", set);
            return true;
        }

        /// <summary>The boss's own music, unless the recipe overrides it. null when silenced.</summary>
        public static string MusicFor(BossInfo boss)
        {
            // Null means the music has not been resolved yet. The first call fills it with the
            // boss prefab's m_bossEvent, or "" when the prefab or Character is missing, and that
            // result stays cached.
            if (boss.Music == null)
                boss.Music = PrefabManager.Instance.GetPrefab(boss.BossPrefab)
                    ?.GetComponent<Character>()?.m_bossEvent ?? "";
            // An explicit "" and a failed lookup both return null, so MusicPatch leaves the game's
            // choice alone.
            return boss.Music.Length > 0 ? boss.Music : null;
        }

        // ----------------------------------------------------------------------------------
        // The size the fish is drawn at in the world
        // ----------------------------------------------------------------------------------

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.SetQuality))]
        private static class ItemScalePatch
        {
            /// <summary>
            /// Runs after every ItemDrop.SetQuality and acts only on items whose prefab name maps
            /// to a fish id.
            /// </summary>
            private static void Postfix(ItemDrop __instance)
            {
                if (!ContentRegistry.FishIdByPrefab.TryGetValue(
                        Utils.GetPrefabName(__instance.gameObject), out string fishId))
                    return;

                float scale = ScaleFor(fishId);
                // The scale is multiplied into the current local scale rather than assigned.
                if (scale != 1f)
                    __instance.transform.localScale *= scale;
            }
        }

        // ----------------------------------------------------------------------------------
        // Their music
        // ----------------------------------------------------------------------------------

        [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.GetMusicOverride))]
        private static class MusicPatch
        {
            /// <summary>
            /// The music reported last time, used only so the debug log fires when the choice
            /// changes.
            /// </summary>
            private static string _playing;

            private static void Postfix(ref string __result)
            {
                BossInfo boss = BossWeather.Near();
                // Boss music is supplied only when no other event has set an override and a
                // summoning player is near, so other event music takes priority.
                string music = __result == null && boss != null ? MusicFor(boss) : null;
                if (music != null)
                    __result = music;

                // Logs only on changes, so the log is not written on every music poll.
                if (music != _playing)
                {
                    Plugin.Log.LogDebug(music != null
                        ? $"Boss music: {music} ({boss.FishId})."
                        : "Boss music stopped: " + (boss == null ? "no boss encounter near" : "another event's music took over") + ".");
                    _playing = music;
                }
            }
        }
    }

    /// <summary>
    /// A dark spiral that spreads out flat on the water and turns.
    /// </summary>
    internal sealed class OmenSwirl : MonoBehaviour
    {
        /// <summary>
        /// Built once and shared by every swirl's renderer.
        /// </summary>
        private static Material _material;
        private float _born;
        /// <summary>
        /// The final width the disc grows to. Create overwrites it from the boss scale.
        /// </summary>
        private float _max = 16f;

        public static GameObject Create(Vector3 pos, float bossScale = 1f)
        {
            var swirl = GameObject.CreatePrimitive(PrimitiveType.Quad);
            swirl.name = "VDW_OmenSwirl";
            // Removes the primitive's collider, so the disc has no physical presence.
            UnityEngine.Object.DestroyImmediate(swirl.GetComponent<Collider>());
            // Raised 0.03 above the given point so the quad sits just above it.
            swirl.transform.position = pos + Vector3.up * 0.03f;
            // A 90 degree turn about X lays the quad, which faces along its local Z, flat in the
            // XZ plane.
            swirl.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            swirl.transform.localScale = Vector3.one * 0.5f;

            Renderer renderer = swirl.GetComponent<Renderer>();
            renderer.sharedMaterial = _material ?? (_material = MakeMaterial());
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            OmenSwirl omen = swirl.AddComponent<OmenSwirl>();
            omen._born = Time.time;
            // For example, queen_eel at scale 2 gives 32. Scales below 1 are clamped, so the disc
            // never ends smaller than 16.
            omen._max = 16f * Mathf.Max(1f, bossScale);
            return swirl;
        }

        private void Update()
        {
            float age = Time.time - _born;
            // Smoothstep over 4 seconds grows the disc from 0.5 to _max, then a ±4% pulse at 3
            // radians per second keeps it breathing. At age 2 with _max 16 the base size is 0.5 +
            // 15.5 × 0.5 = 8.25.
            float grow = Mathf.Lerp(0.5f, _max, Mathf.SmoothStep(0f, 1f, age / 4f)) * (1f + 0.04f * Mathf.Sin(age * 3f));
            // Z is kept at 1 because it is the quad's normal, so it adds no width.
            transform.localScale = new Vector3(grow, grow, 1f);
            // Spins about its own normal at 40 degrees per second plus 12 more for each second of
            // age. At age 5 that is 100 degrees per second.
            transform.Rotate(0f, 0f, (40f + age * 12f) * Time.deltaTime, Space.Self);
        }

        /// <summary>A dark spiral disc that fades out at the eye and at the rim.</summary>
        private static Material MakeMaterial()
        {
            var texture = new Texture2D(128, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // Maps each pixel centre to -1..1, so r is 0 at the middle and 1 at the edge
                    // midpoints.
                    float px = (x + 0.5f) / 128f * 2f - 1f;
                    float py = (y + 0.5f) / 128f * 2f - 1f;
                    float r = Mathf.Sqrt(px * px + py * py);
                    float angle = Mathf.Atan2(py, px);
                    // Three arms, since the angle is multiplied by 3, and the r × 14 term twists
                    // them into a spiral.
                    float ribbon = 0.5f + 0.5f * Mathf.Sin(angle * 3f + r * 14f);
                    // Alpha reaches 0 at r = 1, and also in the corners beyond it. At the centre
                    // it is scaled down to 0.4 by the last factor, which is full from r = 0.15
                    // outward. Ribbons vary the opacity between 0.35 and 0.8 of the radial fade.
                    float alpha = Mathf.Clamp01(1f - r) * (0.35f + 0.45f * ribbon) * Mathf.Clamp01(r * 4f + 0.4f);
                    // A near-black blue-green, with the shape coming entirely from alpha.
                    pixels[y * 128 + x] = new Color(0.01f, 0.05f, 0.07f, alpha);
                }
            texture.SetPixels32(pixels);
            texture.Apply();

            // Falls back to the Standard shader when Sprites/Default cannot be found.
            return new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Standard")) { mainTexture = texture };
        }
    }

    /// <summary>
    /// A player summoning a great fish shares which one through their own ZDO; every client near such a
    /// player switches to that boss's environment.
    /// </summary>
    internal static class BossWeather
    {
        /// <summary>
        /// In world units. Near compares squared distances, so it uses 150² = 22500.
        /// </summary>
        private const float Radius = 150f;
        /// <summary>
        /// A stable hash, so every client reads and writes the same ZDO field.
        /// </summary>
        private static readonly int Key = "vdw_boss".GetStableHashCode();

        /// <summary>
        /// The last value written, so the ZDO is written only when the summoned fish changes.
        /// </summary>
        private static string _sent = "";
        /// <summary>
        /// Throttles Near to one scan per half second. Share resets it to 0 so a change is picked
        /// up on the next call.
        /// </summary>
        private static float _nextScan;
        /// <summary>
        /// The result of the last scan, returned between scans.
        /// </summary>
        private static BossInfo _near;

        private static ZDO Zdo(Player p)
        {
            var view = p.GetComponent<ZNetView>();
            // Null when the player has no network view or it is not valid.
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        /// <summary>
        /// Publishes the boss this player is bringing about, or nothing, on the player's own ZDO.
        /// </summary>
        public static void Share(Player local)
        {
            FishingSession session = FishingController.Session;
            // A boss is published once its session is past Waiting, or its omen has reached step
            // 1. A dead player publishes "".
            string say = session?.Boss != null && (session.Phase != FishingPhase.Waiting || session.OmenStep >= 1)
                && !local.IsDead()
                ? session.Boss.FishId : "";

            // An unchanged value costs nothing. Because _sent is updated only after a successful
            // write, a failed write is retried on the next call.
            if (say == _sent) return;

            ZDO zdo = Zdo(local);
            // Only the owner of the ZDO writes to it, which is normally the local player's own
            // client.
            if (zdo == null || !zdo.IsOwner()) return;

            zdo.Set(Key, say);
            _sent = say;
            _nextScan = 0f;
        }

        /// <summary>The boss someone near this client is summoning, or null.</summary>
        public static BossInfo Near()
        {
            if (Time.time < _nextScan)
                return _near;
            _nextScan = Time.time + 0.5f;

            Player local = Player.m_localPlayer;
            BossInfo found = null;
            // Near returns null when there is no local player or the Enabled setting is off, which
            // clears both overrides.
            if (local != null && VdwConfig.Enabled.Value)
            {
                // The limit starts at the radius squared and shrinks to each accepted distance, so
                // the nearest summoning player wins. Ties go to the later one in the list.
                float best = Radius * Radius;
                foreach (Player player in Player.GetAllPlayers())
                {
                    if (player == null) continue;
                    // A player without a valid ZDO, or with "" stored, is not summoning anything.
                    string id = Zdo(player)?.GetString(Key, "") ?? "";
                    if (id.Length == 0) continue;

                    // A player at the local player's position, including the local player if the
                    // list holds it, is at distance 0.
                    float dist = (player.transform.position - local.transform.position).sqrMagnitude;
                    if (dist > best) continue;

                    BossInfo boss = BossFish.ForFish(id);
                    // Unknown ids read from other clients are ignored rather than kept as a match.
                    if (boss != null) { best = dist; found = boss; }
                }
            }

            // Logged only when the nearest boss changes, not on every scan.
            if (found != _near)
                Plugin.Log.LogDebug(found != null
                    ? $"Boss weather: {found.FishId} near you - {EnvFor(found) ?? "no matching environment"}."
                    : "Boss weather: clearing.");
            _near = found;
            return _near;
        }

        /// <summary>
        /// Null means not yet resolved, "" means resolved with no match. Both return null to
        /// callers.
        /// </summary>
        public static string EnvFor(BossInfo boss)
        {
            if (boss.Environment != null)
                return boss.Environment.Length > 0 ? boss.Environment : null;

            var envs = EnvMan.instance?.m_environments;
            if (envs == null) return null; // cache nothing; EnvMan may not be built yet

            // Picks the first preferred name that exactly matches an installed environment. For
            // elder_bass, if "GDKing" is absent but "DeepForest Mist" exists, the latter is used.
            boss.Environment = boss.Weathers.FirstOrDefault(w => envs.Any(e => e != null && e.m_name == w))
                               ?? "";
            // Because the "" result is cached, this warning and its full list of environment names
            // appear once per boss.
            if (boss.Environment.Length == 0)
                Plugin.Log.LogWarning($"Boss weather: none of {string.Join(", ", boss.Weathers)} exist for " +
                    $"{boss.FishId}; the environments are: " +
                    string.Join(", ", envs.Where(e => e != null).Select(e => e.m_name)));
            return boss.Environment.Length > 0 ? boss.Environment : null;
        }

        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.GetEnvironmentOverride))]
        private static class EnvironmentPatch
        {
            /// <summary>
            /// Unlike the music override, this replaces any environment override already chosen
            /// whenever a boss environment resolves.
            /// </summary>
            private static void Postfix(ref string __result)
            {
                // No boss weather while the player is in the intro.
                if (Player.m_localPlayer != null && Player.m_localPlayer.InIntro()) return;

                BossInfo boss = BossWeather.Near();
                string env = boss != null ? EnvFor(boss) : null;
                if (env != null)
                    __result = env;
            }
        }
    }
}
