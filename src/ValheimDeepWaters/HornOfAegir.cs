using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>
/// The Horn of Ægir: using it applies its fishing buff without using the horn up, after which the horn
/// rests for 30 minutes. Each blow is sent to every client over one routed RPC, so everyone nearby sees
/// and hears it.
/// </summary>
static class HornOfAegir
{
    const string BuffId = "relic_horn";

    // Custom data key on the horn: the world time (seconds, stored as text) from which it may be blown again.
    const string ReadyKey = "vdw_horn_ready";
    const float RestSeconds = 1800f;
    const string Rpc = "VDW_HornBlow";

    static AudioClip _clip;
    static bool _looked;

    public static AudioClip Clip
    {
        get
        {
            // A failed lookup is cached too, so the search and the warning happen only once.
            if (_looked) return _clip;
            _looked = true;
            _clip = CustomModels.LoadBundleAsset<AudioClip>("horn_of_aegir");
            if (_clip == null)
            {
                string path = CustomModels.FindFile("horn_of_aegir.wav");
                if (path != null) _clip = Wav.Load(path);
            }
            if (_clip == null)
                Plugin.Log.LogWarning("Horn of Ægir: no horn sound found (an AudioClip 'horn_of_aegir' in a bundle, or horn_of_aegir.wav in the Models folder); it's blown silently.");
            return _clip;
        }
    }

    public static bool IsHorn(ItemDrop.ItemData item)
    {
        return item?.m_shared?.m_consumeStatusEffect is SE_FishingBuff seFb &&
               FishingBuffs.ByStatusName(seFb.m_name)?.Id == BuffId;
    }

    // Blows the horn unless it is still resting: applies its status effect, starts the rest and has
    // every client play the blow. Returns whether it was blown.
    static bool Blow(Player player, ItemDrop.ItemData item)
    {
        // Network world time keeps the rest counting in game time. Time.time is used only when
        // there is no network instance.
        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
        // A missing or unparseable value counts as ready.
        if (item.m_customData.TryGetValue(ReadyKey, out string ready)
            && double.TryParse(ready, NumberStyles.Float, CultureInfo.InvariantCulture, out double readyAt)
            && now < readyAt)
        {
            // The minutes are rounded up, so 61 seconds left shows 2 min and the message never
            // says 0 while resting.
            int minutes = Mathf.CeilToInt((float)(readyAt - now) / 60f);
            player.Message(MessageHud.MessageType.Center, string.Format("The horn needs to rest. It can be blown again in {0} min.", minutes), 0, null, false);
            return false;
        }
        // The value is stored as whole seconds in the invariant culture so it parses back the same
        // way on any locale.
        item.m_customData[ReadyKey] = (now + RestSeconds).ToString("0", CultureInfo.InvariantCulture);
        // The consume effect is applied directly, because the item itself is never consumed.
        player.GetSEMan().AddStatusEffect(item.m_shared.m_consumeStatusEffect, true, 0, 0f, -1);
        if (ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, player.GetZDOID());
        else
            HornBlowVisual.Play(player);
        player.Message(MessageHud.MessageType.Center, "You sound the Horn of Ægir. The fish are coming.", 0, null, false);
        return true;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
    static class ConsumePatch
    {
        // Only the horn is ours; everything else is consumed as before. The horn is never used up:
        // Blow decides and its result is what ConsumeItem reports.
        static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!IsHorn(item)) return true;
            __result = Blow(__instance, item);
            // Skipping the original keeps the horn in the inventory whatever Blow returns.
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    static class QuietUsePatch
    {
        // Using the horn or chum plays no consume effect: the player's effect list is swapped for an
        // empty one for the duration of the use.
        static readonly FieldInfo EffectsField = AccessTools.Field(typeof(Player), "m_consumeItemEffects");
        /// <summary>
        /// This single empty list is shared by every silenced use.
        /// </summary>
        static readonly EffectList Silence = new EffectList();
        static void Prefix(Humanoid __instance, ItemDrop.ItemData item, ref EffectList __state)
        {
            // __state stays null when nothing was swapped, and Postfix then leaves the field
            // alone.
            if (EffectsField == null || __instance is not Player) return;
            if (!IsHorn(item) && !ChumBuckets.IsChum(item)) return;
            __state = EffectsField.GetValue(__instance) as EffectList;
            EffectsField.SetValue(__instance, Silence);
        }
        static void Postfix(Humanoid __instance, EffectList __state)
        {
            // The player's own effect list is restored after the use.
            if (__state != null) EffectsField.SetValue(__instance, __state);
        }
    }

    /// <summary>Clears the rest on every horn the player carries; returns how many stacks were reset.</summary>
    public static int ResetRest(Player player)
    {
        int reset = 0;
        foreach (var stack in player.GetInventory().GetAllItems())
        {
            if (!IsHorn(stack)) continue;
            // A horn that has never been blown has no custom data and nothing to clear.
            if (stack.m_customData == null) continue;
            // Only stacks that actually had a rest set are counted.
            if (stack.m_customData.Remove(ReadyKey)) reset++;
        }
        return reset;
    }

    static void OnBlow(long sender, ZDOID who)
    {
        // If the blower isn't loaded on this client, no match is found and nothing plays.
        foreach (Player p in Player.GetAllPlayers())
            if (p != null && p.GetZDOID() == who) { HornBlowVisual.Play(p); return; }
    }

    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    static class RegisterRpc
    {
        // Registers the handler that plays a blow sent from any client.
        static void Postfix()
        {
            ZRoutedRpc.instance?.Register<ZDOID>(Rpc, OnBlow);
        }
    }
}

/// <summary>One-shot local visual for the horn: the horn model is held up in front of the blower's
/// face with both arms posed onto it while it sounds, then removed.</summary>
sealed class HornBlowVisual : MonoBehaviour
{
    // Grip points on the horn model, in its own local space.
    static readonly Quaternion ModelTurn = Quaternion.identity;
    static readonly Vector3 RightGrip = new(0f, -0.09f, 0.1f);
    static readonly Vector3 LeftGrip = new(0f, -0.115f, 0.4f);
    const float WristAbove = 0.045f;        // world metres the left wrist target sits above its grip
    const float RightWristAbove = 0f;       // the right wrist target sits on its grip

