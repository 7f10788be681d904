// Stand-in for UnityEngine's Object (no Unity here): identity, Unity's null semantics, Instantiate/Destroy/Find.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        static int s_NextId;
        int m_InstanceID = --s_NextId;
        string m_Name = "";
        internal bool m_Destroyed;

        public virtual string name { get => m_Name; set => m_Name = value ?? ""; }
        // A copy with its own identity (Instantiate of assets, Renderer.material); subclasses copy their own tables.
        internal virtual Object ShallowCopy()
        {
            var o = (Object)MemberwiseClone();
            o.m_InstanceID = --s_NextId;
            return o;
        }
        public int GetInstanceID() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);
        public override string ToString() => IsAlive(this) ? name + " (" + GetType().FullName + ")" : "null";

        static bool IsAlive(Object o) => (object)o != null && !o.m_Destroyed;
        public static implicit operator bool(Object o) => IsAlive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool aAlive = IsAlive(a), bAlive = IsAlive(b);
            if (!aAlive || !bAlive) return aAlive == bAlive;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        // Destroy: components and game objects go at the end of the frame; plain assets at once.
        public static void Destroy(Object obj, float t = 0f)
        {
            if (!IsAlive(obj)) return;
            if (t > 0f) { EngineLoop.DestroyLater(obj, Time.time + t); return; }
            // Objects that are neither game objects nor components are marked destroyed at once
            // here, unlike Unity, where every Destroy takes effect only after the current Update
            // loop.
            if (obj is GameObject || obj is Component) EngineLoop.QueueDestroy(obj);
            else obj.m_Destroyed = true;
        }
        /// <summary>
        /// allowDestroyingAssets is ignored here, so assets are destroyed like anything else. Unity
        /// refuses to destroy an asset and logs an error unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (!IsAlive(obj)) return;
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component c) c.DestroyNow();
            else obj.m_Destroyed = true;
        }
        /// <summary>
        /// The body is empty in this stub, whereas Unity marks the object so that it survives scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);
        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Cloner.Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays) => Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Clone(original, null, false, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloner.Clone(original, parent, true, position, rotation);

        // Find*: components on live game objects that are active in the hierarchy (assets excluded).
        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        public static Object FindObjectOfType(Type type, bool includeInactive = false)
        {
            foreach (var o in FindAll(type, includeInactive)) return o;
            return null;
        }
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
        {
            var list = new List<T>();
            foreach (var o in FindAll(typeof(T), includeInactive)) list.Add((T)o);
            return list.ToArray();
        }
        static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (var go in GameObject.s_All.ToArray())
            {
                if (!go || go.IsAsset || !(includeInactive || go.activeInHierarchy)) continue;
                // For Object this stub yields only game objects, whereas Unity also returns the
                // components on them.
                if (type == typeof(GameObject) || type == typeof(Object)) { yield return go; continue; }
                foreach (var c in go.m_Components.ToArray())
                    if (c && type.IsInstanceOfType(c)) yield return c;
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            // The instance comes from its constructor alone; unlike Unity, no Awake or OnEnable is
            // called on it.
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            return so;
        }
    }
}
