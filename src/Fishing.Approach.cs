using UnityEngine;

namespace ValheimDeepWaters
{
  /// <summary>
  /// What the bait draws in - and what's put off by it.
  ///
  /// These are the fish that are *approaching* your bobber, not fish you've hooked: a shadow
  /// moves in, then either takes it (the tug) or shies off (an early strike at nothing).
  /// Several arrive before a bite comes, and the first to commit is the one that bites.
  /// </summary>
  internal sealed class Suitor
  {
      public FishDefinition Fish;
      public HookedFishVisual Visual;     // the actual fish, drifting under the surface
      public SuitorState State;
      public Vector3 Home;                // where the fish was when you cast
      public Vector3 Pos;
      public Vector3 Waypoint;            // current wander target
      public float NextWaypoint;          // when to pick a new one
      public float Depth;                 // how deep down it hangs
      public float DecideTime;            // when it'll make its mind up (approach, or circle off)
      public float WeightKg;              // THIS fish's weight, rolled now: the visual and the hook check use it
      public bool TakesBait;              // rolled up front: interest in the bait, boosted by the trailer

      public bool HookTooSmall;           // rolled in SETUP, not at the bite: the visual shows it from the start
      public int FakeNibblesLeft;         // pestering: mouths it, then lets go - a few times before really taking it
      public bool RetrieveChecked;        // the retrieve roll happens once, when a lure's first strike arrives...
      public float NextNibble;            // ...and what follows is the shared nibble engine
      public float LastNibble = -100f;    // when it last mouthed the bait - a strike soon after is TIMED, not a reflex
      public float LeaveUntil;            // until which a spooked fish is still visibly leaving
      public float FleeUntil;             // until which a fish spooked BY YOU is running
  }

  internal static class FishApproach
  {
      const float WanderSpeed = 1.1f;     // swimming around until it sees something worth a look
      const float ApproachSpeed = 1.7f;   // swimming over to inspect the bait
      const float LeaveSpeed = 4f;        // darting off
      const float StrikeWindow = 0.6f;    // how soon "matched the strike" counts as a reflex, not a guess

      // A lure is a thing being pulled through the water - it doesn't sit there waiting.
      static float Chase(FishingSession s) => s.Lure != null ? ApproachSpeed * 2.2f : ApproachSpeed;
      const float WanderRadius = 6f;
      const int FishAroundBait = 2;       // fish attracted to the bait at once (buffs can add more)
      const int MinNibbles = 1;           // bites before a fish TAKES the bait - it mouths it, doesn't commit
      const int MaxNibbles = 3;

