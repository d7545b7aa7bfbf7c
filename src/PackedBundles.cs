using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace ValheimDeepWaters
{
    /// <summary>A .vdwpak is an asset bundle packed with gzip: it is unpacked in memory and opened from there.</summary>
    internal static class PackedBundles
    {
        public static AssetBundle Load(string path)
        {
            using var packed = new GZipStream(File.OpenRead(path), CompressionMode.Decompress);
            using var bytes = new MemoryStream();
            packed.CopyTo(bytes);
            // LoadFromMemory needs the whole byte array, so the bundle is fully unpacked first;
            // both streams close on return.
            return AssetBundle.LoadFromMemory(bytes.ToArray());
        }
    }
}
