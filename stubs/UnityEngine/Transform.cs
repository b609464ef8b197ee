// Stand-in for Unity's Transform: a real parent/child tree with local and world position, rotation and scale.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
  public class Transform : Component, IEnumerable
  {
    internal Transform p; internal List<Transform> kids = new List<Transform>();
    internal Vector3 lp, ls = Vector3.one; internal Quaternion lr = Quaternion.identity;
    public Vector3 localPosition { get => lp; set => lp = value; }
    public Quaternion localRotation { get => lr; set => lr = value; }
    public Vector3 localScale { get => ls; set => ls = value; }
    public Vector3 position { get => p is null ? lp : p.TransformPoint(lp); set => lp = p is null ? value : p.InverseTransformPoint(value); }
    public Quaternion rotation { get => p is null ? lr : p.rotation * lr; set => lr = p is null ? value : Quaternion.Inverse(p.rotation) * value; }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => p is null ? ls : Vector3.Scale(p.lossyScale, ls);
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
    public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
    public Matrix4x4 localToWorldMatrix => p is null ? Matrix4x4.TRS(lp, lr, ls) : p.localToWorldMatrix * Matrix4x4.TRS(lp, lr, ls);
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
    public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
    public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
    public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

    public Transform parent { get => p; set => SetParent(value, true); }
    public void SetParent(Transform parent) => SetParent(parent, true);
    public void SetParent(Transform parent, bool worldPositionStays)
    {
      if (ReferenceEquals(parent, p)) return;
      for (var t = parent; t is object; t = t.p) if (ReferenceEquals(t, this)) throw new InvalidOperationException("A transform cannot be its own ancestor.");
      Vector3 wp = position, wsc = lossyScale; Quaternion wr = rotation;
      bool before = go.activeInHierarchy;
      p?.kids.Remove(this); p = parent; parent?.kids.Add(this);
      if (worldPositionStays)
      {
        position = wp; rotation = wr;
        if (parent is object) { var s = parent.lossyScale; ls = new Vector3(s.x == 0 ? 0 : wsc.x / s.x, s.y == 0 ? 0 : wsc.y / s.y, s.z == 0 ? 0 : wsc.z / s.z); } else ls = wsc;
      }
      if (before != go.activeInHierarchy) GameObject.Propagate(go, !before, true);
    }
    internal override void Cloned() { p = null; kids = new List<Transform>(); }
    internal void Detach() { p?.kids.Remove(this); p = null; }
    internal Transform Replace(Type type)
    {
      var t = (Transform)Activator.CreateInstance(type, true);
      t.lp = lp; t.lr = lr; t.ls = ls; t.p = p; t.kids = kids;
      if (p is object) p.kids[p.kids.IndexOf(this)] = t;
      foreach (var k in kids) k.p = t;
      var g = go; g.comps[g.comps.IndexOf(this)] = t; g.tr = t; t.go = g; t.Track();
      p = null; kids = new List<Transform>(); Untrack();
      return t;
    }
    public Transform root { get { var t = this; while (t.p is object) t = t.p; return t; } }
    public int childCount => kids.Count;
    public Transform GetChild(int index) => kids[index];
    /// <summary>
    /// A root transform keeps its place here because the call returns at once; in Unity it moves
    /// among the scene's roots.
    /// </summary>
    public void SetSiblingIndex(int index) { if (p is null) return; p.kids.Remove(this); p.kids.Insert(Math.Max(0, Math.Min(index, p.kids.Count)), this); }
    public void SetAsFirstSibling() => SetSiblingIndex(0);
    public bool IsChildOf(Transform parent) { for (var t = this; t is object; t = t.p) if (ReferenceEquals(t, parent)) return true; return false; }
    public Transform Find(string n)
    {
      var t = this;
      foreach (var part in n.Split('/')) { if (part.Length == 0) continue; t = t.kids.Find(k => k.name == part); if (t is null) return null; }
      return t;
    }
    /// <summary>
    /// Enumerates a snapshot of the children, so reparenting or destroying them inside a foreach
    /// still visits each one; Unity's enumerator reads the live children by index and can skip
    /// some.
    /// </summary>
    public IEnumerator GetEnumerator() => kids.ToArray().GetEnumerator();
  }
}