      /// <summary>Fish coming over to look at the bait.</summary>
      public static void Spawn(FishingSession s, Vector3 bobberPos, float firstDecideDelay, bool quick)
      {
          Player p = Player.m_localPlayer;
          int extraFish = Mathf.RoundToInt(FishingBuffs.Total(p, "ExtraFish", s.Spot));
          int pesters = Mathf.RoundToInt(FishingBuffs.Total(p, "Nibbles", s.Spot));   // drops the fish's bite count
          float baitDraw = FishingBuffs.Total(p, "BaitInterest", s.Spot);
          float weightBonus = FishingBuffs.Total(p, "FishWeight", s.Spot);

          s.Nearby = FishingController.ScanNearbyFish(s.Spot);

          // The count stays between 1 and 9 whatever the buffs say. A null roll below still skips
          // a fish, so fewer, even none, can appear.
          int count = Mathf.Clamp(FishAroundBait + extraFish, 1, 9);
          for (int i = 0; i < count; i++)
          {
              FishDefinition fish = FishingController.RollSuitorFish(s);
              if (fish == null) continue;

              var f = new Suitor { Fish = fish, State = SuitorState.Wander };

              // Prefer a spot the fish's own school is already at. The first one still lands
              // close (so the opening bite isn't a minute away).
              Vector3 nearby;
              // A quick cast ignores the school. A school point counts only where the water is at
              // least 1.2 deep, and it is flattened to the bobber's height.
              f.Home = (!quick && s.Nearby.TryGetValue(fish.Id, out nearby)
                        && PointDepth(nearby, s.WaterY) >= 1.2f)
                  ? new Vector3(nearby.x, bobberPos.y, nearby.z)
                  : FindSpawnPoint(s, bobberPos, quick && i == 0 ? 2.5f : 0f);
              // Stay well above the sea floor: cap the hover height below what the spot can hold.
              f.Depth      = Random.Range(
                  0.5f,
                  Mathf.Max(0.6f, Mathf.Min(1.6f, PointDepth(f.Home, s.WaterY) - 0.3f)));
              f.Pos        = new Vector3(f.Home.x, s.WaterY - f.Depth, f.Home.z);
              f.Waypoint   = f.Pos;
              f.WeightKg   = FishingController.RollWeight(fish, weightBonus);   // the real roll, shown as the real fish
              // your hook against the fish's weight - decided HERE, before anything moves, so
              // the visual is honest from the first frame of the approach
              f.HookTooSmall = !quick && FishingController.HookFarTooSmall(s.Hook, f.WeightKg);
              // On a quick cast every fish takes the bait. A hook that is far too small always
              // means no take, and otherwise the chance is species interest plus buff plus rig.
              f.TakesBait  = quick || (!f.HookTooSmall && Random.value < FishingController.BaitInterest(fish, s.Bait, s.Trailer) + baitDraw + s.RigInterest);
              // each one pesters the bait a little first (it nips and lets go).
              // a LURE gets no preamble: it's a moving thing, so a fish either chases it or it doesn't
              f.FakeNibblesLeft = (quick || s.Lure != null) ? 0 : Mathf.Max(0, Random.Range(MinNibbles, MaxNibbles + 1) - pesters);
              // Travel time uses the base approach speed, not the faster lure chase.
              float travel = Vector3.Distance(f.Pos, bobberPos) / ApproachSpeed;
              // the first one shows up in time to matter; the rest trickle in afterwards,
              // so the bite doesn't come at the mercy of however long the first took to arrive
              f.DecideTime = i == 0
                               ? Time.time + Mathf.Max(quick ? 0f : 0.8f, firstDecideDelay - travel)
                               : Time.time + firstDecideDelay + Random.Range(3f, 8f) * i;

              // A real fish under the surface - its own size from the moment it appears, since
              // the weight is known up front.
              if (ContentRegistry.FishItems.TryGetValue(fish.Id, out GameObject prefab))
                  // a boss SWIMMING UP looks like one - not like a minnow with a boss's name
                  f.Visual = HookedFishVisual.Create(prefab, ContentRegistry.ModelKeyFor(fish),
                                     BossFish.ScaleFor(fish.Id) * FishSize.ModelScale(fish, f.WeightKg));
              if (f.Visual != null)
              {
                  f.Visual.StayUnder = 0.15f;
                  f.Visual.Position  = f.Pos;
                  f.Visual.Intensity = 0.15f;
              }

              s.Suitors.Add(f);
          }

          // The respawn timer is disarmed here, so the next quiet spell starts a fresh 4..9 s
          // wait.
          s.NextRespawn = 0f;
      }

