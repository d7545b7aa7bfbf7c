using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimDeepWaters
{
    /// <summary>
    /// Lure behaviour. A lure draws the fish its kind or its own list names, and a fish it does not
    /// draw weighs it far less.
    /// </summary>
    internal static class Lures
    {
        // Drawn is the big weight, ignored the small one, widened the middle.
        private const float DrawnWeight = 3f;
        private const float IgnoredWeight = 0.03f;
        private const float WidenedWeight = 2.5f;

        // Used when a trailer sets no boost of its own.
        private const float DefaultTrailerBoost = 1.6f;

        // Being drawn past is the point of a lure, so it nudges a fish towards biting.
        private const float DrawnInterest = 0.25f;

        // A fish the lure misses is colder than one that was offered nothing.
        private const float IgnoredInterest = -0.3f;
        private const float WidenedInterest = 0.2f;
        private const float BoostedInterest = 0.15f;

        /// <summary>The named kind a record carries, or none for bait and gear.</summary>
        public static LureKind KindOf(BaitDefinition bait)
        {
            if (bait == null || !bait.IsLure)
            {
                return LureKind.None;
            }

            // A boss lure is its own kind.
            if (BossFish.ForLure(bait.Id) != null)
            {
                return LureKind.Boss;
            }

            // The name is parsed case-insensitively. An unknown or empty name gives None.
            return Enum.TryParse(bait.LureKind, true, out LureKind kind) ? kind : LureKind.None;
        }

        /// <summary>Whether a lure draws the fish.</summary>
        public static bool Draws(BaitDefinition lure, FishDefinition fish)
        {
            // Boss and None have no entry here, so such lures draw only through their own
            // TargetFish list.
            if (KindTargets.TryGetValue(KindOf(lure), out string[] targets) && targets.Contains(fish.Id))
            {
                return true;
            }

            // A record-level list adds to the kind's.
            return lure.TargetFish != null && lure.TargetFish.Contains(fish.Id);
        }

        // What each kind draws.
        internal static readonly Dictionary<LureKind, string[]> KindTargets =
            new Dictionary<LureKind, string[]>
            {
                [LureKind.Spoon] = new[]
                {
                    "pike", "trout", "salmon", "frostchar", "glacier_grayling", "rimejaw_cod", "herring",
                    "mackerel", "tuna", "serpentfin", "surtling_sardine",
                },
                [LureKind.Spinner] = new[]
                {
                    "perch", "trout", "pike", "tetra", "frostchar", "glacier_grayling", "salmon",
                    "greydwarf_goby", "bluegill", "bass", "sea_bass",
                },
                [LureKind.Crankbait] = new[] { "pike", "perch", "trollfish", "mistfin", "grouper", "magmafish", "bass" },
                [LureKind.Jig] = new[]
                {
                    "coral_cod", "lingcod", "halibut", "rimejaw_cod", "frost_sculpin", "burbot",
                    "lake_whitefish", "ice_king_trout", "grouper", "jotunnperch", "bonemaw", "perch", "pufferfish",
                    "catfish", "sea_bass",
                },
                [LureKind.SoftPlastic] = new[]
                {
                    "perch", "trout", "frost_sculpin", "greydwarf_goby", "trollfish", "tetra", "mistfin",
                    "pufferfish", "bass", "bluegill", "catfish",
                },
                [LureKind.TexasRig] = new[]
                {
                    "trollfish", "pike", "mistfin", "perch", "anglerfish", "greydwarf_goby", "bass", "catfish",
                },
                [LureKind.Swimbait] = new[]
                {
                    "pike", "tuna", "grouper", "lingcod", "halibut", "salmon", "serpentfin", "anglerfish",
                    "fenringfin", "sea_bass",
                },
                [LureKind.Topwater] = new[] { "pike", "trollfish", "mackerel", "tuna", "magmafish", "odinfin", "bass" },
                [LureKind.Fly] = new[] { "trout", "salmon", "frostchar", "glacier_grayling", "tetra", "perch", "bluegill" },
            };

        /// <summary>Whether a record truly draws the fish, including through another lure behind it.</summary>
        public static bool Takes(FishDefinition fish, BaitDefinition bait, BaitDefinition trailer = null)
        {
            if (bait == null)
            {
                return false;
            }

            if (fish.ForbiddenBaits != null && fish.ForbiddenBaits.Contains(bait.Id))
            {
                return false;
            }

            if (bait.IsLure)
            {
                // A lure draws a fish when either the lure or its trailer names it. ForbiddenBaits
                // has already ruled out a banned lure.
                return Draws(bait, fish) || TrailerDraws(trailer, fish);
            }

            // Plain bait takes a fish when either side lists the other.
            return (bait.TargetFish != null && bait.TargetFish.Contains(fish.Id))
                || (fish.PreferredBaits != null && fish.PreferredBaits.Contains(bait.Id));
        }

        private static bool TrailerDraws(BaitDefinition trailer, FishDefinition fish)
        {
            // A null trailer draws nothing.
            return trailer?.TargetFish != null && trailer.TargetFish.Contains(fish.Id);
        }

        /// <summary>How heavily a fish weighs this lure and its trailer.</summary>
        public static float WeightFactor(FishDefinition fish, BaitDefinition lure, BaitDefinition trailer)
        {
            if (Draws(lure, fish))
            {
                // With a trailer that sets no boost, the weight is 3 × 1.6 = 4.8. With no trailer
                // it stays at 3.
                return DrawnWeight * (trailer != null ? Boost(trailer) : 1f);
            }

            // When neither the lure nor the trailer names the fish, the weight drops to 0.03.
            if (!TrailerDraws(trailer, fish))
            {
                return IgnoredWeight;
            }

            // Only the trailer draws the fish, so the weight sits between drawn and ignored.
            return WidenedWeight;
        }

        /// <summary>How strongly being worked past this lure appeals.</summary>
        public static float InterestBonus(FishDefinition fish, BaitDefinition lure, BaitDefinition trailer)
        {
            if (Draws(lure, fish))
            {
                // A drawing lure with any trailer gives 0.25 + 0.15 = 0.4.
                return DrawnInterest + (trailer != null ? BoostedInterest : 0f);
            }

            if (!TrailerDraws(trailer, fish))
            {
                return IgnoredInterest;
            }

            return WidenedInterest;
        }

        public static float Attraction(BaitDefinition lure, BaitDefinition trailer)
        {
            // The lure counts at least 0.5, and the trailer multiplies by at least 1, so a trailer
            // never lowers attraction. A lure of 0.2 with a trailer of 0.8 gives 0.5 × 1 = 0.5.
            return Math.Max(0.5f, lure.Attraction) * (trailer != null ? Math.Max(1f, trailer.Attraction) : 1f);
        }

        private static float Boost(BaitDefinition trailer)
        {
            // A zero or negative boost falls back to the default 1.6.
            return trailer.TrailerBoost > 0f ? trailer.TrailerBoost : DefaultTrailerBoost;
        }
    }
}
