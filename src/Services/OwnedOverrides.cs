/*
 * Applies temporary values to members of game objects and can undo them later. The first `Set` for
 * an owner and member records the original value. A write is only repeated, and `Restore` only
 * puts the original back, while the member still holds the last value written here, so changes
 * made elsewhere are left alone.
 */
using System;
using System.Collections.Generic;
using Object = UnityEngine.Object;

namespace BetterTweaks.Services;

public sealed class OwnedOverrides {
  private interface IChange { void Restore(); }
  private sealed class Change<T> : IChange {
    public Func<T> Read; public Action<T> Write; public T Original; public T Last;
    public void Restore() {
      if (EqualityComparer<T>.Default.Equals(Read(), Last)) Write(Original);
    }
  }
  /// <summary>
  /// Owners are compared by reference identity, whatever equality their type defines.
  /// </summary>
  private sealed class KeyComparer : IEqualityComparer<Tuple<object, string>> {
    public bool Equals(Tuple<object, string> a, Tuple<object, string> b) =>
      a.Item1 == b.Item1 && a.Item2 == b.Item2;
    public int GetHashCode(Tuple<object, string> a) =>
      System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(a.Item1) ^ a.Item2.GetHashCode();
  }

  private readonly Dictionary<Tuple<object, string>, IChange> changes =
    new Dictionary<Tuple<object, string>, IChange>(new KeyComparer());

  public void Set<T>(object owner, string member, Func<T> read, Action<T> write, T value) {
    var key = Tuple.Create(owner, member);
    if (!changes.TryGetValue(key, out IChange change))
      changes[key] = change = new Change<T> { Read = read, Write = write, Original = read(), Last = read() };
    var typed = (Change<T>)change;
    // If something else has changed the member since the last write, this override yields and
    // writes nothing.
    if (!EqualityComparer<T>.Default.Equals(read(), typed.Last)) return;
    write(value);
    typed.Last = value;
  }
  public void Restore() {
    foreach (var change in changes.Values) {
      // Members of destroyed Unity objects throw on access; those entries are skipped.
      try { change.Restore(); } catch (UnityEngine.MissingReferenceException) { }
    }
    changes.Clear();
  }
  /// <summary>
  /// Drops an owner's entries without restoring them, for objects that are going away.
  /// </summary>
  internal void Forget(object owner) {
    var stale = new List<Tuple<object, string>>();
    foreach (var key in changes.Keys) if (key.Item1 == owner) stale.Add(key);
    foreach (var key in stale) changes.Remove(key);
  }
}
