// Stand-in for Valheim's TombStone, the grave holding a dead player's items in its Container (assembly_valheim).
using UnityEngine;

public class TombStone : MonoBehaviour
{
    Container m_container;
    void Awake() => m_container = GetComponent<Container>();

    // True when the grave's items fit the player's free slots and carry weight, so they can be taken at once.
    public bool EasyFitInInventory(Player player)
    {
        Inventory grave = m_container.GetInventory(), inventory = player.GetInventory();
        return inventory.GetEmptySlots() >= grave.NrOfItems() && inventory.GetTotalWeight() + grave.GetTotalWeight() <= player.GetMaxCarryWeight();
    }
}
