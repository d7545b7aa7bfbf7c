/*
 * Builds Harmony field accessors by name; when a field can't be resolved it logs a warning and
 * returns null instead of throwing, so callers must null-check.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimDeepWaters
{
    static class Fields
    {
        public static AccessTools.FieldRef<T, F> Ref<T, F>(string name) where T : class
        {
            try { return AccessTools.FieldRefAccess<T, F>(name); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{typeof(T).Name}.{name} wasn't found ({e.GetType().Name}); what uses it is skipped.");
                return null;
            }
        }
    }
}
