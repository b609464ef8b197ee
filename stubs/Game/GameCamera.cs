// Stand-in for Valheim's GameCamera (assembly_valheim).
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_nearClipPlaneMin = 0.1f, m_distance = 4f;
    private AudioListener m_listner;
    private bool m_freeFly;

    private void Awake() { instance = this; m_listner = GetComponentInChildren<AudioListener>(); }
    private void OnDestroy() { if (instance == this) instance = null; }
    private void LateUpdate() { UpdateCamera(Time.deltaTime); UpdateListner(); }

    public static bool InFreeFly() => instance != null && instance.m_freeFly;

    private void UpdateCamera(float dt)
    {
        GetCameraPosition(dt, out Vector3 pos, out Quaternion rot);
        transform.SetPositionAndRotation(pos, rot);
    }

    /// <summary>
    /// A fixed offset behind the player, unlike Valheim's camera, which follows mouse input and
    /// zoom and avoids clipping into terrain.
    /// </summary>
    private void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player player = Player.m_localPlayer;
        if (player == null) { pos = transform.position; rot = transform.rotation; return; }
        rot = player.transform.rotation;
        pos = player.transform.position + Vector3.up * 2f - rot * Vector3.forward * m_distance;
    }

    private void UpdateListner()
    {
        if (m_listner != null && Player.m_localPlayer != null) m_listner.transform.position = Player.m_localPlayer.transform.position;
    }
}
