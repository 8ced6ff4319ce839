// Stand-in for UnityEngine's AssetBundle (Unity engine, not available here).
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine;

// The placeholder bundle is a text rig: one transform a line, `NAME PARENT X Y Z` (PARENT `-` at the
// root, X Y Z its local position); blank lines and `#` comments are skipped.
public sealed class AssetBundle : Object
{
    private readonly List<GameObject> _roots = new();

    public static AssetBundle LoadFromStream(Stream stream)
    {
        var bundle = new AssetBundle();
        var byName = new Dictionary<string, GameObject>();
        using var reader = new StreamReader(stream, leaveOpen: true);
        for (string line; (line = reader.ReadLine()) != null;)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            string[] f = line.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 5) { System.Console.WriteLine($"AssetBundle: bad line '{line}'"); return null; }
            var go = new GameObject(f[0]) { _asset = true };
            if (f[1] == "-") { go.SetActive(false); bundle._roots.Add(go); } // templates lie inactive
            else if (byName.TryGetValue(f[1], out GameObject p)) go.transform.SetParentRaw(p.transform);
            else { System.Console.WriteLine($"AssetBundle: unknown parent '{f[1]}'"); return null; }
            go.transform.localPosition = new Vector3(F(f[2]), F(f[3]), F(f[4]));
            byName[f[0]] = go;
        }
        foreach (GameObject r in bundle._roots) Life.Refresh(r);
        return bundle;
    }
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
    public Object LoadAsset(string name, System.Type type)
    {
        GameObject go = _roots.FirstOrDefault(g => g.name == name);
        return go == null ? null : type == typeof(GameObject) ? go : go.GetComponent(type);
    }
}
