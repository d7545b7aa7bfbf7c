/*
 * Turns a retrieve style into a strike-chance factor. The lure's kind is looked up in Natural for
 * a boost or setback, and the fish id is looked up in Targets for an extra multiplier. Factor
 * combines the two, and StrikeChance maps the product to a probability.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>Retrieve styles.
///
/// How the lure is worked changes the strike chance: a lure moved the way it
/// was built to move gets a boost, any other style a setback, and a style the
/// fish itself is drawn to multiplies on top.</summary>
static class Retrieves
{
    /// <summary>
    /// A natural style gives 1.35 and any other gives 0.65, multiplied by 1.6 when the style draws
    /// the fish.
    /// </summary>
    const float NaturalBoost = 1.35f;
    const float WrongKind = 0.65f;
    const float FishLikes = 1.6f;

    /// <summary>
    /// Any style not listed, including None, reads as Still.
    /// </summary>
    public static string Name(RetrieveStyle s) => s switch
    {
        RetrieveStyle.SlowRoll => "Slow Roll",
        RetrieveStyle.Steady => "Steady",
        RetrieveStyle.Burn => "Burn",
        RetrieveStyle.StopAndGo => "Stop & Go",
        RetrieveStyle.Twitch => "Twitch",
        RetrieveStyle.Hop => "Hop",
        _ => "Still",
    };

    /// <summary>
    /// A lure kind missing from Natural has no natural style, so it always takes the setback.
    /// </summary>
    public static bool IsNatural(BaitDefinition lure, RetrieveStyle style) =>
        Natural.TryGetValue(Lures.KindOf(lure), out RetrieveStyle[] styles) && styles.Contains(style);

    public static bool Draws(RetrieveStyle style, FishDefinition fish) =>
        Targets.TryGetValue(style, out string[] ids) && ids.Contains(fish.Id);

    /// <summary>
    /// A spoon burned past a pike gives 1.35 × 1.6 = 2.16; a spoon slow-rolled past a pike gives
    /// 0.65; a wrong style the fish likes gives 0.65 × 1.6 = 1.04.
    /// </summary>
    public static float Factor(FishDefinition fish, BaitDefinition lure, RetrieveStyle style)
    {
        // A still lure is neutral, neither boosted nor set back.
        if (style == RetrieveStyle.None) return 1f;
        float factor = IsNatural(lure, style) ? NaturalBoost : WrongKind;
        if (Draws(style, fish)) factor *= FishLikes;
        return factor;
    }

    /// <summary>
    /// Linear from 0.3, clamped to 0–1: factor 1 gives 0.65, 0.65 gives about 0.53 and 1.35 about
    /// 0.77. A factor of 2.16 would give 1.06 and clamps to 1, so any factor of 2 or more is a
    /// certain strike.
    /// </summary>
    public static float StrikeChance(float factor) => Mathf.Clamp01(0.3f + 0.35f * factor);

    /// <summary>The styles each lure was built around.</summary>
    internal static readonly Dictionary<LureKind, RetrieveStyle[]> Natural = new()
    {
        [LureKind.Spoon] = new[] { RetrieveStyle.Steady, RetrieveStyle.Burn, RetrieveStyle.StopAndGo },
        [LureKind.Spinner] = new[] { RetrieveStyle.SlowRoll, RetrieveStyle.Steady },
        [LureKind.Crankbait] = new[] { RetrieveStyle.Steady, RetrieveStyle.Burn, RetrieveStyle.StopAndGo },
        [LureKind.Jig] = new[] { RetrieveStyle.Hop, RetrieveStyle.Twitch },
        [LureKind.SoftPlastic] = new[] { RetrieveStyle.SlowRoll, RetrieveStyle.Hop, RetrieveStyle.StopAndGo },
        [LureKind.TexasRig] = new[] { RetrieveStyle.Hop, RetrieveStyle.SlowRoll },
        [LureKind.Swimbait] = new[] { RetrieveStyle.SlowRoll, RetrieveStyle.Steady },
        [LureKind.Topwater] = new[] { RetrieveStyle.Twitch, RetrieveStyle.StopAndGo },
        [LureKind.Fly] = new[] { RetrieveStyle.Twitch, RetrieveStyle.StopAndGo, RetrieveStyle.SlowRoll },
    };

    /// <summary>The fish each retrieve style draws above all else.</summary>
    internal static readonly Dictionary<RetrieveStyle, string[]> Targets = new()
    {
        [RetrieveStyle.SlowRoll] = new[] { "perch", "trout", "frostchar", "frost_sculpin", "grouper", "halibut", "anglerfish", "fenringfin", "bonemaw", "catfish" },
        [RetrieveStyle.Steady] = new[] { "trout", "salmon", "glacier_grayling", "herring", "perch", "tetra", "serpentfin", "bluegill", "sea_bass" },
        [RetrieveStyle.Burn] = new[] { "pike", "mackerel", "tuna", "salmon", "odinfin", "surtling_sardine", "magmafish" },
        [RetrieveStyle.StopAndGo] = new[] { "pike", "trollfish", "mistfin", "greydwarf_goby", "lingcod", "jotunnperch", "bass" },
        [RetrieveStyle.Twitch] = new[] { "trout", "tetra", "glacier_grayling", "mackerel", "trollfish", "frostchar", "bass", "bluegill", "sea_bass" },
        [RetrieveStyle.Hop] = new[] { "coral_cod", "lingcod", "halibut", "rimejaw_cod", "frost_sculpin", "grouper", "pufferfish", "greydwarf_goby", "bonemaw", "jotunnperch", "catfish" },
    };
}
