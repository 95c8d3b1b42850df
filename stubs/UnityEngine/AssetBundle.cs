// Stand-in for UnityEngine.AssetBundle, plain. A stand-in bundle is UTF-8 text: the first line is
// "StandInAssetBundle", then one object per line, "<Type> <path> key=value ...", e.g.
//   Material Horn shader=Standard                     (a Material with Shader.Find(shader))
//   Mesh HornMesh center=0,0.1,0 size=0.1,0.2,0.1     (a Mesh with those bounds)
//   GameObject Assets/Horn.prefab                     (a GameObject)
//   GameObject attach parent=Assets/Horn.prefab mesh=HornMesh material=Horn
//                                                     (a child; mesh= adds a MeshFilter, material= a MeshRenderer)
//   AnimationClip Assets/Use.anim length=2.7 humanMotion=true
//   Sprite Assets/Icon.png size=64,64                 (a blank Texture2D of that size and a Sprite of all of it)
// Keys name earlier lines by path. Every line without parent= is an asset; an object's name is its path's file
// name without extension. Blank lines and lines starting with '#' are skipped.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Object> created = new List<Object>();

        /// <summary>Builds the bundle's objects from its text; null when the bytes are not a stand-in bundle.</summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            string[] lines = Encoding.UTF8.GetString(binary).Split('\n').Select(line => line.Trim()).ToArray();
            if (lines[0] != "StandInAssetBundle") return null;
            var bundle = new AssetBundle();
            var byPath = new Dictionary<string, Object>();
            foreach (string line in lines.Skip(1))
            {
                if (line.Length == 0 || line[0] == '#') continue;
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                string path = words[1];
                Dictionary<string, string> keys = words.Skip(2).Select(word => word.Split('=')).ToDictionary(pair => pair[0], pair => pair[1]);
                string name = Path.GetFileNameWithoutExtension(path);
                Object made;
                switch (words[0])
                {
                    case "Material":
                        made = new Material(Shader.Find(keys["shader"])) { name = name };
                        break;
                    case "Mesh":
                        made = new Mesh { name = name, bounds = new Bounds(ParseVector(keys["center"]), ParseVector(keys["size"])) };
                        break;
                    case "GameObject":
                        var go = new GameObject(name);
                        if (keys.TryGetValue("parent", out string parent)) go.transform.SetParent(((GameObject)byPath[parent]).transform, false);
                        if (keys.TryGetValue("mesh", out string mesh)) go.AddComponent<MeshFilter>().sharedMesh = (Mesh)byPath[mesh];
                        if (keys.TryGetValue("material", out string material)) go.AddComponent<MeshRenderer>().sharedMaterial = (Material)byPath[material];
                        made = go;
                        break;
                    case "AnimationClip":
                        made = new AnimationClip { name = name, length = ParseFloat(keys["length"]), humanMotion = keys["humanMotion"] == "true" };
                        break;
                    case "Sprite":
                        Vector3 size = ParseVector(keys["size"]);
                        var texture = new Texture2D((int)size.x, (int)size.y, TextureFormat.RGBA32, false) { name = name };
                        bundle.created.Add(texture);
                        made = Sprite.Create(texture, new Rect(0f, 0f, size.x, size.y), new Vector2(0.5f, 0.5f), 100f);
                        made.name = name;
                        break;
                    default:
                        throw new InvalidDataException("Unknown stand-in bundle object type: " + words[0]);
                }
                byPath[path] = made;
                bundle.created.Add(made);
                if (!keys.ContainsKey("parent")) bundle.assets[path] = made;
            }
            return bundle;
        }

        /// <summary>The asset of type T whose path or name is name, or null.</summary>
        public T LoadAsset<T>(string name) where T : Object =>
            assets.TryGetValue(name, out Object byPath) && byPath is T found ? found
                : assets.Values.OfType<T>().FirstOrDefault(asset => string.Equals(asset.name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Unloads the bundle; with true it also destroys every object it made.</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
                foreach (Object made in created) DestroyImmediate(made);
            created.Clear();
            assets.Clear();
            DestroyImmediate(this);
        }

        private static float ParseFloat(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        private static Vector3 ParseVector(string text)
        {
            float[] parts = text.Split(',').Select(ParseFloat).ToArray();
            return new Vector3(parts[0], parts[1], parts.Length > 2 ? parts[2] : 0f);
        }
    }
}
