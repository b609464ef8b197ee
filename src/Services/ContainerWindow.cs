/*
 * Places the inventory GUI's container window: with the custom slot layout active it sits just
 * under the player grid or at a configured position, otherwise at its starting spot. A postfix on
 * UpdateContainer adopts the current InventoryGui, saving the window's position and adding a
 * ContainerWindowDrag, and leaves the window alone while it is dragged. SetPosition keeps the
 * window inside the player grid's parent rect; Close and the OnDestroy hook restore the saved
 * position and remove the drag handle.
 */
using BetterTweaks.Patching;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BetterTweaks.Services
{
    internal static class ContainerWindow
    {
        private static InventoryGui owner;
        private static ContainerWindowDrag handle;
        /// <summary>
        /// Window position when the GUI was adopted, restored when the layout is off or on Close.
        /// </summary>
        private static Vector2 initial;

        internal static void Install(PatchRegistry p)
        {
            p.Add(typeof(InventoryGui), "UpdateContainer", new[] { typeof(Player) }, typeof(ContainerWindow), null, nameof(Update), null);
            p.Add(typeof(InventoryGui), "OnDestroy", System.Type.EmptyTypes, typeof(ContainerWindow), nameof(Destroyed));
        }

        private static void Update(InventoryGui __instance)
        {
            if (!__instance.m_container.gameObject.activeInHierarchy || Plugin.Settings == null) return;
            // A different GUI instance releases the old one before being adopted.
            if (owner != __instance)
            {
                Close();
                owner = __instance;
                initial = owner.m_container.anchoredPosition;
                handle = owner.m_container.gameObject.AddComponent<ContainerWindowDrag>();
            }
            if (handle.Dragging) return;
            if (!InventorySlots.Active)
            {
                owner.m_container.anchoredPosition = initial;
                return;
            }
            Vector2 configured = Plugin.Settings.Get<Vector2>("Equipment.Container Window", "Container Position");
            // Each rect is mapped into the container parent's space so both grids can be compared.
            Matrix4x4 to = SlotPanel.LayoutMatrix(owner.m_container.parent, owner);
            Matrix4x4 playerGrid = to.inverse * SlotPanel.LayoutMatrix(owner.m_player, owner);
            Matrix4x4 chest = to.inverse * SlotPanel.LayoutMatrix(owner.m_container, owner);
            float playerBottom = playerGrid.MultiplyPoint3x4(owner.m_player.rect.min).y;
            float chestTop = chest.MultiplyPoint3x4(new Vector2(owner.m_container.rect.xMin, owner.m_container.rect.yMax)).y;
            // Moves the window so its top sits 12 units below the bottom of the player grid.
            Vector2 candidate = owner.m_container.anchoredPosition + Vector2.up * (playerBottom - 12 - chestTop);
            // A configured position of zero means automatic placement.
            SetPosition(configured == Vector2.zero ? candidate : configured);
        }

        internal static RectTransform Root { get => owner?.m_container; }

        internal static void SetPosition(Vector2 position)
        {
            RectTransform root = Root;
            if (root == null) return;
            root.anchoredPosition = position;
            RectTransform parent = owner.m_player.parent as RectTransform;
            if (parent == null) return;
            Matrix4x4 matrix = SlotPanel.LayoutMatrix(root, owner);
            Vector2 min = matrix.MultiplyPoint3x4(root.rect.min), max = matrix.MultiplyPoint3x4(root.rect.max);
            // Overflowing edges are pushed back inside the parent; when the window is wider than
            // the parent, the right-edge case takes the smaller leftward shift, which keeps the
            // left edge inside.
            Vector2 shift = new Vector2(
                min.x < parent.rect.xMin ? parent.rect.xMin - min.x : max.x > parent.rect.xMax ? Mathf.Max(parent.rect.xMax - max.x, parent.rect.xMin - min.x) : 0,
                min.y < parent.rect.yMin ? parent.rect.yMin - min.y : max.y > parent.rect.yMax ? parent.rect.yMax - max.y : 0);
            // The shift is in layout space, so it is mapped back into the parent's local space
            // before adding.
            root.anchoredPosition += (Vector2)SlotPanel.LayoutMatrix(root.parent, owner).inverse.MultiplyVector(shift);
        }

        private static void Destroyed(InventoryGui __instance)
        {
            if (owner == __instance) Close();
        }

        internal static void Close()
        {
            if (owner != null) owner.m_container.anchoredPosition = initial;
            if (handle != null) Object.Destroy(handle);
            owner = null;
            handle = null;
        }
    }
}
