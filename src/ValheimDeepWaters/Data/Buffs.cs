/*
 * Holds the data shapes for fishing buffs and the names of the stats they change. A
 * BuffDefinition's field initialisers are its defaults for any value that is not set. Its Effects
 * map is keyed by BuffStat names. BuffStat.Describe turns one key and value into a tooltip line,
 * and All lists every stat name.
 */
using System.Collections.Generic;

namespace ValheimDeepWaters
{
    /// <summary>
    /// How a buff item is found rather than crafted: drop chances and the conditions for them.
    /// </summary>
    public sealed class FindDefinition
    {
        public float Chance;
        public float LegendaryChance;
        public float MinFishKg;
        public bool OceanOnly;
    }

    public sealed class BuffDefinition
    {
        // A fishing buff as read from the data files; `Effects` maps BuffStat names to values
        public string Id = "";
        public string Name = "";
        public string Description = "";
        /// <summary>
        /// SE_FishingBuff compares Kind with "Chum", ignoring case, to decide whether to record a
        /// chum point.
        /// </summary>
        public string Kind = "Mead";
        public int Tier = 1;
        public float Duration = 600f;             // seconds
        public float Radius = 20f;
        /// <summary>
        /// Keys not among the BuffStat names still work in Describe, through its default branch.
        /// </summary>
        public Dictionary<string, float> Effects = new Dictionary<string, float>();
        public float Armor;
        public bool FloatLight;
        public string FloatModel = "";
        public string FloatLightColor = "";
        public string VanillaFallbackPrefab = "";
        /// <summary>
        /// No initialiser, so this stays null unless the data supplies a find entry.
        /// </summary>
        public FindDefinition Find;
        // crafting
        public bool Craftable = true;
        public string CraftingStation = "piece_cauldron";
        public int StationLevel = 1;
        public int CraftAmount = 1;
        public List<RequirementDefinition> Recipe = new List<RequirementDefinition>();
    }

    // The stat names a buff's effects can use
    internal static class BuffStat
    {
        /// <summary>
        /// These are constants so they can serve as case labels in Describe.
        /// </summary>
        public const string BiteSpeed = "BiteSpeed", Nibbles = "Nibbles", BaitInterest = "BaitInterest",
            ExtraFish = "ExtraFish", HookWindow = "HookWindow", HookChance = "HookChance",
            Tension = "Tension", ReelSpeed = "ReelSpeed", ReelStamina = "ReelStamina",
            RodWear = "RodWear", HookStraighten = "HookStraighten", FishWeight = "FishWeight",
            Legendary = "Legendary",
            // conditional bite-speed bonuses
            Stealth = "Stealth", NightBite = "NightBite", DayBite = "DayBite", FreshBite = "FreshBite",
            ColdBite = "ColdBite", DeepBite = "DeepBite", AshBite = "AshBite", IceBite = "IceBite";

        // a readable line for a stat and its value
        public static string Describe(string stat, float v)
        {
            // The value is shown as a whole percentage: 0.25 gives "25%", 0.333 gives "33%".
            string P = (v * 100f).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";
            switch (stat)
            {
                case BiteSpeed:     return "Fish bite " + P + " sooner";
                // Nibbles is a count, not a fraction: 2 gives "2 fewer nibbles before the bite",
                // and a value of 1 drops the plural "s".
                case Nibbles:       return string.Format("{0:0} fewer nibble{1} before the bite", v, UnityEngine.Mathf.Approximately(v, 1f) ? "" : "s");
                case BaitInterest:  return "Fish " + P + " more likely to take bait";
                // ExtraFish is also a plain count, rounded to a whole number.
                case ExtraFish:     return string.Format("+{0:0} fish around your bait", v);
                case HookWindow:    return "Hook window +" + P;
                case HookChance:    return "Hook chance +" + P;
                case Tension:       return "Line tension -" + P;
                case ReelSpeed:     return "Reel speed +" + P;
                case ReelStamina:   return "Reeling stamina -" + P;
                case RodWear:       return "Rod wear -" + P;
                // At 1 or more the text says hooks never straighten; 0.4 gives "Hooks straighten
                // 40% less".
                case HookStraighten:return v >= 1f ? "Hooks never straighten" : "Hooks straighten " + P + " less";
                case FishWeight:    return "Catches " + P + " heavier";
                case Legendary:     return "Legendary fish +" + P + " more likely";
                // Stealth's text ignores its value.
                case Stealth:       return "Fish don't flee from your noise";
                case NightBite:     return "At night, fish bite " + P + " sooner";
                case DayBite:       return "By day, fish bite " + P + " sooner";
                case FreshBite:     return "In rivers and lakes, fish bite " + P + " sooner";
                case ColdBite:      return "In the Mountain and Deep North, fish bite " + P + " sooner";
                // The depth threshold comes from FishingBuffs.DeepWater and is shown in whole
                // metres.
                case DeepBite:      return string.Format("In water {0:0} m or deeper, fish bite {1} sooner",
                    FishingBuffs.DeepWater, P);
                case AshBite:       return "In the Ashlands, fish bite " + P + " sooner";
                case IceBite:       return "Through a hole in the ice, fish bite " + P + " sooner";
                // Unknown stats print their name and raw value, using the current culture's number
                // format.
                default:            return stat + " " + v;
            }
        }

        /// <summary>
        /// The 21 names in the same order as the constants above; a new stat must be added both
        /// here and as a constant.
        /// </summary>
        public static readonly string[] All =
        {
            BiteSpeed, Nibbles, BaitInterest, ExtraFish, HookWindow, HookChance, Tension, ReelSpeed,
            ReelStamina, RodWear, HookStraighten, FishWeight, Legendary, Stealth, NightBite, DayBite,
            FreshBite, ColdBite, DeepBite, AshBite, IceBite
        };
    }
}
