using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimDeepWaters
{
  /// <summary>The two prestige rewards.</summary>
  internal static class Endgame
  {
      public const string AllfatherRod = "VDW_Rod_allfather";
      public const string Regalia = "VDW_Buff_regalia_njord";

      // Landings of every boss fish needed to unlock each.
      public const int RodLandings = 1;
      public const int RegaliaLandings = 3;

      static IEnumerable<FishDefinition> Bosses => ContentRegistry.Fish.Values.Where(f => BossFish.IsBoss(f.Id));
      public static int BossCount => Bosses.Count();

      public static int Landed(Player p, string fishId) => Mastery.Count(p, fishId);

      // "Every boss fish, N times"
      public static int BossesAtLeast(Player p, int times) => Bosses.Count(f => Landed(p, f.Id) >= times);

      // locked until you've earned it, same as a trophy
      public static bool Locked(Player p, string prefabName)
      {
          // With no boss fish registered, BossCount is 0 and nothing is locked.
          if (prefabName == AllfatherRod) return BossesAtLeast(p, RodLandings) < BossCount;
          if (prefabName == Regalia)      return BossesAtLeast(p, RegaliaLandings) < BossCount;
          return false;
      }

      // Raise the cost of boss lures by the number of that boss fish landed (capped at three times).
      // Base costs cached from the first read - never compound.
      static readonly Dictionary<string, int[]> BaseAmounts = new Dictionary<string, int[]>();
      const int MaxCostFactor = 3;
      const float PricePerLanding = 0.5f;

      [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Show))]
      static class WitchPrices
      {
          /// <summary>
          /// Runs as a prefix so the list is priced before the store shows it.
          /// </summary>
          static void Prefix(Trader trader)
          {
              if (trader != null && Player.m_localPlayer != null)
                  RaiseWitchPrices(trader, Player.m_localPlayer);
          }
      }
      static readonly Dictionary<string, int> BasePrices = new Dictionary<string, int>();

      static IEnumerable<(FishDefinition fish, string prefab)> BossLures() =>
          Bosses.Select(f => (f, lure: BossFish.ForFish(f.Id)?.LureId)).Where(x => !string.IsNullOrEmpty(x.lure))
                .Select(x => (x.f, prefab: "VDW_Bait_" + x.lure));

      static void RaiseWitchPrices(Trader trader, Player p)
      {
          if (TraderSales.KeyOf(trader) != "BogWitch") return;
          // the shop raises the list price itself, from the base price it first saw
          foreach (var (fish, prefab) in BossLures())
              foreach (var item in trader.m_items.Where(t =>
                  t.m_prefab != null && t.m_prefab.gameObject.name == prefab))
              {
                  // The first price seen for each prefab is kept, because m_price is overwritten
                  // on every Show and rereading it would compound.
                  if (!BasePrices.TryGetValue(prefab, out int baseP)) BasePrices[prefab] = baseP = item.m_price;
                  // Zero landings keep the base price, and four or more reach the 3× cap.
                  float f = Mathf.Min(1f + PricePerLanding * Landed(p, fish.Id), MaxCostFactor);
                  // Rounds to the nearest 10. For example, a base of 35 with one landing gives 35
                  // × 1.5 = 52.5, which is stored as 50.
                  item.m_price = Mathf.RoundToInt(baseP * f / 10f) * 10;
              }
      }


      [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
      static class OnSpawn
      {
          static void Postfix(Player __instance)
          {
              // Only the local player's counts reshape the shared recipes.
              if (__instance == Player.m_localPlayer) RefreshLureCosts(__instance);
          }
      }

      public static void RefreshLureCosts(Player p)
      {
          if (ObjectDB.instance == null) return;

          foreach (var (fish, prefab) in BossLures())
          {
              Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r =>
                  r != null && r.m_item != null && r.m_item.gameObject.name == prefab);
              if (recipe == null || recipe.m_resources == null) continue;

              // Remember the base amounts - they should never compound.
              if (!BaseAmounts.TryGetValue(prefab, out int[] amounts) || amounts.Length != recipe.m_resources.Length)
                  BaseAmounts[prefab] = amounts = recipe.m_resources.Select(r => r.m_amount).ToArray();

              int landed = Landed(p, fish.Id);
              // skip the first requirement - it keeps its base amount
              for (int i = 1; i < recipe.m_resources.Length; i++)
                  recipe.m_resources[i].m_amount = Math.Min(amounts[i] + landed, amounts[i] * MaxCostFactor);
          }
      }
      public static string NextStep(Player p)
      {
          int rod = BossesAtLeast(p, RodLandings), reg = BossesAtLeast(p, RegaliaLandings), total = BossCount;
          // The regalia goal is only reported once the rod is earned, and an empty string means
          // both are done.
          if (rod < total) return $"Allfather's Rod: land every boss fish ({rod} of {total})";
          if (reg < total) return $"Njord's Regalia: land every boss fish 3 times ({reg} of {total})";
          return "";
      }
  }

  }
