// Stand-in for Valheim's game classes: the members BetterTrader and its host use, public as in a publicized assembly.
using System.Collections.Generic;
using static System.Math;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1, m_variant;
        public float m_durability = 100;

        /// <summary>
        /// This stub always gives the first icon, while the game picks the icon by the item's
        /// variant.
        /// </summary>
        public Sprite GetIcon() => m_shared.m_icons[0];
        /// <summary>
        /// This stub gives only the localized name, while the game builds a full tooltip with the
        /// item's stats.
        /// </summary>
        public string GetTooltip() => Localization.instance.Localize(m_shared.m_name);
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Misc = 16 }

        public class SharedData
        {
            public string m_name;
            public ItemType m_itemType;
            public int m_maxStackSize = 1, m_value;
            public bool m_canBeReparied;
            public float m_maxDurability = 100;
            public Sprite[] m_icons = { new Sprite() };
        }
    }
}

public class ObjectDB
{
    public static ObjectDB instance = new ObjectDB();
    public List<GameObject> m_items = new List<GameObject>();
    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);
}

public class Localization
{
    public static Localization instance = new Localization();
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$\w+", token => m_translations.TryGetValue(token.Value.Substring(1), out string word) ? word : token.Value);
    }

    public string Localize(string text, params string[] words)
    {
        text = Localize(text);
        for (int i = 0; i < words.Length; i++)
            text = text.Replace("$" + (i + 1), words[i]);
        return Localize(text);
    }
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public int m_slots;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetEmptySlots() => m_slots - m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int CountItems(string name) => Stacks(name).Sum(item => item.m_stack);
    List<ItemDrop.ItemData> Stacks(string name) => m_inventory.FindAll(item => item.m_shared.m_name == name);

    // Fills the stacks of that item first, then empty slots; adds nothing when it does not all fit.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName)
    {
        ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone();
        int maxStack = item.m_shared.m_maxStackSize;
        List<ItemDrop.ItemData> stacks = Stacks(item.m_shared.m_name);
        if (GetEmptySlots() * maxStack + stacks.Sum(other => maxStack - other.m_stack) < stack)
            return null;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        foreach (ItemDrop.ItemData other in stacks)
        {
            int moved = Min(stack, maxStack - other.m_stack);
            other.m_stack += moved;
            stack -= moved;
        }
        for (; stack > 0; stack -= maxStack)
        {
            ItemDrop.ItemData added = item.Clone();
            added.m_stack = Min(stack, maxStack);
            m_inventory.Add(added);
        }
        return item;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in Stacks(name))
        {
            int removed = Min(amount, item.m_stack);
            RemoveItem(item, removed);
            amount -= removed;
        }
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item))
            return false;
        item.m_stack -= Min(amount, item.m_stack);
        if (item.m_stack == 0)
            m_inventory.Remove(item);
        return true;
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public Inventory m_inventory;
    public HashSet<string> m_knownRecipes = new HashSet<string>(), m_knownMaterial = new HashSet<string>(), m_uniques = new HashSet<string>(), m_trophies = new HashSet<string>();
    public Vector3 m_moveDir;
    public string m_lastMessage = "";

    public Inventory GetInventory() => m_inventory;
    /// <summary>
    /// Fixed to true in this stub, while the game's player refuses to move in some states.
    /// </summary>
    public bool CanMove() => true;
    public void SetControls(Vector3 movedir) => m_moveDir = movedir;
    public void ShowPickupMessage(ItemDrop.ItemData item, int amount) => Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount, item.GetIcon());

    /// <summary>
    /// This stub only records the text, while the game shows it on the message HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount, Sprite icon)
    {
        m_lastMessage = Localization.instance.Localize(msg) + (amount > 1 ? " x" + amount : "");
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1 }
}

public class UITooltip : MonoBehaviour
{
    public string m_text = "";
}

public static class Gogan
{
    public static void LogEvent(string category, string action, string label, long value) { }
}

public class EffectList
{
    public void Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale) { }
}

public class Trader : MonoBehaviour
{
    public List<string> m_randomTalk = new List<string>();
    public List<TradeItem> m_items = new List<TradeItem>();

    public class TradeItem
    {
        public ItemDrop m_prefab;
    }

    public void Start() { }
    public void OnBought(TradeItem item) { }
    public void OnSold() { }
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui m_instance;
    public GameObject m_rootPanel;
    public RectTransform m_listRoot;
    public Button m_buyButton, m_sellButton;
    public ItemDrop m_coinPrefab;
    public EffectList m_buyEffects = new EffectList(), m_sellEffects = new EffectList();
    public float m_itemlistBaseSize;
    public Trader m_trader;
    public Trader.TradeItem m_selectedItem;

    public static StoreGui instance => m_instance;

    public void Awake()
    {
        m_instance = this;
        m_rootPanel.SetActive(false);
        m_itemlistBaseSize = m_listRoot.rect.height;
    }

    public void OnDestroy()
    {
        m_instance = null;
    }

    public void Show(Trader trader)
    {
        m_trader = trader;
        m_rootPanel.SetActive(true);
        FillList();
    }

    public void Hide()
    {
        m_trader = null;
        m_rootPanel.SetActive(false);
    }

    public void Update()
    {
        if (!m_rootPanel.activeSelf)
            return;
        UpdateBuyButton();
        UpdateSellButton();
    }

    /// <summary>
    /// This stub has an empty body, while the game's FillList rebuilds the store's item list.
    /// </summary>
    public void FillList() { }
    // Not inlined into Update, so that the plug-in's patches of these two are reached.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBuyButton() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSellButton() { }
    public void SellItem() { }

    public void BuySelectedItem()
    {
        FillList();
    }

    public int GetPlayerCoins()
    {
        return Player.m_localPlayer.GetInventory().CountItems(m_coinPrefab.m_itemData.m_shared.m_name);
    }
}