      /// <summary>
      /// Steps the fish around. Returns a fish that's ready to bite (and takes the bait),
      /// or null. Fish that simply lose interest are swum off.
      ///
      /// With a lure, a fish that would take it first gets one roll on the retrieve style;
      /// if that fails it follows the lure and turns away.
      /// </summary>
      public static Suitor Update(FishingSession s, BobberVisual bobber, Vector3 bobberPos, bool waiting = false)
      {
          float now = Time.time;
          float dt  = Time.deltaTime;
          Suitor biteReady = null;

          // The DECISION moment is over as soon as any fish is on the way - so what "decides"
          // the bigger fish doesn't depend on which one its roll happened to come up faster for.
          bool committed = !waiting;
          foreach (Suitor x in s.Suitors)
              if (x.State == SuitorState.Approach || x.State == SuitorState.Nibbling) committed = true;

          // The loop runs backwards because Remove(s, i) drops entries from the list mid-loop.
          for (int i = s.Suitors.Count - 1; i >= 0; i--)
          {
              Suitor f = s.Suitors[i];

              // a player within hearing range startles the fish
              if (f.State != SuitorState.Leaving && f != s.Biter)
              {
                  Player spook = ScaredBy(f.Pos);
                  if (spook != null) Flee(f, spook.transform.position, s.WaterY);
              }

              switch (f.State)
              {
                  case SuitorState.Fleeing:
                      // a bolt, not a reset: it's gone for a few seconds, THEN it wanders again
                      Vector3 spookTo = Vector3.MoveTowards(f.Pos, f.Waypoint, 4f * dt);
                      // The fish only moves where the water stays deep enough. Otherwise it holds
                      // still until FleeUntil.
                      if (PointDepth(spookTo, s.WaterY) >= f.Depth + 0.2f) f.Pos = spookTo;
                      SetVisual(f, 0.9f);
                      // Setting NextWaypoint to now forces a fresh wander waypoint on the next
                      // frame.
                      if (now >= f.FleeUntil) { f.State = SuitorState.Wander; f.NextWaypoint = now; }
                      break;

                  case SuitorState.Wander:
                      if (!committed && now >= f.DecideTime)
                      {
                          // earns its place in the running
                          f.State = SuitorState.Approach;
                          // Setting this at once keeps a second fish from also starting its
                          // approach later in this same frame.
                          committed = true;
                      }
                      else
                      {
                          if (now >= f.NextWaypoint || FlatDist(f.Pos, f.Waypoint) < 0.3f) PickWanderWaypoint(f, s.WaterY);
                          MoveToward(f, f.Waypoint, WanderSpeed, dt);
                          SetVisual(f, 0.15f);
                      }
                      break;

                  case SuitorState.Approach:
                  {
                      Vector3 target = BaitTarget(f, bobberPos);
                      MoveToward(f, target, Chase(s), dt);
                      SetVisual(f, 0.3f);

                      // The first nibble follows 0.4..1 s after arriving.
                      if (Vector3.Distance(f.Pos, target) < 0.3f)
                      {
                          f.State = SuitorState.Nibbling;
                          f.NextNibble = now + Random.Range(0.4f, 1f);
                      }
                      break;
                  }

                  case SuitorState.Nibbling:
                  {
                      Vector3 target = BaitTarget(f, bobberPos);
                      // still MOVING: it hangs a little behind the bait, and closes right in
                      // just after a nip.
                      float sinceBite = now - f.LastNibble;
                      Vector3 to = bobberPos - f.Pos; to.y = 0f;
                      Vector3 behind = to.sqrMagnitude > 0.0001f ? to.normalized : Vector3.zero;
                      // The fish sits 0.2 behind the bait, except in the 0.25 s right after a nip.
                      Vector3 chaseTo = target - behind * (sinceBite < 0.25f ? 0f : 0.2f);
                      MoveToward(f, chaseTo, Chase(s), dt);
                      SetVisual(f, sinceBite < 0.3f ? 0.7f : 0.35f);

                      // Outside waiting, a nibbling fish only hovers and never bites.
                      if (!waiting || now < f.NextNibble) break;

                      // A non-taker mouths the bait once and then leaves. The tug is bigger when
                      // the hook was too small for it.
                      if (!f.TakesBait)
                      {
                          // the hook it's seen isn't one for its size - it bites and spits it out
                          bobber?.Nibble(f.HookTooSmall ? 0.12f : 0.05f);
                          FishingFx.Nibble(bobberPos, strong: true);
                          f.LastNibble = now;
                          FishingController.Notify(f.HookTooSmall
                              ? "Something big mouths the " + (s.Lure != null ? "lure" : "bait") + "... your hook's far too small for it."
                              : "Something " + (s.Lure != null ? "strikes short at the lure" : "nibbles at the bait") + "... and loses interest.");
                          Leave(f, bobberPos);
                      }
                      else if (f.FakeNibblesLeft > 0)
                      {
                          // pesters it again - another fake mouth, then off for a moment
                          bobber?.Nibble(Random.Range(0.06f, 0.11f));
                          FishingFx.Nibble(bobberPos, strong: true);
                          f.Visual?.Dart();
                          f.FakeNibblesLeft--;
                          f.LastNibble = now;
                          f.NextNibble = now + Random.Range(0.9f, 1.9f);
                      }
                      else
                      {
                          // it commits
                          if (s.Lure != null && s.Boss == null && !f.RetrieveChecked)
                          {
                              // ONE roll, on ITS retrieve (its species' own preference, the
                              // style's own acceptance). What follows is the shared nibble
                              // engine's, unchanged.
                              f.RetrieveChecked = true;
                              float factor = Retrieves.Factor(f.Fish, s.Lure, s.Style);
                              if (Random.value < Retrieves.StrikeChance(factor))
                              {
                                  // A later commit in the same frame would overwrite this. Since
                                  // the list runs backwards, the lowest index wins.
                                  biteReady = f;
                              }
                              else
                              {
                                  FishingController.Notify("A " + f.Fish.Name + " follows your lure... and turns away. ("
                                      + Retrieves.Name(s.Style) + " isn't doing it for this one.)");
                                  Leave(f, bobberPos);
                              }
                          }
                          else
                          {
                              biteReady = f;
                          }
                      }
                      break;
                  }

                  case SuitorState.Leaving:
                      break;
              }

              // This runs after the switch, so a fish sent off this frame starts moving at once.
              if (f.State == SuitorState.Leaving)
              {
                  MoveToward(f, f.Waypoint, LeaveSpeed, dt);
                  SetVisual(f, 0.9f);
                  if (now >= f.LeaveUntil) Remove(s, i);
              }
          }

          // When the water's gone quiet, more fish arrive on their own - not just on tab-casts -
          // so one that spooked off or was reeled in isn't the end of it.
          if (waiting && biteReady == null && !AnyActive(s))
          {
              // The first quiet frame arms a 4..9 s timer, and Spawn disarms it again.
              if (s.NextRespawn <= 0f)
                  s.NextRespawn = now + Random.Range(4f, 9f);
              else if (now >= s.NextRespawn)
                  Spawn(s, bobberPos, FishingController.RollWait(s.Bait, s.Spot, null, s.Ocean, s.Depth, s.Biome), false);
          }

          return biteReady;
      }

