// Stand-in for Valheim's SE_Demister (assembly_valheim): the wisplight's effect, which spawns its wisp by the character.
using UnityEngine;

public class SE_Demister : StatusEffect
{
    public GameObject m_ballPrefab;

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (m_ballPrefab) Instantiate(m_ballPrefab, character.transform.position + Vector3.up, Quaternion.identity);
    }
}
