// The host: BepInEx's loader, a small Valheim world, and Unity's frame (one StoreGui.Update) after each typed command.
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using BetterTrader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static BetterTrader.BetterTrader;
using ItemType = ItemDrop.ItemData.ItemType;

public static class Program
{
    public static StoreGui Store;
    public static Trader Haldor;

    /// <summary>
    /// Loads the plug-in once, builds the world, prints its state, then runs each trimmed input
    /// line until ReadLine returns null at end of input.
    /// </summary>
    public static void Main()
    {
        LoadPlugin();
        CreateWorld();
        Console.WriteLine(Show());
        for (string line; (line = Console.ReadLine()) != null;)
            Console.WriteLine(Run(line.Trim()));
    }

    public static void LoadPlugin()
    {
        var plugin = new GameObject("BepInEx_Manager").AddComponent<BetterTrader.BetterTrader>();
        // Awake is non-public, so it is invoked through reflection; CreateWorld never repeats
        // this, so plug-in set-up happens once per process.
        typeof(BetterTrader.BetterTrader).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
    }

    /// <summary>
    /// The prefab name is the display name without spaces ("Bronze sword" gives "Bronzesword"), the
    /// shared name is "$item_" plus its lowercase ("$item_bronzesword"), and the translation key
    /// drops the "$" so the row shows "Bronze sword"; registering in ObjectDB lets GetItemPrefab
    /// and AddItem below find it by prefab name.
    /// </summary>
    static ItemDrop Item(string name, ItemType type, int value, int maxStackSize, bool canBeRepaired = false)
    {
        var itemDrop = new GameObject(name.Replace(" ", "")).AddComponent<ItemDrop>();
        var shared = itemDrop.m_itemData.m_shared;
        (shared.m_name, shared.m_itemType, shared.m_value, shared.m_maxStackSize, shared.m_canBeReparied) = ("$item_" + itemDrop.name.ToLower(), type, value, maxStackSize, canBeRepaired);
        Localization.instance.m_translations[shared.m_name.Substring(1)] = name;
        ObjectDB.instance.m_items.Add(itemDrop.gameObject);
        return itemDrop;
    }

    static Button NewButton(string name, Action onClick)
    {
        var button = new GameObject(name).AddComponent<Button>();
        // Show reads each button's UITooltip text, so every button needs one.
        button.gameObject.AddComponent<UITooltip>();
        button.onClick.AddListener(onClick);
        return button;
    }

    public static void CreateWorld()
    {
        // The old store is torn down before its world is replaced; on the first call Store is null
        // and nothing happens.
        Store?.OnDestroy();
        ObjectDB.instance = new ObjectDB();
        // Only the three store messages are translated; "$1" and "$2" are placeholders in the sale
        // message.
        Localization.instance.m_translations = new() { ["msg_added"] = "Added", ["msg_sold"] = "Sold $1 for $2 coins", ["msg_missingrequirement"] = "Missing requirements" };
        ItemDrop coins = Item("Coins", ItemType.Material, 0, 999);
        Item("Wood", ItemType.Material, 1, 50);
        Item("Amber", ItemType.Material, 10, 20);
        Item("Honey", ItemType.Consumable, 5, 50);
        Item("Bronze sword", ItemType.OneHandedWeapon, 40, 1, true);
        Item("Ruby", ItemType.Material, 150, 20);
        Item("Silver necklace", ItemType.Misc, 30, 10);

        Player player = Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        // Five slots, filled exactly by the five stacks below, leave no free slot for a new stack.
        player.m_inventory = new Inventory { m_slots = 5 };
        foreach (var (prefab, stack) in new[] { ("Coins", 50), ("Wood", 30), ("Honey", 5), ("Bronzesword", 1), ("Amber", 2) })
            player.m_inventory.AddItem(prefab, stack, 1, 0, 0L, "");
        // Halves the durability of the fourth stack added, the sword, so it is the one item
        // needing repair.
        player.m_inventory.m_inventory[3].m_durability = 50;
        // Silver necklace is in neither known set.
        player.m_knownMaterial.UnionWith(new[] { "$item_wood", "$item_amber", "$item_honey", "$item_ruby" });
        player.m_knownRecipes.Add("$item_bronzesword");

        Haldor = new GameObject("Haldor").AddComponent<Trader>();
        // Ruby is the trader's only own stock item.
        Haldor.m_items.Add(new Trader.TradeItem { m_prefab = ObjectDB.instance.GetItemPrefab("Ruby").GetComponent<ItemDrop>() });
        Store = new GameObject("Store").AddComponent<StoreGui>();
        Store.m_rootPanel = new GameObject("RootPanel");
        Store.m_listRoot = new GameObject("ListRoot").AddComponent<RectTransform>();
        Store.m_coinPrefab = coins;
        Store.m_buyButton = NewButton("BuyButton", Store.BuySelectedItem);
        Store.m_sellButton = NewButton("SellButton", Store.SellItem);
        // Awake runs only after the panel, list root, coin prefab and buttons are set, and
        // Haldor.Start only after the store exists.
        Store.Awake();
        Haldor.Start();
    }

