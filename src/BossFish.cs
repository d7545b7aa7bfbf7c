using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>
/// A boss fish: the fish it stands for, the boss that rises, the lure that calls it, the
/// material it gives, and the conditions under which it rises.
/// </summary>
internal sealed class BossInfo
{
    public string FishId = "";
    public string Title = "";
    public string BossPrefab = "";
    public string LureId = "";
    public string MaterialName = "";
    public string MaterialBase = "";
    public string MaterialDescription = "";
    public string Omen = "";
    public string Hint = "";
    public string Music;
    public string Environment;
    public float Scale = 1f;
    public bool Serpent;
    /// <summary>Extra conditions on where and when it rises: position, a flag, an amount, and
    /// the local biome.</summary>
    public Func<Vector3, bool, float, Heightmap.Biome, bool> Conditions =
        (_, _, _, _) => true;
    public string[] Weathers = { "ThunderStorm" };
}
