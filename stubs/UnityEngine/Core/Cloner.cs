// Stand-in for UnityEngine's Instantiate machinery (no Unity here): deep copy of a hierarchy with references remapped.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly FieldInfo s_Parent = typeof(Transform).GetField("m_Parent", Fields), s_Children = typeof(Transform).GetField("m_Children", Fields);
        static readonly Dictionary<Type, List<FieldInfo>> s_Fields = new Dictionary<Type, List<FieldInfo>>();

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (!(original is GameObject) && !(original is Component))
            {
                var copy = original.ShallowCopy();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var srcGo = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var root = CloneTree(srcGo, map);
            foreach (var kv in map)
                if (kv.Key is Component c) CopyFields(c, (Component)kv.Value, map);
            root.name = srcGo.name + "(Clone)";

            var st = srcGo.transform; var rt = root.transform;
            rt.SetParent(parent, false);
            if (pos.HasValue) { rt.position = pos.Value; rt.rotation = rot.Value; }
            else if (parent == null || worldStays) { rt.position = st.position; rt.rotation = st.rotation; }
            if (srcGo.activeSelf) root.SetActive(true);
            return map[original];
        }

        // New game objects and components for the hierarchy under src (the root starts inactive: no lifecycle yet).
        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.transform is RectTransform) { layer = src.layer, tag = src.tag };
            if (map.Count == 0) go.SetActive(false);
            else if (!src.activeSelf) go.SetActive(false);
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (var c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.m_GameObject = go;
                go.m_Components.Add(nc);
                nc.OnAttached();
                if (nc is Behaviour b) EngineLoop.Added(b, false);
                map[c] = nc;
            }
            foreach (var ch in src.transform.m_Children) CloneTree(ch.gameObject, map).transform.SetParentRaw(go.transform);
            return go;
        }

        static List<FieldInfo> FieldsOf(Type type)
        {
            if (s_Fields.TryGetValue(type, out var list)) return list;
            list = new List<FieldInfo>();
            for (var t = type; t != typeof(Component) && t != null; t = t.BaseType)
                foreach (var f in t.GetFields(Fields))
                    if (!f.IsInitOnly && f != s_Parent && f != s_Children && !typeof(Delegate).IsAssignableFrom(f.FieldType)) list.Add(f);
            return s_Fields[type] = list;
        }

        // Value types, strings and object references (remapped into the clone) are copied; lists and arrays are
        // copied element by element; other objects the new component already made for itself are kept.
        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            foreach (var f in FieldsOf(src.GetType()))
            {
                var v = f.GetValue(src);
                if (v == null || v is string || f.FieldType.IsValueType) { f.SetValue(dst, v); continue; }
                if (v is Object o) { f.SetValue(dst, map.TryGetValue(o, out var m) ? m : o); continue; }
                if (v is Array arr)
                {
                    var copy = (Array)arr.Clone();
                    for (int i = 0; i < copy.Length; i++) if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var me)) copy.SetValue(me, i);
                    f.SetValue(dst, copy);
                    continue;
                }
                if (v is IList list && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
                {
                    var copy = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in list) copy.Add(e is Object eo && map.TryGetValue(eo, out var me) ? me : e);
                    f.SetValue(dst, copy);
                    continue;
                }
                if (v is RectOffset ro) { f.SetValue(dst, new RectOffset(ro.left, ro.right, ro.top, ro.bottom)); continue; }
                if (f.GetValue(dst) == null) f.SetValue(dst, v);
            }
        }
    }
}
