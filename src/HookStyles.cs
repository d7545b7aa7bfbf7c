using System;
using System.Collections.Generic;

namespace ValheimDeepWaters;

// <summary>
// What the shape of a hook does to the fishing: a circle hook waits longer and
// sets itself; an extra-wide gap holds through shakes and straightening; a
// treble hooks better but bends out sooner.
// </summary>
internal static class HookStyles
{
    public const string J = "J";
    public const string Circle = "Circle";
    public const string Ewg = "EWG";
    public const string Treble = "Treble";

    /// <summary>Soft baits a treble hook hooks better with.</summary>
    private static readonly HashSet<string> SoftBaits = new HashSet<string>
    {
        "stinkbait", "cut_bait", "northern_bait", "deep_bait", "frost_bait", "shrimp",
    };

    private static readonly HashSet<string> WormBaits = new HashSet<string>
    {
        "worm", "grub", "leech",
    };

    private static bool Is(HookDefinition h, string style)
    {
        return h != null && string.Equals(h.Style, style, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A circle hook gives three times as long to strike.</summary>
    public static float WindowMult(HookDefinition h)
    {
        return Is(h, Circle) ? 3f : 1f;
    }

    /// <summary>Live and cut baits: leave it alone and the hook sets itself.</summary>
    public static bool SetsItself(HookDefinition h)
    {
        return Is(h, Circle);
    }

    /// <summary>
    /// What the hook adds to the chance of hooking the fish: a circle struck the
    /// instant it bites can pull free, the wide gap suits worms, grubs and
    /// leeches, and a treble hooks better, more so on a weighted rig and with
    /// soft baits.
    /// </summary>
    public static float ChanceBonus(HookDefinition h, FishingSession s, bool early)
    {
        string bait = s.Bait?.Id ?? "";
        if (Is(h, Circle)) return early ? -0.15f : 0f;
        if (Is(h, Ewg)) return WormBaits.Contains(bait) ? 0.1f : 0f;
        if (Is(h, Treble)) return 0.06f + (s.Weight != null ? 0.08f : 0f) + (SoftBaits.Contains(bait) ? 0.08f : 0f);
        return 0f;
    }

    /// <summary>
    /// The wide gap straightens half as easily; a treble bends out sooner.
    /// </summary>
    public static float StraightenMult(HookDefinition h)
    {
        if (Is(h, Ewg)) return 0.5f;
        if (Is(h, Treble)) return 1.6f;
        return 1f;
    }

    /// <summary>Circle and wide-gap hooks hold better through head shakes.</summary>
    public static float ShakeMult(HookDefinition h)
    {
        if (Is(h, Circle)) return 0.5f;
        if (Is(h, Ewg)) return 0.6f;
        return 1f;
    }

    /// <summary>The hook's description for the player.</summary>
    public static string Describe(HookDefinition h)
    {
        if (Is(h, Circle))
            return "Circle hook: for live and cut bait. Three times as long to strike, and left alone it sets itself; hooked fish shake it less. Striking the instant it bites can pull it free.";
        if (Is(h, Ewg))
            return "EWG hook: wide gap, heavy wire. Straightens half as easily, holds through head shakes, and hooks better with worms, grubs and leeches.";
        if (Is(h, Treble))
            return "Treble hook: three points. Hooks better, more on a weighted bottom rig and with soft baits (stinkbait, cut bait, blubber, shrimp); bends out sooner on heavy fish.";
        return "J hook: the all-rounder. Set it yourself when the fish bites.";
    }
}
