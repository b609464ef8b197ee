// Stand-in for Valheim's ZDO, a network object's shared state: position, prefab, owner and typed values by name hash (assembly_valheim).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid;
    internal readonly Dictionary<(Type, int), object> m_values = new Dictionary<(Type, int), object>();
    internal bool m_valid = true;
    Vector3 m_position;
    int m_prefab;
    long m_owner;

    public ZDO(ZDOID id, Vector3 position) { m_uid = id; m_position = position; }

    public bool IsValid() => m_valid;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) { ZDOMan.instance?.RemoveFromSector(this); m_position = pos; ZDOMan.instance?.AddToSector(this); }
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    T Get<T>(int hash, T defaultValue) => m_values.TryGetValue((typeof(T), hash), out object value) ? (T)value : defaultValue;
    /// <summary>
    /// Put only stores the value, while the game's ZDO also raises its data revision so the change
    /// is sent to other peers.
    /// </summary>
    void Put<T>(int hash, T value) => m_values[(typeof(T), hash)] = value;

    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue ? 1 : 0) != 0;
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => Get(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => Get(name.GetStableHashCode(), ZDOID.None);

    public void Set(string name, int value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, int value, bool okForNotOwner = false) => Put(hash, value);
    public void Set(string name, long value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(string name, float value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(string name, bool value) => Put(name.GetStableHashCode(), value ? 1 : 0);
    public void Set(int hash, bool value) => Put(hash, value ? 1 : 0);
    public void Set(string name, string value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => Put(hash, value);
    public void Set(string name, Vector3 value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(string name, byte[] value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID value) => Put(name.GetStableHashCode(), value);
}
