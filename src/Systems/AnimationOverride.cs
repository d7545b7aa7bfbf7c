/*
 * Mutes selected upper-body animator layers while active and puts back the weights they had when
 * first seen. SetActive finds the player's animator the first time activation is wanted, records
 * every layer's weight and picks layers to mute by name, and Apply then sets or restores only
 * those layers. Reset restores and forgets the animator, so the next activation captures weights
 * again.
 */
using System.Linq;
using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>
/// Suppresses arm, attack, and other upper-body animator layers while the fishing
/// pose is driven entirely by cosmetic transforms. Layer weights are read and
/// restored by name heuristics so characters and mods with different rigs don't
/// stick with our overrides.
/// </summary>
internal static class AnimationOverride
{
    private static readonly string[] SuppressNameHints = {
        "arm", "attack", "weapon", "tool", "upper", "fullbody", "full body", "charge", "aim", "draw", "combat"
    };

    private static readonly string[] KeepNameHints = {
        "base", "locomotion", "movement", "walk", "run", "idle root", "full"
    };

    private static Animator _animator;
    private static float[] _originalWeights;
    private static int[] _suppressedLayers;
    private static bool _active;

    public static void Reset()
    {
        // Restore before clearing the references, since Apply does nothing once they are null.
        Apply(false);
        _animator = null;
        _originalWeights = null;
        _suppressedLayers = null;
        _active = false;
    }

    public static void SetActive(Player player, bool wantActive)
    {
        if (_animator == null)
        {
            // With no animator yet nothing was ever muted, so a deactivation needs no work.
            if (!wantActive) return;
            _animator = player.GetComponentInChildren<Animator>();
            if (_animator == null) return;
            ReadLayers(_animator);
        }

        // Apply runs only on a change of state, so calling this every frame costs nothing.
        if (wantActive == _active) return;
        _active = wantActive;
        Apply(wantActive);
    }

    private static void ReadLayers(Animator animator)
    {
        int count = animator.layerCount;
        _originalWeights = new float[count];
        var suppressed = new System.Collections.Generic.List<int>();

        for (int i = 0; i < count; i++)
        {
            string name = animator.GetLayerName(i);
            // Restoring writes back the weight captured here, not whatever the layer held just
            // before muting.
            _originalWeights[i] = animator.GetLayerWeight(i);
            // Layer 0 is never muted.
            if (i == 0) continue;

            string lower = name.ToLowerInvariant();
            bool keep = KeepNameHints.Any(lower.Contains);
            bool suppressByName = SuppressNameHints.Any(lower.Contains);
            // A keep hint beats a suppress hint: "Upper Locomotion" matches both and is left
            // alone.
            if (!keep && suppressByName) suppressed.Add(i);
        }

        _suppressedLayers = suppressed.ToArray();
    }

    private static void Apply(bool suppress)
    {
        if (_animator == null || _suppressedLayers == null || _originalWeights == null) return;

        foreach (int layer in _suppressedLayers)
            _animator.SetLayerWeight(layer, suppress ? 0f : _originalWeights[layer]);
    }
}
