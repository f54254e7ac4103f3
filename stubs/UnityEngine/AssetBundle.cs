// Stand-in for UnityEngine's AssetBundle: reads a placeholder text that lists each prefab's transforms and
// components, and builds each prefab once as an inactive template hierarchy outside the scene, as a prefab asset.
// The format:
//   prefab <asset path>
//   <path below the root, '/' separated, '.' for the root> [@ px py pz [rx ry rz [sx sy sz]]] [: Component ...]
// Components are type names of the stand-ins; MeshFilter(x,y,z) gets a box mesh of that size (default 1 1 1),
// MeshRenderer(name) a material of that name with a small _MainTex texture. '#' starts a comment line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine;

public class AssetBundle : Object
{
    readonly Dictionary<string, List<string>> _sources = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, GameObject> _built = new(StringComparer.OrdinalIgnoreCase);

    public static AssetBundle LoadFromStream(Stream stream) => Parse(new StreamReader(stream).ReadToEnd());

    // Null, as Unity answers, when the data is no bundle.
    static AssetBundle Parse(string text)
    {
        var bundle = new AssetBundle();
        List<string> lines = null;
        foreach (var line in text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && l[0] != '#'))
        {
            if (line.StartsWith("prefab ")) bundle._sources[line.Substring(7).Trim()] = lines = new();
            else if (lines == null) return null;
            else lines.Add(line);
        }
        return lines == null ? null : bundle;
    }

    // By the asset's path or its file name without extension.
    public T LoadAsset<T>(string name) where T : Object
    {
        var key = _sources.Keys.FirstOrDefault(k => k.Equals(name, StringComparison.OrdinalIgnoreCase) ||
            Path.GetFileNameWithoutExtension(k).Equals(name, StringComparison.OrdinalIgnoreCase));
        if (key == null) return null;
        if (!_built.TryGetValue(key, out var go) || !go) _built[key] = go = Build(key, _sources[key]);
        return go as T;
    }

    public void Unload(bool unloadAllLoadedObjects)
    {
        if (unloadAllLoadedObjects) foreach (var go in _built.Values) Destroy(go);
        _built.Clear();
        _sources.Clear();
    }

    static GameObject Build(string key, List<string> lines)
    {
        var root = new GameObject(Path.GetFileNameWithoutExtension(key));
        root.SetActive(false);
        StubEngine.MakeAsset(root);
        foreach (var line in lines)
        {
            var parts = line.Split(new[] { ':' }, 2);
            var head = parts[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var t = root.transform;
            if (head[0] != ".")
                foreach (var segment in head[0].Split('/'))
                {
                    var child = t.Find(segment);
                    if (!child) { child = new GameObject(segment).transform; child.SetParent(t, false); }
                    t = child;
                }
            var n = head.Skip(head.Length > 1 && head[1] == "@" ? 2 : head.Length).Select(Number).ToArray();
            if (n.Length >= 3) t.localPosition = Vector(n, 0);
            if (n.Length >= 6) t.localRotation = Quaternion.Euler(Vector(n, 3));
            if (n.Length >= 9) t.localScale = Vector(n, 6);
            if (parts.Length < 2) continue;
            foreach (var spec in parts[1].Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                int open = spec.IndexOf('(');
                string typeName = open < 0 ? spec : spec.Substring(0, open), arg = open < 0 ? null : spec.Substring(open + 1).TrimEnd(')');
                var type = typeof(AssetBundle).Assembly.GetType("UnityEngine." + typeName) ?? typeof(AssetBundle).Assembly.GetType(typeName)
                    ?? throw new InvalidDataException($"asset {key}: unknown component {typeName}");
                var component = t.gameObject.AddComponent(type);
                if (component is MeshFilter filter)
                {
                    filter.sharedMesh = Mesh.Box(arg == null ? Vector3.one : Vector(arg.Split(',').Select(Number).ToArray(), 0));
                    filter.sharedMesh.name = t.name;
                }
                if (component is MeshRenderer renderer)
                {
                    renderer.sharedMaterial = new Material(Shader.Find("Standard")) { name = arg ?? t.name };
                    renderer.sharedMaterial.SetTexture("_MainTex", new Texture2D(4, 4) { name = (arg ?? t.name) + "_d" });
                }
            }
        }
        return root;
    }

    static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    static Vector3 Vector(float[] n, int i) => new(n[i], n[i + 1], n[i + 2]);
}