      /// <summary>Anyone within their own hearing range. A fish won't swim up to a band playing beside your boat.</summary>
      public static Player ScaredBy(Vector3 pos)
      {
          foreach (Player p in Player.GetAllPlayers())
          {
              if (p == null) continue;
              // Noise range is capped at 100 m. Any positive Stealth buff stops that player
              // spooking fish at all.
              float range = Mathf.Min(p.GetNoiseRange(), 100f);

              if (Vector3.Distance(p.transform.position, pos) < range
               && FishingBuffs.Total(p, "Stealth") <= 0f)          // a stealth buff muffles you against fish too
                  return p;
          }
          return null;
      }

      /// <summary>Striking just after a nibble takes the bait back from that fish.</summary>
      public static bool TryEarlyStrike(FishingSession s, Vector3 bobberPos)
      {
          foreach (Suitor f in s.Suitors)
          {
              if (f.State != SuitorState.Nibbling) continue;
              // Only the first nibbling fish inside the 0.6 s window is sent off, and the rest
              // keep nibbling.
              if (Time.time - f.LastNibble > StrikeWindow) continue;   // you struck too late - that's a miss, not a save

              Leave(f, bobberPos);

              // The wandering fish hold off a few seconds more before deciding.
              foreach (Suitor o in s.Suitors)
                  if (o.State == SuitorState.Wander)
                      o.DecideTime = Mathf.Max(o.DecideTime, Time.time + Random.Range(3f, 6f));
              return true;
          }
          return false;
      }

      /// <summary>
      /// Sends every fish off, bar the one given.
      /// </summary>
      public static void ScatterAll(FishingSession s, Vector3 bobberPos, Suitor except = null)
      {
          foreach (Suitor o in s.Suitors)
              if (o != except && o.State != SuitorState.Leaving) Leave(o, bobberPos);
      }

      /// <summary>
      /// A fish spooked by a player bolts away from them for a few seconds, and takes its time
      /// before deciding on the bait again.
      /// </summary>
      public static void Flee(Suitor f, Vector3 from, float waterY)
      {
          Vector3 away = f.Pos - from; away.y = 0f;
          // Directly below the player, the fish picks a random direction. The y is cleared again
          // because the sphere sample has height.
          if (away.sqrMagnitude < 0.01f) away = Random.insideUnitSphere;
          away.y = 0f;
          f.Waypoint = f.Pos + away.normalized * 8f;
          f.Waypoint.y = waterY - f.Depth;     // it RUNS - it doesn't surface to flee
          f.State = SuitorState.Fleeing;
          f.FleeUntil = Time.time + Random.Range(1.5f, 3f);
          // For example, a flee ending at 3 s means no decision before 5..8 s.
          f.DecideTime = Mathf.Max(f.DecideTime, f.FleeUntil + Random.Range(2f, 5f));   // and if it does come back, it takes its time
      }

      /// <summary>
      /// The fish loses interest and swims off, away from the bobber.
      /// </summary>
      public static void Leave(Suitor f, Vector3 bobberPos)
      {
          Vector3 away = f.Pos - bobberPos;
          away.y = 0f;
          if (away.sqrMagnitude < 0.01f) away = Random.insideUnitSphere;   // it was right on top of you
          away.y = 0f;
          // At 4 m/s, the 14 m takes exactly 3.5 s, matching LeaveUntil, so the fish is removed
          // about as it arrives.
          f.Waypoint = f.Pos + away.normalized * 14f + Vector3.down * 0.5f;   // it swims off, it doesn't surface
          f.State = SuitorState.Leaving;
          f.LeaveUntil = Time.time + 3.5f;
      }

