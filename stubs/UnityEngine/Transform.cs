// Stand-in for Unity's Transform: parent/children, local and world position/rotation/scale, conversions.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine {
  /// <summary>
  /// Keeps a tree of local position, rotation and scale, and works out each world value by walking
  /// up through the parents, so a world read or write costs one step per ancestor. SetParent moves
  /// a transform between a parent's child list and its scene's root list. When worldPositionStays
  /// is set, it also rewrites the local values so the world pose stays the same.
  /// </summary>
  public class Transform : Component, IEnumerable {
    [NonSerialized] internal Transform m_Parent;
    [NonSerialized] internal readonly List<Transform> m_Children = new List<Transform>();
    internal Vector3 m_LocalPosition;
    internal Quaternion m_LocalRotation = Quaternion.identity;
    internal Vector3 m_LocalScale = Vector3.one;
    internal Transform() { }

    public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
    public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value.normalized; }
    public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }
    public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

    public Vector3 position {
      get => m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
      set => localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
    }
    public Quaternion rotation {
      get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
      set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
    public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

    public Matrix4x4 localToWorldMatrix {
      get { var m = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale); return m_Parent == null ? m : m_Parent.localToWorldMatrix * m; }
    }
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
    public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { this.localPosition = localPosition; this.localRotation = localRotation; }

    static Vector3 Div(Vector3 a, Vector3 s) => new Vector3(s.x != 0 ? a.x / s.x : 0, s.y != 0 ? a.y / s.y : 0, s.z != 0 ? a.z / s.z : 0);
    public Vector3 TransformPoint(Vector3 p) {
      var l = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, p);
      return m_Parent == null ? l : m_Parent.TransformPoint(l);
    }
    public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
    public Vector3 InverseTransformPoint(Vector3 p) {
      if (m_Parent != null) p = m_Parent.InverseTransformPoint(p);
      return Div(Quaternion.Inverse(m_LocalRotation) * (p - m_LocalPosition), m_LocalScale);
    }
    public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));
    public Vector3 TransformDirection(Vector3 d) => rotation * d;
    public Vector3 TransformDirection(float x, float y, float z) => rotation * new Vector3(x, y, z);
    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    public Vector3 InverseTransformDirection(float x, float y, float z) => InverseTransformDirection(new Vector3(x, y, z));
    public Vector3 TransformVector(Vector3 v) {
      var l = m_LocalRotation * Vector3.Scale(m_LocalScale, v);
      return m_Parent == null ? l : m_Parent.TransformVector(l);
    }
    public Vector3 InverseTransformVector(Vector3 v) {
      if (m_Parent != null) v = m_Parent.InverseTransformVector(v);
      return Div(Quaternion.Inverse(m_LocalRotation) * v, m_LocalScale);
    }

    public void Translate(Vector3 t) => Translate(t, Space.Self);
    public void Translate(Vector3 t, Space relativeTo) { position += relativeTo == Space.World ? t : TransformDirection(t); }
    public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z), Space.Self);
    public void Translate(float x, float y, float z, Space relativeTo) => Translate(new Vector3(x, y, z), relativeTo);
    public void Translate(Vector3 t, Transform relativeTo) { position += relativeTo != null ? relativeTo.TransformDirection(t) : t; }
    public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);
    public void Rotate(Vector3 eulers, Space relativeTo) {
      var q = Quaternion.Euler(eulers);
      if (relativeTo == Space.Self) localRotation = m_LocalRotation * q;
      else rotation = q * rotation;
    }
    public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z), Space.Self);
    public void Rotate(float x, float y, float z, Space relativeTo) => Rotate(new Vector3(x, y, z), relativeTo);
    public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);
    public void Rotate(Vector3 axis, float angle, Space relativeTo) {
      if (relativeTo == Space.Self) localRotation = m_LocalRotation * Quaternion.AngleAxis(angle, axis);
      else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
    }
    public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
    public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
    public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
    public void LookAt(Vector3 worldPosition, Vector3 worldUp) {
      var d = worldPosition - position;
      if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
    }

    public Transform parent { get => m_Parent; set => SetParent(value, true); }
    public Transform root { get { var t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
    public int childCount => m_Children.Count;
    public Transform GetChild(int index) => m_Children[index];
    public bool IsChildOf(Transform parent) { for (var t = this; t != null; t = t.m_Parent) if (t == parent) return true; return false; }
    public Transform Find(string n) {
      Transform cur = this;
      foreach (var part in n.Split('/')) {
        Transform next = null;
        foreach (var ch in cur.m_Children) if (ch.m_GameObject.name == part) { next = ch; break; }
        if (next == null) return null;
        cur = next;
      }
      return cur;
    }
    /// <summary>
    /// Enumerates a copy of the child list taken when enumeration starts, so children added or
    /// removed during the loop are not seen, unlike Unity, whose enumerator reads childCount and
    /// GetChild live.
    /// </summary>
    public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform p, bool worldPositionStays) {
      if (p == m_Parent || m_Destroyed) return;
      if (p != null && p.IsChildOf(this)) { Debug.LogError("Cannot parent a transform to its own child."); return; }
      Vector3 wp = default, ws = default; Quaternion wr = default;
      if (worldPositionStays) { wp = position; wr = rotation; ws = lossyScale; }
      var go = m_GameObject;
      var before = PlayerLoop.CaptureActive(go);
      if (m_Parent != null) m_Parent.m_Children.Remove(this);
      else SceneManager.RemoveRoot(go);
      m_Parent = p;
      if (p != null) p.m_Children.Add(this);
      else if (!go.m_IsAsset) SceneManager.AddRoot(go, null);
      if (worldPositionStays) {
        position = wp; rotation = wr;
        var ps = p != null ? p.lossyScale : Vector3.one;
        localScale = new Vector3(ps.x != 0 ? ws.x / ps.x : ws.x, ps.y != 0 ? ws.y / ps.y : ws.y, ps.z != 0 ? ws.z / ps.z : ws.z);
      }
      PlayerLoop.ApplyActivation(go, before);
    }
  }
}
