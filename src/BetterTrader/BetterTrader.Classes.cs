/*
 * Defines the data for one tradeable row, the Unity component that builds and shows it, and a list
 * view that creates, filters and removes rows under a root transform. SetupElements clears the old
 * rows, then builds each new row with Build followed by Initialize, applies the name filter, and
 * can re-click a saved position. Selection state is static and so shared by every list view:
 * ItemElementUI.CurrentItemElement holds the highlighted row and
 * ItemElementUIListView.selectedItemElement holds its data.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using static BetterTrader.BetterTrader;

namespace BetterTrader
{
    public enum ItemElementTypes { Trader, Player }

    public class ItemElement
    {
        public string name;
        public Sprite icon;
        /// <summary>
        /// Unit price in coins; the shown price is price multiplied by tradeAmount.
        /// </summary>
        public int price;
        public string tooltip;
        public ItemElementTypes type;
        /// <summary>
        /// Quantity to trade; the slider writes it back on each change and never goes below 1.
        /// </summary>
        public int tradeAmount = 1;
        /// <summary>
        /// Initialize reads m_stack or m_shared.m_maxStackSize from this, so it has to be set
        /// before Initialize runs.
        /// </summary>
        public ItemDrop.ItemData itemData;
        /// <summary>
        /// UpdateTint and OnClick invoke these delegates directly, so both have to be assigned
        /// before the row is shown or clicked.
        /// </summary>
        public Func<bool> shouldTint;
        public Action buttonAction;

        public ItemElement(string name, Sprite icon, int price, string tooltip, ItemElementTypes type)
        {
            this.name = name;
            this.icon = icon;
            this.price = price;
            this.tooltip = tooltip;
            this.type = type;
        }
    }

    public class ItemElementUI : MonoBehaviour
    {
        public static ItemElementUI CurrentItemElement { get; private set; }
        public ItemElement itemElement;
        public UITooltip tooltip;
        public Image icon;
        public Text nameText, priceText;
        public Slider amountSlider;
        public GameObject selected, tint;

        /// <summary>
        /// Turns off the highlight of the previously selected row and turns on the new one; passing
        /// null only clears the selection.
        /// </summary>
        public static void SetCurrentItemElementUI(ItemElementUI itemElementUI)
        {
            if (CurrentItemElement)
                CurrentItemElement.selected.SetActive(false);
            CurrentItemElement = itemElementUI;
            if (itemElementUI)
                itemElementUI.selected.SetActive(true);
        }

        /// <summary>
        /// Creates the child objects and components that Initialize writes to, so it has to run
        /// once before Initialize.
        /// </summary>
        public void Build()
        {
            gameObject.AddComponent<Button>().onClick.AddListener(OnClick);
            tooltip = gameObject.AddComponent<UITooltip>();
            icon = NewChild(transform, "Icon").AddComponent<Image>();
            nameText = NewChild(transform, "Name").AddComponent<Text>();
            priceText = NewChild(transform, "Price").AddComponent<Text>();
            amountSlider = NewChild(transform, "Amount").AddComponent<Slider>();
            amountSlider.minValue = 1;
            amountSlider.onValueChanged.AddListener(value =>
            {
                // The slider value is a float and is truncated to an int, and the price text
                // follows it.
                itemElement.tradeAmount = (int)value;
                UpdateTradePrice();
            });
            selected = NewChild(transform, "Selected");
            selected.SetActive(false);
            tint = NewChild(transform, "Tint");
        }

        public void Initialize(ItemElement itemElement)
        {
            this.itemElement = itemElement;
            icon.sprite = itemElement.icon;
            nameText.text = itemElement.name;
            tooltip.m_text = itemElement.tooltip;
            // Player rows can trade at most the stack they hold, and trader rows at most one full
            // stack; for example, holding 17 gives a range of 1 to 17.
            amountSlider.maxValue = itemElement.type == ItemElementTypes.Player ? itemElement.itemData.m_stack : itemElement.itemData.m_shared.m_maxStackSize;
            // Unity clamps this to the slider range, and if the value changes the listener stores
            // the clamped amount back into tradeAmount.
            amountSlider.value = itemElement.tradeAmount;
            UpdateTradePrice();
            UpdateTint();
        }

        public void UpdateTradePrice()
        {
            // For example, price 4 and tradeAmount 25 give "100c".
            priceText.text = $"{itemElement.price * itemElement.tradeAmount}c";
        }

        public void UpdateTint()
        {
            tint.SetActive(itemElement.shouldTint());
        }

        public void OnClick()
        {
            // Selection is set first because the trader button action calls UpdateTradePrice on
            // CurrentItemElement.
            SetCurrentItemElementUI(this);
            itemElement.buttonAction();
        }
    }

    public class ItemElementUIListView
    {
        /// <summary>
        /// Static, so the trader list and the player list share one selected element.
        /// </summary>
        public static ItemElement selectedItemElement;
        /// <summary>
        /// Filtered-list position to click after the next SetupElements; -1 means none, and it is
        /// reset after every setup.
        /// </summary>
        public int selectedItemElementOnSetupIndex = -1;
        public Transform listRoot;
        public InputField itemNameFilter;
        public List<ItemElementUI> itemElementUIs = new List<ItemElementUI>();

        public ItemElementUIListView(Transform listRoot, InputField itemNameFilter)
        {
            this.listRoot = listRoot;
            this.itemNameFilter = itemNameFilter;
            // The filter is re-applied on every edit of the text field.
            itemNameFilter.onValueChanged.AddListener(text => FilterElements());
        }

        public IEnumerator SetupElements(List<ItemElement> itemElements)
        {
            // Iterates over a copy because RemoveItemElement removes entries from itemElementUIs.
            foreach (ItemElementUI itemElementUI in itemElementUIs.ToList())
                RemoveItemElement(itemElementUI.itemElement);
            foreach (ItemElement itemElement in itemElements)
            {
                ItemElementUI itemElementUI = NewChild(listRoot, itemElement.name).AddComponent<ItemElementUI>();
                itemElementUI.Build();
                itemElementUI.Initialize(itemElement);
                itemElementUIs.Add(itemElementUI);
            }
            // Filtering runs before the saved index is resolved, so the index counts only visible
            // rows.
            FilterElements();
            List<ItemElementUI> filteredElements = FilteredElements();
            if (selectedItemElementOnSetupIndex >= 0 && selectedItemElementOnSetupIndex < filteredElements.Count)
                filteredElements[selectedItemElementOnSetupIndex].OnClick();
            selectedItemElementOnSetupIndex = -1;
            // All the work happens synchronously before this first step; it is a coroutine only so
            // callers can yield on it.
            yield break;
        }

        public void RemoveItemElement(ItemElement itemElement)
        {
            ItemElementUI itemElementUI = itemElementUIs.Find(element => element.itemElement == itemElement);
            // Clears both selection fields when the removed row is the selected one, so nothing
            // points at a destroyed object.
            if (itemElementUI == ItemElementUI.CurrentItemElement)
            {
                selectedItemElement = null;
                ItemElementUI.SetCurrentItemElementUI(null);
            }
            itemElementUIs.Remove(itemElementUI);
            UnityEngine.Object.Destroy(itemElementUI.gameObject);
        }

        public void ResetFilters()
        {
            itemNameFilter.text = string.Empty;
        }

        void FilterElements()
        {
            foreach (ItemElementUI itemElementUI in itemElementUIs)
                itemElementUI.gameObject.SetActive(itemElementUI.itemElement.name.IndexOf(itemNameFilter.text, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        List<ItemElementUI> FilteredElements()
        {
            // Rows hidden by the filter are inactive, so only visible rows count.
            return itemElementUIs.FindAll(itemElementUI => itemElementUI.gameObject.activeSelf);
        }

        public int GetIndexOfSelectedItemElement()
        {
            // Returns -1 when the selected element is not visible in this list.
            return FilteredElements().FindIndex(itemElementUI => itemElementUI.itemElement == selectedItemElement);
        }

        public int GetDeltaOfItemElementIndexToFilteredElementsCount(int index)
        {
            return FilteredElements().Count - index;
        }
    }
}
