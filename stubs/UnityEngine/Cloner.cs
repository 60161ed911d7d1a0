// Stand-in for Unity's Instantiate: clones a GameObject hierarchy with its components, copying serialized fields
// (all fields of engine components) and remapping references to objects inside the cloned hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine {
  static class Cloner {
    const BindingFlags kFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
    static readonly Assembly s_Engine = typeof(Object).Assembly;

    internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? pos, Quaternion? rot) {
      if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
      GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
      if (srcGo == null) {
        var c = original.CloneObject();
        c.name = original.name + "(Clone)";
        return c;
      }
      var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
      PlayerLoop.s_Defer++;
      GameObject root;
      try {
        root = CreateTree(srcGo, map);
        root.name = srcGo.name + "(Clone)";
        foreach (var kv in map) if (kv.Key is Component sc && !(sc is Transform)) CopyFields(sc, (Component)kv.Value, map, 0);
        var rt = root.transform; var st = srcGo.transform;
        if (pos.HasValue) { rt.m_LocalPosition = pos.Value; rt.m_LocalRotation = rot.Value; }
        if (parent != null) {
          if (pos.HasValue || worldPositionStays) {
            Vector3 wp = pos ?? st.position; Quaternion wr = rot ?? st.rotation;
            rt.SetParent(parent, false);
            rt.position = wp; rt.rotation = wr;
          } else rt.SetParent(parent, false);
        }
      } finally { PlayerLoop.s_Defer--; }
      if (PlayerLoop.s_Defer == 0) PlayerLoop.ActivateTree(root);
      return map[original];
    }

    static GameObject CreateTree(GameObject src, Dictionary<Object, Object> map) {
      var go = new GameObject(src.name) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
      go.m_ActiveSelf = src.m_ActiveSelf;
      map[src] = go;
      var st = src.transform; var t = go.transform;
      t.m_LocalPosition = st.m_LocalPosition; t.m_LocalRotation = st.m_LocalRotation; t.m_LocalScale = st.m_LocalScale;
      map[st] = t;
      foreach (var c in src.m_Components) {
        if (c is Transform || c.m_Destroyed) continue;
        var nc = (Component)Activator.CreateInstance(c.GetType(), true);
        go.AttachClone(nc);
        if (nc is Behaviour nb) nb.SetEnabledRaw(((Behaviour)c).enabled);
        map[c] = nc;
      }
      foreach (var ch in st.m_Children) {
        var cg = CreateTree(ch.m_GameObject, map);
        cg.transform.SetParent(t, false);
      }
      foreach (var c in go.m_Components) if (c is MonoBehaviour mb) PlayerLoop.Register(mb, false);
      return go;
    }

    static FieldInfo[] Fields(Type t) {
      if (s_Fields.TryGetValue(t, out var f)) return f;
      var list = new List<FieldInfo>();
      for (var b = t; b != null && b != typeof(Object) && b != typeof(object); b = b.BaseType)
        foreach (var fi in b.GetFields(kFields)) {
          if (fi.IsDefined(typeof(NonSerializedAttribute), false) || fi.IsLiteral) continue;
          if (b.Assembly == s_Engine || (!fi.IsInitOnly && (fi.IsPublic || fi.IsDefined(typeof(SerializeField), false)) && Serializable(fi.FieldType))) list.Add(fi);
        }
      return s_Fields[t] = list.ToArray();
    }

    // Field types copied on Instantiate.
    static bool Serializable(Type t) {
      if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || IsQuantumAsset(t)) return true;
      // Jagged arrays and lists of lists pass these checks and get copied; Unity's serializer
      // skips such nested collections.
      if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
      if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
      // Any struct passes here; Unity serializes a custom struct field only when the struct is
      // marked [Serializable].
      if (t.IsValueType || t.Assembly == s_Engine) return !typeof(Delegate).IsAssignableFrom(t);
      return !t.IsAbstract && !t.IsInterface && !t.IsGenericTypeDefinition && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t);
    }

    // Quantum assets (AssetObject) are shared asset data, like ScriptableObjects: a reference that Instantiate keeps as is.
    static bool IsQuantumAsset(Type t) {
      for (var b = t; b != null; b = b.BaseType) if (b.Name == "AssetObject" && b.Namespace == "Quantum") return true;
      return false;
    }

    static readonly Dictionary<Type, bool> s_Deep = new Dictionary<Type, bool>();
    // Whether a struct holds references (which may need remapping or copying).
    static bool NeedsDeep(Type t) {
      if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return false;
      if (!t.IsValueType) return true;
      if (s_Deep.TryGetValue(t, out var d)) return d;
      s_Deep[t] = false;
      foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) if (NeedsDeep(f.FieldType)) { d = true; break; }
      return s_Deep[t] = d;
    }

    static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth) {
      foreach (var f in Fields(src.GetType())) f.SetValue(dst, CopyValue(f.GetValue(src), map, depth));
    }

    static object CopyValue(object v, Dictionary<Object, Object> map, int depth) {
      // A null field stays null in the clone; Unity's serializer gives a null field of a
      // [Serializable] class type a new instance.
      if (v == null) return null;
      if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
      var t = v.GetType();
      // Past depth 8 the clone shares the original object instead of copying it; Unity stops
      // serializing nested data at its own depth limit.
      if (t.IsPrimitive || t.IsEnum || v is string || depth > 8) return v;
      if (v is Array a) {
        var na = Array.CreateInstance(t.GetElementType(), a.Length);
        for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
        return na;
      }
      if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) {
        var nl = (IList)Activator.CreateInstance(t);
        foreach (var e in (IList)v) nl.Add(CopyValue(e, map, depth + 1));
        return nl;
      }
      if (t.IsValueType) {
        if (!NeedsDeep(t)) return v;
        object box = v;
        foreach (var f in Fields(t)) f.SetValue(box, CopyValue(f.GetValue(v), map, depth + 1));
        return box;
      }
      if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>)) {
        var nd = (IDictionary)Activator.CreateInstance(t);
        foreach (DictionaryEntry e in (IDictionary)v) nd[e.Key] = CopyValue(e.Value, map, depth + 1);
        return nd;
      }
      if (v is Delegate || IsQuantumAsset(t)) return v;
      if (t.Assembly == s_Engine) {
        var n = RuntimeHelpers.GetUninitializedObject(t);
        CopyFields(v, n, map, depth + 1);
        return n;
      }
      // The copy takes the value's runtime type, so a subclass stays a subclass; without
      // [SerializeReference], Unity rebuilds the field's declared type.
      if (t.IsDefined(typeof(SerializableAttribute), false)) {
        var n = RuntimeHelpers.GetUninitializedObject(t);
        try { n = Activator.CreateInstance(t, true); } catch (MissingMethodException) { }
        CopyFields(v, n, map, depth + 1);
        return n;
      }
      return v;
    }
  }
}
