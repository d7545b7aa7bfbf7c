/*
 * Holds the process-wide lookup tables for fish, baits, hooks, tackle and rods, plus the plain
 * data classes that describe each kind of content. Every table is static readonly, so the
 * references are fixed while their contents stay mutable and are shared by every caller. The
 * definition classes keep their defaults in field initializers, so an object read from JSON with
 * Newtonsoft keeps those values for any key it omits. Members marked JsonIgnore are computed from
 * other fields and are never stored. Fixed arrays pair a section name and an id with a display
 * name, a recipe string, a text, a number or a field name.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using UnityEngine;

namespace ValheimDeepWaters
{
    internal static partial class ContentRegistry
    {
        /// <summary>
        /// Keyed by definition Id. No comparer is given, so the default comparer applies and
        /// lookups are case-sensitive: "Cod" and "cod" are different keys. The same holds for every
        /// other string-keyed table here.
        /// </summary>
        public static readonly Dictionary<string, FishDefinition> Fish = new Dictionary<string, FishDefinition>();
        public static readonly Dictionary<string, BaitDefinition> Baits = new Dictionary<string, BaitDefinition>();
        /// <summary>
        /// Nothing here keeps this table in step with Fish, so finding an id in one table does not
        /// guarantee the other has it.
        /// </summary>
        public static readonly Dictionary<string, GameObject> FishItems = new Dictionary<string, GameObject>();
        public static readonly Dictionary<string, GameObject> BaitItems = new Dictionary<string, GameObject>();
        /// <summary>
        /// This is a second index over BaitDefinition objects, keyed by item name rather than by
        /// Id. When one object is stored both here and in Baits, a field changed through either
        /// table shows through the other, because the class is a reference type.
        /// </summary>
        public static readonly Dictionary<string, BaitDefinition> BaitByItemName = new Dictionary<string, BaitDefinition>();
        public static readonly Dictionary<string, HookDefinition> Hooks = new Dictionary<string, HookDefinition>();
        public static readonly Dictionary<string, HookDefinition> HookByItemName = new Dictionary<string, HookDefinition>();
        /// <summary>
        /// Tackle of every Kind shares this one table. Use the IsWeight, IsLeader, IsReel and
        /// IsLine checks on an entry to tell the kinds apart.
        /// </summary>
        public static readonly Dictionary<string, TackleDefinition> Tackle = new Dictionary<string, TackleDefinition>();
        public static readonly Dictionary<string, TackleDefinition> TackleByItemName = new Dictionary<string, TackleDefinition>();
        /// <summary>
        /// Unlike the other definition tables, this is a List. It keeps insertion order and accepts
        /// two rods with the same Id, while RodByItemName gives keyed access.
        /// </summary>
        public static readonly List<RodDefinition> Rods = new List<RodDefinition>();
        public static readonly Dictionary<string, RodDefinition> RodByItemName = new Dictionary<string, RodDefinition>();
        /// <summary>
        /// Holds ItemDrop components rather than the GameObjects that FishItems and BaitItems hold.
        /// </summary>
        private static readonly Dictionary<string, ItemDrop> RodItems = new Dictionary<string, ItemDrop>();
        /// <summary>
        /// Fields.Ref returns null when VisEquipment has no m_currentRightItemHash field. This
        /// delegate must therefore be null-checked before every call.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, int> VisRightHash = Fields.Ref<VisEquipment, int>("m_currentRightItemHash");
        /// <summary>
        /// A HashSet of int hashes, so a membership test runs in constant time and adding the same
        /// hash twice keeps one copy.
        /// </summary>
        private static readonly HashSet<int> RodHashes = new HashSet<int>();

        /// <summary>
        /// Each triple is section, id and display name, e.g. ("Baits", "fly", "Feather Fly").
        /// Besides sections that match the Baits table, the rows use "Buffs", and no table for
        /// Buffs is declared here.
        /// </summary>
        private static readonly (string, string, string)[] RenamedDefaults =
        {
            ("Baits", "fly", "Feather Fly"),
            ("Buffs", "relic_horn", "Horn of Ægir"),
            ("Baits", "lure_wyrm", "Wyrm Lure"),
        };

        /// <summary>
        /// Each recipe is written as comma-separated Item:Amount pairs, e.g. "Feathers:2,Resin:1"
        /// names two Feathers and one Resin, the same item and count that a RequirementDefinition
        /// holds. Ids repeat with different strings: lure_feather_fly appears four times, each time
        /// with a different recipe. Reordering or merging rows therefore changes what the table
        /// holds.
        /// </summary>
        private static readonly (string, string, string)[] UpdatedRecipes =
        {
            ("Buffs", "chum_basic", "NeckTail:2,RawMeat:1,VDW_Mat_scales:2"),
            ("Buffs", "chum_blood", "Bloodbag:2,Entrails:2,VDW_Mat_oil:2"),
            ("Buffs", "chum_abyssal", "Bloodbag:2,Sap:2,Ooze:2,VDW_Mat_ink:2"),
            ("Buffs", "chum_blubber", "SealBlubber:2,Lingonberry:4,VDW_Mat_oil:2"),
            ("Buffs", "chum_seaweed", "FreshSeaweed:3,VDW_Mat_scales:2,NeckTail:1"),
            ("Rods", "leviathan", "VDW_BossMat_eikthyr_elver:1,VDW_BossMat_elder_bass:1,VDW_BossMat_bonemass_catfish:1,VDW_BossMat_moder_scale:1,VDW_BossMat_yagluthgill:1,VDW_BossMat_queen_eel:1,YggdrasilWood:10,FlametalNew:6"),
            ("Baits", "lure_antler", "TrophyEikthyr:1,HardAntler:1"),
            ("Baits", "lure_root", "TrophyTheElder:1,Root:1"),
            ("Baits", "lure_ooze", "TrophyBonemass:1,Ooze:2"),
            ("Baits", "lure_wyrm", "TrophyDragonQueen:1,FreezeGland:2"),
            ("Baits", "lure_ember", "TrophyGoblinKing:1,SurtlingCore:1"),
            ("Baits", "lure_chitin", "TrophySeekerQueen:1,Carapace:2"),
            ("Buffs", "steady_major", "Honey:2,Cloudberry:4,Eitr:1,VDW_Mat_ink:1"),
            ("Buffs", "grip_major", "Honey:2,Barley:4,LoxMeat:1,VDW_Mat_roe:2"),
            ("Baits", "lure_feather_fly", "Feathers:2,Resin:1"),
            ("Baits", "lure_flint_spinner", "Flint:1,Feathers:1,Wood:1"),
            ("Baits", "lure_leather_grub", "LeatherScraps:2,Resin:1"),
            ("Baits", "lure_bronze_spoon", "Bronze:1,LeatherScraps:1"),
            ("Baits", "lure_finewood_crank", "FineWood:1,Resin:1,BronzeNails:2"),
            ("Baits", "lure_guck_crawler", "Guck:1,Resin:2,IronNails:1"),
            ("Baits", "lure_bone_jig", "Iron:1,BoneFragments:2,Feathers:1"),
            ("Baits", "lure_silver_swimbait", "Silver:1,LeatherScraps:2,FreezeGland:1"),
            ("Baits", "lure_linen_popper", "FineWood:1,Feathers:2,LinenThread:1"),
            ("Baits", "lure_ice_spoon", "Ice:1,Silver:1"),
            ("Baits", "lure_frostcore_jig", "FrostCore:1,Iron:1,BarkaBranch:1"),
            ("Baits", "lure_antler", "HardAntler:1,LeatherScraps:2,Flint:1"),
            ("Baits", "lure_root", "TrophyTheElder:1,AncientSeed:1,Resin:3"),
            ("Baits", "lure_ooze", "TrophyBonemass:1,Ooze:3,WitheredBone:2"),
            ("Baits", "lure_wyrm", "DragonTear:2,Silver:1,FreezeGland:1"),
            ("Baits", "lure_ember", "YagluthDrop:1,BlackMetal:1,SurtlingCore:1"),
            ("Baits", "lure_chitin", "QueenDrop:1,Carapace:2,Eitr:1"),
            ("Baits", "lure_crown", "CrownJewel:1,FrostCore:2,Silver:1"),
            ("Baits", "deep_bait", "Entrails:1,Ooze:1,Bloodbag:1"),
            ("Baits", "frost_bait", "FreezeGland:1,WolfMeat:1"),
            ("Baits", "rune_bait", "Silver:1,Eitr:1,SerpentScale:1"),
            ("Baits", "northern_bait", "SealBlubber:1,Lingonberry:2"),
            ("Buffs", "angler_minor", "Honey:2,Raspberry:4"),
            ("Buffs", "angler_medium", "Honey:2,Bloodbag:2,Blueberries:4"),
            ("Buffs", "angler_major", "Honey:2,Sap:2,RoyalJelly:1"),
            ("Buffs", "angler_north", "Honey:2,Lingonberry:6,Ice:1"),
            ("Buffs", "steady_minor", "Honey:2,Thistle:2,Dandelion:2"),
            ("Buffs", "steady_medium", "Honey:2,Onion:2,Crystal:1"),
            ("Buffs", "steady_major", "Honey:2,Cloudberry:4,Eitr:1"),
            ("Buffs", "grip_medium", "Honey:2,WolfFang:2,Onion:2"),
            ("Buffs", "grip_major", "Honey:2,Barley:4,LoxMeat:1"),
            ("Buffs", "chum_basic", "NeckTail:2,RawMeat:1"),
            ("Buffs", "chum_blood", "Bloodbag:2,Entrails:2"),
            ("Buffs", "chum_abyssal", "Bloodbag:2,Sap:2,Ooze:2"),
            ("Buffs", "chum_blubber", "SealBlubber:2,Lingonberry:4"),
            ("Buffs", "rune_njord", "Silver:4,Crystal:2,SerpentScale:2"),
            ("Buffs", "totem_fisher", "FineWood:10,ElderBark:4,Guck:2"),
            ("Buffs", "totem_njord", "YggdrasilWood:10,Silver:4,Eitr:4"),
            ("Baits", "lure_feather_fly", "Feathers:2,Resin:1,VDW_Mat_scales:1"),
            ("Baits", "lure_flint_spinner", "Flint:1,Feathers:1,Wood:1,VDW_Mat_scales:1"),
            ("Baits", "lure_leather_grub", "LeatherScraps:2,Resin:1,VDW_Mat_oil:1"),
            ("Baits", "lure_bronze_spoon", "Bronze:1,LeatherScraps:1,VDW_Mat_scales:2"),
            ("Baits", "lure_finewood_crank", "FineWood:1,Resin:1,BronzeNails:2,VDW_Mat_scales:1,GreydwarfEye:1"),
            ("Baits", "lure_guck_crawler", "Guck:1,Resin:2,IronNails:1,VDW_Mat_oil:1"),
            ("Baits", "lure_bone_jig", "Iron:1,BoneFragments:2,Feathers:1,VDW_Mat_fins:1"),
            ("Baits", "lure_silver_swimbait", "Silver:1,LeatherScraps:2,FreezeGland:1,VDW_Mat_fins:1"),
            ("Baits", "lure_linen_popper", "FineWood:1,Feathers:2,LinenThread:1,VDW_Mat_roe:1"),
            ("Baits", "lure_ice_spoon", "Ice:1,Silver:1,VDW_Mat_rime:1"),
            ("Baits", "lure_frostcore_jig", "FrostCore:1,Iron:1,BarkaBranch:1,VDW_Mat_rime:1"),
            ("Baits", "lure_antler", "HardAntler:1,LeatherScraps:2,Flint:1,VDW_Mat_scales:2"),
            ("Baits", "lure_root", "TrophyTheElder:1,AncientSeed:1,Resin:3,VDW_Mat_scales:3"),
            ("Baits", "lure_ooze", "TrophyBonemass:1,Ooze:3,WitheredBone:2,VDW_Mat_oil:3"),
            ("Baits", "lure_wyrm", "DragonTear:2,Silver:1,FreezeGland:1,VDW_Mat_fins:3"),
            ("Baits", "lure_ember", "YagluthDrop:1,BlackMetal:1,SurtlingCore:1,VDW_Mat_roe:3"),
            ("Baits", "lure_chitin", "QueenDrop:1,Carapace:2,Eitr:1,VDW_Mat_ink:3"),
            ("Baits", "lure_crown", "CrownJewel:1,FrostCore:2,Silver:1,VDW_Mat_rime:3"),
            ("Baits", "lure_feather_fly", "Iron:1,Feathers:3,Resin:2,VDW_Mat_scales:2,VDW_Hook_small:1"),
            ("Baits", "lure_feather_fly", "Feathers:3,Resin:2,VDW_Mat_scales:2,VDW_Hook_large:1"),
            ("Baits", "lure_flint_spinner", "Iron:1,Flint:2,Feathers:1,VDW_Mat_scales:2,VDW_Hook_small:1"),
            ("Baits", "lure_leather_grub", "Iron:1,LeatherScraps:3,Guck:1,VDW_Mat_oil:2,VDW_Hook_small:1"),
            ("Baits", "lure_bronze_spoon", "Iron:1,Bronze:2,LeatherScraps:1,VDW_Mat_scales:3,VDW_Hook_medium:1"),
            ("Baits", "lure_finewood_crank", "FineWood:2,Resin:2,IronNails:2,GreydwarfEye:2,VDW_Mat_oil:2,VDW_Hook_medium:1"),
            ("Baits", "lure_guck_crawler", "Guck:2,Resin:2,IronNails:2,VDW_Mat_oil:2,VDW_Hook_medium:1"),
            ("Baits", "lure_bone_jig", "Iron:2,BoneFragments:3,Feathers:1,VDW_Mat_fins:2,VDW_Hook_large:1"),
            ("Baits", "lure_silver_swimbait", "Silver:2,LeatherScraps:2,FreezeGland:2,VDW_Mat_fins:2,VDW_Hook_large:1"),
            ("Baits", "lure_linen_popper", "FineWood:2,Feathers:2,LinenThread:2,VDW_Mat_roe:2,VDW_Hook_medium:1"),
            ("Baits", "lure_ice_spoon", "Ice:1,Silver:2,VDW_Mat_rime:2,VDW_Hook_medium:1"),
            ("Baits", "lure_frostcore_jig", "FrostCore:1,Iron:2,BarkaBranch:1,VDW_Mat_rime:2,VDW_Hook_large:1"),
            ("Buffs", "cork_float", "HardAntler:1,FineWood:2,VDW_Mat_scales:2"),
        };

        /// <summary>
        /// Each quad is section, id, field name and new text. Every row carries one field, so
        /// cork_float needs two rows, one for Name and one for Description.
        /// </summary>
        private static readonly (string, string, string, string)[] UpdatedText =
        {
            ("Buffs", "cork_float", "Name", "Cork-and-Antler Float"),
            ("Buffs", "cork_float", "Description", "A pear of cork on a stem of hard antler. It rides steady in a current, and river and lake fish come to it sooner."),
            ("Buffs", "regalia_njord", "Description", "The four relics of the sea - the Pearl, the Scale, the Horn and the Golden Hook - set in one silver crown. Whoever wears it is the sea god's own angler."),
        };

        /// <summary>
        /// The field names match members: LineCapacity on RodDefinition and MinKg on
        /// HookDefinition. The values are doubles while those members are float, so each value
        /// narrows when assigned. Every value shown, such as 40, 160 and 0, is exact in both types.
        /// </summary>
        private static readonly (string, string, string, double)[] UpdatedStats =
        {
            ("Rods", "copper", "LineCapacity", 40d),
            ("Rods", "finewood", "LineCapacity", 50d),
            ("Rods", "ancientbark", "LineCapacity", 60d),
            ("Rods", "silver", "LineCapacity", 70d),
            ("Rods", "blackmetal", "LineCapacity", 85d),
            ("Rods", "yggdrasil", "LineCapacity", 100d),
            ("Rods", "ashwood", "LineCapacity", 120d),
            ("Rods", "frostwood", "LineCapacity", 135d),
            ("Rods", "haldor", "LineCapacity", 140d),
            ("Rods", "leviathan", "LineCapacity", 160d),
            ("Hooks", "fimbul", "MinKg", 0d),
        };

        /// <summary>
        /// Each pair is a section and a member name. Every Fish, Rods and Hooks name here exists as
        /// a field on the matching definition class, e.g. FishDefinition.FeedMinDepth and
        /// HookDefinition.HookWindow. The Buffs names have no class declared here.
        /// </summary>
        private static readonly (string, string)[] AddedFields =
        {
            ("Fish", "Material"),
            ("Fish", "FeedMinDepth"),
            ("Fish", "FeedMaxDepth"),
            ("Fish", "Bottom"),
            ("Rods", "Upgrade"),
            ("Buffs", "FloatModel"),
            ("Buffs", "FloatLight"),
            ("Hooks", "HookBonus"),
            ("Hooks", "HookWindow"),
        };

        /// <summary>
        /// Each triple is section, field name and a tag. One tag can span several fields and
        /// sections: bluegill_bait_1 groups four Fish fields, and bait_targets_1 covers both Baits
        /// TargetFish and Fish PreferredBaits.
        /// </summary>
        private static readonly (string, string, string)[] ReplacedFields =
        {
            ("Baits", "TargetFish", "bait_targets_1"),
            ("Fish", "PreferredBaits", "bait_targets_1"),
            ("Fish", "PreferredBaits", "bluegill_bait_1"),
            ("Fish", "CatchBait", "bluegill_bait_1"),
            ("Fish", "CatchAmount", "bluegill_bait_1"),
            ("Fish", "ForbiddenBaits", "bluegill_bait_1"),
            ("Buffs", "Find", "relics_1"),
            ("Hooks", "Find", "relics_1"),
        };

        /// <summary>
        /// Every Fish id listed here is also a key of RetiredFishStandIn. The Buffs ids have no
        /// such mapping.
        /// </summary>
        private static readonly (string, string)[] RetiredDefaults =
        {
            ("Buffs", "hat_leather"),
            ("Buffs", "hat_troll"),
            ("Buffs", "hat_seafarer"),
            ("Buffs", "cape_seawolf"),
            ("Buffs", "cape_netweaver"),
            ("Buffs", "cape_ashen"),
            ("Fish", "cod"),
            ("Fish", "trolltrout"),
            ("Fish", "ashscale"),
            ("Fish", "dvergr_dace"),
        };

        /// <summary>
        /// Maps a retired fish id to another fish id, e.g. "cod" gives "coral_cod". No value is
        /// itself a key, so a single lookup already yields the final id and never chains.
        /// </summary>
        private static readonly Dictionary<string, string> RetiredFishStandIn = new Dictionary<string, string>
        {
            ["cod"] = "coral_cod",
            ["trolltrout"] = "trollfish",
            ["ashscale"] = "magmafish",
            ["dvergr_dace"] = "trout",
        };

        /// <summary>
        /// Reverse index from a prefab name to a fish Id. Keys are unique, so one prefab name can
        /// resolve to only one fish.
        /// </summary>
        public static readonly Dictionary<string, string> FishIdByPrefab = new Dictionary<string, string>();
        /// <summary>
        /// Holds the single name "FishingRod". Contains is case-sensitive because no comparer is
        /// given.
        /// </summary>
        private static readonly HashSet<string> VanillaFishingGear = new HashSet<string> { "FishingRod" };
        public static readonly Dictionary<string, GameObject> SwimmingBaitfish = new Dictionary<string, GameObject>();
    }

    /// <summary>
    /// Newtonsoft reads and writes these public fields, and each initializer supplies the value
    /// when JSON omits that key. For example, a fish with no weight keys gets MinWeightKg 0.1 and
    /// MaxWeightKg 3.
    /// </summary>
    public sealed class FishDefinition
    {
        public string Id = "";
        public string Name = "";
        public string Description = "";
        public WaterType Water;
        public float MinDepth;
        /// <summary>
        /// With neither depth key set, the range defaults to 0 through 999.
        /// </summary>
        public float MaxDepth = 999;
        public float FeedMinDepth;
        public float FeedMaxDepth;
        public bool Bottom;
        public bool Legendary;
        public bool IceOnly;
        public bool LovesRain;
        public float MinWeightKg = 0.1f;
        public float MaxWeightKg = 3f;
        public float FightStrength = 1f;
        public float Stamina = 20f;
        public float BiteWeight = 1f;
        public string ActiveTime = "Any";
        public string VanillaFallbackPrefab = "Fish1";
        public string VanillaPrefab = "";
        public string CatchBait = "";
        /// <summary>
        /// Starts as an empty list rather than null, so code can iterate it even when JSON gives no
        /// biomes. The same holds for PreferredBaits and ForbiddenBaits.
        /// </summary>
        public List<string> Biomes = new List<string>();
        public int CatchAmount = 1;
        public string Material = "";
        public List<string> PreferredBaits = new List<string>();
        public List<string> ForbiddenBaits = new List<string>();
        public int SellValue;
        public float FoodHealth;
        public float FoodStamina;
        /// <summary>
        /// True once VanillaPrefab holds any non-whitespace text, so an empty or all-space value
        /// means not vanilla. JsonIgnore keeps this computed value out of JSON.
        /// </summary>
        [JsonIgnore] public bool IsVanilla => !string.IsNullOrWhiteSpace(VanillaPrefab);
    }

    /// <summary>
    /// Attraction defaults to 1, StationLevel to 1 and CraftAmount to 5. The other numbers start at
    /// 0 and the flags at false unless JSON sets them.
    /// </summary>
    public sealed class BaitDefinition
    {
        public string Id = "";
        public string Name = "";
        public string Description = "";
        public float Attraction = 1f;
        public float HookBonus;
        public bool AnyOneIngredient;
        public bool Lure;
        public float LureMinKg;
        public float LureMaxKg;
        public bool AcceptsTrailer;
        public bool Trailer;
        public float TrailerBoost;
        public float NightBite;
        public bool NightGlow;
        public List<string> TargetFish = new List<string>();
        public string VanillaFallbackPrefab = "FishingBait";
        public string LureKind = "";
        /// <summary>
        /// True in three cases: the Lure flag is set, the Id starts with "lure_" in any letter
        /// case, or the Id is exactly "rune_bait". For example, "LURE_ember" counts as a lure
        /// without the flag, but "Rune_Bait" does not, because == compares case-sensitively.
        /// </summary>
        [JsonIgnore] public bool IsLure => Lure || Id.StartsWith("lure_", StringComparison.OrdinalIgnoreCase) || Id == "rune_bait";
        public string CraftingStation = "piece_workbench";
        public int StationLevel = 1;
        public int CraftAmount = 5;
        public List<RequirementDefinition> Recipe = new List<RequirementDefinition>();
    }

    /// <summary>
    /// One recipe ingredient: an item name and a count. The count becomes 1 when JSON leaves it
    /// out.
    /// </summary>
    public sealed class RequirementDefinition
    {
        public string Item = "";
        public int Amount = 1;
    }

    /// <summary>
    /// An unset hook gets MinKg 0 and MaxKg 5. Hooks default to the forge as crafting station,
    /// where baits default to the workbench.
    /// </summary>
    public sealed class HookDefinition
    {
        public string Id = "";
        public string Name = "";
        public string Description = "";
        public string Label = "";
        public float MaxKg = 5f;
        public float MinKg;
        public bool NeverStraightens;
        public float KeepChance;
        public float HookBonus;
        public float HookWindow;
        public string VanillaFallbackPrefab = "BronzeNails";
        public string CraftingStation = "forge";
        public int StationLevel = 1;
        public int CraftAmount = 5;
        public List<RequirementDefinition> Recipe = new List<RequirementDefinition>();
        /// <summary>
        /// Defaults to true, so only an explicit false in JSON turns crafting off.
        /// </summary>
        public bool Craftable = true;
        public string Style = "J";
        public FindDefinition Find;
    }

    /// <summary>
    /// Kind decides which of the four Is properties is true, and each check ignores case, so "reel"
    /// and "Reel" both set IsReel. A Kind outside the four makes all four false. With no Kind in
    /// JSON, Kind stays "Weight" and IsWeight is true.
    /// </summary>
    public sealed class TackleDefinition
    {
        public string Id = "";
        public string Kind = "Weight";
        /// <summary>
        /// Maps an effect name to a float. The default comparer makes those names case-sensitive.
        /// </summary>
        public Dictionary<string, float> Effects = new Dictionary<string, float>();
        public string Name = "";
        public string Description = "";
        public bool IsWeight => string.Equals(Kind, "Weight", StringComparison.OrdinalIgnoreCase);
        public bool IsLeader => string.Equals(Kind, "Leader", StringComparison.OrdinalIgnoreCase);
        public bool IsReel => string.Equals(Kind, "Reel", StringComparison.OrdinalIgnoreCase);
        public bool IsLine => string.Equals(Kind, "Line", StringComparison.OrdinalIgnoreCase);
        public float SinkSpeed = 1f;
        public string Rig = "";
        public float Hold = 0.5f;
        public string VanillaFallbackPrefab = "BronzeNails";
        public string CraftingStation = "forge";
        public int StationLevel = 1;
        public int CraftAmount = 5;
        public List<RequirementDefinition> Recipe = new List<RequirementDefinition>();
        public float LineCapacity;
        public float LineStrength;
        public float CastBonus;
    }

    /// <summary>
    /// Rods default to cast distance 20, line capacity 40 and break tension 85. Those values apply
    /// wherever JSON leaves the keys out.
    /// </summary>
    public sealed class RodDefinition
    {
        public string Id = "";
        public string Name = "";
        public string Description = "";
        public float CastDistance = 20f;
        public float LineCapacity = 40f;
        public float BreakTension = 85f;
        public bool IceRod;
        public float HookBonus;
        public float ReelSpeed = 4.5f;
        public float Power = 1f;
        public float StaminaUse = 1f;
        public float Durability = 100f;
        public string CraftingStation = "piece_workbench";
        public int StationLevel = 1;
        public List<RequirementDefinition> Recipe = new List<RequirementDefinition>();
        /// <summary>
        /// Has no initializer, so it stays null whenever JSON leaves it out, unlike the list
        /// fields.
        /// </summary>
        public float[] ModelRotation;
        public bool Craftable = true;
        public int TraderPrice;
        public string TraderRequiredKey = "";
        public List<RequirementDefinition> Upgrade = new List<RequirementDefinition>();

        /// <summary>
        /// MemberwiseClone copies fields shallowly, so Recipe, Upgrade and ModelRotation still
        /// point to the source's lists and array. Adding to copy.Recipe also changes the original
        /// rod. Numbers, flags and strings can be reassigned on the copy on their own.
        /// </summary>
        public RodDefinition Copy() => (RodDefinition)MemberwiseClone();
    }
}
