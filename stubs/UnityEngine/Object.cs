// Stand-in for Unity's object model: Object (null semantics, Instantiate cloning a hierarchy, Destroy), GameObject,
// Component, Behaviour, ScriptableObject. Life-cycle messages are sent by the player loop (PlayerLoop.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine {
  [Flags]
  public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
  public enum FindObjectsSortMode { None, InstanceID }
  public enum Space { World, Self }

  public class Object {
    static int s_NextId;
    [NonSerialized] internal int m_Id = ++s_NextId;
    [NonSerialized] internal bool m_Destroyed;
    [NonSerialized] string m_Name = "";
    public virtual string name { get => m_Name; set => m_Name = value ?? ""; }
    public HideFlags hideFlags { get; set; }
    public int GetInstanceID() => m_Id;
    public override string ToString() => name + " (" + GetType().FullName + ")";
    public override bool Equals(object o) => o is Object other ? this == other : o == null && !Alive(this);
    public override int GetHashCode() => m_Id;
    internal static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.m_Destroyed;
    public static bool operator ==(Object a, Object b) {
      bool an = !Alive(a), bn = !Alive(b);
      if (an || bn) return an && bn;
      return ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => Alive(o);

    // Copy for Instantiate of non-GameObject objects (meshes, materials, assets); a subclass may override.
    protected internal virtual Object CloneObject() { var c = (Object)MemberwiseClone(); c.m_Id = ++s_NextId; return c; }
    // Called when the object is destroyed; a subclass may override to release what it holds.
    protected internal virtual void OnObjectDestroyed() { }

    public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, true, position, rotation);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, true, position, rotation);
    public static Object Instantiate(Object original) => Cloner.Clone(original, null, true, null, null);
    public static Object Instantiate(Object original, Transform parent) => Cloner.Clone(original, parent, false, null, null);

    public static void Destroy(Object obj) => Destroy(obj, 0f);
    public static void Destroy(Object obj, float t) {
      if (!Alive(obj)) return;
      PlayerLoop.ScheduleDestroy(obj, t);
    }
    public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
    /// <summary>
    /// allowDestroyingAssets is ignored here, so a prefab asset or any other object is destroyed
    /// either way. Unity refuses to destroy assets and logs an error unless this flag is true.
    /// </summary>
    public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) {
      if (!Alive(obj)) return;
      switch (obj) {
        case GameObject go: go.DestroyNow(); break;
        case Transform t: Debug.LogError("Can't destroy Transform component of '" + t.name + "'."); break;
        case Component c: c.gameObject.RemoveComponentNow(c); break;
        default: obj.m_Destroyed = true; obj.OnObjectDestroyed(); break;
      }
    }
    public static void DontDestroyOnLoad(Object target) {
      GameObject go = target as GameObject ?? (target as Component)?.gameObject;
      if (!Alive(go)) return;
      go = go.transform.root.gameObject;
      SceneManager.MoveToDontDestroy(go);
    }
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object {
      var res = new List<T>();
      foreach (var go in SceneManager.AllSceneObjects())
        if (go.activeInHierarchy) {
          if (go is T g) res.Add(g);
          foreach (var c in go.m_Components) if (c is T tc && !c.m_Destroyed) res.Add(tc);
        }
      if (sortMode == FindObjectsSortMode.InstanceID) res.Sort((a, b) => a.m_Id.CompareTo(b.m_Id));
      return res.ToArray();
    }
    public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.InstanceID).FirstOrDefault();
  }

  public class ScriptableObject : Object {
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    public static ScriptableObject CreateInstance(Type type) {
      var so = (ScriptableObject)Activator.CreateInstance(type, true);
      so.name = "";
      PlayerLoop.SendSimple(so, "Awake");
      PlayerLoop.SendSimple(so, "OnEnable");
      return so;
    }
  }

  public class Component : Object {
    [NonSerialized] internal GameObject m_GameObject;
    public GameObject gameObject => m_GameObject;
    public Transform transform => m_GameObject.transform;
    public override string name { get => m_GameObject != null ? m_GameObject.name : base.name; set { if (m_GameObject != null) m_GameObject.name = value; else base.name = value; } }
    public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
    public T GetComponent<T>() => m_GameObject.GetComponent<T>();
    public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
    public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
    public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
    public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
    public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_GameObject.GetComponentsInChildren(includeInactive, result);
    public void GetComponentsInChildren<T>(List<T> result) => m_GameObject.GetComponentsInChildren(false, result);
    public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
    public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
  }

  public class Behaviour : Component {
    [NonSerialized] bool m_Enabled = true;
    public bool enabled {
      get => m_Enabled;
      set { if (m_Enabled == value) return; m_Enabled = value; if (this is MonoBehaviour mb) PlayerLoop.EnabledChanged(mb); else OnEnabledChanged(); }
    }
    public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy;
    internal void SetEnabledRaw(bool v) { m_Enabled = v; }
    // Called when enabled changes on a built-in (non-script) behaviour.
    protected internal virtual void OnEnabledChanged() { }
  }

  public class GameObject : Object {
    [NonSerialized] internal readonly List<Component> m_Components = new List<Component>();
    [NonSerialized] internal bool m_ActiveSelf = true;
    [NonSerialized] internal SceneData m_Scene;   // set on roots only
    [NonSerialized] internal bool m_IsAsset;      // prefab asset: never in a scene, never awakened
    Transform m_Transform;
    /// <summary>
    /// Any int is stored here without a check. Unity accepts only layers 0 to 31 and logs an error
    /// for any other value.
    /// </summary>
    public int layer { get; set; }
    /// <summary>
    /// Any string is accepted as a tag here. Unity throws when the tag is not defined in the
    /// project's tag list.
    /// </summary>
    public string tag { get; set; } = "Untagged";

    public GameObject() : this("New Game Object") { }
    public GameObject(string name) : this(name, false) { }
    public GameObject(string name, params Type[] components) : this(name, false) { foreach (var t in components) AddComponent(t); }
    internal GameObject(string name, bool asset) {
      this.name = name;
      m_IsAsset = asset || PlayerLoop.s_BuildingPrefab > 0;
      m_Transform = new Transform { m_GameObject = this };
      m_Components.Add(m_Transform);
      if (!m_IsAsset) SceneManager.AddRoot(this, null);
    }
    public Transform transform => m_Transform;
    public GameObject gameObject => this;
    public Scene scene { get { var r = m_Transform.root.gameObject; return r.m_Scene != null ? new Scene(r.m_Scene) : default; } }
    public bool activeSelf => m_ActiveSelf;
    public bool activeInHierarchy {
      get {
        for (var t = m_Transform; t != null; t = t.m_Parent) {
          var g = t.m_GameObject;
          if (!g.m_ActiveSelf || g.m_Destroyed) return false;
          if (t.m_Parent == null) return !g.m_IsAsset;
        }
        return false;
      }
    }
    // Active through its parents, also inside a prefab asset (component queries use this).
    internal bool ActiveChain() { for (var t = m_Transform; t != null; t = t.m_Parent) if (!t.m_GameObject.m_ActiveSelf || t.m_GameObject.m_Destroyed) return false; return true; }
    public void SetActive(bool value) {
      if (m_ActiveSelf == value) return;
      var before = PlayerLoop.CaptureActive(this);
      m_ActiveSelf = value;
      PlayerLoop.ApplyActivation(this, before);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type) {
      foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true)) {
        foreach (var req in new[] { rc.m_Type0, rc.m_Type1 }) if (req != null && GetComponent(req) == null) AddComponent(req);
      }
      if (type == typeof(Transform)) return m_Transform;
      var c = (Component)Activator.CreateInstance(type, true);
      c.m_GameObject = this;
      m_Components.Add(c);
      if (c is MonoBehaviour mb) PlayerLoop.Register(mb, true);
      return c;
    }
    internal void AttachClone(Component c) { c.m_GameObject = this; if (c is Transform t) { m_Components[0] = t; m_Transform = t; } else m_Components.Add(c); }

    public T GetComponent<T>() { foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) return t; return default; }
    public Component GetComponent(Type type) { foreach (var c in m_Components) if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c; return null; }
    public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
    public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
    public void GetComponents<T>(List<T> results) { results.Clear(); foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) results.Add(t); }
    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) {
      if (!includeInactive && !ActiveChain()) return default;
      var t = GetComponent<T>(); if (t != null) return t;
      foreach (var ch in m_Transform.m_Children) { var r = ch.m_GameObject.GetComponentInChildren<T>(includeInactive); if (r != null) return r; }
      return default;
    }
    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.ToArray(); }
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); Collect(includeInactive, result); }
    void Collect<T>(bool includeInactive, List<T> result) {
      if (!includeInactive && !ActiveChain()) return;
      foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) result.Add(t);
      foreach (var ch in m_Transform.m_Children) ch.m_GameObject.Collect(includeInactive, result);
    }
    public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
    public T GetComponentInParent<T>(bool includeInactive) {
      for (var t = m_Transform; t != null; t = t.m_Parent) {
        if (!includeInactive && !t.m_GameObject.ActiveChain()) continue;
        var r = t.m_GameObject.GetComponent<T>(); if (r != null) return r;
      }
      return default;
    }
    /// <summary>
    /// Only an exact match on the whole name is found here. Unity treats a name that contains '/'
    /// as a path through the hierarchy and walks it.
    /// </summary>
    public static GameObject Find(string name) {
      foreach (var go in SceneManager.AllSceneObjects()) if (go.name == name && go.activeInHierarchy) return go;
      return null;
    }

    internal void RemoveComponentNow(Component c) {
      if (c is MonoBehaviour mb) PlayerLoop.DestroyBehaviour(mb);
      m_Components.Remove(c);
      c.m_Destroyed = true;
      c.OnObjectDestroyed();
    }
    internal void DestroyNow() {
      if (m_Destroyed) return;
      if (activeInHierarchy) { var before = PlayerLoop.CaptureActive(this); m_ActiveSelf = false; PlayerLoop.ApplyActivation(this, before); }
      DestroyTree();
      if (m_Transform.m_Parent != null) { m_Transform.m_Parent.m_Children.Remove(m_Transform); m_Transform.m_Parent = null; }
      else SceneManager.RemoveRoot(this);
    }
    void DestroyTree() {
      foreach (var c in m_Components.ToArray()) if (c is MonoBehaviour mb) PlayerLoop.DestroyBehaviour(mb);
      foreach (var ch in m_Transform.m_Children.ToArray()) ch.m_GameObject.DestroyTree();
      m_Destroyed = true;
      foreach (var c in m_Components) { c.m_Destroyed = true; c.OnObjectDestroyed(); }
    }
  }
}
