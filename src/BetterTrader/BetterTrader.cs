/*
 * Replaces the trader store's single item list with separate trader and player lists, name
 * filters, a trader coin text and repair buttons, and binds per-item trade settings. Awake binds
 * the general settings, hooks a tint refresh onto StoreGui_Patches.OnTradeItem and applies the
 * Harmony patches. InitializeUI must come after Awake: it reads the ConfigFile kept by Awake,
 * rebuilds TradeItemsConfig from ObjectDB, then adds the new controls to the store's root panel.
 * The controls and lookups live in public static fields, which RepairItems, the trade callback and
 * other callers share.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace BetterTrader
{
    [BepInPlugin(GUID, "BetterTrader", "1.0.0")]
    public class BetterTrader : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the plug-in id in the attribute and as the Harmony instance id.
        /// </summary>
        const string GUID = "Menthus.bepinex.plugins.BetterTrader";
        /// <summary>
        /// Keys are compared ignoring case, so "material" finds the entry bound as "Material".
        /// </summary>
        public static Dictionary<string, ConfigEntryBase> GeneralConfigurations = new Dictionary<string, ConfigEntryBase>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by the localized item name with spaces removed, so a name localizing to "Deer
        /// Hide" is stored as "DeerHide".
        /// </summary>
        public static Dictionary<string, TraderItem> TradeItemsConfig = new Dictionary<string, TraderItem>(StringComparer.OrdinalIgnoreCase);
        public static FieldInfo PlayerKnownRecipes = AccessTools.Field(typeof(Player), "m_knownRecipes"), PlayerKnownMaterials = AccessTools.Field(typeof(Player), "m_knownMaterial");
        public static FieldInfo PlayerKnownUniques = AccessTools.Field(typeof(Player), "m_uniques"), PlayerKnownTrophies = AccessTools.Field(typeof(Player), "m_trophies");
        /// <summary>
        /// Once uiHasBeenInitialized is set it stays true for the process, so only the first
        /// StoreGui passed to InitializeUI gets these controls.
        /// </summary>
        public static bool uiHasBeenInitialized, shouldFluctuateTraderPrices = true;
        public static Transform TraderItemList, PlayerItemList;
        public static ItemElementUIListView TraderItemElementUIListView, PlayerItemElementUIListView;
        public static Text TraderCoinsText;
        public static Button TraderRepairButton, TraderRepairAllButton;
        public static UITooltip TraderRepairButtonUITooltip, TraderRepairAllButtonUITooltip;
        /// <summary>
        /// Kept from Awake because the static LoadTradeItemsConfig has no instance Config to bind
        /// with.
        /// </summary>
        static ConfigFile configFile;

        void Awake()
        {
            configFile = Config;
            // Every key goes into the "General" section, and each ItemType name, such as
            // "Material", becomes a boolean setting that defaults to true.
            void Bind<T>(string key, T defaultValue) { GeneralConfigurations[key] = Config.Bind("General", key, defaultValue); }
            foreach (string itemType in Enum.GetNames(typeof(ItemDrop.ItemData.ItemType)))
                Bind(itemType, true);
            Bind("TraderWaitForDiscovery", true);
            Bind("TraderPriceFluctuationScale", 0.1f);
            Bind("TraderHasCoins", true);
            Bind("TraderBaseCoinAmount", 1000);
            // After each trade, every element of the trader list recomputes its tint.
            StoreGui_Patches.OnTradeItem += () => TraderItemElementUIListView.itemElementUIs.ForEach(itemElementUI => itemElementUI.UpdateTint());
            // PatchAll with no argument applies the patch classes found in this plug-in's own
            // assembly.
            new Harmony(GUID).PatchAll();
        }

        public static void InitializeUI(StoreGui storeGui)
        {
            if (uiHasBeenInitialized)
                return;
            uiHasBeenInitialized = true;
            LoadTradeItemsConfig();

            Transform root = storeGui.m_rootPanel.transform;
            // The game's list is only hidden, not destroyed, and the two lists below take its
            // place.
            storeGui.m_listRoot.gameObject.SetActive(false);
            TraderItemList = NewChild(root, "TraderItemList").transform;
            PlayerItemList = NewChild(root, "PlayerItemList").transform;
            TraderItemElementUIListView = new ItemElementUIListView(TraderItemList, NewChild(root, "TraderItemNameFilter").AddComponent<InputField>());
            PlayerItemElementUIListView = new ItemElementUIListView(PlayerItemList, NewChild(root, "PlayerItemNameFilter").AddComponent<InputField>());
            TraderCoinsText = NewChild(root, "TraderCoins").AddComponent<Text>();
            GameObject repairButton = NewChild(root, "RepairButton"), repairAllButton = NewChild(root, "RepairAllButton");
            TraderRepairButton = repairButton.AddComponent<Button>();
            TraderRepairButtonUITooltip = repairButton.AddComponent<UITooltip>();
            TraderRepairAllButton = repairAllButton.AddComponent<Button>();
            TraderRepairAllButtonUITooltip = repairAllButton.AddComponent<UITooltip>();
            TraderRepairButton.onClick.AddListener(() => RepairItems(new[] { ItemElementUIListView.selectedItemElement.itemData }));
            // ToArray hands RepairItems a copy, because RemoveItem takes coins out of the very
            // inventory list being repaired.
            TraderRepairAllButton.onClick.AddListener(() => RepairItems(Player.m_localPlayer.GetInventory().GetAllItems().ToArray()));
            ItemElementUIListView.selectedItemElement = null;
            ItemElementUI.SetCurrentItemElementUI(null);
        }

        static void LoadTradeItemsConfig()
        {
            TradeItemsConfig.Clear();
            // Every prefab in m_items must carry an ItemDrop, or itemDrop is null and the next
            // line throws.
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
                ItemDrop.ItemData.SharedData shared = itemDrop.m_itemData.m_shared;
                // Two items whose names localize the same share one key: the later one replaces
                // the earlier in the dictionary.
                string itemName = Localization.instance.Localize(shared.m_name).Replace(" ", string.Empty);
                TraderItem traderItem = TradeItemsConfig[itemName] = new TraderItem(itemName, itemDrop);
                void Bind<T>(string key, T defaultValue) { traderItem.configEntries[key] = configFile.Bind(itemName, key, defaultValue); }
                // With m_value 0, both flags default to false, while with m_value 25 both are true
                // and both prices default to 25.
                Bind("tradeable", shared.m_value > 0);
                Bind("sellable", shared.m_value > 0);
                Bind("purchaseprice", shared.m_value);
                Bind("sellprice", shared.m_value);
                Bind("ignoretraderwaitfordiscovery", false);
                // Only repairable items get a repaircost entry, and RepairItems looks for exactly
                // this entry.
                if (shared.m_canBeReparied)
                    Bind("repaircost", shared.m_value);
            }
        }

        static void RepairItems(ItemDrop.ItemData[] items)
        {
            foreach (ItemDrop.ItemData item in items)
            {
                // An item is repaired only when it is damaged and its name has a repaircost entry;
                // any other item is skipped and costs nothing.
                if (item.m_durability < item.m_shared.m_maxDurability && TradeItemsConfig.TryGetValue(Localization.instance.Localize(item.m_shared.m_name).Replace(" ", string.Empty), out var traderItem) && traderItem.configEntries.TryGetValue("repaircost", out var repairCost))
                {
                    // The whole cost is charged however little the item is damaged, so a
                    // repaircost of 20 takes 20 coins at durability 10 or 99 of 100. The unboxing
                    // cast needs BoxedValue to hold an int, as bound from m_value.
                    Player.m_localPlayer.GetInventory().RemoveItem(StoreGui.instance.m_coinPrefab.m_itemData.m_shared.m_name, (int)repairCost.BoxedValue);
                    item.m_durability = item.m_shared.m_maxDurability;
                }
            }
            // The selection's index is saved before FillList rebuilds the list, for the list's
            // next setup.
            PlayerItemElementUIListView.selectedItemElementOnSetupIndex = PlayerItemElementUIListView.GetIndexOfSelectedItemElement();
            StoreGui.instance.FillList();
        }

        public static bool AnyItemNameFilterHasFocus()
        {
            // The flag is checked first because both list views are null until InitializeUI runs.
            return uiHasBeenInitialized && (TraderItemElementUIListView.itemNameFilter.isFocused || PlayerItemElementUIListView.itemNameFilter.isFocused);
        }

        public static GameObject NewChild(Transform parent, string name)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(parent);
            return child;
        }
    }
}