    const float Duration = 2.8f;   // how long it's held when there's no horn sound
    Player _player;
    float _end;

    public static void Play(Player player)
    {
        var go = new GameObject("VDW_HornBlow");
        var prefab = CustomModels.GetBundlePrefab("buff_relic_horn");
        if (prefab != null)
        {
            var inst = Instantiate(prefab, go.transform, false);
            inst.transform.localPosition = Vector3.zero;
            inst.transform.localRotation = ModelTurn;
            foreach (var c in inst.GetComponentsInChildren<Collider>(true)) Destroy(c);
            foreach (var rb in inst.GetComponentsInChildren<Rigidbody>(true)) Destroy(rb);   // visual only, no physics
        }
        var vis = go.AddComponent<HornBlowVisual>();
        vis._player = player;
        // The horn is held for the sound's length, or for 2.8 s when there is no sound.
        vis._end = Time.time + (HornOfAegir.Clip != null ? HornOfAegir.Clip.length : Duration);
        // The horn is placed at once so it doesn't appear at the world origin for a frame.
        vis.Place();

        AudioClip clip = HornOfAegir.Clip;
        if (clip != null)
        {
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            // The sound is fully positional. Linear rolloff keeps full volume within 6 m and fades
            // to nothing at 160 m.
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 6f;
            source.maxDistance = 160f;
            source.volume = 1f;
            source.outputAudioMixerGroup = FishingFx.SfxGroup;
            source.Play();
        }
    }

    void Place()
    {
        if (_player == null) return;
        Transform pt = _player.transform;
        // The horn sits just in front of the head, pointing forward and up toward the sky.
        Transform head = FishingBoatOars.Bone(_player, "Head");
        // Without a head bone, the head is assumed to be 1.65 m above the player's origin.
        Vector3 hornAt = (head != null ? head.position : pt.position + Vector3.up * 1.65f) + pt.forward * 0.12f - Vector3.up * 0.03f;
        // A 0.75 forward and 0.55 up direction tilts the horn about 36° above horizontal.
        Vector3 hornDir = (pt.forward * 0.75f + Vector3.up * 0.55f).normalized;   // the direction the horn points
        transform.SetPositionAndRotation(hornAt, Quaternion.LookRotation(hornDir, Vector3.up));
        // Each arm chain is solved so its wrist reaches that side's grip point, elbow out to the side and down.
        foreach (var (side, sign, grip) in new[] { ("Right", 1f, RightGrip), ("Left", -1f, LeftGrip) })
        {
            Transform arm = FishingBoatOars.Bone(_player, side + "Arm");
            Transform fore = FishingBoatOars.Bone(_player, side + "ForeArm");
            Transform hand = FishingBoatOars.Bone(_player, side + "Hand");
            if (arm == null || fore == null || hand == null) continue;
            // sign is +1 for the right arm and -1 for the left, so each wrist is nudged 2 cm
            // outward on its own side.
            Vector3 wrist = transform.TransformPoint(grip) + Vector3.up * (sign > 0f ? RightWristAbove : WristAbove) + pt.right * (sign * 0.02f);
            // The elbow hint sits 45 cm to the side and 35 cm below the upper arm bone, which
            // bends the elbow out and down.
            Vector3 elbow = arm.position + pt.right * (sign * 0.45f) - Vector3.up * 0.35f;
            FishingBoatOars.SolveArm(arm, fore, hand, wrist, elbow);
        }
    }

