using UnityEngine;

namespace ValheimDeepWaters
{
    internal static partial class ArmorPaintTest
    {
        // UV test grid, 512x512: 64 px cells in a checker of two greys, red lines every cell and the
        // U (red) / V (green) ramps in the cells; with alpha the left half (U < 0.5) is transparent
        private static Texture2D Grid(bool alpha)
        {
            if ((alpha ? _gridAlpha : _grid) != null) return alpha ? _gridAlpha : _grid;
            var t = new Texture2D(512, 512, TextureFormat.RGBA32, mipChain: true) { name = alpha ? "vdw_paint_grid_alpha" : "vdw_paint_grid" };
            var px = new Color32[512 * 512];
            for (int y = 0; y < 512; y++)
            {
                for (int x = 0; x < 512; x++)
                {
                    byte a = (byte)(alpha && x < 256 ? 0 : 255);
                    px[y * 512 + x] = x % 64 < 2 || y % 64 < 2
                        ? new Color32(220, 30, 30, a)
                        : (((x / 64) + (y / 64)) & 1) == 0
                            ? new Color32((byte)(x / 2), (byte)(y / 2), 200, a)
                            : new Color32((byte)(x / 4), (byte)(y / 4), 90, a);
                }
            }
            t.SetPixels32(px);
            t.Apply(true);
            return alpha ? _gridAlpha = t : _grid = t;
        }
    }
}
