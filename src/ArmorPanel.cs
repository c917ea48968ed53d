/*
 * Shows a panel of armour dropdowns for helmet, body and legs under the character editor's window,
 * and equips on the given player whatever is picked. Tick takes the editor and the player and
 * rebuilds the panel when either the player or the window background changes; it hides the panel
 * when one is missing. LateUpdate keeps the panel visible only while its frame is, takes a
 * snapshot of the worn armour the first time it shows, and on each frame lays out, repositions and
 * refills the dropdowns. Finish ends a session, and with cancel it re-equips that snapshot slot by
 * slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaNix.ModSettings;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BodyReplacer
{
    // Worn armour for the Zalrotro, chosen from dropdowns in a panel placed just below the character
    // editor's window. Leaving with Cancel puts back what was worn before.
    internal sealed class ArmorPanel : MonoBehaviour
    {
        /// <summary>
        /// Layout sizes in the canvas's units: the panel's inner margin, the title bar's height,
        /// each row's height, the space between rows, and the gap between the title and the first
        /// row.
        /// </summary>
        private const float Pad = 10f;
        private const float TitleHeight = 40f;
        private const float RowHeight = 34f;
        private const float RowGap = 2f;
        private const float Gap = 8f;

        /// <summary>
        /// Root object of the panel, placed on the root canvas rather than inside the editor; it is
        /// destroyed explicitly in Tick and OnDestroy.
        /// </summary>
        [NonSerialized] private GameObject panel;
        /// <summary>
        /// Window background the panel follows; if Tick finds a different one, the panel is
        /// rebuilt.
        /// </summary>
        [NonSerialized] private RectTransform frame;
        [NonSerialized] private Player player;
        [NonSerialized] private readonly List<Slot> slots = new List<Slot>();
        /// <summary>
        /// Armour worn when the panel was first shown; it is valid only while wornKnown is set.
        /// </summary>
        [NonSerialized] private readonly List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Hide and Finish clear this, so the next showing takes a fresh snapshot and a Cancel
        /// after a Hide restores nothing.
        /// </summary>
        [NonSerialized] private bool wornKnown;
        /// <summary>
        /// Helmet setting the rows were last laid out for; null makes the next Layout run whatever
        /// the setting is.
        /// </summary>
        [NonSerialized] private bool? helmetLaidOut;
        /// <summary>
        /// Hash of the armour last put into the dropdowns; int.MinValue stands for none and makes
        /// Refill rebuild.
        /// </summary>
        [NonSerialized] private int shown = int.MinValue;
        /// <summary>
        /// Scratch buffer for GetWorldCorners, shared so Follow allocates nothing per frame.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        /// <summary>
        /// One dropdown row; Items lines up index for index with the dropdown's options.
        /// </summary>
        private sealed class Slot
        {
            public ItemDrop.ItemData.ItemType Type;
            public TMP_Dropdown Dropdown;
            public Image Row;
            public List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>();
        }

        /// <summary>
        /// Null while no panel exists.
        /// </summary>
        internal RectTransform Rect => panel ? (RectTransform)panel.transform : null;

        internal void Tick(PlayerCustomizaton p, Player who)
        {
            // Without a background or a player the panel is hidden, and the snapshot is dropped
            // along with it.
            RectTransform backdrop = NativeStyle.WindowBackground(p);
            if (!backdrop || !who)
            {
                Hide();
                return;
            }

            // A new player, a new background or a panel destroyed elsewhere all lead to a full
            // rebuild, and the old panel is destroyed first so that only one exists.
            if (who != player || backdrop != frame || !panel)
            {
                if (panel) Destroy(panel);
                player = who;
                frame = backdrop;
                Build(p);
            }
        }

        private void Build(PlayerCustomizaton p)
        {
            // The hash is reset so the new dropdowns are filled even when the inventory is
            // unchanged.
            slots.Clear();
            shown = int.MinValue;

            Canvas canvas = p.GetComponentInParent<Canvas>();
            // Leaves panel null, so the next Tick tries again.
            if (!canvas || !frame) return;

            RectTransform root = (RectTransform)canvas.rootCanvas.transform;
            panel = Widgets.Box(root, "Zalrotro Armor", Theme.Panel, Theme.PanelOutline, 2f).gameObject;
            RectTransform m = (RectTransform)panel.transform;
            // Anchored at the root's centre and hanging from its top middle, so the position
            // Follow sets is measured from the root's centre down.
            m.anchorMin = m.anchorMax = new Vector2(0.5f, 0.5f);
            m.pivot = new Vector2(0.5f, 1f);

            ColorPanel.TitleBar(m, Translations.Text("Armor"), Pad);

            (string Name, ItemDrop.ItemData.ItemType Type)[] kinds =
            {
                ("Helmet", ItemDrop.ItemData.ItemType.Helmet),
                ("Body Armor", ItemDrop.ItemData.ItemType.Chest),
                ("Leg Armor", ItemDrop.ItemData.ItemType.Legs)
            };

            for (int i = 0; i < kinds.Length; i++)
            {
                string kind = kinds[i].Name;
                ItemDrop.ItemData.ItemType type = kinds[i].Type;

                // The label takes the left 40% of the row and the dropdown takes the rest.
                Image row = Widgets.Box(m, kind, Theme.RowEven, null, 1f);
                Widgets.Place(Widgets.Label(row.transform, Translations.Text(kind), 18, Theme.Text,
                    TextAlignmentOptions.Left, false).gameObject,
                    new Vector2(0, 0), new Vector2(0.4f, 1), new Vector2(12, 2), new Vector2(-6, -2));

                TMP_Dropdown dropdown = Widgets.Dropdown(row.transform, 15f);
                dropdown.name = "Zalrotro Armor " + kind;
                Widgets.Place(dropdown.gameObject, new Vector2(0.4f, 0), Vector2.one,
                    new Vector2(0, 4), new Vector2(-6, -4));

                // A fresh slot is made on each pass, so each dropdown's listener calls Choose with
                // its own row.
                Slot slot = new Slot { Type = type, Dropdown = dropdown, Row = row };
                dropdown.onValueChanged.AddListener(delegate(int index) { Choose(slot, index); });
                slots.Add(slot);
            }

            // Forces Layout to place the new rows.
            helmetLaidOut = null;
            Layout();
            Follow();
            Refill();
        }

        // The row for the helmet is taken away while the mod hides helmets, and the one below moves up.
        private void Layout()
        {
            bool allowed = !ZalrotroSettings.HelmetsHidden;
            // Runs only when the helmet setting has changed since the last layout.
            if (helmetLaidOut == allowed || !panel)
            {
                return;
            }

            helmetLaidOut = allowed;
            // Rows stack down from below the title: with all three shown they sit at 58, 94 and
            // 130, y ends at 166, and the height is 166 - 2 + 10 = 174; without the helmet the
            // height is 138.
            float y = Pad + TitleHeight + Gap;
            int n = 0;
            foreach (Slot slot in slots)
            {
                bool show = allowed || slot.Type != ItemDrop.ItemData.ItemType.Helmet;
                slot.Row.gameObject.SetActive(show);
                if (show)
                {
                    ColorPanel.PlaceRow(slot.Row.gameObject, y, RowHeight, Pad, -1f);
                    // Stripes are counted over the visible rows only, so hiding the helmet row
                    // does not leave two rows of one colour together.
                    slot.Row.color = n++ % 2 == 0 ? Theme.RowEven : Theme.RowOdd;
                    y += RowHeight + RowGap;
                }
            }

            RectTransform t = (RectTransform)panel.transform;
            t.sizeDelta = new Vector2(t.sizeDelta.x, y - RowGap + Pad);
        }

        private void LateUpdate()
        {
            if (!panel) return;
            // The panel shows only while its frame is active in the hierarchy and the player still
            // exists.
            bool show = frame && frame.gameObject.activeInHierarchy && player;
            if (panel.activeSelf != show) panel.SetActive(show);

            // What the Zalrotro wears, remembered so that leaving with Cancel takes the change back.
            if (show && !wornKnown)
            {
                wornKnown = true;
                worn.Clear();
                worn.AddRange(player.GetInventory().GetEquippedItems().Where(i => IsArmor(i.m_shared.m_itemType)));
            }

            if (show)
            {
                // Layout returns at once when the setting is unchanged, and Refill does the same
                // when the hash is unchanged.
                Layout();
                Follow();
                Refill();
            }
        }

        /// <summary>
        /// The panel object itself lives on until OnDestroy.
        /// </summary>
        private void OnDisable() { Hide(); }
        private void OnDestroy() { if (panel) Destroy(panel); }
        private void Hide()
        {
            if (panel && panel.activeSelf) panel.SetActive(false);
            wornKnown = false;
        }

        /// <summary>
        /// With cancel, each slot gets the first snapshot item of its type that is still in the
        /// inventory; when there is none, Wear with null takes off whatever that slot wears.
        /// </summary>
        internal void Finish(bool cancel)
        {
            if (cancel && wornKnown && player)
            {
                Inventory inventory = player.GetInventory();
                foreach (Slot slot in slots)
                {
                    Wear(slot.Type, worn.FirstOrDefault(i => i.m_shared.m_itemType == slot.Type && inventory.ContainsItem(i)));
                }
            }
            wornKnown = false;
            // Makes the dropdowns refill on the next showing.
            shown = int.MinValue;
        }

        private void Follow()
        {
            RectTransform m = (RectTransform)panel.transform;
            RectTransform root = (RectTransform)m.parent;
            // Corners 0 and 2 are the bottom-left and top-right, brought into the root's space.
            frame.GetWorldCorners(Corners);
            Vector2 lo = (Vector2)root.InverseTransformPoint(Corners[0]);
            Vector2 hi = (Vector2)root.InverseTransformPoint(Corners[2]);
            Vector2 origin = root.rect.center;

            m.sizeDelta = new Vector2(hi.x - lo.x, m.sizeDelta.y);
            // Centred on the frame, as wide as it, with its top 24 units below the frame's bottom
            // edge.
            m.anchoredPosition = new Vector2((lo.x + hi.x) / 2 - origin.x, lo.y - origin.y - 24f);
        }

        // The dropdowns are rebuilt only when the armour carried or worn has changed.
        private void Refill()
        {
            Inventory inventory = player ? player.GetInventory() : null;
            if (inventory == null) return;

            List<ItemDrop.ItemData> all = inventory.GetAllItems();
            int hash = 17;
            foreach (ItemDrop.ItemData i in all)
            {
                if (!IsArmor(i.m_shared.m_itemType)) continue;
                hash = hash * 31 + i.GetHashCode();
                hash = hash * 31 + (i.m_equipped ? 1 : 0);
            }
            if (hash == shown) return;
            shown = hash;

            string none = Translations.Text("None");
            foreach (Slot slot in slots)
            {
                // Entry 0 is null and is shown as "None".
                slot.Items = new List<ItemDrop.ItemData> { null };
                slot.Items.AddRange(all.Where(i => i.m_shared.m_itemType == slot.Type)
                    .OrderBy(i => Name(i)));

                slot.Dropdown.options = slot.Items.Select(i =>
                    new TMP_Dropdown.OptionData(i == null ? none : Name(i))).ToList();

                // FindIndex gives -1 when nothing of this type is worn, and Max turns that into 0,
                // "None". SetValueWithoutNotify keeps the filling from calling Choose.
                int equipped = slot.Items.FindIndex(i => i != null && i.m_equipped);
                slot.Dropdown.SetValueWithoutNotify(Mathf.Max(0, equipped));
                slot.Dropdown.RefreshShownValue();
            }
        }

        private static bool IsArmor(ItemDrop.ItemData.ItemType type)
        {
            return type == ItemDrop.ItemData.ItemType.Helmet ||
                   type == ItemDrop.ItemData.ItemType.Chest ||
                   type == ItemDrop.ItemData.ItemType.Legs;
        }

        private static string Name(ItemDrop.ItemData item)
        {
            string name = StyleFork.Localize(item.m_shared.m_name);
            // The quality is added from 2 up, so an item of quality 3 reads "Name (3)".
            return item.m_quality > 1 ? name + " (" + item.m_quality + ")" : name;
        }

        private void Wear(ItemDrop.ItemData.ItemType type, ItemDrop.ItemData item)
        {
            // Null takes off what is worn in that slot, and the item already worn is left as it
            // is.
            ItemDrop.ItemData current = player.GetInventory().GetEquippedItems().FirstOrDefault(i => i.m_shared.m_itemType == type);
            if (item == null)
            {
                if (current != null) player.UnequipItem(current, true);
            }
            else if (item != current)
            {
                player.EquipItem(item, true);
            }
        }

        private void Choose(Slot slot, int index)
        {
            // After wearing, the hash is cleared and the dropdowns are refilled so they show what
            // was actually equipped.
            if (!player || index < 0 || index >= slot.Items.Count) return;
            Wear(slot.Type, slot.Items[index]);
            shown = int.MinValue;
            Refill();
        }
    }
}
