// Stand-in for UnityEngine's rendering data (no Unity here, nothing is drawn): Shader, Material,
// MaterialPropertyBlock, Mesh, MeshFilter, Renderer and its kinds, kept as plain data.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> s_Known = new Dictionary<string, Shader>();
        static readonly string[] s_Lit = { "_Color", "_MainTex", "_Glossiness", "_Metallic", "_EmissionColor", "_BumpMap", "_Cutoff", "_Mode" };
        // The shaders a player build holds here, with the properties they declare.
        static readonly Dictionary<string, string[]> s_Builtin = new Dictionary<string, string[]>
        {
            ["Standard"] = s_Lit,
            ["Unlit/Color"] = new[] { "_Color" },
            ["UI/Default"] = new[] { "_Color", "_MainTex" },
        };
        internal HashSet<int> m_Properties = new HashSet<int>();

        public static Shader Find(string name)
        {
            if (s_Known.TryGetValue(name, out var s)) return s;
            // Any name outside these three gives null here, even shaders Unity ships such as
            // Unlit/Texture or Sprites/Default.
            if (!s_Builtin.TryGetValue(name, out var props)) return null;
            s = new Shader { name = name };
            foreach (var p in props) s.m_Properties.Add(PropertyToID(p));
            return s_Known[name] = s;
        }
        public static int PropertyToID(string name)
        {
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name, out int id)) s_Ids[name] = id = s_Ids.Count + 1;
                return id;
            }
        }
    }

    public class Material : Object
    {
        static readonly int s_ColorId = Shader.PropertyToID("_Color");
        Dictionary<int, object> m_Values = new Dictionary<int, object>();

        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_Values = new Dictionary<int, object>(source.m_Values);
        }
        // The default material of primitives (Standard, white).
        internal static Material Default => new Material(Shader.Find("Standard")) { name = "Default-Material" };

        public Shader shader { get; set; }
        public Color color { get => GetColor(s_ColorId); set => SetColor(s_ColorId, value); }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int id) => (shader != null && shader.m_Properties.Contains(id)) || m_Values.ContainsKey(id);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => m_Values[id] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        /// <summary>
        /// A property the shader lacks reads as a default here with no message; Unity logs an error
        /// for it.
        /// </summary>
        public Color GetColor(int id) => m_Values.TryGetValue(id, out var v) && v is Color c ? c : id == s_ColorId ? Color.white : default;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => m_Values[id] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        /// <summary>
        /// An unset float reads 0 here; Unity gives the shader's declared default, such as 0.5 for
        /// Standard's _Glossiness.
        /// </summary>
        public float GetFloat(int id) => m_Values.TryGetValue(id, out var v) && v is float f ? f : 0f;

        internal override Object ShallowCopy() => new Material(this);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();
        public void Clear() => m_Values.Clear();
        public void SetColor(string name, Color value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetColor(int id, Color value) => m_Values[id] = value;
        public void SetFloat(string name, float value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int id, float value) => m_Values[id] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => m_Values.TryGetValue(id, out var v) && v is Color c ? c : default;
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            m_Values.Clear();
            if (other != null) foreach (var kv in other.m_Values) m_Values[kv.Key] = kv.Value;
        }
    }

    public sealed class Mesh : Object
    {
        static readonly Dictionary<PrimitiveType, Mesh> s_Primitives = new Dictionary<PrimitiveType, Mesh>();
        public Mesh() { name = ""; }
        public Bounds bounds { get; set; }

        // Unity's built-in primitive meshes: their names and local bounds.
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (s_Primitives.TryGetValue(type, out var m)) return m;
            Vector3 size;
            switch (type)
            {
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: size = new Vector3(1, 2, 1); break;
                case PrimitiveType.Plane: size = new Vector3(10, 0, 10); break;
                case PrimitiveType.Quad: size = new Vector3(1, 1, 0); break;
                default: size = Vector3.one; break;
            }
            return s_Primitives[type] = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] m_Materials = Array.Empty<Material>();
        bool[] m_Instanced = Array.Empty<bool>();
        MaterialPropertyBlock m_Block;
        Dictionary<int, MaterialPropertyBlock> m_SlotBlocks;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) sharedMaterials = new[] { value }; else { m_Materials[0] = value; m_Instanced[0] = false; } }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set { m_Materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone(); m_Instanced = new bool[m_Materials.Length]; }
        }
        // Like Unity: the first access gives this renderer its own copies, named "X (Instance)".
        public Material material
        {
            get { Instance(0); return sharedMaterial; }
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get { for (int i = 0; i < m_Materials.Length; i++) Instance(i); return sharedMaterials; }
            set => sharedMaterials = value;
        }
        void Instance(int i)
        {
            if (i >= m_Materials.Length || m_Instanced[i] || m_Materials[i] == null) return;
            var src = m_Materials[i];
            m_Materials[i] = new Material(src) { name = src.name + " (Instance)" };
            m_Instanced[i] = true;
        }

        // Blocks are stored as fresh copies (never shared with a clone or the caller).
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            m_Block = null;
            if (properties != null) (m_Block = new MaterialPropertyBlock()).CopyFrom(properties);
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            m_SlotBlocks = m_SlotBlocks == null ? new Dictionary<int, MaterialPropertyBlock>() : new Dictionary<int, MaterialPropertyBlock>(m_SlotBlocks);
            m_SlotBlocks.Remove(materialIndex);
            if (properties != null) (m_SlotBlocks[materialIndex] = new MaterialPropertyBlock()).CopyFrom(properties);
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.CopyFrom(m_Block);
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) =>
            dest.CopyFrom(m_SlotBlocks != null && m_SlotBlocks.TryGetValue(materialIndex, out var b) ? b : null);

        Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
        // World-space box around the mesh bounds (a point at the transform without a mesh).
        public Bounds bounds
        {
            get
            {
                var mesh = BoundsMesh;
                var m = transform.localToWorldMatrix;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                var lb = mesh.bounds;
                var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }
}
