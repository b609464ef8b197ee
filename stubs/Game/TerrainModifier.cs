// Stand-in for Valheim's TerrainModifier, the older terrain-shaping piece (assembly_valheim).
using UnityEngine;

public class TerrainModifier : MonoBehaviour
{
    public EffectList m_onPlacedEffect = new EffectList();
    public void OnPlaced() => m_onPlacedEffect.Create(transform.position, Quaternion.identity);
}
