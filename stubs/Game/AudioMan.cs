// Stand-in for Valheim's AudioMan, which holds the game's audio mixer (assembly_valheim).
using UnityEngine;
using UnityEngine.Audio;

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixer m_masterMixer;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
}
