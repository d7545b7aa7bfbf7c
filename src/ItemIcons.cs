using System.IO;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimDeepWaters
{
    /// <summary>
    /// Icons for items and pieces whose look was replaced. A hand-made icon - a "&lt;key&gt;_icon" image in
    /// the bundles, or &lt;key&gt;_icon.png in a Models folder - wins; otherwise Apply renders one from the new
    /// model, and ApplyHandMadeOnly leaves the vanilla icon.
    /// </summary>
    internal static class ItemIcons
    {
        public static void Apply(GameObject prefab, string key) =>
            Set(prefab, HandMade(key) ?? RenderManager.Instance.Render(prefab, RenderManager.IsometricRotation));

        public static void ApplyHandMadeOnly(GameObject prefab, string key) => Set(prefab, HandMade(key));

        private static Sprite HandMade(string key)
        {
            Sprite icon = CustomModels.LoadBundleSprite(key + "_icon");
            // The Models folder is searched only when the bundles have no sprite, so a bundle
            // image wins.
            string file = icon == null ? CustomModels.FindFile(key + "_icon.png") : null;
            if (file == null) return icon;
            Texture2D tex = new Texture2D(2, 2);
            // An unreadable file gives null, so Apply renders an icon and ApplyHandMadeOnly keeps
            // the vanilla one.
            if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(file))) return null;
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        private static void Set(GameObject prefab, Sprite icon)
        {
            // Null leaves whatever icon the prefab already has.
            if (icon == null) return;
            // The whole icon list is replaced by this one sprite.
            if (prefab.GetComponent<ItemDrop>() is ItemDrop drop) drop.m_itemData.m_shared.m_icons = new[] { icon };
            if (prefab.GetComponent<Piece>() is Piece piece) piece.m_icon = icon;
        }
    }
}
