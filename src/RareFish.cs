/*
 * Rolls, records and displays rare colour forms of fish, keeping the form in the item's variant
 * number so that 0, 1 and 2 match the icon array built at registration. RegisterIcons extends each
 * eligible species' icons to three entries. Harmony postfixes recolour models when a fish is
 * dropped or shown on a stand, and they share one material cache. A thread-static field carries
 * the item being added from the Inventory prefixes into the stack search. The same-type and
 * ground-merge patches keep different forms from stacking together, and caught forms persist per
 * player as a string in custom data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>Golden and albino forms of ordinary species.
///
/// The form is the item's variant, which is what picks its icon. The model is
/// recoloured wherever the fish is shown, on the ground or on a stand. For the
/// icons, each pixel is rebuilt from its own brightness: a dark-umber→honey
/// ramp for gold and a pink→white ramp for albino. A hue shift would do nothing
/// to a grey pixel, so the ramps are what make a pike gold rather than lighter.
/// Every use is guarded by the species being ordinary.</summary>
static class RareFish
{
    /// <summary>
    /// The three variant values double as indices into the icon array that RegisterIcons builds:
    /// original, golden, albino.
    /// </summary>
    public const int Normal = 0;
    public const int Golden = 1;
    public const int Albino = 2;
    const float GoldenChance = 0.0033333334f; // one in 300
    const float AlbinoChance = 0.006666667f;  // two in 300
    public const int GoldenPoints = 10;
    public const int AlbinoPoints = 5;
    public const float GoldenPrice = 5f;
    public const float AlbinoPrice = 3f;
    public const float HildirGolden = 6f;
    public const float HildirAlbino = 4f;

    static Shader _standard;
    /// <summary>
    /// Set by the AddItem and CanAddItem prefixes and cleared by their finalizers, which run even
    /// when the method throws; being per thread, it is only seen by stack searches on the thread
    /// that started the add.
    /// </summary>
    [ThreadStatic] static ItemDrop.ItemData _adding;
    const string CaughtKey = "vdw_variants";

    /// <summary>
    /// Keyed by source material and variant, so every renderer sharing a material gets the same
    /// tinted copy.
    /// </summary>
    static readonly Dictionary<(Material, int), Material> TintCache = new Dictionary<(Material, int), Material>();
    static readonly Color GoldColor = new Color(0.93f, 0.62f, 0.16f);
    static readonly Color PaleColor = new Color(0.95f, 0.88f, 0.88f);
    /// <summary>
    /// Harmony field references give access to private fields of ItemStand and Inventory without a
    /// reflection lookup on each call.
    /// </summary>
    static readonly AccessTools.FieldRef<ItemStand, GameObject> VisualItem =
        AccessTools.FieldRefAccess<ItemStand, GameObject>("m_visualItem");
    static readonly AccessTools.FieldRef<ItemStand, ItemDrop> VisualDrop =
        AccessTools.FieldRefAccess<ItemStand, ItemDrop>("m_visualItemDrop");
    static readonly AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> InvItems =
        AccessTools.FieldRefAccess<Inventory, List<ItemDrop.ItemData>>("m_inventory");

    /// <summary>
    /// Normal and any unknown value give an empty string; within this class it is only reached with
    /// Golden or Albino, when naming textures and materials.
    /// </summary>
    public static string Name(int variant) => variant switch
    {
        Albino => "Albino",
        Golden => "Golden",
        _ => "",
    };

    /// <summary>
    /// A species can take a rare form only when it is not legendary, not a boss and has no specific
    /// catch bait.
    /// </summary>
    public static bool Eligible(FishDefinition f) =>
        !f.Legendary && !BossFish.IsBoss(f.Id) && string.IsNullOrWhiteSpace(f.CatchBait);

    public static int Roll(FishDefinition f)
    {
        // Ineligible species never roll, so they always come out Normal.
        if (!Eligible(f)) return Normal;
        // One uniform roll decides both forms: below 1/300 gives Golden, from there up to 0.01
        // gives Albino (2/300), anything else Normal; e.g. 0.002 is Golden, 0.005 Albino, 0.5
        // Normal.
        float roll = UnityEngine.Random.value;
        if (roll < GoldenChance) return Golden;
        // Golden and albino together cover one roll in a hundred
        return roll < 0.01f ? Albino : Normal;
    }

    /// <summary>
    /// A fish is recognised by the name of its drop prefab, so items without a drop prefab never
    /// count as fish.
    /// </summary>
    public static bool IsFishItem(ItemDrop.ItemData item) =>
        item?.m_dropPrefab != null && ContentRegistry.FishIdByPrefab.ContainsKey(item.m_dropPrefab.name);

    /// <summary>
    /// Maps prefab name to fish id, then id to definition; a miss at either step gives null.
    /// </summary>
    public static FishDefinition FishOf(ItemDrop.ItemData item) =>
        item?.m_dropPrefab != null
        && ContentRegistry.FishIdByPrefab.TryGetValue(item.m_dropPrefab.name, out string id)
        && ContentRegistry.Fish.TryGetValue(id, out FishDefinition fish)
            ? fish
            : null;

    public static void RegisterIcons()
    {
        int count = 0;
        foreach (FishDefinition fish in ContentRegistry.Fish.Values.Where(Eligible))
        {
            // Species without a registered item prefab, item component or first icon are skipped
            // and keep their icons.
            if (!ContentRegistry.FishItems.TryGetValue(fish.Id, out GameObject prefab)) continue;
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared;
            if (shared == null || shared.m_icons == null || shared.m_icons.Length == 0 || shared.m_icons[0] == null) continue;
            try
            {
                Sprite icon = shared.m_icons[0];
                // The whole array is built before it is assigned, so if either tint throws, the
                // species keeps its single icon and its variant count.
                shared.m_icons = new[] { icon, TintSprite(icon, Golden), TintSprite(icon, Albino) };
                // Math.Max keeps any higher variant count already present while making sure the
                // three icons are selectable.
                shared.m_variants = Math.Max(shared.m_variants, 3);
                count++;
            }
            catch (Exception e)
            {
                // A failing species is logged and the loop carries on with the rest.
                Plugin.Log.LogWarning($"Rare fish: couldn't tint the {fish.Name} icon ({e.Message}).");
            }
        }
        Plugin.Log.LogInfo($"Rare fish: golden and albino icons for {count} species.");
    }

    static Sprite TintSprite(Sprite src, int variant)
    {
        // The sprite may cover only part of its texture, and GetPixels needs a readable texture,
        // so the whole texture is blitted to a temporary render target and only the sprite's
        // rectangle is read back into a new readable texture.
        Texture2D tex = src.texture;
        Rect rect = src.textureRect;
        RenderTexture rt = RenderTexture.GetTemporary(tex.width, tex.height, 0,
            RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        // ReadPixels reads from whatever target is active, so the previous target is saved and
        // restored around it.
        RenderTexture previous = RenderTexture.active;
        Graphics.Blit(tex, rt);
        RenderTexture.active = rt;
        var copy = new Texture2D((int)rect.width, (int)rect.height, TextureFormat.RGBA32, false);
        copy.ReadPixels(new Rect(rect.x, rect.y, rect.width, rect.height), 0, 0);
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(rt);

        Color[] pixels = copy.GetPixels();
        for (int i = 0; i < pixels.Length; i++)
        {
            Color c = pixels[i];
            // Pixels with alpha at or below 0.01 are left untouched.
            if (c.a <= 0.01f) continue;
            // Weighted brightness; the ramps replace the colour completely, so only lightness
            // carries over from the source.
            float lum = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
            Color tinted;
            if (variant == Golden)
            {
                // For lum 0.5, Pow gives about 0.55 and the colour is about (0.69, 0.46, 0.12);
                // above 0.8 an extra blend toward pale gold adds highlights, reaching half-way at
                // lum 1.
                tinted = Color.Lerp(new Color(0.34f, 0.18f, 0.02f), new Color(0.97f, 0.68f, 0.2f), Mathf.Pow(lum, 0.85f));
                if (lum > 0.8f) tinted = Color.Lerp(tinted, new Color(1f, 0.86f, 0.5f), (lum - 0.8f) * 2.5f);
            }
            else
            {
                // Pixels darker than 0.12 become one flat pink; the rest lerp from pale pink to
                // near-white by brightness.
                tinted = lum < 0.12f
                    ? new Color(0.8f, 0.32f, 0.38f)
                    : Color.Lerp(new Color(0.86f, 0.78f, 0.78f), new Color(1f, 0.97f, 0.96f), lum);
            }
            // Alpha is copied back so the sprite keeps its outline.
            tinted.a = c.a;
            pixels[i] = tinted;
        }
        copy.SetPixels(pixels);
        copy.Apply();
        copy.name = src.name + "_" + Name(variant).ToLowerInvariant();
        // The pivot is centred and the source pixelsPerUnit is kept, so the new sprite matches the
        // source's size.
        return Sprite.Create(copy, new Rect(0f, 0f, copy.width, copy.height), new Vector2(0.5f, 0.5f), src.pixelsPerUnit);
    }

    static Material Tinted(Material own, int variant)
    {
        // A cached material is reused unless Unity has destroyed it, which makes it compare equal
        // to null, and then it is rebuilt.
        if (TintCache.TryGetValue((own, variant), out Material mat) && mat != null) return mat;
        Shader standard = StandardShader();
        // A non-Standard shader gets a fresh Standard material carrying over only the normal map,
        // so the Standard property names set below apply; if no Standard shader is found or the
        // source already uses it, the source is cloned instead.
        if (standard != null && own.shader != standard && own.shader.name != "Standard")
        {
            mat = new Material(standard) { name = own.name + "_" + Name(variant).ToLowerInvariant() };
            // The first of the two normal-map names holding a texture wins, and it is always
            // written to the Standard _BumpMap slot.
            foreach (string prop in new[] { "_BumpMap", "_NormalMap" })
            {
                if (own.HasProperty(prop) && own.GetTexture(prop) != null)
                {
                    mat.SetTexture("_BumpMap", own.GetTexture(prop));
                    mat.EnableKeyword("_NORMALMAP");
                    break;
                }
            }
        }
        else
        {
            mat = new Material(own) { name = own.name + "_" + Name(variant).ToLowerInvariant() };
        }

        // Removing the albedo texture leaves _Color alone to set the body colour.
        if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", null);
        if (mat.HasProperty("_Color")) mat.SetColor("_Color", variant == Golden ? GoldColor : PaleColor);
        // Clearing the metallic map lets the plain _Metallic and _Glossiness values below take
        // effect.
        if (mat.HasProperty("_MetallicGlossMap"))
        {
            mat.SetTexture("_MetallicGlossMap", null);
            mat.DisableKeyword("_METALLICGLOSSMAP");
        }
        if (variant == Golden)
        {
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0.65f);
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.72f);
            // Golden gets a faint glow at a tenth of the gold colour, with any emission texture
            // removed.
            if (mat.HasProperty("_EmissionColor"))
            {
                mat.SetTexture("_EmissionMap", null);
                mat.SetColor("_EmissionColor", GoldColor * 0.1f);
                mat.EnableKeyword("_EMISSION");
            }
        }
        else
        {
            // Albino is matte and non-metallic with emission off.
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.45f);
            if (mat.HasProperty("_EmissionColor"))
            {
                mat.SetColor("_EmissionColor", Color.black);
                mat.DisableKeyword("_EMISSION");
            }
        }
        TintCache[(own, variant)] = mat;
        return mat;
    }

    static Shader StandardShader()
    {
        // The shader is cached once found; while it stays null, every call searches again and logs
        // the warning again.
        if (_standard != null) return _standard;
        _standard = Shader.Find("Standard");
        // Falls back to the shader of the custom bobber material when Shader.Find cannot locate
        // Standard.
        if (_standard == null && CustomModels.TryGetCustom("bobber", out Mesh _, out Material mat) && mat != null)
            _standard = mat.shader;
        if (_standard == null)
            Plugin.Log.LogWarning("Rare fish: no Standard shader found; vanilla fish can't be tinted.");
        return _standard;
    }

    public static void TintModel(GameObject go, int variant)
    {
        if (go == null || variant == Normal) return;
        // Inactive children are included, so hidden parts are tinted as well.
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
        {
            // Particle renderers keep their own materials.
            if (r is ParticleSystemRenderer) continue;
            // Empty material slots stay empty; each renderer's slots are replaced, while the
            // tinted materials themselves are shared through the cache.
            r.sharedMaterials = r.sharedMaterials.Select(m => m == null ? m : Tinted(m, variant)).ToArray();
        }
    }

    /// <summary>The rare forms a player has caught, per species.</summary>
    public static Dictionary<string, HashSet<int>> Caught(Player p)
    {
        // Stored as id:variants entries separated by ';' with variants separated by '|';
        // "pike:1|2;perch:2" gives pike {1, 2} and perch {2}. Entries without exactly one colon
        // and non-numeric variants are dropped, and a missing key gives an empty map.
        var caught = new Dictionary<string, HashSet<int>>();
        if (!p.m_customData.TryGetValue(CaughtKey, out string raw) || string.IsNullOrEmpty(raw)) return caught;
        foreach (string entry in raw.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = entry.Split(':');
            if (parts.Length != 2) continue;
            var variants = new HashSet<int>();
            foreach (string v in parts[1].Split('|'))
                if (int.TryParse(v, out int n)) variants.Add(n);
            caught[parts[0]] = variants;
        }
        return caught;
    }

    /// <summary>True when this is the first catch of this form of the species.</summary>
    public static bool Record(Player p, string fishId, int variant)
    {
        // Normal catches are never recorded and never count as a first catch.
        if (variant == Normal) return false;
        Dictionary<string, HashSet<int>> caught = Caught(p);
        if (!caught.TryGetValue(fishId, out HashSet<int> variants))
            caught[fishId] = variants = new HashSet<int>();
        // An already-known form returns false without rewriting the stored string.
        if (!variants.Add(variant)) return false;
        // The whole map is written back in the format Caught reads.
        p.m_customData[CaughtKey] = string.Join(";", caught.Select(kv => kv.Key + ":" + string.Join("|", kv.Value)));
        return true;
    }

    /// <summary>
    /// Counts the species that can take a rare form.
    /// </summary>
    public static int EligibleCount() => ContentRegistry.Fish.Values.Count(Eligible);

    /// <summary>A dropped fish wears its form's tint.</summary>
    [HarmonyPatch(typeof(ItemDrop), "Start")]
    static class DroppedTint
    {
        static void Postfix(ItemDrop __instance)
        {
            ItemDrop.ItemData it = __instance.m_itemData;
            // Runs after the game's Start; only fish with a non-Normal variant are recoloured.
            if (it == null || it.m_variant == RareFish.Normal || !RareFish.IsFishItem(it)) return;
            RareFish.TintModel(__instance.gameObject, it.m_variant);
        }
    }

    /// <summary>…and the same once it's on a stand: the displayed model is
    /// tinted for any variant other than the normal one.</summary>
    [HarmonyPatch(typeof(ItemStand), "SetVisualItem")]
    static class MountedTint
    {
        static void Postfix(ItemStand __instance, int variant)
        {
            // The variant comes from SetVisualItem's own argument; the displayed ItemDrop is read
            // only to confirm that the item is a fish.
            if (variant == RareFish.Normal) return;
            ItemDrop drop = RareFish.VisualDrop(__instance);
            if (drop == null || !RareFish.IsFishItem(drop.m_itemData)) return;
            RareFish.TintModel(RareFish.VisualItem(__instance), variant);
        }
    }

    // Every place the game asks "are these the same item" would treat a fish and
    // its golden or albino form as interchangeable, so the item being added is
    // remembered for the stack search, and the type check looks at the variant.

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData))]
    static class AddingItem
    {
        /// <summary>
        /// The prefix and finalizer bracket AddItem so the stack search below knows which item is
        /// being placed.
        /// </summary>
        static void Prefix(ItemDrop.ItemData item) => RareFish._adding = item;
        static void Finalizer() => RareFish._adding = null;
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), typeof(ItemDrop.ItemData), typeof(int))]
    static class CheckingItem
    {
        /// <summary>
        /// The same bracketing for CanAddItem, so capacity checks also see per-variant stacks.
        /// </summary>
        static void Prefix(ItemDrop.ItemData item) => RareFish._adding = item;
        static void Finalizer() => RareFish._adding = null;
    }

    /// <summary>The stack search only matches by name; for a fish being added,
    /// a stack is only free if it holds the same variant.</summary>
    [HarmonyPatch(typeof(Inventory), "FindFreeStackItem")]
    static class SameVariantStack
    {
        static void Postfix(Inventory __instance, string name, int quality, float worldLevel, ref ItemDrop.ItemData __result)
        {
            // Acts only during an add or check of a fish, and only when the game's pick holds a
            // different variant.
            ItemDrop.ItemData adding = RareFish._adding;
            if (__result == null || adding == null || !RareFish.IsFishItem(adding)
                || __result.m_variant == adding.m_variant) return;
            // Repeats the game's match on name, quality and world level, adding the variant and
            // room left in the stack; null reports that no stack is free.
            __result = InvItems(__instance).FirstOrDefault(i =>
                i.m_shared.m_name == name && i.m_quality == quality && i.m_worldLevel == worldLevel
                && i.m_variant == adding.m_variant && i.m_stack < i.m_shared.m_maxStackSize);
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.IsSameType))]
    static class SameVariantType
    {
        static void Postfix(ItemDrop.ItemData __instance, ItemDrop.ItemData other, ref bool __result)
        {
            // Only ever turns a match into a mismatch: two fish items of different variants stop
            // being the same type, while non-fish keep the game's answer.
            if (__result && other != null && __instance.m_variant != other.m_variant && RareFish.IsFishItem(__instance))
                __result = false;
        }
    }

    /// <summary>The pile merge for items already on the ground, which doesn't
    /// look at the variant; fish are left out of it.</summary>
    [HarmonyPatch(typeof(ItemDrop), "AutoStackItems")]
    static class NoAutoStack
    {
        /// <summary>
        /// Returning false skips the game's merge for any fish drop.
        /// </summary>
        static bool Prefix(ItemDrop __instance) => !RareFish.IsFishItem(__instance.m_itemData);
    }
}
