// Stand-in for the Unity engine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
  public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
  public enum FindObjectsInactive { Exclude, Include }
  public enum FindObjectsSortMode { None, InstanceID }
  public class MissingReferenceException : Exception { public MissingReferenceException(string message) : base(message) { } }
  [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public DefaultExecutionOrder(int order) { this.order = order; } public int order { get; } }

  public class Object
  {
    internal static readonly SortedDictionary<int, Object> live = new SortedDictionary<int, Object>();
    static int nextId;
    internal int id; internal bool alive; internal string objName;
    public Object() { id = ++nextId; if (!(this is Component)) Track(); }
    internal void Track() { alive = true; live[id] = this; }
    internal virtual void Cloned() { }
    public string name { get => this is Component c && c.go is object ? c.go.objName : objName; set { if (this is Component c && c.go is object) c.go.objName = value; else objName = value; } }
    public HideFlags hideFlags { get; set; }
    public int GetInstanceID() => id;
    public override string ToString() => alive ? name + " (" + GetType().FullName + ")" : "null";
    public override int GetHashCode() => id;
    public override bool Equals(object other) => other is Object o ? this == o : other == null && !alive;
    public static implicit operator bool(Object o) => o is object && o.alive;
    public static bool operator ==(Object a, Object b) { bool an = !(a is object && a.alive), bn = !(b is object && b.alive); return an || bn ? an && bn : ReferenceEquals(a, b); }
    public static bool operator !=(Object a, Object b) => !(a == b);

    // Within a frame, Unity removes the object when that frame's loop ends; between frames, at once.
    public static void Destroy(Object obj) { if (StandIn.framing) StandIn.doomed.Add(obj); else Kill(obj); }
    /// <summary>
    /// The allowDestroyingAssets flag is ignored here, so assets are destroyed like any other
    /// object. Unity refuses to destroy an asset unless the flag is true.
    /// </summary>
    public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => Kill(obj);
    /// <summary>
    /// This does nothing in this stub. In Unity it moves the root object out of the active scene so
    /// that later scene loads do not destroy it.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }
    internal static void Kill(Object o)
    {
      if (!o) return;
      if (o is GameObject g) { if (g.activeInHierarchy) GameObject.Propagate(g, false, true); g.tr.Detach(); Bury(g); }
      else if (o is Transform) throw new InvalidOperationException("Destroying the transform component is not permitted.");
      else if (o is Component c)
      {
        if (c is MonoBehaviour m) { if (m.enabled && c.go.activeInHierarchy) m.Send("OnDisable"); m.StopAllCoroutines(); if (m.awoken) m.Send("OnDestroy"); }
        c.go.comps.Remove(c); c.Untrack();
      }
      else o.Untrack();
    }
    static void Bury(GameObject g)
    {
      foreach (var c in g.comps.ToArray()) if (c is MonoBehaviour m && m.awoken) m.Send("OnDestroy");
      foreach (var k in g.tr.kids.ToArray()) Bury(k.go);
      foreach (var c in g.comps) c.Untrack();
      g.Untrack();
    }
    internal void Untrack() { alive = false; live.Remove(id); if (this is MonoBehaviour m) m.StopAllCoroutines(); }

    public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null, false, null, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, parent, false, null, null);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Copy(original, parent, worldPositionStays, null, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Copy(original, null, false, position, rotation);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Copy(original, parent, false, position, rotation);
    static Object Copy(Object original, Transform parent, bool stays, Vector3? pos, Quaternion? rot)
    {
      if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
      GameObject src = original as GameObject ?? (original as Component)?.go;
      if (src == null) { var o = (Object)original.MemberwiseClone(); o.id = ++nextId; o.Cloned(); o.Track(); o.objName = original.objName + "(Clone)"; return o; }
      var map = new Dictionary<Object, Object>();
      var g = CopyTree(src, map);
      g.objName = src.objName + "(Clone)";
      foreach (var o in map.Values) if (o is Component c && !(c is Transform)) Remap(c, map);
      var t = g.tr;
      if (parent != null) { Vector3 wp = src.tr.position; Quaternion wr = src.tr.rotation; t.p = parent; parent.kids.Add(t); if (stays) { t.position = wp; t.rotation = wr; } }
      if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
      if (g.activeInHierarchy) GameObject.Propagate(g, true, true);
      return map[original];
    }
    static GameObject CopyTree(GameObject s, Dictionary<Object, Object> map)
    {
      var g = new GameObject(s, null); map[s] = g;
      foreach (var c in s.comps)
      {
        var k = (Component)c.MemberwiseClone(); k.id = ++nextId; k.go = null; map[c] = k;
        if (k is MonoBehaviour m) { m.awoken = m.started = false; m.routines = null; }
        k.Cloned(); g.Attach(k);
      }
      foreach (var kid in s.tr.kids) { var cg = CopyTree(kid.go, map); cg.tr.p = g.tr; g.tr.kids.Add(cg.tr); }
      return g;
    }
    static readonly Dictionary<Type, FieldInfo[]> refFields = new Dictionary<Type, FieldInfo[]>();
    static void Remap(Component c, Dictionary<Object, Object> map)
    {
      var type = c.GetType();
      if (!refFields.TryGetValue(type, out var fields))
      {
        var list = new List<FieldInfo>();
        for (var t = type; t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
          list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
            .Where(f => typeof(Object).IsAssignableFrom(f.FieldType) || f.FieldType.IsArray && typeof(Object).IsAssignableFrom(f.FieldType.GetElementType())));
        refFields[type] = fields = list.ToArray();
      }
      foreach (var f in fields)
      {
        var v = f.GetValue(c);
        if (v is Object o && map.TryGetValue(o, out var n)) f.SetValue(c, n);
        else if (v is Object[] a && a.Any(e => e is object && map.ContainsKey(e)))
        {
          var b = (Object[])a.Clone();
          for (int i = 0; i < b.Length; i++) if (b[i] is object && map.TryGetValue(b[i], out var m)) b[i] = m;
          f.SetValue(c, b);
        }
      }
    }

    static bool Found(Object o, bool inactive) => o.alive && (inactive || !(o is Component c ? !c.go.activeInHierarchy : o is GameObject g && !g.activeInHierarchy));
    internal static T[] All<T>(bool inactive) where T : Object => live.Values.OfType<T>().Where(o => Found(o, inactive)).ToArray();
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => All<T>(false);
    public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => All<T>(findObjectsInactive == FindObjectsInactive.Include);
  }

  public static class Resources
  {
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All<T>(true);
  }

  public class ScriptableObject : Object
  {
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
  }

  public sealed class GameObject : Object
  {
    internal readonly List<Component> comps = new List<Component>();
    internal Transform tr; internal bool self = true;
    public GameObject() : this("New Game Object") { }
    public GameObject(string name) { objName = name; Attach(new Transform()); }
    public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }
    internal GameObject(GameObject s, object raw) { objName = s.objName; self = s.self; layer = s.layer; hideFlags = s.hideFlags; }
    internal void Attach(Component c) { c.go = this; comps.Add(c); if (c is Transform t) tr = t; c.Track(); }
    public Transform transform => tr;
    public int layer { get; set; }
    public bool activeSelf => self;
    public bool activeInHierarchy => self && (tr.p is null || tr.p.go.activeInHierarchy);
    public void SetActive(bool value)
    {
      if (self == value) return;
      bool before = activeInHierarchy; self = value;
      if (before != activeInHierarchy) Propagate(this, value, true);
    }
    internal static void Propagate(GameObject g, bool on, bool root)
    {
      if (!root && !g.self || !g.alive) return;
      foreach (var c in g.comps.ToArray())
        if (c is MonoBehaviour m && m.alive)
        {
          if (on) { if (!m.awoken) { m.awoken = true; m.Send("Awake"); } if (m.enabled && m.alive) m.Send("OnEnable"); }
          else { if (m.enabled) m.Send("OnDisable"); m.StopAllCoroutines(); }
        }
      foreach (var k in g.tr.kids.ToArray()) Propagate(k.go, on, false);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type componentType)
    {
      if (typeof(Transform).IsAssignableFrom(componentType)) return tr.GetType() == componentType ? tr : tr.Replace(componentType);
      var c = (Component)Activator.CreateInstance(componentType, true);
      Attach(c);
      if (c is MonoBehaviour m && activeInHierarchy) { m.awoken = true; m.Send("Awake"); if (m.alive && m.enabled && activeInHierarchy) m.Send("OnEnable"); }
      return c;
    }
    public T GetComponent<T>() { foreach (var c in comps) if (c is T t) return t; return default; }
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var r = new List<T>(); Collect(this, includeInactive, r); return r.ToArray(); }
    static void Collect<T>(GameObject g, bool inactive, List<T> r)
    {
      if (!inactive && !g.activeInHierarchy) return;
      r.AddRange(g.comps.OfType<T>());
      foreach (var k in g.tr.kids) Collect(k.go, inactive, r);
    }
    public T GetComponentInParent<T>(bool includeInactive = false)
    {
      for (var t = tr; t is object; t = t.p) if (includeInactive || t.go.activeInHierarchy) foreach (var c in t.go.comps) if (c is T found) return found;
      return default;
    }
  }

  public class Component : Object
  {
    internal GameObject go;
    public GameObject gameObject => alive ? go : throw new MissingReferenceException("The object of type '" + GetType().Name + "' has been destroyed but you are still trying to access it.");
    public Transform transform => gameObject.tr;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
  }

  public class Behaviour : Component
  {
    bool on = true;
    public bool enabled
    {
      get => on;
      set
      {
        if (on == value) return; on = value;
        if (this is MonoBehaviour m && alive && go.activeInHierarchy && m.awoken) { m.Send(value ? "OnEnable" : "OnDisable"); }
      }
    }
    public bool isActiveAndEnabled => on && alive && go.activeInHierarchy;
  }

  public class MonoBehaviour : Behaviour
  {
    internal bool awoken, started; internal List<Coroutine> routines;
    static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
    internal static MethodInfo Message(Type type, string name)
    {
      if (messages.TryGetValue((type, name), out var found)) return found;
      MethodInfo m = null;
      for (var t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
        m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
      return messages[(type, name)] = m;
    }
    internal void Send(string name)
    {
      var m = Message(GetType(), name);
      if (m == null) return;
      try { if (m.Invoke(this, null) is IEnumerator e) StartCoroutine(e); }
      catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
    }
    public Coroutine StartCoroutine(IEnumerator routine)
    {
      if (!go.activeInHierarchy) { Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!"); return null; }
      var co = new Coroutine(this, routine);
      (routines ??= new List<Coroutine>()).Add(co); StandIn.routines.Add(co);
      co.Step();
      return co;
    }
    public void StopAllCoroutines() { if (routines != null) foreach (var co in routines) co.done = true; routines = null; }
  }

  public class YieldInstruction { }
  public sealed class Coroutine : YieldInstruction
  {
    readonly MonoBehaviour owner; readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
    internal bool done; object wait; float until;
    internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
    internal bool Ready => done || !(wait is WaitForSeconds) || Time.time >= until;
    internal void Step()
    {
      while (!done && stack.Count > 0)
      {
        var e = stack.Peek(); bool more;
        try { more = e.MoveNext(); } catch (Exception ex) { Debug.LogException(ex); break; }
        if (!more) { stack.Pop(); continue; }
        if (e.Current is IEnumerator inner) { stack.Push(inner); continue; }
        wait = e.Current; if (wait is WaitForSeconds w) until = Time.time + w.seconds;
        return;
      }
      done = true; owner.routines?.Remove(this);
    }
  }
  public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
  public class WaitForSecondsRealtime : IEnumerator
  {
    readonly float time; float until = -1f;
    public WaitForSecondsRealtime(float time) { this.time = time; }
    public object Current => null;
    public bool MoveNext() { if (until < 0f) until = Time.unscaledTime + time; if (Time.unscaledTime < until) return true; until = -1f; return false; }
    public void Reset() => until = -1f;
  }

  public static class Debug
  {
    public static void LogError(object message) => System.Console.Error.WriteLine(message);
    public static void LogException(Exception exception) => System.Console.Error.WriteLine(exception);
  }
}