      public static void Remove(FishingSession s, Suitor f)
      {
          int i = s.Suitors.IndexOf(f);
          // Nothing happens if the fish is not in the list.
          if (i >= 0) Remove(s, i);
      }

      static void Remove(FishingSession s, int i)
      {
          Suitor f = s.Suitors[i];
          if (f.Visual != null) Object.Destroy(f.Visual.gameObject);
          s.Suitors.RemoveAt(i);
      }

      /// <summary>The session ended - the fish in view go too.</summary>
      public static void DestroyAll(FishingSession s)
      {
          foreach (Suitor f in s.Suitors)
              if (f.Visual != null) Object.Destroy(f.Visual.gameObject);
          s.Suitors.Clear();
      }

      /// <summary>Brings the wandering fish's decision forward by the given seconds.</summary>
      public static void SpeedUp(FishingSession s, float seconds)
      {
          foreach (Suitor f in s.Suitors)
              if (f.State == SuitorState.Wander)
                  f.DecideTime = Mathf.Max(Time.time + 0.3f, f.DecideTime - seconds);
      }

      // --- movement helpers ---------------------------------------------------

      static bool AnyActive(FishingSession s)
      {
          foreach (Suitor f in s.Suitors)
              if (f.State != SuitorState.Leaving) return true;
          return false;
      }

      // Where a fish hangs while it's at the bait.
      static Vector3 BaitTarget(Suitor f, Vector3 bobberPos)
      {
          Vector3 fromFish = f.Pos - bobberPos;
          fromFish.y = 0f;
          // If the fish is straight below the bobber, it faces forward, so normalizing never sees
          // a zero vector.
          fromFish = fromFish.sqrMagnitude > 0.0001f ? fromFish.normalized : Vector3.forward;
          return bobberPos + fromFish * 0.25f + Vector3.down * 0.45f;  // hangs just in front of / below the bobber
      }

      static void PickWanderWaypoint(Suitor f, float waterY)
      {
          // several attempts: a fish that never gets a waypoint never wanders.
          for (int a = 0; a < 6; a++)
          {
              Vector2 offset = Random.insideUnitCircle * WanderRadius;
              Vector3 c = new Vector3(f.Home.x + offset.x, waterY - f.Depth, f.Home.z + offset.y);
              // never set off for a point too shallow to sit at, nor for one where the way
              // there passes through water too shallow for it.
              if (PointDepth(c, waterY) < f.Depth + 0.3f) continue;
              if (PointDepth((c + f.Pos) * 0.5f, waterY) < f.Depth + 0.3f) continue;
              f.Waypoint = c;
              break;
          }
          f.NextWaypoint = Time.time + Random.Range(3f, 5f);
      }

      /// <summary>Water depth at a point (0 until ZoneSystem exists).</summary>
      static float PointDepth(Vector3 p, float waterY)
          => ZoneSystem.instance != null ? waterY - ZoneSystem.instance.GetGroundHeight(p) : 0f;

      static Vector3 FindSpawnPoint(FishingSession s, Vector3 bobberPos, float fixedDistance)
      {
          for (int a = 0; a < 12; a++)
          {
              // A fixed distance puts every try on a ring of exactly that radius. Otherwise each
              // try is 5..10 m out.
              float dist       = fixedDistance > 0f ? fixedDistance : Random.Range(5f, 10f);
              Vector2 d        = Random.insideUnitCircle.normalized;
              Vector3 c        = bobberPos + new Vector3(d.x, 0f, d.y) * dist;

              if (PointDepth(c, s.WaterY) >= 1.2f) return c;
          }

          // Fallback: just close by.
          Vector2 near = Random.insideUnitCircle * 2f;
          return bobberPos + new Vector3(near.x, 0f, near.y);
      }

      static void MoveToward(Suitor f, Vector3 target, float speed, float dt)
      {
          f.Pos = Vector3.MoveTowards(f.Pos, target, speed * dt);
      }

      static float FlatDist(Vector3 a, Vector3 b)
      {
          a.y = 0f; b.y = 0f;
          return Vector3.Distance(a, b);
      }

      static void SetVisual(Suitor f, float intensity)
      {
          // Without a visual the fish still moves, since only f.Pos is tracked.
          if (f.Visual == null) return;
          f.Visual.Position  = f.Pos;
          f.Visual.Intensity = intensity;
      }
  }
}
