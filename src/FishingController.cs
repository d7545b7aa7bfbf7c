/*
 * Runs the local player's rod fishing as a per-frame state machine. Holding Attack charges a cast,
 * and TryCast then picks water, rig and a biting species and stores one FishingSession in
 * _session. Tick moves that session through Waiting, Bite and Fighting until Catch or Finish ends
 * it through EndSession, which clears it and destroys its visuals. Species come from weighted
 * random draws that combine water type, biome, depth, time of day, weather, bait, rig depth and
 * nearby live fish. A line can be parked on a rod holder: Park takes its tackle from the slots up
 * front, TickParked swaps the parked session into the shared statics for one quiet tick, and Save
 * and Load turn it into bytes and back. Boss lures add an omen before the strike and, for
 * serpents, scripted charges, rears and tail slaps during the fight.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using SoftReferenceableAssets;
using UnityEngine;

namespace ValheimDeepWaters
{
    /// <summary>
    /// All state here is static, so only one hand-held session exists at a time. Any code that runs
    /// a different session, as TickParked does, has to save and restore _session, _reelingNow,
    /// _lowering and Quiet around it.
    /// </summary>
    internal static class FishingController
    {
        // Roughly when on a good bite the message goes out, before the boss is on.
        private const float OmenStrikeAfter = 7.5f;
        // The hook window is longer for a boss - you've already seen it coming.
        private const float BossHookWindowMult = 2f;

        // The dev menu's boss pick: cast to meet exactly this one there. Null = leave it to the lure.
        internal static string DebugBoss;
        /// <summary>
        /// Read by Matches to admit ice-only species. In this file it is set only around the
        /// species draws in TryCast and RollSuitorFish and put back to false afterwards, so at any
        /// other time ice-only fish never qualify.
        /// </summary>
        internal static bool IceContext;

        /// <summary>
        /// The hand-held session, or null when no line is out. TryCast sets it, TakeOver sets it to
        /// a picked-up parked line, and EndSession and Park clear it. TickParked points it at a
        /// parked session only for the length of one tick.
        /// </summary>
        private static FishingSession _session;
        /// <summary>
        /// Refreshed every frame in UpdateLocalPlayer from the equipped weapon, and again right
        /// after the rod hotkey. LateUpdateVisuals and ProcessScrollEvent trust it without checking
        /// the weapon again.
        /// </summary>
        private static bool _rodEquipped;

        // Used when ZoneSystem won't say where the sea is.
        private const float FallbackWaterLevel = 30f;

        /// <summary>
        /// Used up by the next TryCast: the bite wait becomes zero and the weighted rig's sink
        /// delay is skipped, then the flag is cleared. A DebugCatch that names a known fish sets it
        /// as well.
        /// </summary>
        internal static bool DebugQuickBite;

        // The dev menu's override for what the next cast brings up. Cleared once
        // used, so only that cast is affected.
        internal static string DebugCatch;
        /// <summary>
        /// Multiplier SelectFish applies to a species that a plain bait neither targets nor is
        /// preferred by. With a base bite weight of 1, such a fish weighs 0.03 against 3 for a
        /// targeted fish and 6 for a fish that is both targeted and prefers the bait.
        /// </summary>
        internal const float OffTargetWeight = 0.03f;
        /// <summary>
        /// When no species in the pool would take the bait, a SelectFish call that allows null
        /// still returns a weighted fish with this probability instead of null.
        /// </summary>
        private const float StrayChance = 0.02f;
        /// <summary>
        /// A species that has a live fish within NearbyScanRadius of the spot, as found by
        /// ScanNearbyFish, gets its SelectFish weight multiplied by NearbySpeciesBoost.
        /// </summary>
        private const float NearbySpeciesBoost = 4f;
        private const float NearbyScanRadius = 15f;

        /// <summary>
        /// IsOceanAt also samples the biome at 30%, 60% and 100% of this distance past the landing
        /// spot, along the cast direction. Water close to the sea therefore counts as ocean even
        /// where its own biome isn't Ocean.
        /// </summary>
        private const float CoastalProbeDistance = 70f;
        /// <summary>
        /// Ocean water at least this deep counts as deep ocean, both for WaterType.DeepOcean
        /// species and for the biome rewards recorded in Land.
        /// </summary>
        private const float DeepOceanDepth = 15f;

        // The line always leaves the rod with some length out.
        private const float MinCastDistance = 3f;

        /// <summary>
        /// Seconds between releasing Attack, which starts the cast animation and effects, and the
        /// moment UpdateCastCharge calls TryCast.
        /// </summary>
        private const float CastReleaseDelay = 0.04f;

        /// <summary>
        /// Land treats a catch as a trophy when its weight is at or above this fraction of the
        /// species' min-max span. For a 2-10 kg species that means at least 2 + 0.85 × 8 = 8.8 kg.
        /// Species that give bait instead of a fish item never count.
        /// </summary>
        internal const float TrophyThreshold = 0.85f;

        // Casting: hold Attack to charge, release to cast at the fraction you
        // stopped at. A tap is a short cast, a full charge is the rod's maximum.
        private const float MaxChargeSeconds = 1.2f;

        /// <summary>
        /// TryFindWater accepts a point only where the sea level is at least this far above the
        /// ground.
        /// </summary>
        private const float MinCastDepth = 1f;

        /// <summary>
        /// RollWait draws a base wait uniformly between BiteMinSeconds and BiteMaxSeconds, then
        /// divides it by the bait's attraction and the summed bite factors.
        /// </summary>
        private const float BiteMinSeconds = 2.5f;
        private const float BiteMaxSeconds = 12f;

        // A lure is worked actively, so it shouldn't sit as long between bites
        // as a bait on the bottom.
        private const float LureCastFactor = 1.5f;
        /// <summary>
        /// Applied to the rolled wait in TryCast when a lure is on and the cast isn't a debug
        /// shortcut; a 10 s roll becomes 5 s.
        /// </summary>
        private const float LureWaitFactor = 0.5f;

        internal static bool LogOpen => _logOpen;
        private static bool _logOpen;
        /// <summary>
        /// True on frames when line is being reeled in. Tick and Fight set it; EndSession and Park
        /// clear it. LateUpdateVisuals reads it for rod and reel effects, and UpdateDrift holds the
        /// rig still while it is set.
        /// </summary>
        private static bool _reelingNow;
        // The reel speed setting, set by the hotkeys or scroll.
        private static float _reelSpeed = 0.6f;
        /// <summary>
        /// Step adds or subtracts ReelSpeedStep from _reelSpeed, rounds the result to tenths and
        /// clamps it to 0.1-1, so the setting moves through 0.1, 0.2 … 1.0.
        /// </summary>
        private const float ReelSpeedStep = 0.1f;
        internal static float ReelSpeedLevel => _reelSpeed;
        /// <summary>
        /// The retrieve share is Mathf.Lerp between these two values by _reelSpeed. At the default
        /// 0.6 it is 0.1 + 0.5 × 0.6 = 0.4 of the rod's ReelSpeed. Because the setting never goes
        /// below 0.1, the slowest share in practice is 0.15.
        /// </summary>
        private const float RetrieveSlowest = 0.1f;
        private const float RetrieveFastest = 0.6f;
        // The fight mirrors retrieving, at 30%-100% of the rod's speed.
        private const float FightSlowest = 0.3f;
        private const float FightFastest = 1f;
        /// <summary>
        /// Holding Run overrides the reel speed setting: both the retrieve and the fight then use
        /// the rod's full rate.
        /// </summary>
        private static bool FullSpeed => ZInput.GetButton("Run");

        /// <summary>
        /// Fraction of the rod's ReelSpeed used by Retrieve while the line is still waiting for a
        /// fish.
        /// </summary>
        private static float RetrieveShare
        {
            get
            {
                if (FullSpeed)
                {
                    return 1f;
                }
                return Mathf.Lerp(RetrieveSlowest, RetrieveFastest, _reelSpeed);
            }
        }

        /// <summary>
        /// Fraction used by Fight, both for the line gained by reeling and for the tension reeling
        /// adds. At the default setting of 0.6 it is 0.3 + 0.7 × 0.6 = 0.72; with Run held it is 1.
        /// </summary>
        private static float FightShare
        {
            get
            {
                if (FullSpeed)
                {
                    return 1f;
                }
                return Mathf.Lerp(FightSlowest, FightFastest, _reelSpeed);
            }
        }

        internal static int DebugVariant;
        /// <summary>
        /// While waiting with a lure, fish are drawn only if the lure moved within this many
        /// seconds. Once Worked reaches WorkedBeforeFlutter, the limit stretches to FlutterTime ×
        /// 1.2. The retrieve tracker also uses this value when it classifies the style.
        /// </summary>
        private const float LurePause = 1.2f;
        /// <summary>
        /// Twitch takes this much line in, except in an ice hole, and adds it to Worked. PullBait
        /// takes in 60% of it without adding to Worked.
        /// </summary>
        private const float TwitchDistance = 0.35f;
        private const float WorkedBeforeFlutter = 1.5f;
        private const float FlutterTime = 6f;
        // Ice: feed the line - slower than reeling.
        private const float IceLowerSpeed = 1.6f;
        /// <summary>
        /// A press shorter than this counts as a tap. In IceLower an Attack tap leaves the line
        /// where it is; in Tick a short Block press in an ice hole jigs instead of reeling.
        /// </summary>
        private const float IceTapTime = 0.18f;
        private static bool _charging;
        private static float _chargeStart;
        // Attack can't open a cast while the previous one's button is still down.
        internal static bool _waitAttackRelease;
        /// <summary>
        /// Line lengths for ice holes: a fresh drop starts at IceStartLength, WorkedIn ends the
        /// session once the line is at or below IceOutLength, and Fight lands the fish at or below
        /// IceLandLength.
        /// </summary>
        private const float IceStartLength = 0.3f;
        private const float IceOutLength = 0.12f;
        private const float IceLandLength = 0.5f;
        /// <summary>
        /// Whether Attack is being held to feed line down an ice hole. UpdateCastCharge clears it
        /// whenever no session is out, and TickParked restores the hand value after a parked tick.
        /// </summary>
        private static bool _lowering;
        private static float _lowerStart;

        // Retrieving ends a little before the line reaches you.
        private const float RetrieveEndDistance = 2.5f;

        /// <summary>
        /// Base length of a hook window before the hook style, ice factor, buffs, hook bonus and
        /// skill scale it; BossStrike doubles it instead.
        /// </summary>
        private const float HookWindowSeconds = 1.2f;
        /// <summary>
        /// TryHook starts from this chance, adds the bait, hook-style, rod, hook, buff and skill
        /// bonuses, and clamps the sum to 0-1.
        /// </summary>
        private const float BaseHookChance = 0.72f;

        // The player's drag dial: what fraction of the rod's drag to run the fish against.
        private static float _dragLevel = 0.5f;
        internal static float DragLevel => _dragLevel;

        // Tension is on a 0-100 gauge.
        internal const float MaxTension = 100f;

        /// <summary>
        /// A fish lighter than the hook's MinKg has its hook chance multiplied by this in TryHook,
        /// unless it is a boss.
        /// </summary>
        private const float HookTooBigChance = 0.25f;

        // A fish this far over a hook's limit refuses it outright.
        private const float HookRefuseFactor = 2.5f;

        // What a fighting fish does to the line: reeling and pulling load it,
        // and it relaxes at a steady rate.
        private const float ReelTensionLoad = 10f;
        /// <summary>
        /// Holding Attack during a fight pulls. It adds PullTensionLoad tension per second, drains
        /// fish stamina at FishStaminaDrain × PullTire scaled by drag, gains PullGain m/s of line
        /// while the fish isn't running, and costs the player PullStamina per second times the
        /// rod's StaminaUse.
        /// </summary>
        private const float PullTensionLoad = 7f;
        private const float PullTire = 1.2f;
        private const float PullGain = 0.6f;
        private const float PullStamina = 4f;
        // How fast the line relaxes.
        private const float LineRelaxRate = 8f;
        /// <summary>
        /// Reeling costs the player (PlayerStaminaDrain + strength × PlayerStaminaPerStrength)
        /// stamina per second before the rod, buff and skill factors. A strength-2 fish costs 3 +
        /// 2.4 = 5.4 per second.
        /// </summary>
        private const float PlayerStaminaDrain = 3f;
        private const float PlayerStaminaPerStrength = 1.2f;
        private const float FishStaminaDrain = 2f;
        /// <summary>
        /// Step moves the drag dial by this much per wheel notch or side-button press, clamped to
        /// 0-1.
        /// </summary>
        private const float DragStep = 0.08f;
        /// <summary>
        /// Each loose/tight pair is lerped by the drag dial in Fight, from 0 loose to 1 tight.
        /// Tension, reel rate and fish tiring rise with drag, while the line a running fish takes
        /// falls. At drag 0.5 the tension multiplier is 1.05 and the run-line multiplier 1.1.
        /// </summary>
        private const float DragTensionLoose = 0.5f;
        private const float DragTensionTight = 1.6f;
        private const float DragReelLoose = 0.6f;
        private const float DragReelTight = 1.3f;
        private const float DragStaminaLoose = 0.6f;
        private const float DragStaminaTight = 1.5f;
        private const float DragRunLineLoose = 1.6f;
        private const float DragRunLineTight = 0.6f;
        /// <summary>
        /// At full Fishing skill, reeling stamina is scaled by SkillMinStamina and fight reel speed
        /// by SkillMaxReel; between those ends both are lerped by the skill factor.
        /// </summary>
        private const float SkillMinStamina = 0.4f;
        private const float SkillMaxReel = 1.5f;
        private const float SkillHookChance = 0.1f;
        private const float SkillHookWindow = 0.3f;
        /// <summary>
        /// Base rate at which an overloaded hook straightens. Fight multiplies it by the hook
        /// style's factor, the buff reduction, the overload and tension/50 to get a per-second
        /// chance.
        /// </summary>
        private const float HookStraightenRate = 0.04f;
        /// <summary>
        /// KeepFloat's slack runs from 0 when the float sits a full line length away up to this
        /// value when it sits at half the line length or closer.
        /// </summary>
        private const float MaxLineSlack = 0.3f;

        /// <summary>
        /// WearRod takes this × config wear × buff reduction × fish kg / rod power × tension/50
        /// durability per second. A 10 kg fish on a power-2 rod at tension 50, with config wear 1
        /// and a reduction factor of 1, costs 0.2 durability per second.
        /// </summary>
        private const float RodWearPerKgSecond = 0.04f;

        // A real swimming fish near the bobber (within this many meters) speeds up the bite.
        private const float RealFishNoticeRadius = 4f;
        /// <summary>
        /// CheckRealNearbyFish passes this factor to FishApproach.SpeedUp once per scan when a live
        /// fish is close to the bobber.
        /// </summary>
        private const float RealFishBiteSpeedup = 1.5f;

        /// <summary>
        /// Time Block last went down while waiting. Releasing Block sooner than IceTapTime after it
        /// jigs the ice line. It starts far in the past so the first frame can't be read as a tap.
        /// </summary>
        private static float _blockStart = -100f;
        /// <summary>
        /// Next time CheckRealNearbyFish may scan, at most once a second. Being static, it is
        /// shared by every session that calls the check.
        /// </summary>
        private static float _nextRealFishScan;

        // The line can't swing past these angles.
        private const float MaxLineAngle = 55f;
        /// <summary>
        /// A serpent boss may swing up to 110° off the cast line, against 55° for every other fish.
        /// </summary>
        private const float SerpentMaxAngle = 110f;

        /// <summary>
        /// Scaled by sqrt(strength), PhaseLeap and dt to give a per-frame leap chance. A strength-4
        /// legendary past its first phase leaps at about 0.08 × 2 × 2.5 = 0.4 per second of
        /// running.
        /// </summary>
        private const float LeapChancePerSecond = 0.08f;

        // Called when a quiet, prepaid session ends, so its owner can settle the tackle.
        internal static System.Action<FishingSession> PrepaidEnded;

        /// <summary>
        /// A plain float rig hangs its bait this deep, or less where the water is shallower; a
        /// leader replaces it with the leader's length.
        /// </summary>
        private const float FloatHangDepth = 1f;
        /// <summary>
        /// A Carolina rig holds its bait this far above the bottom depth, and UpdateDrift keeps
        /// that offset when the rig is dragged.
        /// </summary>
        private const float CarolinaLift = 0.6f;
        /// <summary>
        /// DepthFactor treats a bait within this many meters of the water depth as sitting on the
        /// bottom for bottom feeders.
        /// </summary>
        private const float NearBottom = 1.5f;

        // A serpent boss's charge and rear.
        private const float ChargeSpeed = 5.5f;
        /// <summary>
        /// A charge takes in line at ChargeSpeed m/s but never brings the serpent closer than
        /// ChargeNearest. Reaching that distance, or running out of time, turns the charge into a
        /// rear.
        /// </summary>
        private const float ChargeNearest = 7f;
        /// <summary>
        /// A rear lasts RearRise + RearHold + RearFall = 2.45 s. The crash comes at 80% of the
        /// fall, and pulling before the fall begins drains the serpent's stamina.
        /// </summary>
        internal const float RearRise = 0.6f;
        internal const float RearHold = 1.4f;
        internal const float RearFall = 0.45f;
        private const float RearPullTire = 3f;

        // A boss only answers its lure where its conditions are met.
        private static BossInfo SummonedBoss(BossInfo lureBoss, Vector3 spot, bool ocean, float depth,
            Heightmap.Biome biome)
        {
            // Conditions are judged at the landing spot with the cast's own ocean, depth and biome
            // values; a cast into an ice hole arrives here with ocean false.
            if (lureBoss.Conditions(spot, ocean, depth, biome))
            {
                return lureBoss;
            }

            // When the conditions fail, the player sees the lure's name and the boss's hint, and
            // the null return leaves the session with no Boss, so UpdateOmen never runs for it.
            BaitDefinition lureDef = ContentRegistry.Baits.TryGetValue(lureBoss.LureId, out BaitDefinition b) ? b : null;
            Msg("Nothing answers the " + Loc.Text(lureDef?.Name ?? "lure") + " here.\n" + lureBoss.Hint);
            return null;
        }

        private static void UpdateOmen(Player player, FishingSession s, Vector3 bobberPos)
        {
            // Runs only while a boss session is waiting. OmenStep goes from 0 to 1 on the first
            // frame after OmenStart, with swirl, banner and shake, and from 1 to 2 when the strike
            // fires; after that this returns at once.
            if (s.Boss == null || s.Phase != FishingPhase.Waiting || s.OmenStep >= 2)
            {
                return;
            }

            float elapsed = Time.time - s.OmenStart;
            if (elapsed < 0f)
            {
                return; // still within the little beat between the cast and this
            }
            // First omen frame: the first splash comes 2 s later, after which the interval shrinks
            // as below.
            if (s.OmenStep == 0)
            {
                s.OmenStep = 1;
                s.Swirl = OmenSwirl.Create(bobberPos, BossFish.ScaleFor(s.Boss.FishId));
                MessageHud.instance?.ShowBiomeFoundMsg(s.Boss.Omen, true);
                GameCamera.instance?.AddShake(player.transform.position, 30f, 1.2f, false);
                s.NextSplash = Time.time + 2f;
                return;
            }

            if (Time.time >= s.NextSplash)
            {
                // The closer it gets, the faster and more chaotic the disturbance.
                float t = Mathf.Clamp01(elapsed / OmenStrikeAfter);
                // t climbs from 0 to 1 over OmenStrikeAfter. The splash interval shrinks from 1.2
                // s to 0.4 s, the splash spread from 2.5 m to 1 m, and the chance of a bobber
                // shudder equals t. At 3.75 s in, t is 0.5 and splashes come every 0.8 s.
                s.NextSplash = Time.time + Mathf.Lerp(1.2f, 0.4f, t);
                Vector2 spread = Random.insideUnitCircle * Mathf.Lerp(2.5f, 1f, t);
                FishingFx.Nibble(bobberPos + new Vector3(spread.x, 0f, spread.y), true);
                if (Random.value < t)
                {
                    s.ShudderUntil = Time.time + 0.25f;
                }

                // Camera shake joins only in the last 40% of the omen, growing with t.
                if (t > 0.6f)
                {
                    GameCamera.instance?.AddShake(player.transform.position, 30f, 0.5f * t, false);
                }
            }

            // Checked after the splash block, so the strike frame can still make one last splash.
            // BossStrike may end the session, which Tick checks as soon as this returns.
            if (elapsed >= OmenStrikeAfter)
            {
                s.OmenStep = 2;
                BossStrike(player, s, bobberPos);
            }
        }

        private static void BossStrike(Player player, FishingSession s, Vector3 bobberPos)
        {
            // A boss's weight is rolled skewed heavy by 0.6 (see RollWeight). A hook whose MaxKg ×
            // HookRefuseFactor is below that weight ends the session here. A lure with no
            // LureMaxKg carries a 100000 kg cap, so it is never refused.
            float weight = RollWeight(s.Fish, 0.6f);
            if (HookFarTooSmall(s.Hook, weight))
            {
                // It swam up to the bobber, then breaks off - the hook is far too small.
                FishingFx.FishSplash(bobberPos, 1.6f, true);
                Finish(player, BossFish.Phrase(s.Fish.Name) +
                    " snaps at your hook and turns away - it's far too small for this beast.");
                return;
            }

            // The bite here swaps in the boss species and a freshly rolled variant, then opens the
            // Bite phase.
            SetBiterFish(s, s.Fish, weight);
            s.Phase = FishingPhase.Bite;
            // The window is HookWindowSeconds × BossHookWindowMult × (1 + buffs + hook bonus + 0.3
            // × skill), without the hook-style and ice factors that ordinary bites get. With no
            // bonuses and zero skill it lasts 2.4 s.
            s.HookDeadline = Time.time + HookWindowSeconds * BossHookWindowMult *
                (1f + FishingBuffs.Total(player, "HookWindow") +
                    (s.Hook?.HookWindow ?? 0f) + 0.3f * Skill(player));
            FishingFx.Bite(bobberPos, true);
            FishingFx.FishSplash(bobberPos, 1.8f, true);
            GameCamera.instance?.AddShake(player.transform.position, 30f, 2f, false);
            Msg("FISH ON!");
        }

        /// <summary>
        /// Drops the boss and its swirl. LoseBiter calls it when a boss is lost at the bite, so the
        /// omen cannot start again on this session.
        /// </summary>
        private static void BossGone(FishingSession s)
        {
            s.Boss = null;
            if (s.Swirl != null)
            {
                Object.Destroy(s.Swirl);
            }

            s.Swirl = null;
        }

        // More runs and madder thrashing as a legendary tires, with dives on
        // their own slower clock in the last phase.
        private static void UpdateLegendaryPhase(Player player, FishingSession s, float freshness,
            bool exhausted, float strength)
        {
            // The phase rises as freshness (the stamina fraction) falls past 0.66 and 0.33. It is
            // compared with s.FightPhase and only ever raised, so each change fires once even if
            // the fish later gets stamina back.
            int phase = freshness < 0.33f ? 2 : freshness < 0.66f ? 1 : 0;
            if (phase > s.FightPhase)
            {
                s.FightPhase = phase;
                s.Running = true;
                s.StateTimer = Random.Range(1.5f, 2.5f);
                FishingFx.FishSplash(FishPos(player, s), 1.4f, true);
                s.HookedFish?.Leap(2f, 1.1f);
                AnglerSync.Fx(player, FishFx.Leap, 2f);
                // The phase shift reads as a hard yank on the line.
                s.Tension += ReelTensionLoad;
                // The first dive of the last phase comes 2-4 s after the phase begins; later dives
                // come every 5-9 s.
                if (phase == 2)
                {
                    s.NextDive = Time.time + Random.Range(2f, 4f);
                }

                if (s.Boss != null)
                {
                    string name = BossFish.Phrase(s.Fish.Name);
                    MessageHud.instance?.ShowBiomeFoundMsg(phase == 1
                        ? name + " thrashes in fury!"
                        : name + " dives for the deep!", false);
                    GameCamera.instance?.AddShake(player.transform.position, 30f, phase == 1 ? 1.5f : 2.2f, false);
                }
            }

            // A dive needs phase 2, a fish with stamina left, a due dive timer and no serpent move
            // in progress. It lets out 2.5 m plus the fish's strength in line, adds 14 tension and
            // forces a 1.5 s run.
            if (s.FightPhase == 2 && !exhausted && Time.time >= s.NextDive &&
                s.Serpent == SerpentMove.None)
            {
                s.NextDive = Time.time + Random.Range(5f, 9f);
                s.LineDistance += 2.5f + strength;
                s.Tension += 14f;
                s.Running = true;
                s.StateTimer = 1.5f;
                FishingFx.FishSplash(FishPos(player, s), 1.2f, true);
                if (s.Boss != null)
                {
                    GameCamera.instance?.AddShake(player.transform.position, 30f, 1.2f, false);
                }
            }
        }

        /// <summary>
        /// Multiplies the fish's pull in Fight. A legendary pulls 1.35× in phase 1 and 1.2× in
        /// phase 2; every other fish pulls 1×.
        /// </summary>
        private static float PhasePull(FishingSession s)
        {
            if (!s.Fish.Legendary)
            {
                return 1f;
            }

            return s.FightPhase == 0 ? 1f : s.FightPhase == 1 ? 1.35f : 1.2f;
        }

        /// <summary>
        /// Legendaries past phase 0 leap 2.5 times as often; everything else leaps at the base
        /// rate.
        /// </summary>
        private static float PhaseLeap(FishingSession s)
        {
            return s.Fish.Legendary && s.FightPhase > 0 ? 2.5f : 1f;
        }

        /// <summary>
        /// True only while the hand session has a boss on the line.
        /// </summary>
        internal static bool BossFightNow => _session?.Boss != null && _session.Phase == FishingPhase.Fighting;

        private static void TryCast(Player player, float chargeFraction)
        {
            // Runs once per cast, from UpdateCastCharge after the release delay or from IceDrop.
            // It checks the rod, its durability and the tackle, finds water or an ice hole,
            // resolves the bait, picks a boss or a weighted species, builds and rigs the session,
            // creates the visuals and the approaching fish, and only then sets _session; every
            // early return leaves _session as it was.
            ItemDrop.ItemData rodItem = player.GetCurrentWeapon();
            RodDefinition rod = ContentRegistry.GetRod(rodItem);
            if (rod == null)
            {
                return;
            }

            // The effective rod folds in player and quality modifiers, and every later step uses
            // it instead of the registry definition.
            rod = Tackle.EffectiveRod(player, rod, rodItem.m_quality);

            // Only items that use durability can be too worn to cast.
            if (rodItem.m_shared.m_useDurability && rodItem.m_durability <= 0f)
            {
                Msg("Your rod is broken. Repair it where you crafted it.");
                return;
            }

            BaitStack hook = GetActiveHook(player);
            if (hook == null)
            {
                Msg("Put a hook or a lure in your tackle slot: press H, or right-click one in your inventory.");
                return;
            }

            BaitDefinition lure = Tackle.LureOn(player);
            BaitStack bait = GetActiveBait(player);
            BaitDefinition trailer = null;
            // With a lure on, the bait slot is optional and serves only as a trailer, which counts
            // only if the lure accepts one and the bait is marked Trailer. Without a lure, bait is
            // required.
            if (lure != null)
            {
                // A lure that takes a trailer picks it up from the bait slot.
                if (bait != null && lure.AcceptsTrailer &&
                    ContentRegistry.BaitByItemName.TryGetValue(bait.Name, out BaitDefinition tl) && tl.Trailer)
                {
                    trailer = tl;
                }
            }
            else
            {
                if (bait == null)
                {
                    Msg("Put bait in your tackle slot: press B, or right-click some in your inventory.");
                    return;
                }
            }

            // A weight on the rig lengthens the cast.
            float castFactor = 1f + (RigWeight(player, lure)?.CastBonus ?? 0f);

            // A rod with CastDistance 20 and LineCapacity 40, casting a lure with a 0.2 weight
            // bonus, reaches min(20 × 1.5 × 1.2, 40) = 36 m. RigWeight returns null for lures that
            // can't take a weight, so those get no bonus.
            float maxDistance = Mathf.Min(rod.CastDistance * (lure != null ? LureCastFactor : 1f) *
                castFactor, rod.LineCapacity);

            // The charge maps linearly from MinCastDistance (or maxDistance, if that is shorter)
            // up to maxDistance. A half charge with a 36 m maximum gives 3 + 0.5 × 33 = 19.5 m.
            float distance = Mathf.Lerp(Mathf.Min(MinCastDistance, maxDistance), maxDistance,
                Mathf.Clamp01(chargeFraction));

            // The ice-hole check comes first and takes priority over open water. An ice rod
            // without a hole stops here; any other rod falls back to TryFindWater, which
            // overwrites dir, spot, lineDistance and depth.
            bool iceHole = IceFishing.HoleInFront(player, out Vector3 dir, out Vector3 spot,
                out float lineDistance, out float depth);
            if (rod.IceRod && !iceHole)
            {
                Msg("An ice rod fishes down a hole in the ice. Drill one with an Ice Auger.");
                return;
            }

            if (!iceHole && !TryFindWater(player, distance, out dir, out spot, out lineDistance, out depth))
            {
                Msg("There is no water deep enough to fish there.");
                return;
            }

            // Raised so that SelectFish and AnyTakers admit ice-only species for this draw. It is
            // lowered again on the no-fish return and after the session is built.
            IceContext = iceHole;

            // resolvedBait is the lure when one is on, otherwise the registry entry for the bait
            // item; it stays null if the bait's name isn't registered.
            BaitDefinition resolvedBait = lure;
            if (lure == null && bait != null)
            {
                ContentRegistry.BaitByItemName.TryGetValue(bait.Name, out resolvedBait);
            }

            // Ice-hole casts never count as ocean; the biome lookup falls back to None when there
            // is no world generator.
            bool ocean = !iceHole && IsOceanAt(spot, dir);
            Heightmap.Biome biome = WorldGenerator.instance != null
                ? WorldGenerator.instance.GetBiome(spot)
                : Heightmap.Biome.None;

            // A lure that summons a boss.
            BossInfo lureBoss = resolvedBait != null ? BossFish.ForLure(resolvedBait.Id) : null;

            // The dev menu's boss pick overrides the lure.
            if (DebugBoss != null)
            {
                // A debug pick that names something other than a boss leaves the lure's own boss,
                // if any, in place.
                BossInfo pick = BossFish.ForFish(DebugBoss);
                if (pick != null)
                {
                    lureBoss = pick;
                }
            }

            BossInfo boss = null;
            FishDefinition fish;
            // A boss cast always fishes the boss's species; whether the boss itself shows up
            // depends on SummonedBoss or the debug pick. If the boss's fish id isn't registered,
            // fish stays null and the cast fails below.
            if (lureBoss != null)
            {
                fish = ContentRegistry.Fish.TryGetValue(lureBoss.FishId, out FishDefinition f) ? f : null;
                boss = DebugBoss != null
                    ? lureBoss // the dev pick trusts you - wherever you are
                    : SummonedBoss(lureBoss, spot, ocean, depth, biome);
                DebugBoss = null;
            }
            else
            {
                fish = SelectFish(resolvedBait, ocean, depth, 1f, biome, trailer: trailer, allowNone: false);
                // Say outright when nothing here takes this bait.
                if (fish != null && resolvedBait != null &&
                    !AnyTakers(resolvedBait, trailer, ocean, depth, biome))
                {
                    Msg("Nothing in these waters goes for " + Loc.Text(BaitItemName(resolvedBait)) + ". Try another bait.");
                }
            }
            if (fish == null)
            {
                IceContext = false;
                Msg("Nothing seems to live in these waters.");
                return;
            }

            // A debug catch replaces the species and forces a quick bite, but never on a boss
            // cast. DebugCatch is cleared either way, and an unknown id is simply dropped.
            FishDefinition forcedFish = null;
            if (DebugCatch != null && lureBoss == null)
            {
                if (ContentRegistry.Fish.TryGetValue(DebugCatch, out FishDefinition forced))
                {
                    forcedFish = fish = forced;
                    DebugQuickBite = true;
                }
            }
            DebugCatch = null;

            bool shortcut = DebugQuickBite;
            DebugQuickBite = false;
            // A shortcut cast waits 0 s. Otherwise the rolled wait, halved for a lure, is the time
            // FishApproach gets, plus 0.55 s below.
            float nextBite = shortcut ? 0f : RollWait(resolvedBait, spot, trailer, ocean, depth, biome);
            if (lure != null && !shortcut)
            {
                nextBite *= LureWaitFactor;
            }

            // ForcedFish makes RollSuitorFish keep this species for every approaching fish. The
            // hook is built from the lure, or looked up by the hook item's display name, and stays
            // null when that name isn't registered.
            FishingSession session = new FishingSession
            {
                Fish = fish,
                Bait = resolvedBait,
                Rod = rod,
                RodItem = rodItem,
                Hook = lure != null ? LureHook(lure) : ContentRegistry.HookByItemName.TryGetValue(hook.Name, out HookDefinition boundHook) ? boundHook : null,
                Lure = lure,
                Trailer = trailer,
                ForcedFish = forcedFish,
                LastMoved = Time.time,
                Phase = FishingPhase.Waiting,
                LineDistance = lineDistance,
                StartDistance = lineDistance,
                CastDir = dir,
                WaterY = spot.y,
                Depth = depth,
                Ocean = ocean,
                Spot = spot,
                FloatPos = spot,
                Biome = biome,
                IceHole = iceHole,
            };

            IceContext = false;
            SetBiterFish(session, fish, RollWeight(fish), true);
            SetUpRig(player, session, lure, depth);

            // An ice line starts short and its length is also the bait's depth; IceLower grows
            // both as line is fed.
            if (iceHole)
            {
                session.LineDistance = session.StartDistance = IceStartLength;
                session.BaitDepth = IceStartLength;
            }

            // A weighted rig takes a while to sink to the bottom before anything bites.
            if (session.Weight != null && lureBoss == null && !shortcut)
            {
                // The sink time is BaitDepth / SinkSpeed, capped at 5 s and with the speed floored
                // at 0.1. A bait 4 m down on a weight that sinks at 2 m/s adds 2 s.
                nextBite += Mathf.Min(5f, session.BaitDepth / Mathf.Max(0.1f, session.Weight.SinkSpeed));
            }

            // Copied at the cast; Step keeps it in step with the dial while this session is the
            // hand session.
            session.Drag = _dragLevel;
            session.Bobber = BobberVisual.Create(spot, lure != null || session.Weight != null || iceHole);
            if (rod.IceRod)
            {
                // A thinner bobber for the hole.
                session.Bobber.WidthScale = BobberVisual.ShortRodLine;
            }
            if (iceHole)
            {
                session.Bobber.Via = new Vector3(spot.x, spot.y + 0.02f, spot.z);
            }
            // With no rod tip position available, the cast starts from a point 0.6 m ahead of and
            // 1.5 m above the player.
            Vector3 tip = RodMotion.TryGetTip(out Vector3 rodTip) ? rodTip
                : player.transform.position + player.transform.forward * 0.6f + Vector3.up * 1.5f;
            session.Bobber.BeginCastTravel(tip, spot);

            if (resolvedBait != null && ContentRegistry.BaitItems.TryGetValue(resolvedBait.Id, out GameObject baitPrefab))
            {
                session.BaitVisual = HookedFishVisual.Create(baitPrefab, ContentRegistry.BaitModelKey(resolvedBait.Id), 1f);
                if (session.BaitVisual != null)
                {
                    // StayUnder is 0.6 for a weighted rig, 0.3 for a lure and 0.05 for a float
                    // rig.
                    session.BaitVisual.StayUnder = session.Weight != null ? 0.6f :
                        lure != null ? 0.3f : 0.05f;
                    // A topwater plug rides on the water.
                    session.BaitVisual.OnSurface = session.Weight == null &&
                        lure != null && Lures.KindOf(lure) == LureKind.Topwater;
                    session.BaitVisual.SetOnHook();
                    // The glow is decided once at the cast, from the time of day then.
                    if (resolvedBait.NightGlow && EnvMan.instance != null && EnvMan.IsNight())
                    {
                        VanillaFx.AttachToLure(session.BaitVisual.gameObject, resolvedBait.Id);
                    }
                }
            }

            // Boss casts skip FishApproach and its starting message. When the boss answered,
            // UpdateOmen brings the strike 1.2 s + OmenStrikeAfter = 8.7 s after the cast.
            if (lureBoss != null)
            {
                session.Boss = boss;
                session.OmenStart = Time.time + 1.2f; // let the bobber settle first
                _session = session;
                return;
            }

            // The approaching fish are scheduled from nextBite plus 0.55 s; shortcut passes on the
            // quick-bite request.
            FishApproach.Spawn(session, spot, nextBite + 0.55f, shortcut);
            _session = session;

            // The hint depends on the setup: ice hole, lure, weighted rig (with its depth rounded
            // to whole meters) or a plain float.
            Msg(iceHole ? "Down the hole... hold left click to let line out; tap right click to jig, hold it to reel up."
                : lure != null ? "Cast... hold right click to work the lure back."
                : session.Weight != null ? string.Format("Cast... the {0} takes your bait down to the bottom ({1:0} m).",
                    Loc.Text(session.Weight.Name), session.Depth)
                : "Cast...");
        }

        // A lure carries its own hook.
        private static HookDefinition LureHook(BaitDefinition lure)
        {
            // A lure with no positive LureMaxKg gets a 100000 kg cap and never straightens, so
            // LureMaxKg 0 yields MaxKg 100000 with NeverStraightens true.
            return new HookDefinition
            {
                Id = lure.Id,
                Name = lure.Name,
                MinKg = lure.LureMinKg,
                MaxKg = lure.LureMaxKg > 0f ? lure.LureMaxKg : 100000f,
                NeverStraightens = lure.LureMaxKg <= 0f,
            };
        }

        // A boss lure is spent on the bite; other lures last until lost.
        internal static bool LureUsedOnBite(BaitDefinition lure)
        {
            // Park, LoseHook and ConsumeBait use this to tell boss lures, spent on the bite, from
            // lures kept until lost.
            return BossFish.ForLure(lure.Id) != null;
        }

        internal static float RollWait(BaitDefinition bait, Vector3 spot, BaitDefinition trailer,
            bool ocean, float depth, Heightmap.Biome biome)
        {
            // A plain bait counts for at least 0.5 attraction, so it can at most double the wait;
            // with no bait the attraction is 1. A bait of attraction 2 and summed bite factors of
            // 1.5 turn a 9 s roll into 9 / 2 / 1.5 = 3 s.
            float attraction = bait != null && bait.IsLure
                ? Lures.Attraction(bait, trailer) : Mathf.Max(0.5f, bait != null ? bait.Attraction : 1f);
            float biteFactor = 1f + FishingBuffs.Total(Player.m_localPlayer, "BiteSpeed", spot)
                + FishingBuffs.PlaceBite(Player.m_localPlayer, ocean, depth, biome, spot)
                + (bait != null && EnvMan.instance != null && EnvMan.IsNight() ? bait.NightBite : 0f);
            return Random.Range(BiteMinSeconds, BiteMaxSeconds) / attraction / biteFactor;
        }

        internal static Vector3? CurrentBobberPosition()
        {
            // Null when there is no hand session or no local player.
            FishingSession session = _session;
            Player player = Player.m_localPlayer;
            return session == null || player == null ? (Vector3?)null : LineEnd(player, session);
        }

        internal static FishDefinition RollSuitorFish(FishingSession s)
        {
            // A debug-menu session keeps its chosen fish.
            if (s.ForcedFish != null)
            {
                return s.ForcedFish;
            }

            // Unlike the cast, this draw passes the nearby species, the retrieve style and the
            // bait depth, scales legendary weight by the Legendary buff, and may return null. The
            // finally block puts IceContext back to false even if SelectFish throws.
            IceContext = s.IceHole;
            try
            {
                return SelectFish(s.Bait, s.Ocean, s.Depth,
                    1f + FishingBuffs.Total(Player.m_localPlayer, "Legendary", s.Spot),
                    s.Biome, s.Nearby.Keys, s.Trailer, s.Style,
                    allowNone: true, baitDepth: s.BaitDepth);
            }
            finally
            {
                IceContext = false;
            }
        }

        // One fish's odds against a bait, as a 0-1 weight.
        internal static float BaitInterest(FishDefinition fish, BaitDefinition bait,
            BaitDefinition trailer = null)
        {
            // With no bait at all, every species gets an even 0.5.
            if (bait == null)
            {
                return 0.5f;
            }

            return Mathf.Clamp(BaseInterest(fish, bait, trailer) +
                (BaseInterest(fish, bait, trailer) > 0f ? Mastery.InterestBonus(fish) : 0f), 0f, 0.95f);
        }

        private static float BaseInterest(FishDefinition fish, BaitDefinition bait,
            BaitDefinition trailer)
        {
            if (bait == null)
            {
                return 0.5f;
            }

            if (fish.ForbiddenBaits != null && fish.ForbiddenBaits.Contains(bait.Id))
            {
                return 0f;
            }

            // Lures clamp to 0.05-0.95, so a non-forbidden lure always keeps some interest.
            if (bait.IsLure)
            {
                return Mathf.Clamp(0.55f * Lures.Attraction(bait, trailer) +
                    Lures.InterestBonus(fish, bait, trailer), 0.05f, 0.95f);
            }

            // A bait of attraction 1 that the fish prefers and that targets the fish gives 0.55 +
            // 0.25 + 0.25 = 1.05, clamped to 0.95. A bait the fish won't take keeps 40%, and the
            // floor for any non-forbidden bait is 0.1.
            float interest = 0.55f * Mathf.Max(0.5f, bait.Attraction);
            if (fish.PreferredBaits != null && fish.PreferredBaits.Contains(bait.Id))
            {
                interest += 0.25f;
            }

            if (bait.TargetFish != null && bait.TargetFish.Contains(fish.Id))
            {
                interest += 0.25f;
            }

            if (!Lures.Takes(fish, bait, null))
            {
                interest *= 0.4f;
            }

            return Mathf.Clamp(interest, 0.1f, 0.95f);
        }

        private static void SetBiterFish(FishingSession s, FishDefinition fish, float weightKg,
            bool standIn = false)
        {
            s.Fish = fish;
            // Mastery: a known fish weakens after each catch.
            s.FishStaminaMax = fish.Stamina * Mastery.FightFactor(fish);
            s.FishStamina = s.FishStaminaMax;
            s.FishWeight = weightKg;
            // A stand-in isn't a rolled fish, so it never gets a rare variant.
            if (standIn)
            {
                s.Variant = 0;
                return;
            }

            // DebugVariant applies only to an eligible fish and is cleared only once it has been
            // applied.
            s.Variant = DebugVariant != 0 && RareFish.Eligible(fish)
                ? DebugVariant
                : RareFish.Roll(fish);
            if (DebugVariant != 0 && RareFish.Eligible(fish))
            {
                DebugVariant = 0;
            }
        }

        // Whether any fish in these waters would take this bait - used only to
        // explain an empty cast.
        private static bool AnyTakers(BaitDefinition bait, BaitDefinition trailer,
            bool ocean, float depth, Heightmap.Biome biome)
        {
            // Uses the same boss, water, depth and biome filters as SelectFish's first pool,
            // without its biome-free fallback, and asks only whether Lures.Takes accepts the bait
            // and trailer.
            bool deepOcean = ocean && depth >= DeepOceanDepth;
            return ContentRegistry.Fish.Values.Any(f => !BossFish.IsBoss(f.Id) && Matches(f, ocean, deepOcean, depth) &&
                InBiome(f, ocean, biome) && Lures.Takes(f, bait, trailer));
        }

        private static string BaitItemName(BaitDefinition bait)
        {
            if (ContentRegistry.BaitItems.TryGetValue(bait.Id, out GameObject prefab))
            {
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if ((object)drop != null)
                {
                    return drop.m_itemData.m_shared.m_name;
                }
            }

            return bait.Name;
        }

        // What a fish of this species weighs on this catch: rolled between its
        // bounds, skewed light.
        internal static float RollWeight(FishDefinition fish, float heavier = 0f)
        {
            // The exponent is 2/(1 + h), where h is heavier plus the mastery bonus, floored at 0.
            // With h = 0 a uniform roll is squared, putting the median at 25% of the span: a 1-9
            // kg fish rolling 0.5 weighs 1 + 8 × 0.25 = 3 kg. h = 1 makes the roll linear, and
            // larger h skews it heavy.
            return Mathf.Lerp(fish.MinWeightKg, fish.MaxWeightKg,
                Mathf.Pow(Random.value, 2f / (1f + Mathf.Max(0f, heavier + Mastery.HeavierBonus(fish)))));
        }

        private static bool Matches(FishDefinition f, bool ocean, bool deepOcean, float depth)
        {
            // Ice-only species count only while IceContext is raised.
            if (f.IceOnly && !IceContext)
            {
                return false;
            }

            if (depth < f.MinDepth || depth > f.MaxDepth)
            {
                return false;
            }

            switch (f.Water)
            {
                case WaterType.Any:
                    return true;
                case WaterType.Ocean:
                    return ocean;
                case WaterType.DeepOcean:
                    return deepOcean;
                default:
                    return !ocean; // WaterType.Freshwater
            }
        }

        // A species with no listed biomes can turn up anywhere; one with a list
        // only where one of its biomes covers this spot.
        private static bool InBiome(FishDefinition f, bool ocean, Heightmap.Biome biome)
        {
            // An unknown biome (None) lets every species through. Biome names are parsed
            // case-insensitively and matched by bit overlap, so a spot carrying several biome
            // flags matches any of them; names that don't parse are skipped.
            if (f.Biomes == null || f.Biomes.Count == 0 || biome == Heightmap.Biome.None)
            {
                return true;
            }

            foreach (string name in f.Biomes)
            {
                if (System.Enum.TryParse(name, true, out Heightmap.Biome bit) && (bit & biome) != Heightmap.Biome.None)
                {
                    return true;
                }
            }

            return false;
        }

        internal static Dictionary<string, Vector3> ScanNearbyFish(Vector3 spot)
        {
            // Live Fish objects within NearbyScanRadius are matched by prefab name with the
            // "(Clone)" suffix removed, and each species keeps the first position found. Destroyed
            // entries in the instance list are skipped.
            Dictionary<string, Vector3> found = new Dictionary<string, Vector3>();
            foreach (IMonoUpdater updater in Fish.Instances)
            {
                if (!(updater is Fish fish) || fish == null)
                {
                    continue;
                }

                if (Vector3.Distance(fish.transform.position, spot) > NearbyScanRadius)
                {
                    continue;
                }

                if (ContentRegistry.FishIdByPrefab.TryGetValue(
                        fish.gameObject.name.Replace("(Clone)", "").Trim(), out string id) &&
                    !found.ContainsKey(id))
                {
                    found[id] = fish.transform.position;
                }
            }

            return found;
        }

        private static FishDefinition SelectFish(BaitDefinition bait, bool ocean, float depth,
            float legendaryBoost = 1f, Heightmap.Biome biome = Heightmap.Biome.None,
            IEnumerable<string> nearby = null, BaitDefinition trailer = null,
            RetrieveStyle style = RetrieveStyle.None, bool allowNone = true, float baitDepth = -1f)
        {
            // Filters the pool by water, depth and biome, and drops the biome filter if that
            // leaves it empty; weights each species; then picks by roulette. It returns null on an
            // empty pool, on zero total weight when null is allowed, or when nothing takes the
            // bait and the stray roll fails.
            bool deepOcean = ocean && depth >= DeepOceanDepth;
            List<FishDefinition> pool = ContentRegistry.Fish.Values
                .Where(f => !BossFish.IsBoss(f.Id) && Matches(f, ocean, deepOcean, depth) && InBiome(f, ocean, biome)).ToList();

            if (pool.Count == 0)
            {
                pool = ContentRegistry.Fish.Values.Where(f => !BossFish.IsBoss(f.Id) && Matches(f, ocean, deepOcean, depth)).ToList();
            }

            HashSet<string> nearList = nearby != null ? new HashSet<string>(nearby) : null;
            if (pool.Count == 0)
            {
                return null;
            }

            float total = 0f, takenWeight = 0f;
            float[] weights = new float[pool.Count];
            for (int i = 0; i < pool.Count; i++)
            {
                FishDefinition f = pool[i];
                // Weight starts from the species' bite weight, never negative, times its mastery
                // factor; each step below multiplies it.
                float weight = Mathf.Max(0f, f.BiteWeight) * Mastery.BiteFactor(f);
                // A real fish of this species is already in the water nearby.
                if (nearList != null && nearList.Contains(f.Id))
                {
                    weight *= NearbySpeciesBoost;
                }

                if (f.Legendary)
                {
                    weight *= legendaryBoost;
                }

                // How well the bait's depth suits the fish.
                weight *= DepthFactor(f, baitDepth, depth);

                // Night and day feeders.
                if (EnvMan.instance != null)
                {
                    // A night feeder weighs 2.5 at night and 0.4 by day; a day feeder 2 by day and
                    // 0.4 at night. Species with any other ActiveTime are left as they are.
                    bool night = EnvMan.IsNight();
                    if (string.Equals(f.ActiveTime, "Night", System.StringComparison.OrdinalIgnoreCase))
                    {
                        weight *= night ? 2.5f : 0.4f;
                    }
                    else if (string.Equals(f.ActiveTime, "Day", System.StringComparison.OrdinalIgnoreCase))
                    {
                        weight *= night ? 0.4f : 2f;
                    }
                }

                if (f.LovesRain && EnvMan.instance != null)
                {
                    weight *= EnvMan.IsWet() ? 2.5f : 0.6f;
                }

                if (bait != null)
                {
                    // A forbidden bait zeroes the weight. A lure uses its own weight and
                    // retrieve-style factors. For a plain bait, target and preference stack to 3 ×
                    // 2 = 6×, while a bait with neither falls to OffTargetWeight.
                    if (f.ForbiddenBaits != null && f.ForbiddenBaits.Contains(bait.Id))
                    {
                        weight = 0f;
                    }
                    else if (bait.IsLure)
                    {
                        weight *= Lures.WeightFactor(f, bait, trailer) *
                            Retrieves.Factor(f, bait, style);
                    }
                    else
                    {
                        // A fish the bait doesn't name still has a small chance on it.
                        bool target = bait.TargetFish != null && bait.TargetFish.Contains(f.Id);
                        bool preferred = f.PreferredBaits != null && f.PreferredBaits.Contains(bait.Id);
                        if (target)
                        {
                            weight *= 3f;
                        }

                        if (preferred)
                        {
                            weight *= 2f;
                        }

                        if (!target && !preferred)
                        {
                            weight *= OffTargetWeight;
                        }
                    }
                }

                weights[i] = weight;
                total += weight;
                // takenWeight sums only the species that Lures.Takes accepts and feeds only the
                // stray rule below; every species still enters the draw with its full weight.
                if (Lures.Takes(f, bait, trailer))
                {
                    takenWeight += weight;
                }
            }

            // Every weight is zero: return null when allowed, otherwise any pool member at random.
            if (total <= 0f)
            {
                return allowNone ? null : pool[Random.Range(0, pool.Count)];
            }

            // If nothing here would actually take the bait, the cast usually
            // goes out for nothing - but now and then a stray still comes up.
            if (bait != null && takenWeight <= 0f && allowNone &&
                Random.value > StrayChance)
            {
                return null;
            }

            // Roulette pick: weights 1 and 3 with a roll of 0.5 give pick 2. Subtracting 1 leaves
            // 1, subtracting 3 reaches -2, so the second fish wins. The final return covers
            // rounding that leaves pick just above zero.
            float pick = Random.value * total;
            for (int i = 0; i < pool.Count; i++)
            {
                pick -= weights[i];
                if (pick <= 0f)
                {
                    return pool[i];
                }
            }

            return pool[pool.Count - 1];
        }

        private static void Catch(Player player, FishingSession s)
        {
            // Land runs before EndSession destroys the fish model, and the position is read from
            // the line before that teardown.
            string verb = Land(player, s, FishPos(player, s), "Caught");
            RodMotion.Trigger(RodEvent.CatchLift);
            FishingFx.Landing(FishPos(player, s), true);
            Msg(verb);
            EndSession();
        }

        // Everything that happens when a fish is landed - the item, trophy
        // materials, drops, skill, catch log, rewards and ranks - returned as
        // one message to show.
        internal static string Land(Player player, FishingSession s, Vector3 at,
            string verb)
        {
            // fraction is the weight's position in the species' span, or 0 when the span is under
            // a gram; it drives both the trophy check and the size class.
            string message = verb + " " + s.Fish.Name + "!  (" + Units.Kg(s.FishWeight) + ")";
            float span = s.Fish.MaxWeightKg - s.Fish.MinWeightKg;
            float fraction = span > 0.001f ? (s.FishWeight - s.Fish.MinWeightKg) / span : 0f;
            bool isTrophy = fraction >= TrophyThreshold && string.IsNullOrWhiteSpace(s.Fish.CatchBait);
            if (isTrophy)
            {
                message += "\nA trophy catch!";
            }

            if (!string.IsNullOrWhiteSpace(s.Fish.CatchBait))
            {
                ItemDrop baitDrop = ContentRegistry.BaitItems.TryGetValue(s.Fish.CatchBait,
                    out GameObject baitPrefab) ? baitPrefab.GetComponent<ItemDrop>() : null;
                if (baitDrop != null)
                {
                    int amount = Mathf.Max(1, s.Fish.CatchAmount);
                    Vector3 baitAt = Drops.CatchPos(player, 0.4f);
                    Drops.Give(player, baitDrop, amount, baitAt);
                    message += string.Format("\n+{0} {1}", amount, Loc.Text(baitDrop.m_itemData.m_shared.m_name));
                }
            }
            else if (ContentRegistry.DropFor(s.Fish) is ItemDrop prefabDrop)
            {
                // A new custom-data dictionary is built from any existing entries before writing,
                // so the keys below land on this item's own map.
                ItemDrop.ItemData item = prefabDrop.m_itemData.Clone();
                item.m_stack = 1;
                item.m_customData = new Dictionary<string, string>(
                    item.m_customData ?? new Dictionary<string, string>());
                // Invariant culture keeps the stored weight in the form "12.34" whatever the
                // player's locale.
                item.m_customData["vdw_weight_kg"] = s.FishWeight.ToString("0.00",
                    System.Globalization.CultureInfo.InvariantCulture);
                // Who caught it and under what sky.
                item.m_customData["vdw_caught_by"] = player.GetPlayerName();
                if (EnvMan.instance != null)
                {
                    item.m_customData["vdw_caught_rain"] = EnvMan.IsWet() ? "1" : "0";
                    item.m_customData["vdw_caught_night"] = EnvMan.IsNight() ? "1" : "0";
                }

                // The size class comes from the weight fraction, and the top class also earns a
                // trophy fin below.
                item.m_quality = FishSize.ClassFor(fraction);
                item.m_variant = s.Variant;
                Vector3 catchAt = Drops.CatchPos(player, 0.4f);
                bool inventory = Drops.Give(player, prefabDrop, item, 1, catchAt);

                // The message follows Drops' result: in the bag, or landed at the feet, with
                // wording depending on whether delivery goes to the bag.
                message += inventory
                    ? Drops.IntoBag ? "\nInto your bag." : "\nLanded!"
                    : Drops.IntoBag
                        ? "\nYour bag is full - it's at your feet."
                        : "\nLanded! Pick it up.";

                if (item.m_quality >= FishSize.MaxClass)
                {
                    message += FishMaterials.GiveTrophyFin(player, Drops.CatchPos(player, 0.4f));
                }

                if (s.Fish.Legendary)
                {
                    message += BossFish.OnLanded(player, s.Fish, catchAt);
                }

                // A vanilla species also gives its own extra drops: item prefabs through Drops,
                // and any other object instantiated just above the catch point.
                if (s.Fish.IsVanilla && ContentRegistry.FishItems.TryGetValue(s.Fish.Id, out GameObject fishPrefab) &&
                    fishPrefab.GetComponent<Fish>() is Fish vanillaFish && vanillaFish.m_extraDrops != null)
                {
                    foreach (GameObject extra in vanillaFish.m_extraDrops.GetDropList())
                    {
                        ItemDrop extraDrop = extra != null ? extra.GetComponent<ItemDrop>() : null;
                        if (extraDrop != null)
                        {
                            Drops.Give(player, extraDrop, 1, catchAt + Vector3.up * 0.3f);
                        }
                        else if (extra != null)
                        {
                            UnityEngine.Object.Instantiate(extra, catchAt + Vector3.up * 0.3f, Quaternion.identity);
                        }
                    }
                }

                // Achievements are counted only when a fish item was actually dropped.
                CountForAchievements(s, item.m_quality);
            }
            else
            {
                Plugin.Log.LogWarning("No item prefab registered for fish '" + s.Fish.Id +
                    "'; nothing was dropped.");
            }

            // A catch now and then turns up something extra.
            GameObject find = FishingBuffs.RollFind(s) ?? Rewards.RollFind(s);
            // The buff-driven find is tried first, and Rewards only when it yields nothing.
            ItemDrop findDrop = find != null ? find.GetComponent<ItemDrop>() : null;
            if (findDrop != null)
            {
                Vector3 findAt = Drops.CatchPos(player, 0.6f);
                Drops.Give(player, findDrop, 1, findAt);
                message += "\nSomething glints inside it... " +
                    Loc.Text(findDrop.m_itemData.m_shared.m_name) + "!";
            }

            // Skill gain per catch is 1 plus the fish's fight strength, which is never negative
            // here.
            player.RaiseSkill(Skills.SkillType.Fishing, 1f + Mathf.Max(0f, s.Fish.FightStrength));

            // Rank points and the mastery count are read before CatchLog.Record, so AnglerRanks
            // and Mastery can compare before and after.
            int points = AnglerRanks.Points(player);
            int timesCaught = Mastery.Count(player, s.Fish.Id);
            CatchLog.Record(player, s.Fish.Id, s.FishWeight,
                out bool firstEver, out bool newBestForType);
            if (firstEver)
            {
                message += "\nNew species logged!";
                foreach (string reward in CatchLog.ClaimRewards(player))
                {
                    message += "\n" + reward;
                }
            }

            bool newInBiome = Rewards.RecordCaughtIn(player, s.Fish.Id, s.Biome, s.Ocean,
                s.Ocean && s.Depth >= DeepOceanDepth);
            if (firstEver || newInBiome)
            {
                message += Rewards.ClaimBiomeSets(player);
            }

            // A personal best earns 5 bonus points, but not on a species' first catch.
            if (!firstEver && newBestForType)
            {
                Rewards.AddBonusPoints(player, 5);
                message += string.Format("\nNew personal best! (+{0} rank points)", 5);
            }

            message += Mastery.OnCatch(s.Fish, timesCaught, Mastery.Count(player, s.Fish.Id));

            message += AnglerRanks.OnCatch(player, s.FishWeight, isTrophy, points);
            // Legendary and rare-variant headers are prepended in turn, so a rare legendary reads
            // the variant line first and then LEGENDARY.
            if (s.Fish.Legendary)
            {
                message = "LEGENDARY!\n" + message;
            }

            if (s.Variant != 0)
            {
                // A rare variant - its own catch-log line, points and a splash.
                bool firstVariant = RareFish.Record(player, s.Fish.Id, s.Variant);
                // Variant 1 earns 10 rank points; any other non-zero variant earns 5.
                int rareBonus = s.Variant == 1 ? 10 : 5;
                Rewards.AddBonusPoints(player, rareBonus);
                message = "A " + RareFish.Name(s.Variant).ToLowerInvariant() + " " + s.Fish.Name + "!" +
                    (firstVariant ? " (new in your catch log)" : "") +
                    string.Format(" +{0} rank points\n", rareBonus) + message;
                FishingFx.FishSplash(at, 1.4f, true);
            }

            CatchNews.Send(player, s.Fish, s.FishWeight, s.Variant);
            // After a boss catch the lure costs are refreshed, and the next step is appended when
            // one is returned.
            if (BossFish.IsBoss(s.Fish.Id))
            {
                // Name what stands between you and the next step.
                Endgame.RefreshLureCosts(player);
                string next = Endgame.NextStep(player);
                if (next.Length > 0)
                {
                    message += "\n" + next;
                }
            }

            return message;
        }

        // Counts a caught fish for the game's own achievements: per species,
        // total catches, and by size class.
        private static void CountForAchievements(FishingSession s, int quality)
        {
            // quality is an offset from PlayerStatType.Fish0, so only size classes 0-6 count by
            // size. The species stat uses the vanilla Fish component's name when the prefab has
            // one, otherwise the definition's name. Any exception is logged so the catch itself
            // still finishes.
            Game game = Game.instance;
            if (game == null)
            {
                return;
            }

            try
            {
                string speciesStat = ContentRegistry.FishItems.TryGetValue(s.Fish.Id, out GameObject prefab) &&
                    prefab.GetComponent<Fish>() is Fish native ? native.m_name : null;
                game.GetPlayerProfile()?.IncrementStatPickable(
                    string.IsNullOrEmpty(speciesStat) ? s.Fish.Name : speciesStat, 1f, false);
                game.IncrementPlayerStat(PlayerStatType.Fish, 1f, false);
                if (quality <= 6)
                {
                    game.IncrementPlayerStat(PlayerStatType.Fish0 + quality, 1f, false);
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Couldn't count the catch for achievements: " + ex.Message);
            }
        }

        private static void Finish(Player player, string reason)
        {
            Msg(reason);
            EndSession();
        }

        private static void EndSession()
        {
            // _session is cleared before teardown, so anything that runs during it sees no
            // session. With no session, only the reeling flag is reset.
            FishingSession finished = _session;
            _session = null;
            _reelingNow = false;
            if (finished == null)
            {
                return;
            }

            // Leftover prepaid tackle goes to PrepaidEnded during a parked tick (Quiet), otherwise
            // back to a living local player.
            if (finished.Prepaid)
            {
                if (Quiet)
                {
                    PrepaidEnded?.Invoke(finished);
                }
                else
                {
                    // Hand back whatever prepaid tackle wasn't used up.
                    Player localPlayer = Player.m_localPlayer;
                    if ((object)localPlayer != null && !localPlayer.IsDead())
                    {
                        GiveBack(localPlayer, PrepaidLeft(finished));
                    }
                }
            }

            // Arms _waitAttackRelease so the press that is still down can't start the next cast.
            if (ZInput.GetButton("Attack"))
            {
                _waitAttackRelease = true;
            }

            if (finished.Bobber != null)
            {
                Object.Destroy(finished.Bobber.gameObject);
            }

            if (finished.HookedFish != null)
            {
                Object.Destroy(finished.HookedFish.gameObject);
            }

            if (finished.BaitVisual != null)
            {
                Object.Destroy(finished.BaitVisual.gameObject);
            }

            if (finished.Swirl != null)
            {
                Object.Destroy(finished.Swirl);
            }

            FishApproach.DestroyAll(finished);
        }

        private static bool _logHoldsInput;

        private static void Msg(string text)
        {
            // During a parked tick, text goes to ParkedLines instead of the centre HUD; otherwise
            // it is localised through Loc.Text first.
            if (Quiet)
            {
                ParkedLines.Said(text); // a parked line speaks through its holder
                return;
            }
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, Loc.Text(text), 0, null, false, true);
        }

        private static float Skill(Player player)
        {
            // The Fishing skill factor clamped to 0-1; the hook window, hook chance, reeling
            // stamina and reel speed formulas all scale with it.
            return Mathf.Clamp01(player.GetSkillFactor(Skills.SkillType.Fishing));
        }

        internal static bool RodEquippedNow => _rodEquipped && VdwConfig.Enabled.Value && Player.m_localPlayer != null;

        internal static FishingSession Session => _session;

        internal static BaitStack ActiveBait(Player player) => GetActiveBait(player);

        public static void Shutdown()
        {
            if (_session != null)
            {
                // Clearing Prepaid makes EndSession skip both the give-back and PrepaidEnded for
                // the hand session.
                _session.Prepaid = false;
            }

            EndSession();
            ParkedLines.Shutdown();
            IceDrill.Shutdown();
            AnimationOverride.Reset();
            KeyHintOverride.Reset();
        }

        // Catchall for a fault anywhere in the per-frame fishing code. Logged at
        // most every few seconds, so one bad frame doesn't bury the log.
        private static float _lastErrorTime = -100f;
        internal static void ReportError(System.Exception ex)
        {
            // Errors within 5 s of the last logged one are dropped, and only the first of a burst
            // is written.
            if (Time.time - _lastErrorTime < 5f)
            {
                return;
            }

            _lastErrorTime = Time.time;
            Plugin.Log.LogError("Fishing update error: " + ex);
        }

        public static void LateUpdateVisuals()
        {
            // With no player but the mod enabled, the menu rods are posed. With no player, or the
            // mod off, every pose and hint override is reset and nothing else runs.
            Player player = Player.m_localPlayer;
            if (player == null && VdwConfig.Enabled.Value)
            {
                RodMotion.PoseMenuRods(); // the settings menu, before any world
            }
            if (player == null || !VdwConfig.Enabled.Value)
            {
                RodMotion.Reset();
                AnimationOverride.Reset();
                KeyHintOverride.Reset();
                return;
            }

            bool posing = _rodEquipped && !player.IsDead();
            RodMotion.Apply(player, _session, posing, _reelingNow);
            RodMotion.ApplyOthers(player);
            RemoteAnglers.Update(player);
            BossWeather.Share(player);
            // The reel effect gets tension as a fraction of the rod's break tension, so 40 of 80
            // gives 0.5; the Max(1, …) guards against a zero break tension.
            FishingFx.UpdateReel(player, posing && _reelingNow,
                _session != null ? _session.Tension / Mathf.Max(1f, _session.Rod.BreakTension) : 0f,
                posing && _session != null ? _session.DragSlip : 0f);
            AnimationOverride.SetActive(player, posing);
            KeyHintOverride.SetActive(posing);
            _session?.Bobber?.Refresh(player);
            ParkedLines.LateUpdate(player);
        }

        public static void UpdateLocalPlayer(Player player)
        {
            if (!VdwConfig.Enabled.Value)
            {
                return;
            }

            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            // Parked lines are updated before the hand session each frame, and the rod flag is
            // refreshed before the hotkeys read it.
            ParkedLines.Update(player);
            _rodEquipped = ContentRegistry.IsRod(player.GetCurrentWeapon());

            if (VdwConfig.LogKey.Value.IsDown() && !InputBlocked())
            {
                _logOpen = !_logOpen;
            }

            if (VdwConfig.MoveHudKey.Value.IsDown() && !InputBlocked())
            {
                FishingHud.MoveMode = !FishingHud.MoveMode;
            }

            if (VdwConfig.RodKey.Value.IsDown() && !InputBlocked() && !player.IsDead())
            {
                Tackle.ToggleRod(player);
                // Refreshed right after the toggle so the checks below see the new weapon on this
                // frame.
                _rodEquipped = ContentRegistry.IsRod(player.GetCurrentWeapon());
            }

            UpdateLogCursor(player);

            // Putting the rod away, dying or swimming ends any hand session and cancels a charge
            // or a pending cast.
            if (!_rodEquipped || player.IsDead() || player.IsSwimming())
            {
                if (_session != null)
                {
                    Finish(player, "You put the rod away.");
                }
                CancelCharge();
                return;
            }

            // The hotkeys stand down while a text field, the console or a menu has focus.
            bool inputBlocked = InputBlocked();

            if (!inputBlocked)
            {
                UpdateSideButtons();
            }

            if (!inputBlocked)
            {
                if (VdwConfig.CycleBaitKey.Value.IsDown())
                {
                    Tackle.CycleSlot(player, 1);
                }
            }

            if (!inputBlocked)
            {
                if (VdwConfig.CycleHookKey.Value.IsDown())
                {
                    Tackle.CycleSlot(player, 2);
                }
            }

            // Runs with or without a session. When it starts a cast through TryCast or IceDrop,
            // Tick runs the new session on the same frame.
            UpdateCastCharge(player, inputBlocked);

            if (_session == null)
            {
                return;
            }

            Tick(player, _session, inputBlocked);
        }

        public static void ProcessScrollEvent()
        {
            if (!VdwConfig.Enabled.Value || !_rodEquipped || FishingHud.MoveMode)
            {
                return;
            }

            Event current = Event.current;
            if (current == null || current.type != EventType.ScrollWheel)
            {
                return;
            }

            if (InputBlocked())
            {
                return;
            }

            // Wheel up has a negative delta.y, so dir is positive for up. The event is consumed
            // even when the step is skipped, and Alt selects the AltMouseWheel binding.
            float dir = -current.delta.y;
            if (Mathf.Abs(dir) > 0.0001f)
            {
                Step(current.alt ? StepControl.AltMouseWheel : StepControl.MouseWheel, Mathf.Sign(dir));
            }

            current.Use();
        }

        private static void UpdateSideButtons()
        {
            if (VdwConfig.DragControl.Value != StepControl.MouseSideButtons && VdwConfig.ReelSpeedControl.Value != StepControl.MouseSideButtons)
            {
                return;
            }

            // Mouse4 steps up and Mouse3 steps down, for whichever setting is bound to the side
            // buttons.
            if (BepInEx.UnityInput.Current.GetKeyDown(KeyCode.Mouse4))
            {
                Step(StepControl.MouseSideButtons, 1f);
            }

            if (BepInEx.UnityInput.Current.GetKeyDown(KeyCode.Mouse3))
            {
                Step(StepControl.MouseSideButtons, -1f);
            }
        }

        private static void Step(StepControl control, float dir)
        {
            // Drag wins if both settings share a control. It moves 8% per step, clamped to 0-1,
            // and is copied to the hand session.
            if (VdwConfig.DragControl.Value == control)
            {
                _dragLevel = Mathf.Clamp01(_dragLevel + dir * DragStep);
                if (_session != null)
                {
                    _session.Drag = _dragLevel;
                }
                Msg(string.Format("Drag: {0:0}%", _dragLevel * 100f));
            }
            else if (VdwConfig.ReelSpeedControl.Value == control)
            {
                // Rounding to tenths keeps repeated steps exact, so 0.6 + 0.1 gives 0.7; the
                // result is clamped to 0.1-1.
                _reelSpeed = Mathf.Clamp(
                    Mathf.Round((_reelSpeed + dir * ReelSpeedStep) * 10f) / 10f, 0.1f, 1f);
                Msg(string.Format("Reel speed: {0:0}%", _reelSpeed * 100f));
            }
        }

        internal static string ControlLabel(StepControl control) => control switch
        {
            StepControl.AltMouseWheel => "Alt+Wheel",
            StepControl.MouseSideButtons => "Mouse 4/5",
            _ => "Wheel",
        };

        private static void CancelCharge()
        {
            // Also drops a cast that was released but hasn't gone out yet.
            _charging = false;
            _pendingCastActive = false;
            RodMotion.SetCharge(false, 0f);
        }

        private static bool _pendingCastActive;
        private static float _pendingCastTime;
        private static float _pendingCastFraction;

        private static void UpdateCastCharge(Player player, bool blocked)
        {
            // Only with no session and unblocked input can Attack start or finish a charge. A
            // pending cast fires at its due time whatever the block state.
            if (_session == null)
            {
                _lowering = false;
            }

            if (_session == null && !blocked)
            {
                bool held = ZInput.GetButton("Attack");
                bool released = ZInput.GetButtonUp("Attack");
                // While waiting for release, a held Attack does nothing; the first frame it's up
                // clears the wait and ignores that frame's release.
                if (_waitAttackRelease)
                {
                    if (held)
                    {
                        return;
                    }
                    _waitAttackRelease = false;
                    released = false;
                }

                // With an ice rod over a hole, pressing Attack drops the line straight away
                // instead of charging.
                if (ZInput.GetButtonDown("Attack") &&
                    !_charging &&
                    !_pendingCastActive &&
                    IceDrop(player))
                {
                    return;
                }

                // An ice rod with no hole in front of it can't cast.
                if (ZInput.GetButtonDown("Attack") &&
                    !_charging &&
                    !_pendingCastActive &&
                    (ContentRegistry.GetRod(player.GetCurrentWeapon())?.IceRod ?? false))
                {
                    Msg("An ice rod fishes down a hole in the ice. Drill one with an Ice Auger.");
                    _waitAttackRelease = true;
                    return;
                }

                // A charge starts on any frame Attack is held with no charge and no pending cast,
                // not only on the frame it goes down.
                if (held && !_charging && !_pendingCastActive)
                {
                    _charging = true;
                    _chargeStart = Time.time;
                }

                if (_charging)
                {
                    // The fraction is the hold time over 1.2 s, so releasing after 0.6 s gives 0.5
                    // and holding 1.2 s or longer gives 1.
                    float fraction = Mathf.Clamp01((Time.time - _chargeStart) / MaxChargeSeconds);
                    RodMotion.SetCharge(true, fraction);

                    if (released)
                    {
                        _charging = false;
                        RodMotion.SetCharge(false, 0f);
                        RodMotion.Trigger(RodEvent.Cast);
                        FishingFx.Cast(player);

                        // The cast itself goes out a moment after the release.
                        _pendingCastFraction = fraction;
                        // The rod animation and effects run now; TryCast runs CastReleaseDelay
                        // later, with the fraction stored here.
                        _pendingCastActive = true;
                        _pendingCastTime = Time.time + CastReleaseDelay;
                    }
                }
            }
            else if (_charging)
            {
                CancelCharge();
            }

            if (_pendingCastActive && Time.time >= _pendingCastTime)
            {
                _pendingCastActive = false;
                TryCast(player, _pendingCastFraction);
            }
        }

        // Drop a line down the ice hole in front, and start lowering it at once.
        private static bool IceDrop(Player player)
        {
            // Returns false when this isn't an ice rod over a hole, so the caller goes on to
            // normal casting or the refusal.
            RodDefinition rod = ContentRegistry.GetRod(player.GetCurrentWeapon());
            if (rod == null || !rod.IceRod ||
                !IceFishing.HoleInFront(player, out _, out _, out _, out _))
            {
                return false;
            }

            TryCast(player, 0f);
            if (_session != null && _session.IceHole)
            {
                _lowering = true;
                // Starting the timer a second back makes IceLower skip the tap test, so the line
                // feeds down straight away while Attack stays held.
                _lowerStart = Time.time - 1f; // a drop, not a tap
            }

            return true;
        }

        // Esc, death or a game menu closes the log panel and the HUD move mode,
        // and the input block follows whether either is open.
        private static void UpdateLogCursor(Player player)
        {
            // Escape, death, the game menu or the inventory closes both the log and the HUD move
            // mode.
            bool shouldClose = Input.GetKeyDown(KeyCode.Escape) || player.IsDead() || Menu.IsVisible() || InventoryGui.IsVisible();
            if (_logOpen && shouldClose)
            {
                _logOpen = false;
            }

            if (FishingHud.MoveMode && shouldClose)
            {
                FishingHud.MoveMode = false;
            }

            // GUIManager.BlockInput is called only when the combined open state changes, not every
            // frame.
            bool hold = _logOpen || FishingHud.MoveMode;
            if (hold == _logHoldsInput)
            {
                return;
            }

            _logHoldsInput = hold;
            Jotunn.Managers.GUIManager.BlockInput(hold);
        }

        internal static void CloseLog()
        {
            _logOpen = false;
        }

        // Chat being typed, the console, a game menu or a text prompt freezes
        // the fishing keys.
        private static bool InputBlocked()
        {
            // Chat focus, the console, the game menu, the inventory or a text prompt all count as
            // blocked.
            if ((Chat.instance != null && Chat.instance.HasFocus()) ||
                Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible())
            {
                return true;
            }

            return TextInput.IsVisible();
        }

        // The stack in a tackle slot, if it is of that slot's kind.
        private static BaitStack FromSlot(Player player, int slot)
        {
            // Slot 1 holds bait, 2 a hook or lure, 3 a weight and 4 a leader, matching the UseOne
            // calls in this file. An item of another slot's kind sitting in the slot counts as
            // empty.
            ItemDrop.ItemData item = Tackle.ItemIn(player, slot);
            return item != null && Tackle.SlotFor(item) == slot
                ? new BaitStack { Name = item.m_shared.m_name, Count = item.m_stack, First = item }
                : null;
        }

        private static BaitStack GetActiveBait(Player player) => FromSlot(player, 1);

        internal static BaitStack GetActiveHook(Player player) => FromSlot(player, 2);

        // A fish this much over a hook's limit won't take it at all.
        internal static bool HookFarTooSmall(HookDefinition hook, float weightKg) =>
            hook != null && weightKg > hook.MaxKg * HookRefuseFactor;

        /// <summary>
        /// With HookFarTooSmall above, a 4 kg hook refuses fish over 10 kg. A fish lighter than
        /// MinKg is too small for the hook, and a null hook passes both checks.
        /// </summary>
        private static bool HookTooBig(HookDefinition hook, float weightKg) =>
            hook != null && weightKg < hook.MinKg;

        /// <summary>
        /// Zero up to the hook's MaxKg, then the fractional excess: an 8 kg fish on a 5 kg hook
        /// gives 8/5 − 1 = 0.6.
        /// </summary>
        private static float HookOverload(HookDefinition hook, float weightKg)
        {
            if (hook == null || hook.MaxKg <= 0f)
            {
                return 0f;
            }

            return Mathf.Max(0f, (weightKg / hook.MaxKg) - 1f);
        }

        private static void LoseHook(Player player, FishingSession s)
        {
            // A prepaid line records losses as flags for PrepaidLeft instead of spending items,
            // since the tackle was taken at parking.
            if (s.Prepaid)
            {
                // Recorded, not spent - the tackle was paid up front.
                s.RigLost = true;
                // HookLost is true unless the hook has a positive KeepChance and the roll lands
                // under it.
                s.HookLost = s.Hook == null || !(s.Hook.KeepChance > 0f) || !(Random.value < s.Hook.KeepChance);

                if (s.Trailer != null)
                {
                    s.TrailerUsed = true;
                }
                return;
            }

            // The weight and leader go first. Then, for a lure, the lure itself (unless it is a
            // boss lure, spent on the bite) and any trailer, each only if the slot still holds the
            // same item.
            LoseRig(player, s);

            if (s.Lure != null)
            {
                // A boss lure isn't lost with the hook.
                if (!LureUsedOnBite(s.Lure) && Tackle.LureOn(player)?.Id == s.Lure.Id)
                {
                    Tackle.UseOne(player, 2);
                }
                if (s.Trailer != null)
                {
                    UseTrailer(player, s);
                }
                return;
            }

            // A bait rig's hook may survive on its KeepChance; otherwise one hook is used only if
            // the hook slot still shows this hook's display name.
            if (s.Hook != null && s.Hook.KeepChance > 0f && Random.value < s.Hook.KeepChance)
            {
                player.Message(MessageHud.MessageType.TopLeft, "Your " + s.Hook.Name + " held on.");
                return;
            }

            if (s.Hook != null &&
                Tackle.ItemIn(player, Tackle.HookSlot)?.m_shared.m_name == ContentRegistry.HookDisplayName(s.Hook))
            {
                Tackle.UseOne(player, 2);
            }
        }

        internal static void Notify(string text)
        {
            Msg(text);
        }

        internal static Vector3 LineEnd(Player player, FishingSession s)
        {
            // An ice line hangs straight down the hole. In a fight the end follows the line
            // direction and length from the anchor; otherwise it is the float. The height is
            // always pinned to the water surface.
            if (s.IceHole)
            {
                return IceEnd(s);
            }

            Vector3 pos = s.Phase == FishingPhase.Fighting
                ? From(player, s) + s.LineDir * s.LineDistance
                : s.FloatPos;
            pos.y = s.WaterY;
            return pos;
        }

        // Where the line comes from: the player, or a rod holder's tip.
        internal static Vector3 From(Player player, FishingSession s) =>
            s.Anchor ?? player.transform.position;

        /// <summary>
        /// Distance on the horizontal plane only.
        /// </summary>
        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            a.y = b.y = 0f;
            return Vector3.Distance(a, b);
        }

        private static Vector3 IceEnd(FishingSession s)
        {
            // The depth below the surface is the line length, clamped between 0 and the ice
            // bottom; 5 m of line in 3 m of water hangs 2.85 m down.
            float depth = Mathf.Min(Mathf.Max(0f, s.LineDistance), IceBottom(s));
            return new Vector3(s.Spot.x, s.WaterY - depth, s.Spot.z);
        }

        // How far the line can go down under the ice.
        private static float IceBottom(FishingSession s)
        {
            // 15 cm above the floor, but never less than 0.3 m.
            return Mathf.Max(0.3f, s.Depth - 0.15f);
        }

        private static bool IceLower(Player player, FishingSession s, bool blocked)
        {
            // Holding Attack past IceTapTime feeds line at 1.6 m/s up to the lesser of the ice
            // bottom and s.MaxLine. Half a second adds 0.8 m, which also counts as Worked and sets
            // the bait's depth.
            bool holding = !blocked && ZInput.GetButton("Attack");
            if (!blocked && ZInput.GetButtonDown("Attack") && !_lowering)
            {
                _lowering = true;
                _lowerStart = Time.time;
            }

            if (!_lowering)
            {
                return true;
            }

            if (!holding)
            {
                _lowering = false;
                return true;
            }

            // The tap window starts at the press, so a hold only begins to feed line after
            // IceTapTime.
            if (Time.time - _lowerStart < IceTapTime)
            {
                return true; // a tap is for jigging - the line stays put
            }

            // Once the line is at its limit, later frames return here, so the bottom message below
            // shows only on the frame it's reached.
            float maxLine = Mathf.Min(IceBottom(s), s.MaxLine);
            if (s.LineDistance >= maxLine)
            {
                return true;
            }

            float before = s.LineDistance;
            s.LineDistance = Mathf.Min(maxLine, s.LineDistance + IceLowerSpeed * Time.deltaTime);
            s.Worked += s.LineDistance - before;
            s.LastMoved = Time.time;
            s.BaitDepth = s.LineDistance; // the line's length is the bait's depth, too
            if (s.LineDistance >= maxLine)
            {
                Msg(string.Format("Your line touches bottom ({0:0.0} m down).", maxLine));
            }

            return true;
        }

        private static void KeepFloat(Player player, FishingSession s)
        {
            // Pulls the float in along its bearing when the line is shorter than the float's flat
            // distance, then aims CastDir at it and resets Angle. Height is ignored throughout.
            Vector3 from = From(player, s);
            Vector3 offset = s.FloatPos - from;
            offset.y = 0f;
            float distance = offset.magnitude;
            if (distance > s.LineDistance && distance > 0.01f)
            {
                Vector3 end = from + offset / distance * s.LineDistance;
                s.FloatPos = new Vector3(end.x, s.FloatPos.y, end.z);
                distance = s.LineDistance;
            }

            if (distance > 0.01f)
            {
                s.CastDir = offset / Mathf.Max(distance, 0.01f);
                s.Angle = 0f;
            }

            // The closer the float sits to you than the line is long, the more slack.
            float line = Mathf.Max(0.1f, s.LineDistance);
            // With 10 m of line, a float 4 m away has full slack, 0.3, because it is inside half
            // the line; at 7.5 m the slack is (1 − 0.5) × 0.3 = 0.15.
            s.Slack = (1f - Mathf.Clamp01(Mathf.InverseLerp(line * 0.5f, line, distance))) *
                MaxLineSlack;
        }

        private static Vector3 FishPos(Player player, FishingSession s)
        {
            // Like LineEnd in a fight, but always along the line, whatever the phase.
            if (s.IceHole)
            {
                return IceEnd(s);
            }

            Vector3 pos = From(player, s) + s.LineDir * s.LineDistance;
            pos.y = s.WaterY;
            return pos;
        }

        // ZoneSystem's sea level - read by reflection.
        private static readonly System.Reflection.FieldInfo WaterLevelField =
            AccessTools.Field(typeof(ZoneSystem), "m_waterLevel");

        private static float WaterLevel()
        {
            // The sea level is read by reflection. If the field can't be found or read, the
            // fallback level is used instead.
            if (WaterLevelField != null && ZoneSystem.instance != null)
            {
                try
                {
                    return (float)WaterLevelField.GetValue(ZoneSystem.instance);
                }
                catch
                {
                }
            }

            return FallbackWaterLevel;
        }

        // Walks back from the furthest reach toward the player until it finds
        // open water at least a meter deep.
        private static bool TryFindWater(Player player, float maxDistanceOverride, out Vector3 dir, out Vector3 spot,
            out float distance, out float depth)
        {
            // Aims along the flattened look direction, falling back to the body's forward. From
            // the cast distance it steps in 1.5 m while beyond 8 m and 0.5 m after that, down to 3
            // m: from 10 m it tests 10, 8.5, 7, 6.5 … 3. Frozen points are skipped; on failure
            // spot stays at the player with zero distance and depth.
            dir = player.GetLookDir();
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f)
            {
                dir = player.transform.forward;
            }
            dir.y = 0f;
            dir.Normalize();

            spot = player.transform.position;
            distance = 0f;
            depth = 0f;
            if (ZoneSystem.instance == null)
            {
                return false;
            }

            // Depth is sea level minus ground height at each tested point.
            float level = WaterLevel();
            float range = Mathf.Max(3f, maxDistanceOverride);
            while (range >= 2.99f)
            {
                Vector3 at = player.transform.position + dir * range;
                float ground = ZoneSystem.instance.GetGroundHeight(at);
                float waterDepth = level - ground;
                if (waterDepth >= MinCastDepth && !IceFishing.FrozenAt(at, level))
                {
                    spot = new Vector3(at.x, level, at.z);
                    distance = range;
                    depth = waterDepth;
                    return true;
                }

                // Coarse steps while far out, finer ones close in.
                range -= range > 8f ? 1.5f : 0.5f;
            }

            return false;
        }

        private static bool IsOceanAt(Vector3 landingSpot, Vector3 dir)
        {
            // Without a world generator, nothing counts as ocean.
            if (WorldGenerator.instance == null)
            {
                return false;
            }

            if (WorldGenerator.instance.GetBiome(landingSpot) == Heightmap.Biome.Ocean)
            {
                return true;
            }

            // Each probe sits further out along the cast, at 30%, 60% and 100% of
            // CoastalProbeDistance.
            foreach (float fraction in CoastalProbeFractions)
            {
                if (WorldGenerator.instance.GetBiome(landingSpot + dir * (CoastalProbeDistance * fraction)) ==
                    Heightmap.Biome.Ocean)
                {
                    return true;
                }
            }

            return false;
        }

        private static void Tick(Player player, FishingSession s, bool blocked)
        {
            // One frame of a session, used for both hand and parked lines; a parked tick passes
            // blocked true, so no input is read. Helpers that can end the session return false,
            // and Tick stops at once when they do.
            bool rodDown = !blocked && ZInput.GetButtonDown("Block");

            // Outside a fight the float is kept on the surface (or the ice line kept taut), and
            // reel and drag-slip feedback are cleared.
            if (s.Phase != FishingPhase.Fighting)
            {
                if (!s.IceHole)
                {
                    KeepFloat(player, s); // floats and lures never leave the surface
                }
                else
                {
                    s.Slack = 0f;
                }

                _reelingNow = false;
                s.DragSlip = 0f;
            }

            Vector3 end = LineEnd(player, s);

            switch (s.Phase)
            {
                case FishingPhase.Waiting:
                    // A Block press while a fish approaches may spook it, as TryEarlyStrike
                    // decides. Otherwise a quick Block tap in an ice hole jigs, and a held Block
                    // reels, in an ice hole only once it has been held past IceTapTime.
                    if (rodDown)
                    {
                        _blockStart = Time.time;
                    }

                    if (rodDown && FishApproach.TryEarlyStrike(s, end))
                    {
                        Msg("Too early! You spooked it.");
                    }
                    else if (s.IceHole && !blocked && ZInput.GetButtonUp("Block") &&
                        Time.time - _blockStart < IceTapTime)
                    {
                        // In the ice hole a quick tap jigs the line.
                        if (!Twitch(player, s))
                        {
                            return;
                        }
                    }
                    else if (!blocked && ZInput.GetButton("Block"))
                    {
                        // In open water reeling starts on the first frame Block is held; in an ice
                        // hole only after IceTapTime.
                        if (!s.IceHole || Time.time - _blockStart >= IceTapTime)
                        {
                            _reelingNow = true;
                            if (!Retrieve(player, s))
                            {
                                return;
                            }

                            end = LineEnd(player, s);
                        }
                    }

                    // Ice holes feed line with Attack and track the lure's retrieve style from
                    // reeling and jigging; open-water lures twitch on Attack instead.
                    if (s.IceHole)
                    {
                        if (!IceLower(player, s, blocked))
                        {
                            return;
                        }

                        if (s.Lure != null)
                        {
                            s.Tracker.Update(_reelingNow, FullSpeed, _reelSpeed, Time.time, Time.deltaTime);
                            s.Style = s.Tracker.Style(Time.time, LurePause);
                        }

                        end = LineEnd(player, s);
                    }
                    else if (s.Lure != null)
                    {
                        // A lure in open water twitches on each Attack press.
                        if (!blocked && ZInput.GetButtonDown("Attack") && !Twitch(player, s))
                        {
                            return;
                        }

                        s.Tracker.Update(_reelingNow, FullSpeed, _reelSpeed, Time.time, Time.deltaTime);
                        s.Style = s.Tracker.Style(Time.time, LurePause);
                        end = LineEnd(player, s);
                    }
                    else if (!blocked && ZInput.GetButtonDown("Attack"))
                    {
                        if (!PullBait(player, s))
                        {
                            return;
                        }

                        end = LineEnd(player, s);
                    }

                    if (s.Boss != null)
                    {
                        UpdateOmen(player, s, end);
                        if (_session == null || s.Phase != FishingPhase.Waiting)
                        {
                            break; // it came up (fish on) or broke off this frame
                        }
                    }

                    if (!UpdateDrift(player, s))
                    {
                        return;
                    }

                    end = LineEnd(player, s);

                    CheckRealNearbyFish(end, s);

                    // A lure last moved 2 s ago draws no fish, unless it has been worked 1.5 m in
                    // total, in which case it keeps drawing until 7.2 s after the last move. Bait
                    // rigs and boss sessions always count as being worked.
                    float sinceMove = Time.time - s.LastMoved;
                    // A lure draws fish in only while it's being worked.
                    bool jigging = s.Lure == null || s.Boss != null ||
                                   sinceMove < LurePause ||
                                   (s.Worked >= WorkedBeforeFlutter &&
                                    sinceMove < FlutterTime * 1.2f);
                    // A rig dragged along the bottom doesn't draw fish.
                    if (s.Dragged && s.Boss == null)
                    {
                        // A dragged weight stops drawing fish, except for a boss.
                        jigging = false;
                    }

                    Suitor touched = FishApproach.Update(s, s.Bobber, end, jigging);
                    // A bite swaps in the suitor's species and weight and rolls its variant.
                    if (touched != null)
                    {
                        s.Biter = touched;
                        SetBiterFish(s, touched.Fish, touched.WeightKg);
                        s.Phase = FishingPhase.Bite;
                        // The hook window is 1.2 s times the hook style and ice factors times (1 +
                        // buffs + hook bonus + 0.3 × skill); BiteTime marks the start for
                        // TryHook's too-early test.
                        s.HookDeadline = Time.time + HookWindowSeconds * HookStyles.WindowMult(s.Hook) * IceFishing.WindowFactor(s) *
                            (1f + FishingBuffs.Total(player, "HookWindow") + (s.Hook?.HookWindow ?? 0f) +
                             0.3f * Skill(player));
                        s.BiteTime = Time.time;
                        FishingFx.Bite(end, true);
                        Msg("FISH ON!");
                    }

                    break;

                case FishingPhase.Bite:
                    // A Block press tries the hookset. Otherwise a biter scared by noise, or a
                    // passed deadline, loses the bite, except that a self-setting hook style on a
                    // non-boss hooks itself at the deadline.
                    FishApproach.Update(s, s.Bobber, end);
                    if (rodDown)
                    {
                        TryHook(player, s, end);
                        if (_session == null)
                        {
                            return;
                        }
                    }
                    else if (s.Biter != null && FishApproach.ScaredBy(s.Biter.Pos) != null)
                    {
                        LoseBiter(s, end, "Too much noise - the fish spat the bait.");
                    }
                    else if (Time.time > s.HookDeadline)
                    {
                        // At the deadline a self-setting hook gets one roll at the hookset; a boss
                        // never self-sets.
                        if (HookStyles.SetsItself(s.Hook) && s.Boss == null)
                        {
                            TryHook(player, s, end, true);
                            if (_session == null)
                            {
                                return;
                            }
                        }
                        else
                        {
                            LoseBiter(s, end, "Too slow - the fish let go.");
                        }
                    }
                    break;

                case FishingPhase.Fighting:
                    FishApproach.Update(s, s.Bobber, end);
                    if (!Fight(player, s, blocked))
                    {
                        return;
                    }
                    break;
            }

            UpdateBobber(player, s);
        }

        private static bool Retrieve(Player player, FishingSession s)
        {
            // A rod with ReelSpeed 4 at the default 0.4 share, with no buff, retrieves 1.6 m/s,
            // all of it counted as Worked.
            float rate = s.Rod.ReelSpeed * RetrieveShare *
                         (1f + FishingBuffs.Total(player, "ReelSpeed"));
            s.LineDistance -= rate * Time.deltaTime;
            s.Worked += rate * Time.deltaTime;
            return WorkedIn(player, s);
        }

        // Hop the lure (or jerk the line, in the ice hole).
        private static bool Twitch(Player player, FishingSession s)
        {
            // In an ice hole a twitch leaves the line length alone but still counts as work and
            // movement.
            if (!s.IceHole)
            {
                s.LineDistance -= TwitchDistance;
            }

            s.Worked += TwitchDistance;
            s.LastMoved = Time.time;
            s.Tracker.Twitch(Time.time);
            RodMotion.Trigger(RodEvent.Twitch);
            return WorkedIn(player, s);
        }

        // A short pull on a bait, which can wake up a fish's interest again.
        private static bool PullBait(Player player, FishingSession s)
        {
            // Pulls 0.21 m and speeds up the approaching fish; the movement time updates only if
            // WorkedIn finds the float moved.
            s.LineDistance -= TwitchDistance * 0.6f;
            RodMotion.Trigger(RodEvent.Twitch);
            FishApproach.SpeedUp(s, 1.1f);
            return WorkedIn(player, s);
        }

        private static bool WorkedIn(Player player, FishingSession s)
        {
            // Returns false after ending the session: in an ice hole once the line is at or below
            // 0.12 m; in open water when the float comes within 2.5 m of the line's origin or into
            // water under 0.4 m deep.
            if (s.IceHole)
            {
                s.LastMoved = Time.time;
                s.BaitDepth = Mathf.Max(0f, s.LineDistance);
                if (s.LineDistance <= IceOutLength)
                {
                    Finish(player, s.Lure != null
                        ? "You jig the lure up out of the hole."
                        : "You reel your line up out of the hole.");
                    return false;
                }

                return true;
            }

            // In open water the movement time is refreshed only when the float actually moved.
            Vector3 before = s.FloatPos;
            KeepFloat(player, s);
            if ((s.FloatPos - before).sqrMagnitude > 1e-6f)
            {
                s.LastMoved = Time.time;
            }

            // The line's in when the float comes close to the angler.
            if (FlatDistance(From(player, s), s.FloatPos) <= RetrieveEndDistance)
            {
                Finish(player, s.Lure != null ? "You work the lure all the way in." : "You reel in your line.");
                return false;
            }

            // Re-read the depth at the float's current position.
            Vector3 landed = s.FloatPos;
            // Depth is re-read at the float so the rig and species checks use the water it now
            // sits in.
            if (ZoneSystem.instance != null)
            {
                float depth = WaterLevel() - ZoneSystem.instance.GetGroundHeight(landed);
                if (depth < 0.4f)
                {
                    Finish(player, s.Lure != null ? "Your lure comes in to the shallows." : "You reel in your line.");
                    return false;
                }

                s.Depth = depth;
            }
            return true;
        }

        private static void CheckRealNearbyFish(Vector3 bobberPos, FishingSession s)
        {
            // Once a second, the first live fish found within 4 m of the bobber speeds up the
            // approach; the loop stops there, so several fish never stack.
            float now = Time.time;
            if (now < _nextRealFishScan)
            {
                return;
            }

            _nextRealFishScan = now + 1f;
            foreach (IMonoUpdater updater in Fish.Instances)
            {
                if (!(updater is Fish f) || f == null)
                {
                    continue;
                }

                if (Vector3.Distance(f.transform.position, bobberPos) <= RealFishNoticeRadius)
                {
                    FishApproach.SpeedUp(s, RealFishBiteSpeedup);
                    break;
                }
            }
        }

        private static void TryHook(Player player, FishingSession s, Vector3 bobberPos, bool selfSet = false)
        {
            // A self-set skips the rod's strike animation.
            if (!selfSet)
            {
                RodMotion.Trigger(RodEvent.HookSet);
            }
            // A manual hookset right as the bite starts is too early.
            bool tooEarly = !selfSet && Time.time - s.BiteTime < 0.3f;

            // The chance is 0.72 plus the bait and style bonuses, rod and hook bonuses, buffs and
            // 0.1 × skill, clamped to 0-1, then quartered for a hook too big. 0.72 with a 0.1 rod
            // bonus and skill 0.5 gives 0.87, and a too-big hook cuts that to 0.2175.
            float bonus = (s.Bait?.HookBonus ?? 0f) +
                          HookStyles.ChanceBonus(s.Hook, s, tooEarly);
            float chance = Mathf.Clamp01(BaseHookChance + bonus +
                                         s.Rod.HookBonus + (s.Hook?.HookBonus ?? 0f) +
                                         FishingBuffs.Total(player, "HookChance") +
                                         0.1f * Skill(player));
            bool hookTooBig = HookTooBig(s.Hook, s.FishWeight);
            if (hookTooBig)
            {
                chance *= HookTooBigChance;
            }

            // A boss always takes the hook.
            if (s.Boss != null)
            {
                // A boss always hooks, so the too-big message can't appear for it.
                chance = 1f;
                hookTooBig = false;
            }

            if (Random.value <= chance)
            {
                s.Phase = FishingPhase.Fighting;
                // The fight starts from where the float was.
                Vector3 offset = s.FloatPos - From(player, s);
                offset.y = 0f;
                // The fight line starts along the float's bearing at its flat distance, so the
                // fish appears where the float was; an ice hole keeps its vertical line.
                if (offset.sqrMagnitude > 0.01f && !s.IceHole)
                {
                    s.CastDir = offset.normalized;
                    s.Angle = 0f;
                    s.LineDistance = offset.magnitude;
                }
                // The fight opens at 18 tension with the fish resting for 0.8-1.6 s before its
                // first run.
                s.Tension = 18f;
                s.Running = false;
                s.StateTimer = Random.Range(0.8f, 1.6f);
                if (s.Biter != null)
                {
                    FishApproach.Remove(s, s.Biter);
                }

                s.Biter = null;
                // The biter is removed and the other fish scatter, leaving only the hooked model.
                FishApproach.ScatterAll(s, bobberPos, null);
                if (ContentRegistry.FishItems.TryGetValue(s.Fish.Id, out GameObject fishPrefab))
                {
                    s.HookedFish = HookedFishVisual.Create(fishPrefab, ContentRegistry.ModelKeyFor(s.Fish),
                        BossFish.ScaleFor(s.Fish.Id) * FishSize.ModelScale(s.Fish, s.FishWeight));
                    if (s.HookedFish != null)
                    {
                        s.HookedFish.StayUnder = 0.05f;
                    }

                    RareFish.TintModel(s.HookedFish?.gameObject, s.Variant);
                }

                // The bait visual goes once the fish is on.
                if (s.BaitVisual != null)
                {
                    Object.Destroy(s.BaitVisual.gameObject);
                    s.BaitVisual = null;
                }
                // Bait is spent only on a hookset that takes; a missed strike leaves it on the
                // hook.
                ConsumeBait(player, s);
                FishingFx.HookSet(bobberPos, true);
                if (s.Boss != null)
                {
                    AnglerFlare.OnBossHooked(player, s.Fish.Name);
                }

                if (s.Swirl != null)
                {
                    Object.Destroy(s.Swirl);
                    s.Swirl = null;
                }

                // Legendary and serpent scripts restart from phase 0; the first serpent move comes
                // no sooner than 1.5 s in.
                s.FightPhase = 0;
                s.Serpent = SerpentMove.None;
                s.NextSerpentMove = Time.time + 1.5f;
                Msg(s.Boss != null
                    ? BossFish.Phrase(s.Fish.Name) + " is hooked!"
                    : selfSet
                        ? "The circle hook set itself!"
                        : "Hook set!");
            }
            else
            {
                // Priority: a hook too big, then a manual strike (too early on a circle hook, or a
                // plain miss), then a failed self-set.
                string message;
                if (hookTooBig)
                {
                    message = "Missed. The hook's too big for a fish that small.";
                }
                else if (!selfSet)
                {
                    message = tooEarly && string.Equals(s.Hook?.Style, HookStyles.Circle, System.StringComparison.OrdinalIgnoreCase)
                        ? "Struck too soon - the circle hook pulled free."
                        : "Missed the hook.";
                }
                else
                {
                    message = "The fish turned away - the circle hook didn't catch.";
                }

                LoseBiter(s, bobberPos, message);
            }
        }

        private static void ConsumeBait(Player player, FishingSession s)
        {
            // A prepaid line only flags use: BaitUsed for a bait rig, or TrailerUsed for a lure's
            // trailer.
            if (s.Prepaid)
            {
                // Recorded, not spent - the tackle was paid up front.
                if (s.Lure == null)
                {
                    s.BaitUsed = true;
                }
                else
                {
                    if (s.Trailer != null)
                    {
                        s.TrailerUsed = true;
                    }
                }
                return;
            }

            if (s.Bait == null)
            {
                return;
            }

            // On a lure, only a boss lure is spent at the bite, plus any trailer; a bait rig uses
            // one bait only if slot 1 still holds the same bait.
            if (s.Lure != null)
            {
                // Only a boss lure is spent on the bite.
                if (LureUsedOnBite(s.Lure) && Tackle.LureOn(player)?.Id == s.Lure.Id)
                {
                    Tackle.UseOne(player, 2);
                }
                if (s.Trailer != null)
                {
                    UseTrailer(player, s);
                }
                return;
            }

            ItemDrop.ItemData item = Tackle.ItemIn(player, Tackle.BaitSlot);
            if (item != null && ContentRegistry.BaitByItemName.TryGetValue(item.m_shared.m_name, out BaitDefinition baitDef) &&
                baitDef.Id == s.Bait.Id)
            {
                Tackle.UseOne(player, 1);
            }
        }

        private static void UseTrailer(Player player, FishingSession s)
        {
            // s.Trailer is cleared in both branches, so a hand session pays for a trailer at most
            // once, whether at the bite or with a lost hook.
            if (s.Prepaid)
            {
                s.TrailerUsed = true;
                s.Trailer = null;
                return;
            }

            ItemDrop.ItemData item = Tackle.ItemIn(player, Tackle.BaitSlot);
            if (item != null && ContentRegistry.BaitByItemName.TryGetValue(item.m_shared.m_name, out BaitDefinition bait) &&
                bait.Id == s.Trailer.Id)
            {
                Tackle.UseOne(player, 1);
            }
            s.Trailer = null;
        }

        private static void LoseBiter(FishingSession s, Vector3 bobberPos, string reason)
        {
            // The biter swims off from the bobber, and the session goes back to Waiting.
            if (s.Biter != null)
            {
                FishApproach.Leave(s.Biter, bobberPos);
            }

            s.Biter = null;
            s.Phase = FishingPhase.Waiting;
            // A lost boss replaces the reason and is dropped from the session, so its omen never
            // returns.
            if (s.Boss != null)
            {
                reason = BossFish.Phrase(s.Fish.Name) + " spits the lure and sinks back into the deep.";
                BossGone(s);
            }

            // The other fish hold off a moment before trying again.
            foreach (Suitor other in s.Suitors)
            {
                if (other.State == SuitorState.Wander)
                {
                    other.DecideTime = Mathf.Max(other.DecideTime, Time.time +
                        Random.Range(2f, 5f));
                }
            }

            Msg(reason);
        }

        // Wears the rod under load; true once it breaks.
        private static bool WearRod(FishingSession s, float dt)
        {
            // No wear for a parked line (no rod item), an item without durability, or wear turned
            // off in config.
            ItemDrop.ItemData rodItem = s.RodItem;
            if (rodItem == null || !rodItem.m_shared.m_useDurability || VdwConfig.RodWear.Value <= 0f)
            {
                return false;
            }

            float wear = RodWearPerKgSecond * VdwConfig.RodWear.Value *
                FishingBuffs.Reduction(Player.m_localPlayer, "RodWear") * s.FishWeight /
                Mathf.Max(0.1f, s.Rod.Power) * (s.Tension / 50f);
            rodItem.m_durability = Mathf.Max(0f, rodItem.m_durability - wear * dt);
            // The creak warning shows once per session, when durability first drops under 20% of
            // the maximum.
            if (!s.WornWarned && rodItem.m_durability < rodItem.GetMaxDurability() * 0.2f)
            {
                s.WornWarned = true;
                Msg("Your rod is creaking. It won't take much more.");
            }

            return rodItem.m_durability <= 0f;
        }

        // Swings the running fish from side to side and lets it leap now and then.
        private static void UpdateRunPath(Player player, FishingSession s, float dt, bool exhausted)
        {
            // The same strength formula as Fight, floored at 0.1.
            float strength = Mathf.Max(0.1f, s.Fish.FightStrength * Mastery.FightFactor(s.Fish));
            if (s.Running)
            {
                // A running fish with no sideways speed picks a random side at 6-12°/s times
                // sqrt(strength).
                if (Mathf.Abs(s.AngleSpeed) < 1f)
                {
                    s.AngleSpeed = (Random.value < 0.5f ? -1f : 1f) * Random.Range(6f, 12f) * Mathf.Sqrt(strength);
                }
            }
            else
            {
                // A resting fish eases back toward the cast line at 4°/s.
                s.AngleSpeed = 0f;
                s.Angle = Mathf.MoveTowards(s.Angle, 0f, 4f * dt);
            }

            if (s.AngleSpeed != 0f)
            {
                float maxAngle = IsSerpent(s) ? SerpentMaxAngle : MaxLineAngle;
                float angle = Mathf.Clamp(s.Angle + s.AngleSpeed * dt, -maxAngle, maxAngle);
                Vector3 at = From(player, s) + Quaternion.AngleAxis(angle, Vector3.up) * s.CastDir * s.LineDistance;
                // Turn back at the shore or the swing's limit.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at) > s.WaterY - 0.6f ||
                    Mathf.Abs(angle) >= maxAngle)
                {
                    // The swing reverses at the shore (ground above 0.6 m under the surface) or at
                    // the angle limit, and that frame's step is not applied.
                    s.AngleSpeed = -s.AngleSpeed;
                }
                else
                {
                    s.Angle = angle;
                }
            }

            // A leap's landing splash is sized by weight, 0.6 plus 1 per 15 kg.
            if (s.LeapEnd > 0f && Time.time >= s.LeapEnd)
            {
                s.LeapEnd = 0f;
                FishingFx.FishSplash(FishPos(player, s), 0.6f + s.FishWeight / 15f, true);
            }

            if (s.LeapEnd <= 0f && s.Running && !exhausted && !IsSerpent(s) &&
                Random.value < LeapChancePerSecond * Mathf.Sqrt(strength) * PhaseLeap(s) * dt)
            {
                // Height is 0.6 m plus 1 m per 30 kg, capped at 2 m; a 15 kg fish leaps 1.1 m for
                // Lerp(0.7, 1.2, 0.55) = 0.975 s.
                float height = Mathf.Clamp(0.6f + s.FishWeight / 30f, 0.6f, 2f);
                float duration = Mathf.Lerp(0.7f, 1.2f, height / 2f);
                // A boss's scale counts half: Scale 3 makes the leap 2× taller and sqrt(2) times
                // longer.
                float bossScale = 1f + ((s.Boss?.Scale ?? 1f) - 1f) * 0.5f;
                height *= bossScale;
                duration *= Mathf.Sqrt(bossScale);
                s.LeapEnd = Time.time + duration;
                s.HookedFish?.Leap(height, duration);
                s.Tension += 8f * HookStyles.ShakeMult(s.Hook);
                FishingFx.FishSplash(FishPos(player, s), 0.5f + s.FishWeight / 20f, true);
                AnglerSync.Fx(player, FishFx.Leap, height);
            }
        }

        // One frame of the fight; false once it's over.
        private static bool Fight(Player player, FishingSession s, bool blocked)
        {
            // Each frame: input and player stamina, the run/rest timer, legendary and serpent
            // scripts, the swing path, tension, rod wear, hook straightening, reeling and tiring,
            // line lost to a run, then the loss checks and the landing check. Each loss or landing
            // ends the session and returns false.
            float dt = Time.deltaTime;
            float strength = Mathf.Max(0.1f, s.Fish.FightStrength * Mastery.FightFactor(s.Fish));
            bool reeling = !blocked && ZInput.GetButton("Block");
            // Reeling needs stamina; with none left, Block does nothing. The cost per second is (3
            // + 1.2 × strength) times the rod's StaminaUse, the buff reduction and a skill factor
            // from 1 down to 0.4.
            if (reeling && player.GetStamina() > 0.01f)
            {
                player.UseStamina((PlayerStaminaDrain + strength * PlayerStaminaPerStrength) * s.Rod.StaminaUse *
                    FishingBuffs.Reduction(player, "ReelStamina") * Mathf.Lerp(1f, SkillMinStamina, Skill(player)) * dt);
            }
            else if (reeling)
            {
                reeling = false;
            }

            _reelingNow = reeling;
            // Pulling needs stamina too; it costs PullStamina per second times the rod's use.
            bool pulling = !blocked && ZInput.GetButton("Attack") && player.GetStamina() > 0.01f;
            if (pulling)
            {
                player.UseStamina(PullStamina * s.Rod.StaminaUse * dt);
            }

            s.Pulling = pulling;
            // Exhaustion is read before this frame's tiring, so a fish that runs out now is
            // treated as exhausted from the next frame.
            bool exhausted = s.FishStamina <= 0f;
            float drag = Mathf.Clamp01(s.Drag);
            s.StateTimer -= dt;
            // Run and rest alternate on StateTimer; an exhausted fish never starts a run. Runs
            // last 1.5-3 s and rests 2-4 s.
            if (s.StateTimer <= 0f)
            {
                s.Running = !s.Running && !exhausted;
                if (s.Running)
                {
                    FishingFx.FishSplash(FishPos(player, s), 0.5f + s.FishWeight / 20f, true);
                }

                s.StateTimer = s.Running ? Random.Range(1.5f, 3f) : Random.Range(2f, 4f);
            }

            if (exhausted)
            {
                s.Running = false;
            }

            // Splashes every 0.8-1.8 s while running, sized by weight.
            if (s.Running && Time.time >= s.NextSplash)
            {
                s.NextSplash = Time.time + Random.Range(0.8f, 1.8f);
                FishingFx.FishSplash(FishPos(player, s), 0.4f + s.FishWeight / 25f, true);
            }

            // Legendary phases follow the stamina fraction, counted as 0 when the maximum is zero.
            if (s.Fish.Legendary)
            {
                UpdateLegendaryPhase(player, s,
                    s.FishStaminaMax > 0f ? Mathf.Clamp01(s.FishStamina / s.FishStaminaMax) : 0f, exhausted, strength);
            }

            if (IsSerpent(s))
            {
                UpdateSerpent(player, s, dt, exhausted, pulling);
            }

            UpdateRunPath(player, s, dt, exhausted);

            // The drag dial trades tension against reeling and tiring the fish.
            float tensionMult = Mathf.Lerp(DragTensionLoose, DragTensionTight, drag);
            // tensionMult, above, scales the fish's pull; reelMult, staminaMult and runLineMult
            // scale line gained, fish tiring and line lost.
            float reelMult = Mathf.Lerp(DragReelLoose, DragReelTight, drag);
            float staminaMult = Mathf.Lerp(DragStaminaLoose, DragStaminaTight, drag);
            float runLineMult = Mathf.Lerp(DragRunLineLoose, DragRunLineTight, drag);

            // A resting fish of strength 2 pulls 3.4. At drag 0.5 on a power-1 rod with a buff
            // factor of 1 that becomes 3.57, so the line relaxes at 4.43 per second unless reeling
            // or pulling adds load.
            float fishPull = s.Running ? 6f + strength * 4f : 1f + strength * 1.2f;
            if (exhausted)
            {
                fishPull *= 0.3f;
            }

            fishPull *= PhasePull(s);
            fishPull *= tensionMult * FishingBuffs.Reduction(player, "Tension") / Mathf.Max(0.1f, s.Rod.Power);
            // Reeling adds up to 10 per second, scaled by FightShare; pulling adds a flat 7.
            float change = fishPull - LineRelaxRate;
            if (reeling)
            {
                change += ReelTensionLoad * FightShare;
            }

            if (pulling)
            {
                change += PullTensionLoad;
            }

            s.Tension = Mathf.Clamp(s.Tension + change * dt, 0f, MaxTension);

            // Rod wear is checked before the hook and the line, so a rod breaking on this frame
            // ends the fight first.
            if (WearRod(s, dt))
            {
                RodMotion.Trigger(RodEvent.Snap);
                FishingFx.LineSnap(FishPos(player, s), true);
                LoseHook(player, s);
                Finish(player, "Your rod broke! The " + s.Fish.Name + " got away.");
                return false;
            }

            // Only a hook over its MaxKg can straighten; lure hooks without a limit never do.
            float overload = HookOverload(s.Hook, s.FishWeight);
            float straighten = s.Hook != null && s.Hook.NeverStraightens
                ? 0f
                : HookStraightenRate * HookStyles.StraightenMult(s.Hook) *
                  Mathf.Max(0f, 1f - FishingBuffs.Total(player, "HookStraighten"));
            // The per-frame chance is straighten × overload × tension/50 × dt: 0.04 × 0.6 at
            // tension 50 is about 2.4% per second with the hook-style and buff factors at 1.
            if (overload > 0f && Random.value < straighten * overload * (s.Tension / 50f) * dt)
            {
                FishingFx.LineSnap(FishPos(player, s), true);
                LoseHook(player, s);
                Finish(player, "The hook straightened! The " + s.Fish.Name + " was too big for it.");
                return false;
            }

            float freshness = s.FishStaminaMax > 0f ? Mathf.Clamp01(s.FishStamina / s.FishStaminaMax) : 0f;
            // Reeling gains more line as the fish tires: reelFactor runs from 0.35 on a fresh fish
            // to 1 on a spent one, and drops to 40% during a run.
            if (reeling)
            {
                float reelFactor = Mathf.Lerp(1f, 0.35f, freshness) * reelMult;
                if (s.Running)
                {
                    reelFactor *= 0.4f;
                }

                s.LineDistance -= s.Rod.ReelSpeed * (1f + FishingBuffs.Total(player, "ReelSpeed")) *
                    Mathf.Lerp(1f, SkillMaxReel, Skill(player)) * reelFactor * FightShare * dt;
                // Every 0.5 s of reeling raises Fishing skill by 1.
                s.SkillTimer += dt * 2f;
                if (s.SkillTimer >= 1f)
                {
                    s.SkillTimer = 0f;
                    player.RaiseSkill(Skills.SkillType.Fishing, 1f);
                }

                // Tiring rises with tension, 1.5× during a run; at tension 50 on drag 0.5 a
                // resting fish loses 2 × 1.5 × 1.05 = 3.15 stamina per second.
                float tire = FishStaminaDrain * (0.5f + s.Tension / 50f) * (s.Running ? 1.5f : 1f) * staminaMult;
                s.FishStamina = Mathf.Max(0f, s.FishStamina - tire * dt);
            }
            else if (!pulling)
            {
                // Left alone, the fish gets its breath back - a legendary faster on a slack line.
                float recover = 0.5f + (s.Fish.Legendary && s.Tension < 10f ? 2.5f : 0f);
                // Left alone, the fish recovers 0.5 stamina per second; a legendary on a line
                // under 10 tension recovers 3.
                s.FishStamina = Mathf.Min(s.FishStaminaMax, s.FishStamina + recover * dt);
            }

            // Pulling tires the fish whether or not it is also being reeled, and gains line only
            // against a resting fish.
            if (pulling)
            {
                s.FishStamina = Mathf.Max(0f, s.FishStamina - FishStaminaDrain * PullTire * staminaMult * dt);
                if (!s.Running)
                {
                    s.LineDistance -= PullGain * dt;
                }
            }

            // A running strength-2 fish at drag 0.5 takes 2 × 1.2 × 1.1 = 2.64 m/s of line.
            float runSpeed = s.Running ? strength * 1.2f * runLineMult : 0f;
            if (s.Running)
            {
                s.LineDistance += runSpeed * dt;
            }

            // DragSlip drives the reel effect: the larger of the run speed share (full at 2.5 m/s)
            // and a reel slip that rises as drag drops below 0.35.
            float reelSlip = reeling ? Mathf.Clamp01((0.35f - drag) / 0.35f) : 0f;
            s.DragSlip = Mathf.Max(Mathf.Clamp01(runSpeed / 2.5f), reelSlip);
            s.LineDistance = Mathf.Max(0f, s.LineDistance);
            // Under 5 tension on a fish with stamina left, slack time builds, and more than 5 s of
            // it throws the hook.
            if (s.Tension < 5f && !exhausted)
            {
                s.SlackTime += dt;
            }
            else
            {
                s.SlackTime = 0f;
            }

            // Tension reaching the rod's break tension snaps the line and loses the hook.
            if (s.Tension >= s.Rod.BreakTension)
            {
                RodMotion.Trigger(RodEvent.Snap);
                FishingFx.LineSnap(FishPos(player, s), true);
                LoseHook(player, s);
                Finish(player, "The line snapped! You lost the hook.");
                return false;
            }

            // A slack line just lets the fish go, with no hook lost.
            if (s.SlackTime > 5f)
            {
                Finish(player, "The hook slipped free.");
                return false;
            }

            // A run past the line capacity takes hook and all.
            if (s.LineDistance > s.MaxLine)
            {
                RodMotion.Trigger(RodEvent.Snap);
                FishingFx.LineSnap(FishPos(player, s), true);
                LoseHook(player, s);
                Finish(player, "The fish took all your line, hook and all.");
                return false;
            }

            // Landed once it's close, or reeled up onto the shore.
            Vector3 fishAt = From(player, s) + s.LineDir * s.LineDistance;
            // In an ice hole the fish lands at 0.5 m of line; in open water at 2 m, or when
            // reeling has drawn it onto ground less than 0.3 m under the surface.
            bool grounded = reeling && ZoneSystem.instance != null &&
                ZoneSystem.instance.GetGroundHeight(fishAt) > s.WaterY - 0.3f;
            if (s.IceHole ? s.LineDistance <= IceLandLength : s.LineDistance <= 2f || grounded)
            {
                // If Catch throws, the session is still ended before the exception moves on.
                try
                {
                    Catch(player, s);
                }
                catch
                {
                    EndSession();
                    throw;
                }

                return false;
            }

            return true;
        }

        private static void UpdateBobber(Player player, FishingSession s)
        {
            // The bobber dips during a bite or an omen shudder and thrashes during a run; a fight
            // line has no slack.
            Vector3 end = LineEnd(player, s);
            if (s.Bobber != null)
            {
                s.Bobber.Position = end;
                s.Bobber.Slack = s.Phase == FishingPhase.Fighting ? 0f : s.Slack;
                // ShudderUntil is set only by the omen; a bite keeps the bobber dipped.
                s.Bobber.Dipped = s.Phase == FishingPhase.Bite || Time.time < s.ShudderUntil;
                s.Bobber.Thrashing = s.Phase == FishingPhase.Fighting && s.Running;
            }

            if (s.HookedFish != null)
            {
                s.HookedFish.Position = end + Vector3.down * 0.15f;
                s.HookedFish.Intensity = s.Running ? 1f : 0.25f;
            }

            if (s.BaitVisual != null)
            {
                // The bait model rides with the bobber while the cast is in flight, then hangs
                // 0.15 m under the line end.
                Vector3? inFlight = s.Bobber?.InFlight;
                s.BaitVisual.Flying = inFlight.HasValue;
                s.BaitVisual.Position = inFlight.GetValueOrDefault(end) + Vector3.down * 0.15f;
                s.BaitVisual.Intensity = 0.1f;
            }
        }

        /// <summary>
        /// Fractions of CoastalProbeDistance that IsOceanAt samples past the landing spot.
        /// </summary>
        private static readonly float[] CoastalProbeFractions = new[] { 0.3f, 0.6f, 1f };

        /// <summary>
        /// True only inside TickParked. Msg sends text to the parked line, and EndSession hands
        /// prepaid tackle to PrepaidEnded instead of the player.
        /// </summary>
        internal static bool Quiet { get; private set; }

        internal static FishingSession HandSession => _session;

        // Hands the current line over to a rod holder, paying for its tackle up front.
        internal static FishingSession Park(Player player, Vector3 tip, out string why)
        {
            // Refuses with no line, with a fish on, with a boss or boss lure, or while the cast is
            // still in flight; why says which.
            why = "";
            FishingSession s = _session;
            if (s == null)
            {
                why = "No line out.";
                return null;
            }

            if (s.Phase == FishingPhase.Fighting)
            {
                why = "Not with a fish on!";
                return null;
            }

            // A boss session, or a session on a boss lure, stays in hand.
            if (s.Boss != null || (s.Lure != null && LureUsedOnBite(s.Lure)))
            {
                why = "A boss lure has to be fished by hand.";
                return null;
            }

            // The cast has to land first so the float position the holder keeps is where the line
            // really is.
            if (s.Bobber != null && s.Bobber.InFlight.HasValue)
            {
                why = "Let the cast land first.";
                return null;
            }

            // One of each piece of tackle in use is taken from the slots, only where the slot
            // still matches, and its prefab name recorded for a later refund.
            if (s.Lure != null)
            {
                s.PaidHook = TakePrepaid(player, 2, i => Tackle.LureOn(player)?.Id == s.Lure.Id);
                if (s.Trailer != null)
                {
                    s.PaidTrailer = TakePrepaid(player, 1, i =>
                        ContentRegistry.BaitByItemName.TryGetValue(i.m_shared.m_name, out BaitDefinition b)
                        && b.Id == s.Trailer.Id);
                }
            }
            else
            {
                // A bait rig pays its hook and its bait separately.
                if (s.Hook != null)
                {
                    s.PaidHook = TakePrepaid(player, 2, i => i.m_shared.m_name == ContentRegistry.HookDisplayName(s.Hook));
                }
                if (s.Bait != null)
                {
                    s.PaidBait = TakePrepaid(player, 1, i =>
                        ContentRegistry.BaitByItemName.TryGetValue(i.m_shared.m_name, out BaitDefinition b)
                        && b.Id == s.Bait.Id);
                }
            }

            if (s.Weight != null)
            {
                s.PaidWeight = TakePrepaid(player, 3, i => Tackle.WeightOn(player)?.Id == s.Weight.Id);
            }

            if (s.Leader)
            {
                // Any leader in slot 4 is taken, since the session only records that one was on.
                s.PaidLeader = TakePrepaid(player, 4, i => true);
            }

            // The line is anchored at the holder's tip and the rod item detached, so rod wear
            // stops. A pending bite gets at least 0.5 s more.
            s.Prepaid = true;
            s.Anchor = tip;
            s.RodItem = null;
            s.Pulling = false;
            if (s.Phase == FishingPhase.Bite)
            {
                // Leave a moment for the hookset.
                s.HookDeadline = Mathf.Max(s.HookDeadline, Time.time + 0.5f);
            }

            // The hand session is cleared without EndSession, so its visuals and fish stay alive
            // for the holder.
            _session = null;
            _reelingNow = false;
            return s;
        }

        // Takes one item from a tackle slot if it matches, returning its prefab name.
        private static string TakePrepaid(Player player, int slot, System.Func<ItemDrop.ItemData, bool> matches)
        {
            // Returns an empty string when the slot is empty or doesn't match; PrepaidLeft skips
            // empty names, so tackle that was never taken is never refunded.
            ItemDrop.ItemData item = Tackle.ItemIn(player, slot);
            if (item == null || !matches(item))
            {
                return "";
            }

            string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            Tackle.UseOne(player, slot);
            return name;
        }

        // One tick of a parked line; false once the line's over.
        internal static bool TickParked(Player player, FishingSession s, Vector3 tip)
        {
            // The hand state is saved here and restored in finally, so the hand session is left
            // untouched even on an exception.
            FishingSession previous = _session;
            bool wasReeling = _reelingNow;
            bool wasLowering = _lowering;
            bool wasQuiet = Quiet;
            // The parked session stands in as _session for the tick, with Quiet set so its
            // messages and prepaid returns go to the holder.
            _session = s;
            Quiet = true;
            try
            {
                s.Anchor = tip;
                if (s.Phase == FishingPhase.Fighting)
                {
                    // A fish on a parked line plays the unattended fight; otherwise Tick runs with
                    // input blocked.
                    FishApproach.Update(s, s.Bobber, LineEnd(player, s));
                    UnattendedFight(player, s);
                    if (_session == s)
                    {
                        UpdateBobber(player, s);
                    }
                }
                else
                {
                    // blocked true means no key press reaches a parked line.
                    Tick(player, s, true);
                }

                // The line is alive while _session still points at it; Finish or EndSession during
                // the tick clears it, which is how an ending shows up here.
                return _session == s;
            }
            catch (System.Exception ex)
            {
                ReportError(ex);
                return _session == s;
            }
            finally
            {
                // Restoring _session puts the hand session back whether the tick ended, survived
                // or threw.
                _session = previous;
                _reelingNow = wasReeling;
                _lowering = wasLowering;
                Quiet = wasQuiet;
            }
        }

        // A fish on a line nobody plays: it runs on and off until it takes all
        // the line or throws the hook.
        private static void UnattendedFight(Player player, FishingSession s)
        {
            // Without a hand on the rod, the fish runs until it takes all the line or its deadline
            // passes.
            float now = Time.time;
            if (s.UnattendedUntil <= 0f)
            {
                // The deadline is 25-45 s divided by strength (at least 0.6), so a strength-2 fish
                // throws the hook after 12.5-22.5 s.
                s.UnattendedUntil = now + Random.Range(25f, 45f) / Mathf.Max(0.6f, s.Fish.FightStrength);
            }

            s.StateTimer -= Time.deltaTime;
            if (s.StateTimer <= 0f)
            {
                s.Running = !s.Running;
                s.StateTimer = s.Running ? Random.Range(1.5f, 3.5f) : Random.Range(1.5f, 4f);
                if (s.Running)
                {
                    s.AngleSpeed = Random.Range(-14f, 14f);
                    FishingFx.FishSplash(LineEnd(player, s), 0.6f + 0.3f * s.Fish.FightStrength, true);
                }
            }

            // Tension is fixed at 55 during a run and 25 at rest, with no rod wear, hook
            // straightening or break check.
            s.Tension = s.Running ? 55f : 25f;
            if (s.Running)
            {
                // A run lets out (1.5 + strength) m/s times a drag factor from 1.6 loose to 0.4
                // tight, swinging within ±60°.
                s.LineDistance += Time.deltaTime * (1.5f + s.Fish.FightStrength) *
                                  Mathf.Lerp(1.6f, 0.4f, s.Drag);
                s.Angle = Mathf.Clamp(s.Angle + s.AngleSpeed * Time.deltaTime, -60f, 60f);
                s.DragSlip = 1f;
            }
            else
            {
                s.DragSlip = 0f;
            }

            // Taking all the line loses the hook; a timed-out fish just gets away.
            if (s.LineDistance >= s.MaxLine)
            {
                FishingFx.LineSnap(LineEnd(player, s), true);
                LoseHook(player, s);
                Finish(player, "It took all the line.");
            }
            else if (now > s.UnattendedUntil)
            {
                FishingFx.FishSplash(LineEnd(player, s), 1f, true);
                Finish(player, "It threw the hook.");
            }
        }

        // Picks a parked line back up into the player's hands.
        internal static void TakeOver(Player player, FishingSession s, ItemDrop.ItemData rod)
        {
            // The line's end point is kept while the line is re-aimed from the player's position.
            Vector3 from = s.Anchor ?? player.transform.position;
            Vector3 end = s.Phase == FishingPhase.Fighting ? from + s.LineDir * s.LineDistance : s.FloatPos;
            s.Anchor = null;
            s.RodItem = rod;
            // The picked-up rod's effective stats replace the parked ones when it is a known rod.
            RodDefinition rodDef = ContentRegistry.GetRod(rod);
            if (rodDef != null)
            {
                s.Rod = Tackle.EffectiveRod(player, rodDef, rod.m_quality);
            }

            // Clearing the deadline means a later park starts a fresh unattended timer.
            s.UnattendedUntil = 0f;
            Vector3 offset = end - player.transform.position;
            offset.y = 0f;
            float reach = Mathf.Max(1f, offset.magnitude);
            if (offset.sqrMagnitude > 0.01f)
            {
                s.CastDir = offset.normalized;
                s.Angle = 0f;
            }

            // The line is at least the new reach, and set exactly to it in a fight; StartDistance
            // grows to match.
            s.LineDistance = Mathf.Max(s.Phase == FishingPhase.Fighting ? 0f : s.LineDistance, reach);
            s.StartDistance = Mathf.Max(s.StartDistance, reach);
            // A fight picks up at 30 tension with the fish resting for a second.
            if (s.Phase == FishingPhase.Fighting)
            {
                s.Tension = 30f;
                s.Running = false;
                s.StateTimer = 1f;
            }

            // The player's drag dial takes over. Prepaid stays set, so the tackle taken at parking
            // is refunded when this session ends.
            s.Drag = _dragLevel;
            _session = s;
            Msg(s.Phase == FishingPhase.Fighting
                ? "You grab the rod - " + s.Fish.Name + " on!"
                : s.Phase == FishingPhase.Bite
                    ? "You grab the rod - strike!"
                    : "You take up the rod.");
        }

        // The prepaid tackle that wasn't used up or lost.
        internal static List<(string Id, int Count)> PrepaidLeft(FishingSession s)
        {
            // Each entry is one item by prefab name; a lost hook also forfeits bait and trailer,
            // while weight and leader go only with the rig.
            List<(string, int)> left = new List<(string, int)>();
            void Add(string p, bool gone)
            {
                if (!gone && !string.IsNullOrEmpty(p))
                {
                    left.Add((p, 1));
                }
            }

            Add(s.PaidHook, s.HookLost);
            // A hook lost also counts the bait and trailer as gone.
            Add(s.PaidBait, s.BaitUsed || s.HookLost); // a gone hook takes the bait with it
            Add(s.PaidTrailer, s.TrailerUsed || s.HookLost);
            Add(s.PaidWeight, s.RigLost);
            Add(s.PaidLeader, s.RigLost);
            return left;
        }

        internal static void GiveBack(Player player, List<(string Id, int Count)> items)
        {
            foreach ((string id, int count) in items)
            {
                // Names that ObjectDB doesn't know are skipped; the rest drop half a meter above
                // the player.
                GameObject prefab = ObjectDB.instance?.GetItemPrefab(id);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null)
                {
                    Drops.Give(player, drop, count, player.transform.position + Vector3.up * 0.5f);
                }
            }
        }

        // A parked line as bytes, for the rod holder's save.
        internal static byte[] Save(FishingSession s)
        {
            // Version 2 layout. Load reads the fields in exactly this order, with IceHole last as
            // the version 2 addition, so a new field has to go at the end with a version bump. A
            // lure session writes the lure id and leaves bait and hook empty; a bait session does
            // the reverse.
            ZPackage package = new ZPackage();
            package.Write(2);
            package.Write(s.Lure != null ? s.Lure.Id : "");
            package.Write(s.Lure == null && s.Bait != null ? s.Bait.Id : "");
            package.Write(s.Trailer?.Id ?? "");
            package.Write(s.Lure == null && s.Hook != null ? s.Hook.Id : "");
            package.Write(s.Weight?.Id ?? "");
            package.Write(s.Leader);
            package.Write(s.BaitDepth);
            package.Write(s.RigInterest);
            package.Write(s.RigName ?? "");
            package.Write(s.Spot);
            package.Write(s.FloatPos);
            package.Write(s.CastDir);
            package.Write(s.LineDistance);
            package.Write(s.StartDistance);
            package.Write(s.WaterY);
            package.Write(s.Depth);
            package.Write(s.Ocean);
            package.Write((int)s.Biome);
            package.Write(s.Drag);
            package.Write((int)s.Phase);
            package.Write(s.Fish?.Id ?? "");
            package.Write(s.FishWeight);
            package.Write(s.Variant);
            package.Write(s.FishStamina);
            package.Write(s.FishStaminaMax);
            package.Write(s.Angle);
            package.Write(s.PaidHook);
            package.Write(s.PaidBait);
            package.Write(s.PaidTrailer);
            package.Write(s.PaidWeight);
            package.Write(s.PaidLeader);
            package.Write(s.BaitUsed);
            package.Write(s.TrailerUsed);
            package.Write(s.HookLost);
            package.Write(s.RigLost);
            package.Write(s.IceHole);
            return package.GetArray();
        }

        // Reads a saved parked line back; null if it can't be restored.
        internal static FishingSession Load(byte[] data, Player player, ItemDrop.ItemData rodItem, Vector3 tip)
        {
            try
            {
                // Any read past the end or malformed data lands in the catch block below and
                // returns null.
                ZPackage package = new ZPackage(data);
                // Versions 1 and 2 load; version 1 data has no IceHole field.
                int version = package.ReadInt();
                if (version < 1 || version > 2)
                {
                    return null;
                }

                string lureId = package.ReadString();
                string baitId = package.ReadString();
                string trailerId = package.ReadString();
                string hookId = package.ReadString();
                string weightId = package.ReadString();
                bool leader = package.ReadBool();
                float baitDepth = package.ReadSingle();
                float rigInterest = package.ReadSingle();
                string rigName = package.ReadString();
                Vector3 spot = package.ReadVector3();
                Vector3 floatPos = package.ReadVector3();
                Vector3 castDir = package.ReadVector3();
                float lineDistance = package.ReadSingle();
                float startDistance = package.ReadSingle();
                float waterY = package.ReadSingle();
                float depth = package.ReadSingle();
                bool ocean = package.ReadBool();
                Heightmap.Biome biome = (Heightmap.Biome)package.ReadInt();
                float drag = package.ReadSingle();
                FishingPhase phase = (FishingPhase)package.ReadInt();
                string fishId = package.ReadString();
                float fishWeight = package.ReadSingle();
                int variant = package.ReadInt();
                float fishStamina = package.ReadSingle();
                float fishStaminaMax = package.ReadSingle();
                float angle = package.ReadSingle();

                // Missing ids leave these lookups null without failing the load.
                ContentRegistry.Baits.TryGetValue(lureId, out BaitDefinition lure);
                // A lure session's Bait is the lure itself, as it is in TryCast.
                ContentRegistry.Baits.TryGetValue(lureId.Length > 0 ? lureId : baitId, out BaitDefinition bait);
                ContentRegistry.Baits.TryGetValue(trailerId, out BaitDefinition trailer);
                ContentRegistry.Hooks.TryGetValue(hookId, out HookDefinition hook);
                ContentRegistry.Tackle.TryGetValue(weightId, out TackleDefinition weight);
                // Without a usable rod item, the first registered rod is used unmodified.
                RodDefinition rod = ContentRegistry.GetRod(rodItem) ??
                    (ContentRegistry.Rods.Count > 0 ? ContentRegistry.Rods[0] : null);
                if (rod == null || !ContentRegistry.Fish.TryGetValue(fishId, out FishDefinition fish))
                {
                    return null;
                }

                // A saved Bite comes back as Waiting, and the restored line is prepaid and
                // anchored at the holder's tip with no rod item attached.
                FishingSession s = new FishingSession
                {
                    Fish = fish,
                    Bait = bait,
                    Lure = lure,
                    Trailer = trailer,
                    Hook = lure != null ? LureHook(lure) : hook,
                    Weight = weight,
                    Leader = leader,
                    BaitDepth = baitDepth,
                    RigInterest = rigInterest,
                    RigName = rigName,
                    Rod = rodItem != null ? Tackle.EffectiveRod(player, rod, rodItem.m_quality) : rod,
                    RodItem = null,
                    Spot = spot,
                    FloatPos = floatPos,
                    CastDir = castDir,
                    LineDistance = lineDistance,
                    StartDistance = startDistance,
                    WaterY = waterY,
                    Depth = depth,
                    Ocean = ocean,
                    Biome = biome,
                    Drag = drag,
                    LastMoved = Time.time,
                    Phase = phase == FishingPhase.Fighting ? FishingPhase.Fighting : FishingPhase.Waiting,
                    Anchor = tip,
                    Prepaid = true,
                };
                // These follow the header and session fields in the order Save wrote them.
                s.PaidHook = package.ReadString();
                s.PaidBait = package.ReadString();
                s.PaidTrailer = package.ReadString();
                s.PaidWeight = package.ReadString();
                s.PaidLeader = package.ReadString();
                s.BaitUsed = package.ReadBool();
                s.TrailerUsed = package.ReadBool();
                s.HookLost = package.ReadBool();
                s.RigLost = package.ReadBool();
                if (version >= 2)
                {
                    s.IceHole = package.ReadBool();
                }

                SetBiterFish(s, fish, fishWeight, s.Phase != FishingPhase.Fighting);
                s.FishWeight = fishWeight;
                s.Variant = variant;
                // Stamina, angle and a short rest are restored only for a fight in progress.
                if (s.Phase == FishingPhase.Fighting)
                {
                    s.FishStamina = fishStamina;
                    s.FishStaminaMax = fishStaminaMax;
                    s.Angle = angle;
                    s.StateTimer = 1f;
                }

                s.Bobber = BobberVisual.Create(floatPos, lure != null || weight != null);
                if (s.Phase == FishingPhase.Fighting)
                {
                    if (ContentRegistry.FishItems.TryGetValue(fish.Id, out GameObject fishPrefab))
                    {
                        s.HookedFish = HookedFishVisual.Create(fishPrefab, ContentRegistry.ModelKeyFor(fish),
                            BossFish.ScaleFor(fish.Id) * FishSize.ModelScale(fish, fishWeight));
                        if (s.HookedFish != null)
                        {
                            s.HookedFish.StayUnder = 0.05f;
                        }

                        RareFish.TintModel(s.HookedFish?.gameObject, variant);
                    }
                }
                else
                {
                    // The bait model comes back only when the bait wasn't already used.
                    if (bait != null && !s.BaitUsed && ContentRegistry.BaitItems.TryGetValue(bait.Id, out GameObject baitPrefab))
                    {
                        s.BaitVisual = HookedFishVisual.Create(baitPrefab, ContentRegistry.BaitModelKey(bait.Id), 1f);
                        if (s.BaitVisual != null)
                        {
                            s.BaitVisual.StayUnder = weight != null ? 0.6f : lure != null ? 0.3f : 0.05f;
                            s.BaitVisual.SetOnHook();
                        }
                    }

                    // Approaching fish resume with a fresh wait unless a bait rig's bait is gone.
                    if (!s.BaitUsed || lure != null)
                    {
                        FishApproach.Spawn(s, spot, RollWait(bait, spot, trailer, ocean, depth, biome), false);
                    }
                }

                return s;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Rod holder: couldn't read its line back (" + ex.Message + ").");
                return null;
            }
        }

        internal static void DropVisuals(FishingSession s)
        {
            // Destroys the session's scene objects and nulls the references; the session data
            // itself stays, so it can still be saved.
            if (s.Bobber != null)
            {
                Object.Destroy(s.Bobber.gameObject);
            }

            if (s.HookedFish != null)
            {
                Object.Destroy(s.HookedFish.gameObject);
            }

            if (s.BaitVisual != null)
            {
                Object.Destroy(s.BaitVisual.gameObject);
            }

            if (s.Swirl != null)
            {
                Object.Destroy(s.Swirl);
            }

            FishApproach.DestroyAll(s);
            s.Bobber = null;
            s.HookedFish = null;
            s.BaitVisual = null;
            s.Swirl = null;
        }

        private static bool TakesWeight(BaitDefinition lure)
        {
            // Only soft plastics, Texas rigs and swimbaits take a weight.
            LureKind kind = Lures.KindOf(lure);
            return kind == LureKind.SoftPlastic || kind == LureKind.TexasRig || kind == LureKind.Swimbait;
        }

        // The weight in the tackle slot, if the rig can take it.
        internal static TackleDefinition RigWeight(Player player, BaitDefinition lure)
        {
            // The slot's weight, or null when the lure can't carry one; bait rigs take any weight.
            TackleDefinition weight = Tackle.WeightOn(player);
            if (weight == null)
            {
                return null;
            }

            if (lure != null && !TakesWeight(lure))
            {
                return null;
            }

            return weight;
        }

        // Sets the rig up from the weight and leader in the tackle slots, and
        // with it how deep the bait fishes.
        private static void SetUpRig(Player player, FishingSession s, BaitDefinition lure, float waterDepth)
        {
            // The rig is chosen from the weight and leader slots and sets BaitDepth, RigName and,
            // for weighted rigs, RigInterest.
            s.Weight = RigWeight(player, lure);
            s.Leader = Tackle.LeaderOn(player) != null;
            float leaderLength = Tackle.LeaderLength(player);
            // The bottom is 0.2 m above the floor, never under 0.3 m.
            float bottom = Mathf.Max(0.3f, waterDepth - 0.2f);
            // A weighted lure is a Texas rig on the bottom; an unweighted lure gets BaitDepth -1,
            // which DepthFactor ignores.
            if (lure != null)
            {
                if (s.Weight != null)
                {
                    s.BaitDepth = bottom;
                    s.RigName = "Texas rig";
                    s.RigInterest = s.Weight.Rig == "Texas" ? 0.1f : 0f;
                }
                else
                {
                    s.BaitDepth = -1f;
                    s.RigName = "";
                }

                if (Tackle.WeightOn(player) != null && s.Weight == null)
                {
                    Msg("A " + lure.LureKind.ToLowerInvariant() + " doesn't take a weight; it's left off.");
                }

                return;
            }

            // Bait with a weight makes a Carolina rig (a leader plus a Carolina weight) held
            // CarolinaLift above the bottom, or otherwise a bottom rig.
            if (s.Weight != null)
            {
                bool carolina = s.Leader && s.Weight.Rig == "Carolina";
                s.BaitDepth = carolina ? Mathf.Max(0.3f, bottom - CarolinaLift) : bottom;
                s.RigName = carolina ? "Carolina rig" : "Bottom rig";
                s.RigInterest = carolina ? 0.15f : 0f;
                return;
            }

            // A float hangs 1 m, or the leader length, capped at the bottom: a 2.5 m leader in 2 m
            // of water fishes 1.8 m.
            s.BaitDepth = Mathf.Min(s.Leader ? leaderLength : FloatHangDepth, bottom);
            s.RigName = s.Leader ? "Float and leader" : "Float";
        }

        // How well the bait's depth suits a fish: bottom feeders want it on the
        // bottom, others within their feeding band.
        internal static float DepthFactor(FishDefinition f, float baitDepth, float waterDepth)
        {
            // Bosses, and lures with no set depth (-1), get a neutral 1.
            if (baitDepth < 0f || BossFish.IsBoss(f.Id))
            {
                return 1f;
            }

            // Bottom feeders get 2.5 within 1.5 m of the floor and 0.4 anywhere higher.
            if (f.Bottom)
            {
                return waterDepth - baitDepth <= NearBottom ? 2.5f : 0.4f;
            }

            if (f.FeedMaxDepth <= 0f)
            {
                return 1f;
            }

            if (baitDepth >= f.FeedMinDepth && baitDepth <= f.FeedMaxDepth)
            {
                return 2f;
            }

            // Outside the feeding band the factor falls from 0.6 to 0.15 over 8 m; 4 m off gives
            // 0.375.
            float off = baitDepth < f.FeedMinDepth ? f.FeedMinDepth - baitDepth : baitDepth - f.FeedMaxDepth;
            return Mathf.Lerp(0.6f, 0.15f, Mathf.Clamp01(off / 8f));
        }

        // How hard wind and water push on a rig - stronger at sea and in storms.
        internal static float WaterPush(FishingSession s)
        {
            // Without an environment there is no push, so nothing drifts.
            if (EnvMan.instance == null)
            {
                return 0f;
            }

            // At sea in wind 0.8 with rain the push is (0.6 + 0.96) × 1.5 = 2.34; calm freshwater
            // is 0.15.
            float wind = Mathf.Clamp01(EnvMan.instance.GetWindIntensity());
            float push = s.Ocean ? 0.6f + 1.2f * wind : 0.15f + 0.4f * wind;
            if (EnvMan.IsWet() && wind > 0.6f)
            {
                push *= 1.5f;
            }

            return push;
        }

        // A weight too light for the water gets dragged along the bottom.
        private static bool UpdateDrift(Player player, FishingSession s)
        {
            // Only weighted open-water rigs drift, and never while reeling; this method returns
            // true on every path.
            if (s.Weight == null || EnvMan.instance == null || s.IceHole)
            {
                s.Dragged = false;
                return true;
            }

            // Drift happens only when the push beats the weight's Hold.
            float excess = WaterPush(s) - s.Weight.Hold;
            bool dragged = excess > 0f && !_reelingNow;
            // The warning shows when dragging starts and at most once every 20 s.
            if (dragged && !s.Dragged && Time.time > s.DragWarnedAt + 20f)
            {
                s.DragWarnedAt = Time.time;
                Msg("The water's dragging your " + Loc.Text(s.Weight.Name) + " along the bottom - a heavier weight would hold.");
            }

            s.Dragged = dragged;
            if (!dragged)
            {
                return true;
            }

            Vector3 windDir = EnvMan.instance.GetWindDir();
            windDir.y = 0f;
            if (windDir.sqrMagnitude < 0.0001f)
            {
                return true;
            }

            // The rig moves downwind at 0.6 m/s per unit of push over the Hold, at most 1.5 m/s.
            float speed = Mathf.Min(1.5f, excess * 0.6f);
            Vector3 before = s.FloatPos;
            s.FloatPos += windDir.normalized * speed * Time.deltaTime;
            KeepFloat(player, s);
            // A step into water under 0.4 m deep is undone; otherwise depth and bait depth follow
            // the new spot, keeping the Carolina lift.
            if (ZoneSystem.instance != null)
            {
                float depth = WaterLevel() - ZoneSystem.instance.GetGroundHeight(s.FloatPos);
                if (depth < 0.4f)
                {
                    s.FloatPos = before;
                    s.Dragged = false;
                    return true;
                }

                s.Depth = depth;
                s.BaitDepth = Mathf.Max(0.3f, depth - 0.2f - (s.RigName == "Carolina rig" ? CarolinaLift : 0f));
            }

            return true;
        }

        private static void LoseRig(Player player, FishingSession s)
        {
            // A prepaid line only records the loss.
            if (s.Prepaid)
            {
                s.RigLost = true;
                return;
            }

            if (s.Weight != null && Tackle.WeightOn(player)?.Id == s.Weight.Id)
            {
                Tackle.UseOne(player, 3);
            }

            if (s.Leader && Tackle.LeaderOn(player) != null)
            {
                Tackle.UseOne(player, 4);
            }
        }

        // A one-line description of the rig, for the HUD.
        internal static string RigSummary(Player player)
        {
            // During a session it describes the live rig, which is empty for an unweighted lure
            // whose depth is -1.
            FishingSession s = _session;
            if (s != null && s.BaitDepth >= 0f)
            {
                return s.RigName + " · " +
                    (s.Weight != null && s.RigName != "Carolina rig"
                        ? "on the bottom"
                        : string.Format("{0:0.#} m down", s.BaitDepth)) +
                    (s.Dragged ? " · dragging" : "");
            }

            if (s != null)
            {
                return "";
            }

            // With no line out it previews the rig the tackle slots would make.
            BaitDefinition lure = Tackle.LureOn(player);
            TackleDefinition weight = RigWeight(player, lure);
            bool leader = Tackle.LeaderOn(player) != null;
            if (lure != null)
            {
                return weight == null ? "" : "Texas rig · " + Loc.Text(weight.Name);
            }

            if (weight != null)
            {
                return leader && weight.Rig == "Carolina"
                    ? "Carolina rig · just off the bottom"
                    : "Bottom rig · " + Loc.Text(weight.Name);
            }

            return leader
                ? string.Format("Float and leader · {0:0.#} m", Tackle.LeaderLength(player))
                : string.Format("Float · {0:0} m", FloatHangDepth);
        }

        private static bool IsSerpent(FishingSession s)
        {
            // Only a boss whose definition is marked Serpent runs the serpent script.
            return s.Boss != null && s.Boss.Serpent;
        }

        // A serpent boss circles, charges at the angler, rears out of the water
        // and crashes down, or lashes its tail.
        private static void UpdateSerpent(Player player, FishingSession s, float dt, bool exhausted, bool pulling)
        {
            // A state machine on s.Serpent: from None it picks a circle, a charge or a tail slap;
            // a charge becomes a rear, and a rear ends in a crash.
            float now = Time.time;
            float scale = s.Boss.Scale;
            Vector3 at = FishPos(player, s);
            string name = BossFish.Phrase(s.Fish.Name);
            // An exhausted serpent crashes if it is still mid-rear, then stops all moves.
            if (exhausted)
            {
                if (s.Serpent == SerpentMove.Rear && !s.RearCrashed)
                {
                    Crash(player, s, at, scale);
                }

                s.Serpent = SerpentMove.None;
                return;
            }

            switch (s.Serpent)
            {
                case SerpentMove.None:
                {
                    // A new move waits for NextSerpentMove, which each finished move sets.
                    if (now < s.NextSerpentMove)
                    {
                        return;
                    }

                    // Phase 0 always circles. Phase 1 circles on a roll under 0.5 and charges
                    // otherwise. Phase 2 circles under 0.35, tail-slaps over 0.75 and charges in
                    // between.
                    float roll = Random.value;
                    if (s.FightPhase == 0 || roll < (s.FightPhase == 1 ? 0.5f : 0.35f))
                    {
                        StartCircle(s, now);
                        return;
                    }

                    if (s.FightPhase == 2 && roll > 0.75f)
                    {
                        TailSlap(player, s, at, scale, now, name);
                        return;
                    }

                    // A charge lasts 1.6-2.3 s, unless it reaches ChargeNearest first.
                    s.Serpent = SerpentMove.Charge;
                    s.SerpentStart = now;
                    s.SerpentUntil = now + Random.Range(1.6f, 2.3f);
                    s.Running = false;
                    s.AngleSpeed = 0f;
                    Msg(name + " charges at you - reel in the slack!");
                    GameCamera.instance?.AddShake(player.transform.position, 30f, 1.2f, false);
                    return;
                }

                case SerpentMove.Circle:
                    // While circling the serpent counts as running, and StateTimer is held so the
                    // run doesn't end before the circle does.
                    s.Running = true;
                    s.StateTimer = Mathf.Max(s.StateTimer, s.SerpentUntil - now);
                    // Circle speed is 18°/s plus 5 per fight phase, in the chosen direction.
                    s.AngleSpeed = Mathf.Sign(s.AngleSpeed != 0f ? s.AngleSpeed : s.CircleDir) * (18f + 5f * s.FightPhase);
                    if (now >= s.NextHump)
                    {
                        s.NextHump = now + Random.Range(1.3f, 2f);
                        s.HookedFish?.Surface(0.35f * scale, 1.4f);
                        FishingFx.FishSplash(at, 0.7f * scale, true);
                        AnglerSync.Fx(player, FishFx.Hump, 0.35f * scale);
                    }

                    if (now >= s.SerpentUntil)
                    {
                        s.Serpent = SerpentMove.None;
                        s.Running = false;
                        s.StateTimer = Random.Range(1.5f, 2.5f);
                        s.NextSerpentMove = now + Random.Range(2f, 4f);
                    }

                    return;

                case SerpentMove.Charge:
                    s.Running = false;
                    s.StateTimer = Mathf.Max(s.StateTimer, 1f);
                    // The serpent closes in, so the line shortens at ChargeSpeed down to
                    // ChargeNearest.
                    s.LineDistance = Mathf.Max(ChargeNearest, s.LineDistance - ChargeSpeed * dt);
                    // Tension decays by e^(−2.5 dt), halving about every 0.28 s during the charge.
                    s.Tension *= Mathf.Exp(-2.5f * dt);
                    if (now >= s.NextHump)
                    {
                        s.NextHump = now + 0.3f;
                        FishingFx.FishSplash(at, 0.6f * scale, true);
                    }

                    // The rear starts when the charge times out or closes to its nearest distance.
                    if (now >= s.SerpentUntil || s.LineDistance <= ChargeNearest)
                    {
                        s.Serpent = SerpentMove.Rear;
                        s.SerpentStart = now;
                        s.SerpentUntil = now + RearRise + RearHold + RearFall;
                        s.RearCrashed = false;
                        s.HookedFish?.Rear(player.transform.position, 0.6f * scale, RearRise, RearHold, RearFall);
                        FishingFx.FishSplash(at, 1.2f * scale, true);
                        AnglerSync.Fx(player, FishFx.Rear, 0.6f * scale);
                        GameCamera.instance?.AddShake(player.transform.position, 30f, 1.5f, false);
                        MessageHud.instance?.ShowBiomeFoundMsg(name + " rears out of the water!", false);
                    }

                    return;

                case SerpentMove.Rear:
                    s.Running = false;
                    s.StateTimer = Mathf.Max(s.StateTimer, 1f);
                    // Pulling while it's up in the air tires it.
                    if (pulling && now < s.SerpentStart + RearRise + RearHold)
                    {
                        // Pulling while it is raised drains 4.8 stamina per second.
                        s.FishStamina = Mathf.Max(0f, s.FishStamina - 4.8f * dt);
                    }

                    // The crash lands once, at 80% of the fall.
                    if (!s.RearCrashed && now >= s.SerpentStart + RearRise + RearHold + RearFall * 0.8f)
                    {
                        Crash(player, s, at, scale);
                    }

                    // After the rear, the next move waits 2.5-4.5 s.
                    if (now >= s.SerpentUntil)
                    {
                        s.Serpent = SerpentMove.None;
                        s.NextSerpentMove = now + Random.Range(2.5f, 4.5f);
                    }

                    return;

                default:
                    return;
            }
        }

        private static void StartCircle(FishingSession s, float now)
        {
            // The circle lasts 4-6.5 s.
            s.Serpent = SerpentMove.Circle;
            s.SerpentStart = now;
            s.SerpentUntil = now + Random.Range(4f, 6.5f);
            s.CircleDir = Random.value < 0.5f ? -1f : 1f;
            // AngleSpeed holds only the direction here; the Circle case sets the real speed on the
            // next frame.
            s.AngleSpeed = s.CircleDir;
            s.NextHump = now + 0.4f;
        }

        private static void Crash(Player player, FishingSession s, Vector3 at, float scale)
        {
            // The crash adds 20 tension and splashes both at the serpent and 2 m toward the
            // angler.
            s.RearCrashed = true;
            FishingFx.FishSplash(at, 2.2f * scale, true);
            FishingFx.FishSplash(at + (player.transform.position - at).normalized * 2f, 1.4f * scale, true);
            AnglerSync.Fx(player, FishFx.Crash, scale);
            GameCamera.instance?.AddShake(player.transform.position, 30f, 2.2f, false);
            s.Tension += 20f;
        }

        private static void TailSlap(Player player, FishingSession s, Vector3 at, float scale, float now, string name)
        {
            // A tail slap adds 12 tension and leaves the serpent free for a new move 1.5-3 s
            // later.
            s.HookedFish?.Surface(0.25f * scale, 0.6f);
            FishingFx.FishSplash(at, 1.8f * scale, true);
            AnglerSync.Fx(player, FishFx.TailSlap, 0.25f * scale);
            GameCamera.instance?.AddShake(player.transform.position, 30f, 1f, false);
            s.Tension += 12f;
            s.NextSerpentMove = now + Random.Range(1.5f, 3f);
            Msg(name + " lashes the water with its tail!");
        }
    }
}