    void LateUpdate()
    {
        // After the sound ends, the horn stays hidden for 1.5 s and is then destroyed. It is
        // destroyed at once if the player is gone.
        if (_player == null || Time.time > _end + 1.5f) { Destroy(gameObject); return; }
        if (Time.time > _end)
        {
            foreach (var r in GetComponentsInChildren<Renderer>()) r.enabled = false;
            return;
        }
        // finally guarantees EndPose runs even if Place throws.
        FishingBoatOars.BeginPose(_player);
        try { Place(); }
        finally { FishingBoatOars.EndPose(_player); }
    }
}

/// <summary>
/// Minimal .wav -> AudioClip reader for PCM (8/16/24/32-bit); multiple channels are mixed down to mono.
/// </summary>
static class Wav
{
    public static AudioClip Load(string path)
    {
        try
        {
            byte[] b = System.IO.File.ReadAllBytes(path);
            int channels = 0, rate = 0, bits = 0, dataPos = -1, dataLen = 0;
            // The first 12 bytes are the RIFF header; chunks start after them.
            int pos = 12;
            while (pos + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
                int size = System.BitConverter.ToInt32(b, pos + 4);
                if (id == "fmt ")
                {
                    // In the fmt chunk, channels sit at 10, the sample rate at 12 and bits per
                    // sample at 22, each counted from the chunk id.
                    channels = System.BitConverter.ToInt16(b, pos + 10);
                    rate = System.BitConverter.ToInt32(b, pos + 12);
                    bits = System.BitConverter.ToInt16(b, pos + 22);
                }
                else if (id == "data") { dataPos = pos + 8; dataLen = System.Math.Min(size, b.Length - dataPos); break; }
                // Chunks are padded to an even size.
                pos += 8 + size + (size & 1);
            }
            if (dataPos < 0 || channels == 0 || bits == 0) return null;

            // This array holds every interleaved sample of all channels. For example, 4000 bytes
            // of 16-bit stereo is 2000 samples.
            int bytes = bits / 8, totalFrames = dataLen / bytes;
            float[] mono = new float[totalFrames];
            for (int f = 0; f < totalFrames; f++)
            {
                int p = dataPos + f * bytes;
                // 8-bit samples are unsigned around 128. 24-bit samples are sign-extended through
                // the top byte. Any other width is read as a 32-bit integer.
                mono[f] = bits switch
                {
                    8  => (b[p] - 128) / 128f,
                    16 => System.BitConverter.ToInt16(b, p) / 32768f,
                    24 => ((b[p] | b[p + 1] << 8 | (sbyte)b[p + 2] << 16) / 8388608f),
                    _  => System.BitConverter.ToInt32(b, p) / 2147483648f,
                };
            }
            // A trailing partial frame is dropped. 2000 stereo samples give 1000 frames.
            int frames = totalFrames / channels;
            float[] data = new float[frames];
            for (int f = 0; f < frames; f++)
            {
                float sum = 0f;
                for (int c = 0; c < channels; c++) sum += mono[f * channels + c];
                data[f] = sum / channels;
            }
            var clip = AudioClip.Create(System.IO.Path.GetFileNameWithoutExtension(path), frames, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }
        catch (System.Exception e)
        {
            // Any read or parse failure is logged and gives null, which the caller treats as no
            // sound.
            Plugin.Log.LogWarning("Couldn't read " + path + " (" + e.Message + ").");
            return null;
        }
    }
}
