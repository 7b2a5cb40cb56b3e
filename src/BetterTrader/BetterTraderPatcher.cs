/*
 * Harmony patches that replace the store screen's list filling, buying, selling and button states
 * with the row-based lists, and track a coin balance for the trader. FillList is intercepted to
 * start a coroutine that snapshots the player's discovery sets, then builds the trader list and
 * the player list in turn, yielding every ten items. Clicking a row stores its ItemElement as the
 * shared selection and writes a matching TradeItem into the store's private selected item. The buy
 * and sell prefixes then use that selection and its tradeAmount, update traderCoins, raise
 * OnTradeItem, and rebuild the player list. Player input is blocked while a name filter field has
 * focus.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static BetterTrader.BetterTrader;
using static BetterTrader.ItemElementUIListView;

namespace BetterTrader
{
    [HarmonyPatch(typeof(Player))]
    public class Player_Patches
    {
        [HarmonyPrefix]
        [HarmonyPatch(nameof(Player.CanMove))]
        static bool CanMovePrefix(ref bool __result)
        {
            // While a filter field has focus, reports that the player cannot move and skips the
            // original method, so typing does not move the character.
            if (AnyItemNameFilterHasFocus())
            {
                __result = false;
                return false;
            }
            return true;
        }

        [HarmonyPrefix]
        [HarmonyPatch(nameof(Player.SetControls))]
        static bool SetControlsPrefix()
        {
            // Skipping SetControls while typing keeps keystrokes in the filter from reaching
            // player controls.
            return !AnyItemNameFilterHasFocus();
        }
    }

    public static class StringBuilderUtils
    {
        /// <summary>
        /// Removes control characters in place and returns the same builder for chaining.
        /// </summary>
        public static System.Text.StringBuilder RemoveControlCharacters(this System.Text.StringBuilder stringBuilder)
        {
            int i = 0;
            while ((stringBuilder.Length > 0) && (i < stringBuilder.Length))
            {
                if (char.IsControl(stringBuilder[i]))
                {
                    // The index is not advanced after a removal because the next character has
                    // shifted into position i; for example, "a\nb" becomes "ab".
                    stringBuilder.Remove(i, 1);
                    continue;
                }
                i++;
            }

            return stringBuilder;
        }
    }

    [HarmonyPatch(typeof(StoreGui))]
    public class StoreGui_Patches
    {
        //Awake
        [HarmonyPrefix]
        [HarmonyPatch(nameof(StoreGui.Awake))]
        static void AwakePrefix(StoreGui __instance)
        {
            BetterTrader.InitializeUI(__instance);
        }

        public static event Action OnHasBeenAddedReset = () => { };

        [HarmonyTranspiler, HarmonyPatch(nameof(StoreGui.Awake))]
        static IEnumerable<CodeInstruction> AwakeTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> codeInstructions = new List<CodeInstruction>(instructions);
            // Drops eight instructions, starting at the seventh, from the original Awake body.
            codeInstructions.RemoveRange(6, 8);
            return codeInstructions;
        }

        //OnDestroy
        [HarmonyPostfix]
        [HarmonyPatch(nameof(StoreGui.OnDestroy))]
        static void OnDestroyPostfix()
        {
            // Marks the UI as not built, so the next StoreGui.Awake prefix can build it again.
            BetterTrader.uiHasBeenInitialized = false;
        }

        //Hide
        [HarmonyPrefix]
        [HarmonyPatch(nameof(StoreGui.Hide))]
        static bool HidePrefix(StoreGui __instance)
        {
            // While a filter field has focus, the close request is cancelled and only the
            // selection is cleared.
            if (AnyItemNameFilterHasFocus())
            {
                selectedItemElement = null;
                ItemElementUI.SetCurrentItemElementUI(null);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Handles to running coroutines, plus references to the local player's discovery sets that
        /// are captured at the start of each list rebuild.
        /// </summary>
        static Coroutine setupTraderItemListRoutine; static Coroutine clearTraderItemListRoutine; static Coroutine clearPlayerItemListRoutine;
        static HashSet<string> m_knownRecipes; static HashSet<string> m_knownMaterial; static HashSet<string> m_uniques; static HashSet<string> m_trophies;
        /// <summary>
        /// Called with a list root and true when that list starts loading, and with false when it
        /// finishes.
        /// </summary>
        public static Action<Transform, bool> OnLoadingItemsChange = (t, b) => { };
        public static event Action OnTradeItem = () => { };

        //FillList
        [HarmonyPrefix]
        [HarmonyPatch(nameof(StoreGui.FillList))]
        static bool FillListPrefix(StoreGui __instance, Trader ___m_trader)
        {
            // Stops any rebuild still in progress so two rebuilds never fill the lists at the same
            // time.
            if (setupTraderItemListRoutine != null)
                __instance.StopCoroutine(setupTraderItemListRoutine);
            setupTraderItemListRoutine = __instance.StartCoroutine(SetupTradeLists(___m_trader));
            // Returning false skips the original FillList entirely.
            return false;
        }

        static IEnumerator SetupTradeLists(Trader trader)
        {
            // These sets have to be captured before SetupTraderItemList, because
            // IsDiscoveredByPlayer reads them.
            m_knownRecipes = PlayerKnownRecipes.GetValue(Player.m_localPlayer) as HashSet<string>;
            m_knownMaterial = PlayerKnownMaterials.GetValue(Player.m_localPlayer) as HashSet<string>;
            m_uniques = PlayerKnownUniques.GetValue(Player.m_localPlayer) as HashSet<string>;
            m_trophies = PlayerKnownTrophies.GetValue(Player.m_localPlayer) as HashSet<string>;
            OnLoadingItemsChange.Invoke(BetterTrader.TraderItemList, true);
            OnLoadingItemsChange.Invoke(BetterTrader.PlayerItemList, true);
            // The trader list is built completely before the player list starts.
            yield return SetupTraderItemList(trader);
            yield return SetupPlayerItemList();
        }

        static IEnumerator SetupTraderItemList(Trader trader)
        {
            OnLoadingItemsChange.Invoke(BetterTrader.TraderItemList, true);
            // Read once per rebuild so every item in this pass uses the same setting.
            bool currentWaitForDiscoveryValue = (bool)GeneralConfigurations["TraderWaitForDiscovery"].BoxedValue;
            if (shouldFluctuateTraderPrices)
                FluctuatePrices(trader);
            int batchCounter = 0; int clusterPerBatch = 10;
            List<ItemElement> itemElements = new List<ItemElement>();
            foreach (var traderItem in TradeItemsConfig.Values)
            {
                batchCounter++;
                // The counter reaches 10 on every tenth item, so the coroutine yields one frame
                // per ten config entries.
                if(batchCounter >= clusterPerBatch)
                {
                    batchCounter = 0;
                    yield return null;
                }
                // An item is listed only if its item type is enabled, it is marked tradeable, and
                // either discovery is not required, the player has discovered it, or the item
                // ignores the discovery requirement.
                if ((bool)GeneralConfigurations[traderItem.itemDrop.m_itemData.m_shared.m_itemType.ToString()].BoxedValue && (bool)traderItem.configEntries["tradeable"].BoxedValue && (!currentWaitForDiscoveryValue || IsDiscoveredByPlayer(traderItem.itemDrop.m_itemData.m_shared.m_name) || (bool)traderItem.configEntries["ignoretraderwaitfordiscovery"].BoxedValue))
                {
                    var itemElement = new ItemElement(traderItem.itemName,
                        traderItem.itemDrop.m_itemData.GetIcon(),
                        (int)traderItem.configEntries["purchaseprice"].BoxedValue,
                        traderItem.itemDrop.m_itemData.GetTooltip(),
                        ItemElementTypes.Trader);
                    // The lambdas capture this iteration's itemElement and traderItem, so each row
                    // acts on its own entry.
                    itemElement.shouldTint = () => { return ShouldTraderItemElementUITint(itemElement); };
                    itemElement.itemData = traderItem.itemDrop.m_itemData;
                    itemElement.buttonAction = () => { OnClickTraderItem(itemElement, traderItem.itemDrop); };
                    itemElements.Add(itemElement);
                }
            }
            yield return StoreGui.instance.StartCoroutine(BetterTrader.TraderItemElementUIListView.SetupElements(itemElements));
            OnLoadingItemsChange.Invoke(BetterTrader.TraderItemList, false);
        }

        static IEnumerator SetupPlayerItemList()
        {
            OnLoadingItemsChange.Invoke(BetterTrader.PlayerItemList, true);
            var playerInventory = Player.m_localPlayer.GetInventory();
            List<ItemDrop.ItemData> playerInventoryItems = playerInventory.GetAllItems();
            int batchCounter = 0; int clusterPerBatch = 10;
            List<ItemElement> itemElements = new List<ItemElement>();
            int repairAllCost = 0;
            bool hasItemToRepair = false;
            foreach (ItemDrop.ItemData item in playerInventoryItems)
            {
                batchCounter++;
                if(batchCounter >= clusterPerBatch)
                {
                    batchCounter = 0;
                    yield return null;
                }
                // Inventory items are matched to config entries by their localized name with
                // spaces removed, for example "Iron Sword" becomes "IronSword"; an item also has
                // to be of an enabled type and marked sellable.
                if ((bool)GeneralConfigurations[item.m_shared.m_itemType.ToString()].BoxedValue && TradeItemsConfig.TryGetValue(Localization.instance.Localize(item.m_shared.m_name).Replace(" ", string.Empty), out var traderItem) && (bool)traderItem.configEntries["sellable"].BoxedValue)
                {
                    var itemElement = new ItemElement(traderItem.itemName,
                        traderItem.itemDrop.m_itemData.GetIcon(),
                        (int)traderItem.configEntries["sellprice"].BoxedValue,
                        traderItem.itemDrop.m_itemData.GetTooltip(),
                        ItemElementTypes.Player);
                    // The amount starts at the whole held stack; Initialize later caps the slider
                    // at this same value.
                    itemElement.tradeAmount = item.m_stack;
                    // Player rows always show the tint.
                    itemElement.shouldTint = () => { return true; };
                    itemElement.itemData = item;
                    itemElement.buttonAction = () => { OnClickTraderItem(itemElement, traderItem.itemDrop); };
                    itemElements.Add(itemElement);

                    // The button counts as having something to repair if any listed item type is
                    // repairable, even if nothing is damaged.
                    hasItemToRepair = hasItemToRepair || traderItem.itemDrop.m_itemData.m_shared.m_canBeReparied;
                    if (traderItem.itemDrop.m_itemData.m_shared.m_canBeReparied && item.m_durability < traderItem.itemDrop.m_itemData.m_shared.m_maxDurability)
                        repairAllCost += traderItem.configEntries.TryGetValue("repaircost", out var repairCost) ? (int)repairCost.BoxedValue : 0;
                }
            }
            // Coins are read through the reverse-patched copy of StoreGui.GetPlayerCoins.
            bool playerCanAffordToRepairAll = GetPlayerCoinsReversePatch(StoreGui.instance) >= repairAllCost;
            TraderRepairAllButton.interactable = hasItemToRepair && playerCanAffordToRepairAll;
            TraderRepairAllButtonUITooltip.m_text = string.Empty;
            if (!hasItemToRepair)
                TraderRepairAllButtonUITooltip.m_text = "No repairable items in inventory!";
            else if (!playerCanAffordToRepairAll)
                TraderRepairAllButtonUITooltip.m_text = $"Cannot afford to repair all items! You have {GetPlayerCoinsReversePatch(StoreGui.instance)}c and it would cost {repairAllCost}c.";
            else
                TraderRepairAllButtonUITooltip.m_text = $"Repair all items for {repairAllCost}c.";
            yield return StoreGui.instance.StartCoroutine(BetterTrader.PlayerItemElementUIListView.SetupElements(itemElements));
            OnLoadingItemsChange.Invoke(BetterTrader.PlayerItemList, false);
        }

        static bool ShouldTraderItemElementUITint(ItemElement itemElement)
        {
            long playerCoins = GetPlayerCoinsReversePatch(StoreGui.instance);
            // The row is tinted when the player holds fewer coins than one unit's price.
            return playerCoins < itemElement.price;
        }

        static void OnClickTraderItem(ItemElement itemElement, ItemDrop itemDrop)
        {
            // A TradeItem is built from the row's prefab and stored in StoreGui's private
            // m_selectedItem, so the store's own buy, sell and update code sees the selection.
            Trader.TradeItem item = new Trader.TradeItem();
            item.m_prefab = itemDrop;
            selectedItemElement = itemElement;
            // Relies on OnClick having already made this row CurrentItemElement.
            ItemElementUI.CurrentItemElement.UpdateTradePrice();
            AccessTools.Field(typeof(StoreGui), "m_selectedItem").SetValue(StoreGui.instance, item);
        }

        static void FluctuatePrices(Trader trader)
        {
            // Cleared first so prices change only once until the flag is set again.
            shouldFluctuateTraderPrices = false;
            float fluctuationScale = (float)GeneralConfigurations["TraderPriceFluctuationScale"].BoxedValue;
            for (int i = 0; i < trader.m_items.Count; i++)
            {
                if (TradeItemsConfig.TryGetValue(Localization.instance.Localize(trader.m_items[i].m_prefab.m_itemData.m_shared.m_name).Replace(" ", string.Empty), out var traderItem))
                {
                    // The new price is written back into the config entry, so the next fluctuation
                    // starts from the changed value; for example, base 100 with scale 0.1 gives a
                    // new price between 90 and 110.
                    int basePrice = (int)traderItem.configEntries["purchaseprice"].BoxedValue;
                    float fluctuation = basePrice * fluctuationScale;
                    traderItem.configEntries["purchaseprice"].BoxedValue = Mathf.CeilToInt(basePrice + UnityEngine.Random.Range(-fluctuation, fluctuation));
                }
            }
        }

        static bool IsDiscoveredByPlayer(string sharedItemName)
        {
            // An item counts as discovered if its shared name appears in any of the four captured
            // sets.
            return m_knownRecipes.Contains(sharedItemName) || m_knownMaterial.Contains(sharedItemName) || m_uniques.Contains(sharedItemName) || m_trophies.Contains(sharedItemName);
        }

        //Update
        [HarmonyPatch(nameof(StoreGui.Update)), HarmonyPostfix]
        static void UpdatePostfix(StoreGui __instance, Trader.TradeItem ___m_selectedItem)
        {
            // Looks up the config entry for the store's selected item using the same
            // space-stripped localized name key.
            TraderItem traderItem = ___m_selectedItem != null && BetterTrader.TradeItemsConfig.TryGetValue(Localization.instance.Localize(___m_selectedItem.m_prefab.m_itemData.m_shared.m_name).Replace(" ", string.Empty), out var traderItemToCheck) ? traderItemToCheck : null;
            int repairCost = traderItem != null && traderItem.configEntries.TryGetValue("repaircost", out var repairCostToCheck) ? (int)repairCostToCheck.BoxedValue : 0;
            // Repair is enabled only for a selected player-side row whose item is repairable and
            // whose repair cost the player can pay.
            TraderRepairButton.interactable = ItemElementUIListView.selectedItemElement != null && ItemElementUIListView.selectedItemElement.type == ItemElementTypes.Player && ___m_selectedItem.m_prefab.m_itemData.m_shared.m_canBeReparied && !(GetPlayerCoinsReversePatch(__instance) < repairCost);
            TraderRepairButtonUITooltip.m_text = string.Empty;
            if (___m_selectedItem != null && ___m_selectedItem.m_prefab.m_itemData.m_shared.m_canBeReparied)
            {
                if (GetPlayerCoinsReversePatch(__instance) < repairCost)
                    TraderRepairButtonUITooltip.m_text = string.Format("Cannot afford to repair! Costs {0}c to repair.", repairCost);
            }
            else
                TraderRepairButtonUITooltip.m_text = "This is not an item than can be repaired!";
        }

        /// <summary>
        /// Harmony replaces this body with a copy of StoreGui.GetPlayerCoins, so the constant 0 is
        /// not what callers receive.
        /// </summary>
        [HarmonyReversePatch]
        [HarmonyPatch(nameof(StoreGui.GetPlayerCoins))]
        public static int GetPlayerCoinsReversePatch(object instance)
        {
            return 0;
        }

        [HarmonyPatch(nameof(StoreGui.BuySelectedItem)), HarmonyPrefix]
        static bool OnBuyItemPrefix(StoreGui __instance, Trader ___m_trader, Trader.TradeItem ___m_selectedItem)
        {
            // The total cost is unit price times tradeAmount; without a selection or enough coins,
            // nothing is bought and the original is skipped.
            if (selectedItemElement == null || GetPlayerCoinsReversePatch(__instance) < selectedItemElement.price * selectedItemElement.tradeAmount)
                return false;

            int quality = ___m_selectedItem.m_prefab.m_itemData.m_quality;
            int variant = ___m_selectedItem.m_prefab.m_itemData.m_variant;
            var playerInventory = Player.m_localPlayer.GetInventory();
            // Coins are removed, trader effects run and the trader's coins go up only when AddItem
            // returns a result.
            if (playerInventory.AddItem(___m_selectedItem.m_prefab.name, selectedItemElement.tradeAmount, quality, variant, 0L, "") != null)
            {
                playerInventory.RemoveItem(__instance.m_coinPrefab.m_itemData.m_shared.m_name, selectedItemElement.price * selectedItemElement.tradeAmount);
                ___m_trader.OnBought(___m_selectedItem);
                __instance.m_buyEffects.Create(__instance.transform.position, Quaternion.identity, null, 1f);
                Player.m_localPlayer.ShowPickupMessage(___m_selectedItem.m_prefab.m_itemData, selectedItemElement.tradeAmount);
                Gogan.LogEvent("Game", "BoughtItem", ___m_selectedItem.m_prefab.name, 0L);

                if((bool)GeneralConfigurations["TraderHasCoins"].BoxedValue)
                    Trader_Patches.UpdateTraderCoins(Trader_Patches.traderCoins + (selectedItemElement.price * selectedItemElement.tradeAmount));

                OnTradeItem();
            }
            return false;
        }


        //UpdateBuyButton
        [HarmonyPatch(nameof(StoreGui.UpdateBuyButton)), HarmonyPrefix]
        static bool UpdateBuyButtonPrefix(StoreGui __instance, Trader.TradeItem ___m_selectedItem)
        {
            ItemElementUI itemElementUI = ItemElementUI.CurrentItemElement;
            var tooltip = __instance.m_buyButton.GetComponent<UITooltip>();
            tooltip.m_text = "";
            // Without a highlighted row and a selected element, the buy button is disabled.
            if (!itemElementUI || selectedItemElement == null)
            {
                __instance.m_buyButton.interactable = false;
                return false;
            }

            bool canAfford = GetPlayerCoinsReversePatch(__instance) >= selectedItemElement.price * selectedItemElement.tradeAmount;

            var inventory = Player.m_localPlayer.GetInventory();
            List<ItemDrop.ItemData> pockets = inventory.GetAllItems();
            // Counts how many units still lack space: first free room in partial stacks of the
            // same item, then whole empty slots.
            int extraRequiredSpace = selectedItemElement.tradeAmount;
            for (int i = 0; i < pockets.Count; i++)
            {
                ItemDrop.ItemData itemData = pockets[i];
                if (___m_selectedItem.m_prefab.m_itemData.m_shared.m_name == itemData.m_shared.m_name && itemData.m_stack < itemData.m_shared.m_maxStackSize)
                {
                    extraRequiredSpace -= itemData.m_shared.m_maxStackSize - itemData.m_stack;
                    if (extraRequiredSpace <= 0)
                        break;
                }
            }
            // For example, buying 30 with a partial stack of 80 out of 100 leaves 10, and two
            // empty slots of 100 bring it to -190, so the purchase fits.
            extraRequiredSpace -= inventory.GetEmptySlots() * ___m_selectedItem.m_prefab.m_itemData.m_shared.m_maxStackSize;
            bool hasInventorySpace = extraRequiredSpace <= 0;
            // Buying is allowed only for trader-side rows with a positive amount, enough coins and
            // enough space.
            __instance.m_buyButton.interactable = canAfford && hasInventorySpace && selectedItemElement.type == ItemElementTypes.Trader && selectedItemElement.tradeAmount > 0;
            if (!canAfford)
            {
                tooltip.m_text = Localization.instance.Localize("$msg_missingrequirement");
                return false;
            }
            if (!hasInventorySpace)
            {
                tooltip.m_text = Localization.instance.Localize($"You're trying to purchase {extraRequiredSpace} more items than you can fit in your inventory!");
                return false;
            }
            // The original method is always skipped.
            return false;
        }

        //BuySelectedItem (performed after completion)
        [HarmonyPatch(nameof(StoreGui.BuySelectedItem)), HarmonyPostfix]
        static void OnBuyItemPostfix(StoreGui __instance)
        {
            // After a purchase only the player list is rebuilt, with its filter cleared, so the
            // new items appear.
            BetterTrader.PlayerItemElementUIListView.ResetFilters();
            __instance.StartCoroutine(SetupPlayerItemList());
        }

        [HarmonyTranspiler]
        [HarmonyPatch(nameof(StoreGui.BuySelectedItem))]
        static IEnumerable<CodeInstruction> BuySelectedItemTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> codeInstructions = new List<CodeInstruction>(instructions);
            for (int i = 0; i < codeInstructions.Count; i++)
            {
                // Removes each ldarg.0 plus call FillList pair, so buying does not trigger a full
                // refill of both lists.
                if (codeInstructions[i].opcode == OpCodes.Ldarg_0 && codeInstructions[i+1].opcode == OpCodes.Call && codeInstructions[i+1].operand as System.Reflection.MethodInfo == AccessTools.Method("StoreGui:FillList"))
                    codeInstructions.RemoveRange(i, 2);
            }
            return codeInstructions;
        }

        //UpdateSellButton
        [HarmonyPatch(nameof(StoreGui.UpdateSellButton)), HarmonyPrefix]
        static bool UpdateSellButtonPrefix(StoreGui __instance)
        {
            // Selling is enabled for player-side rows with a positive amount and, when the trader
            // tracks coins, only if the trader can pay the full total.
            __instance.m_sellButton.interactable = selectedItemElement != null && selectedItemElement.type == ItemElementTypes.Player && selectedItemElement.tradeAmount > 0 && (!(bool)GeneralConfigurations["TraderHasCoins"].BoxedValue || !(Trader_Patches.traderCoins < selectedItemElement.price * selectedItemElement.tradeAmount));
            var tooltip = __instance.m_sellButton.GetComponentInChildren<UITooltip>();
            tooltip.m_text = "";
            return false;
        }
        //SellItem
        [HarmonyPatch(nameof(StoreGui.SellItem)), HarmonyPrefix]
        static bool SellItemPrefix(StoreGui __instance, Trader ___m_trader)
        {
            ItemElementUI itemElementUI = ItemElementUI.CurrentItemElement;

            ItemDrop.ItemData item = selectedItemElement?.itemData;
            if (item == null)
                return false;

            var playerInventory = Player.m_localPlayer.GetInventory();
            int price = selectedItemElement.price;
            int itemStack = selectedItemElement.tradeAmount;
            // For example, 5 units at 3c each pay 15c.
            int priceOfItemStack = itemStack * price;
            bool traderHasCoins = (bool)GeneralConfigurations["TraderHasCoins"].BoxedValue;
            // The trader balance is checked before RemoveItem, so no items leave the inventory
            // when the trader cannot pay.
            if ((!traderHasCoins || Trader_Patches.traderCoins >= priceOfItemStack) && playerInventory.RemoveItem(item, itemStack))
            {
                playerInventory.AddItem(__instance.m_coinPrefab.gameObject.name, priceOfItemStack, __instance.m_coinPrefab.m_itemData.m_quality, __instance.m_coinPrefab.m_itemData.m_variant, 0L, "");
                // The sold message prefixes the count with "x" only when more than one unit was
                // sold.
                string itemName = (itemStack > 1 ? $"{itemStack}x" : string.Empty) + item.m_shared.m_name;
                __instance.m_sellEffects.Create(__instance.transform.position, Quaternion.identity, null, 1f);
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$msg_sold", new string[] { itemName, priceOfItemStack.ToString() }), 0, item.m_shared.m_icons[0]);
                ___m_trader.OnSold();
                Trader_Patches.UpdateTraderCoins(Trader_Patches.traderCoins - priceOfItemStack);

                OnTradeItem();

                // When the stack is gone, the row is removed and the list rebuilt; otherwise the
                // same row is refreshed with the remaining stack.
                if (!playerInventory.ContainsItem(item))
                {
                    int index = PlayerItemElementUIListView.GetIndexOfSelectedItemElement();
                    // The index is taken before removal, and a found row falls back to the
                    // previous position, so after the rebuild the row above gets selected; for
                    // example, selling out the row at index 3 selects index 2, and selling out
                    // index 0 leaves nothing selected.
                    PlayerItemElementUIListView.selectedItemElementOnSetupIndex = index == -1 || PlayerItemElementUIListView.GetDeltaOfItemElementIndexToFilteredElementsCount(index) == 0 ? index : (index - 1);
                    PlayerItemElementUIListView.RemoveItemElement(selectedItemElement);
                    __instance.StartCoroutine(SetupPlayerItemList());
                }
                else
                {
                    // The amount resets to the remaining stack, and Initialize recomputes the
                    // slider range and price.
                    selectedItemElement.tradeAmount = item.m_stack;
                    itemElementUI.Initialize(selectedItemElement);
                }

                Gogan.LogEvent("Game", "SoldItem", itemName, 0L);
            }
            return false;
        }
    }

    public class TraderItem
    {
        public string itemName;
        /// <summary>
        /// Keys are matched case-insensitively, so "repairCost" and "repaircost" find the same
        /// entry.
        /// </summary>
        public Dictionary<string, BepInEx.Configuration.ConfigEntryBase> configEntries;
        public ItemDrop itemDrop;

        public TraderItem(string itemName, ItemDrop itemDrop)
        {
            this.itemName = itemName;
            this.configEntries = new Dictionary<string, BepInEx.Configuration.ConfigEntryBase>(StringComparer.OrdinalIgnoreCase);
            this.itemDrop = itemDrop;
        }
    }

    [HarmonyPatch(typeof(Trader))]
    public class Trader_Patches
    {
        const string betterTraderRandomTalk = "Some say there's a Better Trader than me out there.. I beg to differ!";
        /// <summary>
        /// Static, so one balance is shared by the whole store screen and shown in TraderCoinsText.
        /// </summary>
        public static int traderCoins = 0;

        [HarmonyPostfix]
        [HarmonyPatch(nameof(Trader.Start))]
        static void StartPostfix(Trader __instance)
        {
            // The check keeps the line from being added again each time Start runs on the same
            // trader.
            if (!__instance.m_randomTalk.Contains(betterTraderRandomTalk))
                __instance.m_randomTalk.Add(betterTraderRandomTalk);
            // Every Trader.Start resets the balance to the configured base amount.
            UpdateTraderCoins((int)GeneralConfigurations["TraderBaseCoinAmount"].BoxedValue);
        }

        public static void UpdateTraderCoins(int newTraderCoinAmount)
        {
            traderCoins = newTraderCoinAmount;
            TraderCoinsText.text = traderCoins.ToString();
        }
    }
}
