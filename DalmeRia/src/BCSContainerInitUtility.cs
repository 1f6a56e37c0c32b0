/*
 * Brings a Container into a usable state against a chosen network view. An optional override
 * object supplies the ZNetView and Piece. The inventory is created if it is absent, and the
 * container then loads and refreshes its visual.
 */
using UnityEngine;

namespace DalmeRia
{
    public static class BCSContainerInitUtility
    {
        public static bool EnsureInitialized(Container container, ZNetView rootOverride)
        {
            if (container == null)
            {
                return false;
            }

            if (rootOverride != null)
            {
                container.m_rootObjectOverride = rootOverride;
            }

            // The override's object, when set, supplies the network view; otherwise the
            // container's own object does.
            ZNetView nview =
                container.m_rootObjectOverride != null
                    ? container.m_rootObjectOverride.GetComponent<ZNetView>()
                    : container.GetComponent<ZNetView>();

            // Returns false before touching anything else when there is no valid ZDO behind the
            // view.
            if (nview == null || !nview.IsValid() || nview.GetZDO() == null)
            {
                return false;
            }

            container.m_nview = nview;

            if (container.m_piece == null)
            {
                container.m_piece =
                    container.m_rootObjectOverride != null
                        ? container.m_rootObjectOverride.GetComponent<Piece>()
                        : container.GetComponent<Piece>();
            }

            // The change handler is subscribed only when the inventory is created here, so
            // repeated calls do not subscribe it twice.
            if (container.m_inventory == null)
            {
                container.m_inventory = new Inventory(container.m_name, container.m_bkg, container.m_width, container.m_height);
                container.m_inventory.m_onChanged += container.OnContainerChanged;
            }

            // Load and UpdateUseVisual run only after m_nview and m_inventory are in place.
            container.Load();
            container.UpdateUseVisual();

            return container.m_inventory != null;
        }

        public static bool EnsureInitialized(Container container)
        {
            return EnsureInitialized(container, null);
        }
    }
}
