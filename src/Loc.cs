using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimDeepWaters
{
    // Player-facing text: each line is registered as a token with its English translation,
    // and this table keeps the English for every token.
    static class Loc
    {
        public static readonly SortedDictionary<string, string> English = new SortedDictionary<string, string>();

        public static string Token(string key, string english)
        {
            key = key.ToLowerInvariant();
            English[key] = english;
            LocalizationManager.Instance.GetLocalization().AddTranslation("English", key, english);
            return "$" + key;
        }

        public static string Text(string s) => string.IsNullOrEmpty(s) ? "" : Localization.instance != null ? Localization.instance.Localize(s) : s;
    }
}