    public static string Run(string command)
    {
        // At most three parts, so the third keeps its spaces: "filter trader a b" gives "filter",
        // "trader", "a b".
        string[] words = command.Split(' ', 3);
        // Any second word but "player", including none, picks the trader's list.
        ItemElementUIListView list = words.ElementAtOrDefault(1) == "player" ? PlayerItemElementUIListView : TraderItemElementUIListView;
        ItemElementUI current = ItemElementUI.CurrentItemElement;
        Player player = Player.m_localPlayer;
        string said = "";
        switch (words[0])
        {
            case "open": Store.Show(Haldor); break;
            // Only active rows match by shown name; with no match nothing is clicked.
            case "click": list.itemElementUIs.Find(row => row.gameObject.activeSelf && row.nameText.text == words.ElementAtOrDefault(2))?.GetComponent<Button>().Click(); break;
            // If nothing is selected or the number doesn't parse, the guard fails and control
            // falls to default, which returns the help text without a frame.
            case "amount" when current && float.TryParse(words.ElementAtOrDefault(1), out float amount): current.amountSlider.value = amount; break;
            case "buy": Store.m_buyButton.Click(); break;
            case "sell": Store.m_sellButton.Click(); break;
            case "repair": TraderRepairButton.Click(); break;
            case "repairall": TraderRepairAllButton.Click(); break;
            case "filter":
                EventSystem.current.SetSelectedGameObject(list.itemNameFilter.gameObject);
                list.itemNameFilter.text = words.ElementAtOrDefault(2) ?? "";
                break;
            case "unfocus": EventSystem.current.SetSelectedGameObject(null); break;
            case "move":
                player.m_moveDir = default;
                player.SetControls(new Vector3(0, 0, 1));
                // Forward input counts as walking only if it reached m_moveDir and CanMove allows
                // it.
                said = player.m_moveDir.z > 0 && player.CanMove() ? "the player walks\n" : "the player can't move\n";
                break;
            case "close": Store.Hide(); break;
            default: return "commands: see README.md";
        }
        // One Update per command stands for one frame.
        Store.Update();
        return said + Show();
    }

    public static string Show()
    {
        var text = new StringBuilder($"coins {Store.GetPlayerCoins()}, trader's coins {TraderCoinsText.text}, store {(Store.m_rootPanel.activeSelf ? "open" : "closed")}\n");
        if (Store.m_rootPanel.activeSelf)
        {
            foreach (var (name, list) in new[] { ("trader", TraderItemElementUIListView), ("player", PlayerItemElementUIListView) })
                text.AppendLine(name + ":").AppendJoin("", list.itemElementUIs.Where(row => row.gameObject.activeSelf).Select(row =>
                    $"  {row.nameText.text} x{row.amountSlider.value} {row.priceText.text}{(row.tint.activeSelf ? " tinted" : "")}{(row.selected.activeSelf ? " selected" : "")}\n"));
            foreach (var (name, button) in new[] { ("buy", Store.m_buyButton), ("sell", Store.m_sellButton), ("repair", TraderRepairButton), ("repair all", TraderRepairAllButton) })
                text.AppendLine($"{name}: {(button.interactable ? "enabled" : "disabled")} {button.GetComponent<UITooltip>().m_text}".TrimEnd());
        }
        text.Append(Player.m_localPlayer.m_lastMessage);
        // Clearing the message makes each one print only once.
        Player.m_localPlayer.m_lastMessage = "";
        return text.ToString().TrimEnd();
    }
}
