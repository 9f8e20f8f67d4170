// Stands in for Epic Loot's EpicLoot_UnityLib.MultiSelectItemList and its elements: a list of items with selection, quantities, filter, select-all and sort.
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot_UnityLib
{
    /// <summary>
    /// Shows items as rows under ListContainer, and AllElements reads the rows back from its
    /// children, so the hierarchy is the list's only store of rows and their order. When asked,
    /// Create adds a filter field, a select-all toggle (multiselect only) and a name or quantity
    /// sort dropdown; SetItems rebuilds every row, restores kept selections clamped to the new
    /// stack, then filters, sorts and raises OnSelectedItemsChanged. A row's selected quantity
    /// stays between 0 and its stack size (at least 1): a click on an unselected row selects the
    /// whole stack, or 1 in single-select mode after clearing the others, and the +/- buttons step
    /// a selected row between 1 and that maximum. Select-all picks only visible rows but clears
    /// every row; read-only lists ignore clicks.
    /// </summary>
    public interface IListElement
    {
        ItemDrop.ItemData GetItem();
        int GetMax();
    }

    public partial class MultiSelectItemList : MonoBehaviour
    {
        public Transform ListContainer;
        public bool ReadOnly;
        public bool Multiselect = true;
        public TMP_InputField FilterByText;
        public Toggle SelectAllToggle;
        public TMP_Dropdown SortByDropdown;

        /// <summary>Raised whenever the selection or a selected quantity changes.</summary>
        public event Action OnSelectedItemsChanged;

        /// <summary>Builds the parts of a list under the parent: optional filter, select-all and sort controls, and the row container.</summary>
        public static MultiSelectItemList Create(Transform parent, string name, bool readOnly, bool multiselect, bool controls)
        {
            var list = UiBuild.Node<MultiSelectItemList>(name, parent);
            list.ReadOnly = readOnly;
            list.Multiselect = multiselect;
            if (controls)
            {
                list.FilterByText = UiBuild.Node<TMP_InputField>("FilterByText", list.transform);
                list.FilterByText.onValueChanged.AddListener(s => list.ApplyFilter());
                if (multiselect)
                {
                    list.SelectAllToggle = UiBuild.Toggle(list.transform, "SelectAll", "Select all", null, on => list.SelectAll(on));
                }
                list.SortByDropdown = UiBuild.Node<TMP_Dropdown>("SortBy", list.transform);
                list.SortByDropdown.options.Add(new TMP_Dropdown.OptionData("Name"));
                list.SortByDropdown.options.Add(new TMP_Dropdown.OptionData("Quantity"));
                list.SortByDropdown.onValueChanged.AddListener(i => list.Sort());
            }
            list.ListContainer = UiBuild.Node("ListContainer", list.transform).transform;
            return list;
        }

        public List<MultiSelectItemListElement> AllElements()
        {
            var res = new List<MultiSelectItemListElement>();
            if (ListContainer == null) return res;
            foreach (Transform t in ListContainer)
            {
                var e = t.GetComponent<MultiSelectItemListElement>();
                if (e != null) res.Add(e);
            }
            return res;
        }

        /// <summary>Replaces the rows with one per item; the selection is kept for items still listed.</summary>
        public void SetItems(IEnumerable<ItemDrop.ItemData> items)
        {
            var old = AllElements();
            var keep = old.Where(e => e.IsSelected()).ToDictionary(e => e.GetItem(), e => e.GetSelectedQuantity());
            foreach (var e in old)
            {
                e.transform.SetParent(null, false);
                Destroy(e.gameObject);
            }
            foreach (var it in items)
            {
                var e = MultiSelectItemListElement.Create(this, it);
                int q;
                if (keep.TryGetValue(it, out q)) e.SetSelectedQuantity(Math.Min(q, e.GetMax()));
            }
            ApplyFilter();
            Sort();
            OnSelectedItemsChanged?.Invoke();
        }

        public List<KeyValuePair<ItemDrop.ItemData, int>> GetSelectedItems()
        {
            return AllElements().Where(e => e.IsSelected())
                .Select(e => new KeyValuePair<ItemDrop.ItemData, int>(e.GetItem(), e.GetSelectedQuantity())).ToList();
        }

        internal void OnElementClicked(MultiSelectItemListElement elem)
        {
            if (ReadOnly) return;
            bool select = !elem.IsSelected();
            if (select && !Multiselect)
                foreach (var e in AllElements()) if (e != elem) e.SetSelectedQuantity(0);
            elem.SetSelectedQuantity(select ? (Multiselect ? elem.GetMax() : 1) : 0);
            OnSelectedItemsChanged?.Invoke();
        }

        internal void OnQuantityChanged()
        {
            OnSelectedItemsChanged?.Invoke();
        }

        public void DeselectAll()
        {
            foreach (var e in AllElements()) e.SetSelectedQuantity(0);
            if (SelectAllToggle != null && SelectAllToggle.isOn) SelectAllToggle.isOn = false;
            OnSelectedItemsChanged?.Invoke();
        }

        void SelectAll(bool on)
        {
            if (ReadOnly || !Multiselect) return;
            foreach (var e in AllElements())
                if (e.gameObject.activeSelf || !on) e.SetSelectedQuantity(on ? e.GetMax() : 0);
            OnSelectedItemsChanged?.Invoke();
        }

        /// <summary>Rows whose item name doesn't contain the filter text are hidden.</summary>
        void ApplyFilter()
        {
            string f = FilterByText != null ? FilterByText.text.Trim() : "";
            foreach (var e in AllElements())
            {
                bool show = f.Length == 0 || UiBuild.Loc(e.GetItem().m_shared.m_name).IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0;
                e.gameObject.SetActive(show);
            }
        }

        void Sort()
        {
            if (SortByDropdown == null) return;
            var els = AllElements();
            var sorted = SortByDropdown.value == 1
                ? els.OrderByDescending(e => e.GetItem().m_stack).ToList()
                : els.OrderBy(e => UiBuild.Loc(e.GetItem().m_shared.m_name), StringComparer.OrdinalIgnoreCase).ToList();
            for (int i = 0; i < sorted.Count; i++) sorted[i].transform.SetSiblingIndex(i);
        }
    }

    public partial class MultiSelectItemListElement : MonoBehaviour, IListElement
    {
        public TMP_Text ItemName;
        public TMP_Text ItemTotalQuantity;
        public Button MainButton;
        public Button QuantityUpButton;
        public Button QuantityDownButton;
        public Image Icon;

        ItemDrop.ItemData _item;
        int _selected;
        MultiSelectItemList _list;

        internal static MultiSelectItemListElement Create(MultiSelectItemList list, ItemDrop.ItemData item)
        {
            var e = UiBuild.Node<MultiSelectItemListElement>("Element", list.ListContainer);
            e._list = list;
            e._item = item;
            e.MainButton = e.gameObject.AddComponent<Button>();
            e.MainButton.onClick.AddListener(() => list.OnElementClicked(e));
            e.MainButton.interactable = !list.ReadOnly;
            e.Icon = UiBuild.Node<Image>("Icon", e.transform);
            e.Icon.sprite = item.GetIcon();
            var name = MagicItem.Get(item) is MagicItem m ? m.DisplayName(item) : item.m_shared.m_name;
            e.ItemName = UiBuild.Label(e.transform, "ItemName", UiBuild.Loc(name));
            e.ItemTotalQuantity = UiBuild.Label(e.transform, "ItemTotalQuantity", "");
            if (!list.ReadOnly && item.m_shared.m_maxStackSize > 1)
            {
                e.QuantityDownButton = UiBuild.Button(e.transform, "QuantityDown", "-", () => e.Step(-1));
                e.QuantityUpButton = UiBuild.Button(e.transform, "QuantityUp", "+", () => e.Step(1));
            }
            e.RefreshTexts();
            return e;
        }

        public ItemDrop.ItemData GetItem() { return _item; }
        public int GetMax() { return _item != null ? Math.Max(1, _item.m_stack) : 1; }
        public int GetSelectedQuantity() { return _selected; }
        public bool IsSelected() { return _selected > 0; }
        public IListElement GetListElement() { return this; }

        internal void SetSelectedQuantity(int q)
        {
            _selected = Mathf.Clamp(q, 0, GetMax());
            RefreshTexts();
        }

        void Step(int d)
        {
            if (!IsSelected()) return;
            SetSelectedQuantity(Math.Max(1, _selected + d));
            _list.OnQuantityChanged();
        }

        void RefreshTexts()
        {
            if (_list == null) return;
            // A cost or product row shows the plain amount; a pickable stack shows "/max".
            bool show = _list.ReadOnly || _item.m_stack > 1;
            ItemTotalQuantity.gameObject.SetActive(show);
            ItemTotalQuantity.text = _list.ReadOnly ? _item.m_stack.ToString() : "/" + _item.m_stack;
            if (QuantityUpButton != null)
            {
                QuantityUpButton.interactable = IsSelected() && _selected < GetMax();
                QuantityDownButton.interactable = IsSelected() && _selected > 1;
            }
        }
    }

    /// <summary>Shows whether a table feature is unlocked: LockedContainer is active while it is locked.</summary>
    public partial class FeatureStatus : MonoBehaviour
    {
        public Transform LockedContainer;
    }
}
