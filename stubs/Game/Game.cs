// Stand-in for Valheim's Game (assembly_valheim).
using System.Collections.Generic;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public float m_snowDamage = 0.5f;
    private readonly Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();
    private byte[] m_playerData;

    private void Awake() { instance = this; if (ZInput.instance == null) ZInput.Initialize(); }
    private void Update() => ZInput.instance.Update(Time.deltaTime);
    private void OnDestroy() { if (instance == this) instance = null; }

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f) { m_playerStats.TryGetValue(stat, out float value); m_playerStats[stat] = value + amount; }

    /// <summary>
    /// Only keeps the bytes in memory; Valheim writes the player profile to storage.
    /// </summary>
    public void SavePlayerProfile(bool setLogoutPoint)
    {
        if (Player.m_localPlayer == null) return;
        ZPackage pkg = new ZPackage();
        Player.m_localPlayer.Save(pkg);
        m_playerData = pkg.GetArray();
    }
}
