namespace ValheimDeepWaters
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Jotunn.Configs;
    using Jotunn.Entities;
    using Jotunn.Managers;
    using UnityEngine;

    /// <summary>Registers fishing buffs as items, meads, wearables and totems backed by
    /// status effects, and adds up what they give.</summary>
    internal static class FishingBuffs
    {
        /// <summary>
        /// PlaceBite treats a depth at or above this value as deep.
        /// </summary>
        public const float DeepWater = 10f;
        /// <summary>
        /// This sets both the size of a mead base's recipe and how many meads the fermenter
        /// returns.
        /// </summary>
        public const int MeadsPerBase = 6;
        /// <summary>Prefab name -> definition.</summary>
        public static readonly Dictionary<string, BuffDefinition> Buffs = new Dictionary<string, BuffDefinition>();
        /// <summary>Status name -> definition, what Total() reads.</summary>
        private static readonly Dictionary<string, BuffDefinition> ByStatus = new Dictionary<string, BuffDefinition>();
        private static readonly Dictionary<string, StatusEffect> Effects = new Dictionary<string, StatusEffect>();

        public static BuffDefinition ByStatusName(string statusName)
        {
            return ByStatus.TryGetValue(statusName, out BuffDefinition b) ? b : null;
        }

        public static string PrefabName(BuffDefinition b) => "VDW_Buff_" + b.Id;

        private static bool Is(BuffDefinition b, string kind) =>
            b.Kind.Equals(kind, StringComparison.OrdinalIgnoreCase);

        /// <summary>Combined multiplier from every active status effect named in the
        /// definition. Sum, then scale (so two +10% bites = +20%, not 1.1*1.1).</summary>
        public static float Total(Player player, string stat, Vector3? at = null)
        {
            if (player == null) return 0f;
            float sum = 0f;
            foreach (StatusEffect se in player.GetSEMan().GetStatusEffects())
            {
                if (!ByStatus.TryGetValue(se.m_name, out BuffDefinition b)) continue;
                if (!b.Effects.TryGetValue(stat, out float mod)) continue;
                // a chum only counts near where it was set down
                if (Is(b, "Chum"))
                {
                    // A chum status needs a location to count. It counts only within Radius of the
                    // spot recorded on its SE_FishingBuff.
                    if (!at.HasValue) continue;
                    if (!(se is SE_FishingBuff f)
                        || Vector3.Distance(f.ChumPoint, at.Value) > b.Radius) continue;
                }
                sum += mod;
            }
            // Placed buckets are counted only when a location is given.
            if (at.HasValue) sum += ChumBuckets.Total(stat, at.Value);
            // tackle gear is the player's own kit, so it should not need a food status on top
            if (player == Player.m_localPlayer) sum += Tackle.GearEffect(player, stat);
            // day and night each add their own bite bonus
            if (stat == "BiteSpeed" && EnvMan.instance != null)
            {
                // The recursive call passes "NightBite" or "DayBite", never "BiteSpeed", so it
                // recurses only one level. That bonus also includes chum, bucket and tackle
                // amounts for the same location.
                sum += Total(player, EnvMan.IsNight() ? "NightBite" : "DayBite", at);
            }
            return sum;
        }

        /// <summary>
        /// The bite speed for somewhere, adding up every bonus that applies to what you are
        /// standing in rather than just one of them. A cold place and a deep one each help
        /// in their own right, and they stack.
        /// </summary>
        public static float PlaceBite(Player player, bool ocean, float depth,
            Heightmap.Biome biome, Vector3? at = null)
        {
            if (player == null) return 0f;
            float sum = 0f;
            // Each matching condition adds its own total. For example, fresh water in the
            // Mountains at depth 10 adds FreshBite, ColdBite and DeepBite.
            if (!ocean) sum += Total(player, "FreshBite", at);
            if ((biome & (Heightmap.Biome.Mountain | Heightmap.Biome.DeepNorth)) != 0)
                sum += Total(player, "ColdBite", at);
            if (depth >= DeepWater) sum += Total(player, "DeepBite", at);
            if ((biome & Heightmap.Biome.AshLands) != 0) sum += Total(player, "AshBite", at);
            if (FishingController.IceContext)
            {
                sum += Total(player, "IceBite", at) + IceShelters.BiteBonus(player);
            }
            return sum;
        }

        /// <summary>Multiplier applied to ocean size and fish weight: below 1 means
        /// smaller/lighter. Guard against going non-positive.</summary>
        public static float Reduction(Player player, string stat)
        {
            // Example: a total of 0.25 gives 0.75. A total of 1.2 would give -0.2, but the floor
            // holds it at 0.1. A negative total is held at 1, so this never enlarges anything.
            return Mathf.Clamp(1f - Total(player, stat), 0.1f, 1f);
        }

        /// <summary>The fishing-float buff the player's active line is wearing, if any.</summary>
        public static BuffDefinition ActiveFloat(Player player)
        {
            if (player == null) return null;
            if (player == Player.m_localPlayer)
            {
                // their own kit leads, so the float they change sticks without a swallow
                BuffDefinition gear = Tackle.FloatOn(player);
                // A float in the player's own tackle wins over any float status.
                if (gear != null) return gear;
            }
            foreach (StatusEffect se in player.GetSEMan().GetStatusEffects())
            {
                if (ByStatus.TryGetValue(se.m_name, out BuffDefinition b)
                    && !string.IsNullOrWhiteSpace(b.FloatModel)) return b;
            }
            return null;
        }

        /// <summary>Load buffs from JSON into the registry.</summary>
        public static void Load(List<BuffDefinition> buffs)
        {
            Buffs.Clear();
            foreach (BuffDefinition b in buffs)
            {
                // Blank ids are dropped. With a repeated id, the last one in the list wins.
                if (string.IsNullOrWhiteSpace(b.Id)) continue;
                Buffs[b.Id] = b;
            }
        }

        /// <summary>Create status effects, then a custom item and a custom build piece
        /// per buff, from the loaded JSON definitions.</summary>
        public static void Register()
        {
            int count = 0;
            foreach (BuffDefinition b in Buffs.Values.OrderBy(b => b.Tier))
            {
                try
                {
                    // an effect name nothing reads is worth saying out loud right away,
                    // or a typo reads as a buff that silently does nothing
                    foreach (string unknown in b.Effects.Keys.Where(k => !BuffStat.All.Contains(k)))
                    {
                        Plugin.Log.LogWarning($"Buff '{b.Id}': unknown effect '{unknown}' "
                            + $"(known: {string.Join(", ", BuffStat.All)}).");
                    }
                    if (Is(b, "Totem")) RegisterTotem(b); else RegisterItem(b);
                    count++;
                }
                catch (Exception ex)
                {
                    // A failing buff is logged and skipped, so the remaining buffs still register.
                    Plugin.Log.LogError($"Failed to register buff '{b.Id}': {ex.Message}");
                }
            }
        }

        internal static string DisplayName(BuffDefinition b)
            => Loc.Token("vdw_buff_" + b.Id, string.IsNullOrWhiteSpace(b.Name) ? b.Id : b.Name);

        /// <summary>Find a float buff by the item's name, read the way the player sees it.</summary>
        public static BuffDefinition FloatByItemName(string itemName)
        {
            if (itemName == null) return null;
            if (_floats == null)
            {
                _floats = new Dictionary<string, BuffDefinition>();
                foreach (BuffDefinition b in Buffs.Values.Where(b => !string.IsNullOrWhiteSpace(b.FloatModel)))
                {
                    // This is built on the first call and never rebuilt, so it reflects Buffs as
                    // loaded at that time. Keys are display names, matching the item name the
                    // player sees.
                    _floats[DisplayName(b)] = b;
                }
            }
            return _floats.TryGetValue(itemName, out BuffDefinition f) ? f : null;
        }

        private static Dictionary<string, BuffDefinition> _floats;

        /// <summary>Plain text describing a buff's effects.</summary>
        internal static string EffectText(BuffDefinition b)
        {
            var parts = b.Effects.Where(e => BuffStat.All.Contains(e.Key))
                .Select(e => BuffStat.Describe(e.Key, e.Value)).ToList();
            if (!string.IsNullOrWhiteSpace(b.FloatModel))
            {
                parts.Add(VdwConfig.SeparateTackle.Value
                    // setting it takes the thing you have on, so the sentence should say
                    // what it costs rather than promising the swallow still works
                    ? "Goes in your tackle's Float slot: your line wears it until you swap it"
                        + (b.FloatLight ? ", lit after dark" : "")
                    : $"Your line wears this float for {b.Duration / 60f:0.#} min"
                        + (b.FloatLight ? ", lit after dark" : ""));
            }
            else if (Is(b, "Mead")) parts.Add($"Lasts {b.Duration / 60f:0.#} min");
            if (Is(b, "Chum")) parts.Add($"For {b.Duration / 60f:0.#} min, within {b.Radius:0} m of where you set it down");
            if (Is(b, "Totem")) parts.Add($"Anyone fishing within {b.Radius:0} m");
            return string.Join("\n", parts);
        }

        private static StatusEffect MakeStatus(BuffDefinition b, Sprite icon, float ttl)
        {
            SE_FishingBuff se = ScriptableObject.CreateInstance<SE_FishingBuff>();
            se.name = "VDW_SE_" + b.Id;
            se.m_name = DisplayName(b);
            se.m_tooltip = EffectText(b);
            se.m_icon = icon;
            se.m_ttl = ttl;
            // one buff per id prefix at a time, and one float at a time
            se.m_category = string.IsNullOrWhiteSpace(b.FloatModel) ? "vdw_" + b.Id.Split('_')[0] : "vdw_float";
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));
            // This map is keyed by display name, not by id. Two buffs with the same display name
            // share one entry, and the later one registered wins. Register goes in Tier order, so
            // the higher tier wins.
            ByStatus[se.m_name] = b;
            Effects[b.Id] = se;
            return se;
        }

        /// <summary>A status effect kept for the player's gear rather than for a drink:
        /// no timer, and a category of its own.</summary>
        internal static StatusEffect MakeGearStatus(BuffDefinition b, Sprite icon = null)
        {
            StatusEffect se = MakeStatus(b, icon, 0f);
            // The category is set after MakeStatus, so a gear status sits in its own per-id
            // category and never shares the prefix or float category used by consumables.
            se.m_category = "vdw_gear_" + b.Id;
            return se;
        }

        /// <summary>Default base item by kind: meads, chums and floats use a vanilla mead,
        /// capes and belts use a vanilla cape or belt, and everything else a leather
        /// helmet.</summary>
        private static string DefaultBase(BuffDefinition b)
        {
            if (Is(b, "Mead") || Is(b, "Chum") || Is(b, "Float")) return "MeadHealthMinor";
            string fallback = b.VanillaFallbackPrefab ?? "";
            if (fallback.StartsWith("Cape", StringComparison.OrdinalIgnoreCase)) return "CapeDeerHide";
            if (fallback.StartsWith("Belt", StringComparison.OrdinalIgnoreCase)) return "BeltStrength";
            return "HelmetLeather";
        }

        private static void RegisterItem(BuffDefinition b)
        {
            // base: explicit field > kind default; first prefab that exists
            string baseItem = ResolvePrefab(b.VanillaFallbackPrefab, DefaultBase(b));
            // a craftable mead is brewed from a mead base instead of crafted directly
            bool bottling = Is(b, "Mead") && b.Craftable && b.Recipe.Count > 0;
            // A bottled mead gets no recipe of its own. Its recipe goes to the mead base at the
            // cauldron instead.
            CustomItem item = b.Craftable && b.Recipe.Count > 0 && !bottling
                ? new CustomItem(
                    PrefabName(b), baseItem,
                    new ItemConfig
                    {
                        Amount = Math.Max(1, b.CraftAmount),
                        CraftingStation = b.CraftingStation,
                        MinStationLevel = Math.Max(1, b.StationLevel),
                        Requirements = b.Recipe
                            .Select(r => new RequirementConfig(r.Item, r.Amount, 0, true))
                            .ToArray()
                    })
                : new CustomItem(PrefabName(b), baseItem);

            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_name = DisplayName(b);
            // The ?? binds tighter than ?:, so craftable buffs get no source text. Uncraftable
            // ones get the relic text or the default line.
            string relic = b.Craftable ? "" : Relics.SourceText(PrefabName(b))
                ?? "\n\nCan't be crafted. Sometimes found inside a fish.";
            shared.m_description = Loc.Token($"vdw_buff_{b.Id}_desc",
                b.Description + "\n\n" + EffectText(b) + relic);
            // This is null when the base item has no icon.
            Sprite icon = shared.m_icons?.Length > 0 ? shared.m_icons[0] : null;
            if (Is(b, "Wearable"))
            {
                shared.m_equipStatusEffect = MakeStatus(b, icon, 0f);
                shared.m_armor = b.Armor;
                // This keeps the wearable at one quality level with no set bonus and no movement
                // penalty from its base item.
                shared.m_armorPerLevel = 0f;
                shared.m_maxQuality = 1;
                shared.m_setName = "";
                shared.m_setStatusEffect = null;
                shared.m_movementModifier = 0f;
            }
            else
            {
                shared.m_consumeStatusEffect = MakeStatus(b, icon, b.Duration);
                // Consuming the item grants only the status effect and no food.
                shared.m_food = shared.m_foodStamina = shared.m_foodEitr = 0f;
            }
            if (CustomModels.ApplyToPrefab(item.ItemPrefab, "buff_" + b.Id))
            {
                GroundPose.FitCollider(item.ItemPrefab);
            }
            RelicVisuals.Apply(item.ItemPrefab, "buff_" + b.Id);
            ItemManager.Instance.AddItem(item);

            // a chum is an item you SET DOWN, holding its own mix until it is gone
            if (Is(b, "Chum")) ChumBuckets.RegisterPlaced(b, item.ItemPrefab);

            // a craftable mead gets a mead base at the cauldron and a fermenter recipe
            if (bottling) RegisterMeadBase(b);
        }

        /// <summary>The cauldron recipe for a mead's base. The base takes enough of the
        /// mead's recipe for six meads, and the fermenter hands back six.</summary>
        private static void RegisterMeadBase(BuffDefinition b)
        {
            string meadPrefab = PrefabName(b);
            string baseName = "VDW_MeadBase_" + b.Id;
            // Each mead base must yield MeadsPerBase meads, so the recipe is scaled from the
            // mead's own yield. With CraftAmount 3 the scale is 6/3 = 2, and 5 of an item becomes
            // 10. With CraftAmount 4 the scale is 1.5, and 3 of an item becomes 4.5, which
            // Math.Round takes to 4 because it rounds halves to even. A CraftAmount of zero or
            // less counts as 1.
            float scale = (float)MeadsPerBase / Math.Max(1, b.CraftAmount);
            string vanillaBase = b.VanillaFallbackPrefab ?? "";
            // This maps a vanilla mead to its vanilla base by swapping the prefix:
            // "MeadHealthMinor" becomes "MeadBaseHealthMinor". Any other fallback gives "", which
            // ResolvePrefab skips.
            string mead = vanillaBase.StartsWith("Mead")
                ? "MeadBase" + vanillaBase.Substring(4) : "";
            CustomItem cbase = new CustomItem(
                baseName, ResolvePrefab(mead, "MeadBaseHealthMinor"),
                new ItemConfig
                {
                    Amount = 1,
                    CraftingStation = MeadKetill,
                    MinStationLevel = 1,
                    Requirements = b.Recipe
                        .Select(r => new RequirementConfig(r.Item, Math.Max(1,
                            (int)Math.Round(r.Amount * scale)), 0, true))
                        .ToArray(),
                });
            if (cbase.ItemDrop == null)
            {
                Plugin.Log.LogWarning($"Mead base for '{b.Id}' couldn't be made; that mead can't be brewed.");
                return;
            }
            ItemDrop.ItemData.SharedData shared = cbase.ItemDrop.m_itemData.m_shared;
            string display = string.IsNullOrWhiteSpace(b.Name) ? b.Id : b.Name;
            shared.m_name = Loc.Token("vdw_meadbase_" + b.Id, "Mead base: " + display);
            shared.m_description = Loc.Token("vdw_meadbase_" + b.Id + "_desc",
                $"Put it in a fermenter to brew {MeadsPerBase} {display}.\n\n"
                + EffectText(b));
            ItemManager.Instance.AddItem(cbase);
            try
            {
                ItemManager.Instance.AddItemConversion(new CustomItemConversion(
                    new FermenterConversionConfig
                    {
                        FromItem = baseName,
                        ToItem = meadPrefab,
                        ProducedItems = MeadsPerBase,
                    }));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Fermenter recipe for '{b.Id}' failed ({ex.Message}).");
            }
        }

        private const string MeadKetill = "piece_MeadCauldron";

        private static void RegisterTotem(BuffDefinition b)
        {
            string fallback = ResolvePrefab(b.VanillaFallbackPrefab, "piece_banner01", "sign");
            CustomPiece piece = new CustomPiece(
                PrefabName(b), fallback,
                new PieceConfig
                {
                    Name = DisplayName(b),
                    Description = Loc.Token($"vdw_buff_{b.Id}_desc",
                        b.Description + "\n\n" + EffectText(b)),
                    PieceTable = "Hammer",
                    Category = "Misc",
                    CraftingStation = b.CraftingStation,
                    Requirements = b.Recipe
                        .Select(r => new RequirementConfig(r.Item, r.Amount, 0, true))
                        .ToArray()
                });
            // The 3 s timer is refreshed once a second by FishingTotem.Update while the player is
            // in range. The buff therefore lasts about 3 s after the player leaves.
            StatusEffect se = MakeStatus(b, piece.Piece.m_icon, 3f);
            piece.PiecePrefab.AddComponent<FishingTotem>();
            CustomModels.ApplyToPrefab(piece.PiecePrefab, "buff_" + b.Id);
            se.m_icon = piece.Piece.m_icon;
            CopyPlacementFlags("guard_stone", piece.Piece);
            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>Copy placement semantics from a vanilla piece so the custom one is
        /// placed like it.</summary>
        private static void CopyPlacementFlags(string vanillaPrefab, Piece target)
        {
            Piece src = PrefabManager.Instance.GetPrefab(vanillaPrefab)?.GetComponent<Piece>();
            // Without guard_stone, only ground clipping is set, and every other flag keeps the
            // base piece's value.
            if (src == null) { target.m_clipGround = true; return; }
            foreach (string name in new[]
            {
                "m_groundPiece", "m_allowAltGroundPlacement", "m_groundOnly",
                "m_cultivatedGroundOnly", "m_waterPiece", "m_clipGround", "m_clipEverything",
                "m_noInWater", "m_notOnWood", "m_notOnTiltingSurface", "m_inCeilingOnly",
                "m_notOnFloor", "m_noClipping", "m_onlyInTeleportArea", "m_allowedInDungeons",
                "m_spaceRequirement", "m_allowRotatedOverlap", "m_vegetationGroundOnly",
            })
            {
                // GetField finds public instance fields only. A name that Piece lacks is skipped
                // rather than failing.
                System.Reflection.FieldInfo field = typeof(Piece).GetField(name);
                if (field != null) field.SetValue(target, field.GetValue(src));
            }
            // Ground clipping is forced on whether or not the source piece had it.
            target.m_clipGround = true;
        }

        private static string ResolvePrefab(params string[] candidates)
        {
            foreach (string c in candidates)
            {
                if (string.IsNullOrWhiteSpace(c)) continue;
                if (PrefabManager.Instance.GetPrefab(c) != null) return c;
            }
            // If no candidate prefab exists, the last non-blank name is returned anyway and serves
            // as the final fallback. Last throws if every candidate is blank.
            return candidates.Last(c => !string.IsNullOrWhiteSpace(c));
        }

        /// <summary>Grant a totem's buff directly (players near the piece).</summary>
        public static void ApplyTotem(Player player, string buffId)
        {
            // An unknown buff id grants nothing.
            if (!Effects.TryGetValue(buffId, out StatusEffect se)) return;
            player.GetSEMan().AddStatusEffect(se, resetTime: true);
        }

        /// <summary>
        /// The strange thing a catch turned up, if anything did: each buff or hook with a
        /// find definition gets a roll, rarest first.
        /// </summary>
        public static GameObject RollFind(FishingSession s)
        {
            // a fish taken for its bait has nothing to find on it
            if (!string.IsNullOrWhiteSpace(s.Fish.CatchBait)) return null;
            var pool = new List<(string prefab, FindDefinition def)>();
            foreach (BuffDefinition b in Buffs.Values)
            {
                if (b.Find != null) pool.Add((PrefabName(b), b.Find));
            }
            foreach (HookDefinition h in ContentRegistry.Hooks.Values)
            {
                if (h.Find != null) pool.Add(("VDW_Hook_" + h.Id, h.Find));
            }
            // Finds are rolled rarest first, and the first success ends the roll, so a catch gives
            // at most one find. With chances 0.01 and 0.1, the second one only rolls after the
            // first misses, so it lands about 9.9% of the time.
            foreach ((string prefab, FindDefinition def) in pool.OrderBy(c => c.def.Chance))
            {
                if (s.FishWeight < def.MinFishKg) continue;
                if (def.OceanOnly && !s.Ocean) continue;
                // legendary fish use their own chance where one is set
                float chance = s.Fish.Legendary && def.LegendaryChance > 0f
                    ? def.LegendaryChance : def.Chance;
                if (UnityEngine.Random.value < chance)
                {
                    // Without a ZNetScene, a successful roll still yields nothing.
                    return ZNetScene.instance != null
                        ? ZNetScene.instance.GetPrefab(prefab) : null;
                }
            }
            return null;
        }
    }

    /// <summary>Attached to totem pieces; ticks nearby players.</summary>
    internal sealed class FishingTotem : MonoBehaviour, Hoverable
    {
        private float _next;
        private string _buffId = "";
        private float _radius = 20f;

        private void Start()
        {
            string name = gameObject.name.Replace("(Clone)", "").Trim();
            // This reads the buff id back out of the prefab name built by FishingBuffs.PrefabName.
            // The "VDW_Buff_" prefix here must match that one. Any other name leaves the id empty,
            // and Update then does nothing.
            _buffId = name.StartsWith("VDW_Buff_") ? name.Substring("VDW_Buff_".Length) : "";
            if (FishingBuffs.Buffs.TryGetValue(_buffId, out BuffDefinition b)) _radius = b.Radius;
        }

        private void Update()
        {
            // _next starts at 0, so the first tick runs at once. After that, ticks are at most one
            // second apart.
            if (Time.time < _next || _buffId.Length == 0) return;
            _next = Time.time + 1f;
            Player local = Player.m_localPlayer;
            ZNetView nv = GetComponent<ZNetView>();
            // Only the local player is ticked, so each client applies the totem to its own player.
            if (local == null || (nv != null && !nv.IsValid())) return;
            if (Vector3.Distance(local.transform.position, transform.position) <= _radius)
            {
                FishingBuffs.ApplyTotem(local, _buffId);
            }
        }

        public string GetHoverText()
        {
            if (!FishingBuffs.Buffs.TryGetValue(_buffId, out BuffDefinition b)) return "";
            Player local = Player.m_localPlayer;
            bool near = local != null
                && Vector3.Distance(local.transform.position, transform.position) <= _radius;
            return Loc.Text(FishingBuffs.DisplayName(b)) + "\n"
                + Loc.Text(FishingBuffs.EffectText(b)) + "\n"
                + (near
                    ? "<color=#8fd16a>You're within its reach</color>"
                    : $"<color=#b6a584>Reaches {_radius:0} m</color>");
        }

        // a totem carries the stone's look, which told nothing about it: this is what
        // names it and lists what it does while looked at
        public string GetHoverName()
            => FishingBuffs.Buffs.TryGetValue(_buffId, out BuffDefinition b)
                ? Loc.Text(FishingBuffs.DisplayName(b)) : "";
        public float GetHoverOffset() => 0f;
    }

    /// <summary>A consumed chum re-shaped into an item that stays in the world and holds
    /// its own mix until it is gone.</summary>
    internal static class ChumBuckets
    {
        /// <summary>The placed bucket's prefab, by buff id.</summary>
        public static string PlacedName(string id) => "VDW_ChumPlaced_" + id;

        /// <summary>Whether a thing you are eating is a chum rather than a drink.</summary>
        public static bool IsChum(ItemDrop.ItemData item)
        {
            if (item?.m_shared?.m_consumeStatusEffect is SE_FishingBuff se)
            {
                BuffDefinition b = FishingBuffs.ByStatusName(se.m_name);
                return b != null && b.Kind.Equals("Chum", StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        public static BuffDefinition DefFor(string prefabName)
            => Defs.TryGetValue(prefabName, out BuffDefinition b) ? b : null;

        /// <summary>Build the worldspace twin of a consumable chum: the same model, but
        /// solid, owned, and ticking no more.</summary>
        public static void RegisterPlaced(BuffDefinition b, GameObject itemPrefab)
        {
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(
                PlacedName(b.Id), itemPrefab);
            // the attach point is only for holding the item in hand
            Transform a = clone.transform.Find("attach");
            if (a != null) UnityEngine.Object.DestroyImmediate(a.gameObject);
            // the item-side behaviours would make it a floating pickup again
            foreach (MonoBehaviour mb in clone.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // These are removed so the placed copy no longer acts as a pickup, floats, or
                // behaves as a fish.
                if (mb is ItemDrop || mb is ZSyncTransform || mb is Floating || mb is Fish)
                {
                    UnityEngine.Object.DestroyImmediate(mb);
                }
            }
            foreach (Rigidbody rb in clone.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.DestroyImmediate(rb);
            // a placed bucket has to save and sync on its own
            ZNetView nv = clone.GetComponent<ZNetView>() ?? clone.AddComponent<ZNetView>();
            // The bucket is saved with the world. Its scale is not synced on creation.
            nv.m_persistent = true;
            nv.m_syncInitialScale = false;
            clone.AddComponent<ChumBucket>();
            PrefabManager.Instance.AddPrefab(clone);
            Placed[b.Id] = clone;
            // This is keyed by the clone's name, which is PlacedName(id), so DefFor finds the buff
            // by prefab name.
            Defs[clone.name] = b;
        }

        private static readonly int GroundMask = LayerMask.GetMask(
            "Default", "static_solid", "terrain", "piece");

        private static bool SetDown(Player player, Inventory inventory, ItemDrop.ItemData item)
        {
            BuffDefinition b = FishingBuffs.ByStatusName(((SE_FishingBuff)item.m_shared.m_consumeStatusEffect).m_name);
            // The Harmony prefix calls this only after IsChum has passed, so the buff lookup and
            // the cast are expected to succeed.
            if (!Placed.TryGetValue(b.Id, out GameObject prefab)) return false;
            // straight ahead of the player, dropped onto the ground there
            Vector3 o = player.transform.position;
            Vector3 ahead = player.transform.forward; ahead.y = 0f; ahead.Normalize();
            // The ray starts 1.1 m ahead and 2 m above the player's feet and is cast 4 m down.
            // Ground between 2 m above and 2 m below the feet is found. A normal.y under 0.6
            // rejects slopes steeper than about 53 degrees.
            if (!Physics.Raycast(o + ahead * 1.1f + Vector3.up * 2f, Vector3.down, out RaycastHit hit,
                4f, GroundMask) || hit.normal.y < 0.6f)
            {
                player.Message(MessageHud.MessageType.Center, $"No flat ground here to set it down."); return false;
            }
            // it has to stand on land, not in the water
            float surface = Floating.GetLiquidLevel(hit.point, 1f, LiquidType.All);
            // If liquid stands more than 5 cm above the hit point, the spot counts as being in the
            // water.
            if (surface > hit.point.y + 0.05f)
            {
                player.Message(MessageHud.MessageType.Center, "Set it down on the bank, not in the water.");
                return false;
            }
            // a chum has to reach water to mean anything
            float water = ZoneSystem.instance != null
                ? ZoneSystem.instance.m_waterLevel : 30f;
            // Water is searched within 80% of the buff radius. For a radius of 20 that is 16 m:
            // rings at 2, 4.5, 7, 9.5, 12 and 14.5 m, with 16 samples each. If 80% of the radius
            // is under 2 m, no ring is sampled and the spot is refused.
            if (!WaterWithin(hit.point, b.Radius * 0.8f, water))
            {
                player.Message(MessageHud.MessageType.Center,
                    "There's no water close enough for the chum to reach.");
                return false;
            }
            ZNetView piece = UnityEngine.Object.Instantiate(prefab, hit.point,
                Quaternion.LookRotation(-ahead, Vector3.up)).GetComponent<ZNetView>();
            if (piece != null && piece.IsValid() && ZNet.instance != null)
            {
                // an end time in world time rather than a timer somebody must keep running
                piece.GetZDO().Set(EndKey, (float)(ZNet.instance.GetTimeSeconds() + b.Duration));
            }
            // The item is removed only after every check has passed. Each refusal above returns
            // before this line, so nothing is lost.
            inventory.RemoveOneItem(item);
            player.Message(MessageHud.MessageType.Center,
                $"You set down the {Loc.Text(item.m_shared.m_name)}. Fish gather "
                + $"within {b.Radius:0} m of it for {b.Duration / 60f:0.#} min.");
            return true;
        }

        /// <summary>What the buckets already in the world add up to, where you are.</summary>
        public static float Total(string stat, Vector3 at)
        {
            float sum = 0f;
            var done = new HashSet<string>();
            foreach (ChumBucket cb in Active)
            {
                if (cb == null || !cb.Running) continue;
                BuffDefinition b = cb.Def;
                // one each, so setting the same chum twice does not double it
                if (b == null || done.Contains(b.Id)) continue;
                if (!b.Effects.TryGetValue(stat, out float mod)) continue;
                if (Vector3.Distance(cb.transform.position, at) > b.Radius) continue;
                done.Add(b.Id);
                sum += mod;
            }
            return sum;
        }

        private static bool WaterWithin(Vector3 p, float radius, float water)
        {
            if (ZoneSystem.instance == null) return true; // nothing to check against
            // sample the ground in rings around the spot for terrain below the water level
            for (float r = 2f; r <= radius; r += 2.5f)
            {
                for (int i = 0; i < 16; i++)
                {
                    float ang = i * Mathf.PI * 2f / 16f;
                    Vector3 q = p + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * r;
                    // A sample counts as water only if the ground there lies at least 0.3 below
                    // the water level.
                    if (ZoneSystem.instance.GetGroundHeight(q) < water - 0.3f) return true;
                }
            }
            return false;
        }

        private static readonly Dictionary<string, GameObject> Placed = new Dictionary<string, GameObject>();
        private static readonly Dictionary<string, BuffDefinition> Defs = new Dictionary<string, BuffDefinition>();
        internal static readonly List<ChumBucket> Active = new List<ChumBucket>();

        internal const string EndKey = "vdw_chum_end";

        // set the chum down instead of swallowing it
        [HarmonyLib.HarmonyPatch(typeof(Player), "ConsumeItem")]
        private static class ConsumePatch
        {
            private static bool Prefix(Player __instance, Inventory inventory,
                ItemDrop.ItemData item, ref bool __result)
            {
                if (!IsChum(item)) return true;
                // Returning false skips the game's own ConsumeItem. The caller sees whether the
                // chum was set down.
                __result = SetDown(__instance, inventory, item);
                return false;
            }
        }
    }
}
