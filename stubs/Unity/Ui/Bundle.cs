// Stand-in for UnityEngine's AssetBundle: a placeholder <key>.bundle opens as a bundle holding one blank prefab named for its key.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>();

        // The placeholder's prefab: a unit box (MeshFilter + MeshRenderer) on a GameObject named for the key.
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            string key = Path.GetFileNameWithoutExtension(path);
            var go = new GameObject(key);
            Object.DontDestroyOnLoad(go);
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Box(key);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = key };
            var b = new AssetBundle { name = key };
            b._assets["assets/" + key.ToLowerInvariant() + ".prefab"] = go;
            return b;
        }

        // Packed bundle bytes can't be read here; no placeholder ships packed.
        public static AssetBundle LoadFromMemory(byte[] binary) => null;

        public string[] GetAllAssetNames() => new List<string>(_assets.Keys).ToArray();

        public T LoadAsset<T>(string name) where T : Object
        {
            string n = name.ToLowerInvariant();
            foreach (var kv in _assets)
                if ((kv.Key == n || Path.GetFileNameWithoutExtension(kv.Key) == n) && kv.Value is T t) return t;
            return null;
        }

        public void Unload(bool unloadAllLoadedObjects) { }
    }
}
