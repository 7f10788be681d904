// Stand-in for UnityEngine's Resources (no Unity here): reads the placeholder art in <app>/Resources/ and keeps
// loaded or registered game objects as assets under a hidden inactive holder (no lifecycle runs there).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> s_Cache = new Dictionary<string, Object>();
        static GameObject s_Holder;

        static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");
        static Transform Holder
        {
            get
            {
                if (s_Holder == null)
                {
                    s_Holder = new GameObject("(assets)");
                    s_Holder.SetActive(false);
                }
                return s_Holder.transform;
            }
        }
        internal static bool IsAssetRoot(Transform root) => s_Holder != null && (object)root == s_Holder.transform;

        // Stand-in only: keeps a runtime-built template as an asset; Instantiate gives active clones of it.
        public static void KeepAsAsset(GameObject go)
        {
            go.transform.SetParent(Holder, false);
            go.SetActive(true);
        }

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type type)
        {
            var key = type.FullName + ":" + path;
            if (s_Cache.TryGetValue(key, out var cached) && cached) return cached;
            Object o = null;
            string file = Path.Combine(Root, path);
            try
            {
                // Only .wav audio clips and .prefab.txt game objects load here; Unity also loads
                // other asset types, such as materials and textures, for which this gives null.
                if (type.IsAssignableFrom(typeof(AudioClip)) && File.Exists(file + ".wav"))
                    o = AudioClip.FromWav(Path.GetFileName(path), File.ReadAllBytes(file + ".wav"));
                else if (type.IsAssignableFrom(typeof(GameObject)) && File.Exists(file + ".prefab.txt"))
                    o = LoadPrefab(File.ReadAllLines(file + ".prefab.txt"));
            }
            catch (Exception e) { Debug.LogWarning("Resources.Load(" + path + "): " + e.Message); }
            if (o != null) s_Cache[key] = o;
            return o;
        }

        // One game object per line, two spaces of indent per depth:
        // Name [pos=x,y,z] [rot=x,y,z] [scale=x,y,z] [mesh=Cube|Sphere|Capsule|Cylinder] [renderer] [materials=A,B] [collider]
        static GameObject LoadPrefab(string[] lines)
        {
            GameObject root = null;
            var stack = new List<Transform>();
            foreach (var raw in lines)
            {
                var line = raw.TrimEnd();
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                int depth = (line.Length - line.TrimStart(' ').Length) / 2;
                var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var go = new GameObject(parts[0]);
                if (root == null) { root = go; go.transform.SetParent(Holder, false); }
                else if (depth > 0 && depth <= stack.Count) go.transform.SetParent(stack[depth - 1], false);
                else continue;
                if (stack.Count > depth) stack.RemoveRange(depth, stack.Count - depth);
                stack.Add(go.transform);
                for (int i = 1; i < parts.Length; i++)
                {
                    int eq = parts[i].IndexOf('=');
                    string k = eq < 0 ? parts[i] : parts[i].Substring(0, eq), v = eq < 0 ? "" : parts[i].Substring(eq + 1);
                    switch (k)
                    {
                        case "pos": go.transform.localPosition = Vec(v); break;
                        case "rot": go.transform.localEulerAngles = Vec(v); break;
                        case "scale": go.transform.localScale = Vec(v); break;
                        case "mesh":
                            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive((PrimitiveType)Enum.Parse(typeof(PrimitiveType), v));
                            Renderer(go);
                            break;
                        case "renderer": Renderer(go); break;
                        case "materials":
                            var names = v.Split(',');
                            var mats = new Material[names.Length];
                            for (int m = 0; m < names.Length; m++) mats[m] = new Material(Shader.Find("Standard")) { name = names[m] };
                            Renderer(go).sharedMaterials = mats;
                            break;
                        case "collider": go.AddComponent<BoxCollider>(); break;
                    }
                }
            }
            return root;
        }
        static Renderer Renderer(GameObject go) => go.GetComponent<Renderer>() ?? go.AddComponent<MeshRenderer>();
        static Vector3 Vec(string s)
        {
            var p = s.Split(',');
            float F(int i) => float.Parse(p[i], CultureInfo.InvariantCulture);
            return new Vector3(F(0), F(1), F(2));
        }
    }
}
