/*
 * Drives the example host from xUnit: the static constructor moves into a fresh temp directory,
 * seeds the config file with two edited values and loads the plug-in once, then each test's
 * constructor rebuilds the world with Program.CreateWorld. Tests send command strings through
 * Program.Run and check the returned text or the rows, tints and selections of the two list views.
 * Config tables and flags changed through the static fields stay changed for later tests, since
 * the plug-in is never reloaded.
 */
using System.IO;
using System.Linq;
using BetterTrader;
using Xunit;
using static BetterTrader.BetterTrader;

// One world a test, built by the example's own set-up; the plug-in loads once, as BepInEx loads it.
public class BetterTraderTests
{
    /// <summary>
    /// Relative path, so it resolves inside the temp directory set below.
    /// </summary>
    const string configFile = "BepInEx/config/Menthus.bepinex.plugins.BetterTrader.cfg";

    static BetterTraderTests()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        Directory.CreateDirectory("BepInEx/config");
        // TraderBaseCoinAmount 30 and Amber's price 12 are checked later as "30" and "Amber x1
        // 12c".
        File.WriteAllText(configFile, "[General]\nTraderBaseCoinAmount = 30\n[Amber]\npurchaseprice = 12\n");
        Program.LoadPlugin();
    }

    public BetterTraderTests() => Program.CreateWorld();

    /// <summary>
    /// Every command runs in order, but only the last one's output is returned; with no commands
    /// the result is "".
    /// </summary>
    static string Run(params string[] commands) => commands.Aggregate("", (_, command) => Program.Run(command));
    static string[] Rows(ItemElementUIListView list) => list.itemElementUIs.Where(row => row.gameObject.activeSelf).Select(row => row.nameText.text).ToArray();
    /// <summary>
    /// Single also looks at hidden rows and throws on zero or several matches.
    /// </summary>
    static ItemElementUI Row(ItemElementUIListView list, string name) => list.itemElementUIs.Single(row => row.nameText.text == name);

    [Fact]
    public void LoadingThePluginWritesTheGeneralSettingsAndAnEditedValueWins()
    {
        // Keys absent from the seeded file are written with their defaults.
        Assert.Contains("TraderWaitForDiscovery = True", File.ReadAllText(configFile));
        Assert.Equal("30", TraderCoinsText.text);
    }

    [Fact]
    public void EachItemGetsASectionWithDefaultsFromItsDataAndAnEditedValueWins()
    {
        // Repair cost defaults to the sword's value, 40; unrepairable wood gets no such key.
        Assert.Equal(40, TradeItemsConfig["bronzesword"].configEntries["repaircost"].BoxedValue);
        Assert.False(TradeItemsConfig["Wood"].configEntries.ContainsKey("repaircost"));
        Assert.Contains("Amber x1 12c", Run("open"));
    }

    [Fact]
    public void OpeningListsTradeableDiscoveredItemsOfEnabledKindsAndTheSellableStacks()
    {
        // Five honey at value 5 each sell for 25.
        Assert.Contains("Honey x5 25c", Run("open"));
        Assert.Equal(new[] { "Wood", "Amber", "Honey", "Bronzesword", "Ruby" }, Rows(TraderItemElementUIListView));
        Assert.Equal(new[] { "Wood", "Honey", "Bronzesword", "Amber" }, Rows(PlayerItemElementUIListView));
        Assert.Contains("Better Trader", Program.Haldor.m_randomTalk.Single());

        TradeItemsConfig["Silvernecklace"].configEntries["ignoretraderwaitfordiscovery"].BoxedValue = true;
        GeneralConfigurations["Consumable"].BoxedValue = false;
        Run("open");
        GeneralConfigurations["Consumable"].BoxedValue = true;
        // The flag lets the undiscovered necklace in, and the disabled Consumable kind takes honey
        // out at the next open.
        Assert.Equal(new[] { "Wood", "Amber", "Bronzesword", "Ruby", "Silvernecklace" }, Rows(TraderItemElementUIListView));
        Assert.DoesNotContain("Honey", Rows(PlayerItemElementUIListView));
        GeneralConfigurations["TraderPriceFluctuationScale"].BoxedValue = 100f;
        shouldFluctuateTraderPrices = true;
        Assert.DoesNotContain("Ruby x1 150c", Run("open"));
    }

    [Fact]
    public void ClickingSelectsOneRowTheSliderSetsItsPriceAndTintsFollowTheCoins()
    {
        // Clicking Wood moves the selection off Ruby; 11 wood at 1 coin costs 11c.
        Assert.Contains("Wood x11 11c selected", Run("open", "click trader Ruby", "click trader Wood", "amount 11"));
        Assert.False(Row(TraderItemElementUIListView, "Ruby").selected.activeSelf);
        Assert.False(Row(TraderItemElementUIListView, "Bronzesword").tint.activeSelf);
        Run("buy");
        // Spending 11 leaves 39 coins, under the sword's 40, so its row becomes tinted.
        Assert.True(Row(TraderItemElementUIListView, "Bronzesword").tint.activeSelf);
    }

    [Fact]
    public void BuyingAddsTheItemsTakesTheCoinsAndFillsTheTradersPurse()
    {
        string store = Run("open", "click trader Wood", "amount 5", "buy");
        // 50 - 5 = 45 for the player, 30 + 5 = 35 for the trader, and the player's wood grows from
        // 30 to 35.
        Assert.StartsWith("coins 45, trader's coins 35", store);
        Assert.Contains("Wood x35 35c", store);
        Assert.EndsWith("Added Wood x5", store);
    }

    [Fact]
    public void BuyingIsRefusedWhenThePlayerCannotAffordItOrHasNoRoom()
    {
        Assert.Contains("buy: disabled Missing requirements", Run("open", "click trader Ruby"));
        // All five slots are used and wood stacks to 50, so 30 held leaves room for 20; asking 21
        // is one too many.
        Assert.Contains("buy: disabled You're trying to purchase 1 more items", Run("click trader Wood", "amount 21"));
        Program.Store.BuySelectedItem();
        // Calling BuySelectedItem directly while disabled moves no coins.
        Assert.StartsWith("coins 50, trader's coins 30", Program.Show());
    }

    [Fact]
    public void SellingPaysThePlayerFromTheTradersPurseAndASoldOutRowLeaves()
    {
        Assert.Contains("Honey x3 15c tinted selected", Run("open", "click player Honey", "amount 2", "sell"));
        // Both sales pay 10 then 15: 50 + 25 = 75 for the player, 30 - 25 = 5 for the trader; the
        // emptied honey row goes and the selection moves to Wood.
        Assert.StartsWith("coins 75, trader's coins 5", Run("sell"));
        Assert.Equal(new[] { "Wood", "Bronzesword", "Amber" }, Rows(PlayerItemElementUIListView));
        Assert.True(Row(PlayerItemElementUIListView, "Wood").selected.activeSelf);
        Assert.Contains("sell: disabled", Run("click player Bronzesword"));
    }

    [Fact]
    public void RepairingTakesTheRepairCostAndRestoresDurability()
    {
        Assert.Contains("Repair all items for 40c.", Run("open"));
        // 50 - 40 leaves 10 coins.
        Assert.StartsWith("coins 10", Run("repairall"));
        Assert.Equal(100, Player.m_localPlayer.m_inventory.m_inventory[3].m_durability);

        Program.CreateWorld();
        Assert.Contains("repair: enabled", Run("open", "click player Bronzesword"));
        // Once the sword is repaired nothing else is damaged, so repair all costs 0c.
        Assert.Contains("Repair all items for 0c.", Run("repair"));
        Assert.True(Row(PlayerItemElementUIListView, "Bronzesword").selected.activeSelf);
    }

    [Fact]
    public void RepairingIsRefusedWithoutTheCoinsAndRepairAllSaysWhenNothingIsRepairable()
    {
        // Buying 11 wood leaves 39 coins, one short of the 40c repair.
        string store = Run("open", "click trader Wood", "amount 11", "buy", "click player Bronzesword");
        Assert.Contains("repair: disabled Cannot afford to repair! Costs 40c", store);
        Assert.Contains("repair all: disabled Cannot afford to repair all items! You have 39c", store);
        // Selling the selected sword removes the only repairable item.
        Assert.Contains("repair all: disabled No repairable items in inventory!", Run("sell"));
    }

    [Fact]
    public void AFocusedFilterShowsMatchingRowsKeepsThePlayerStillAndEscapeDeselects()
    {
        Assert.StartsWith("the player can't move", Run("open", "click trader Wood", "filter trader O", "move"));
        // "O" matches Wood, Honey and Bronzesword in any case, hiding Amber and Ruby.
        Assert.Equal(new[] { "Wood", "Honey", "Bronzesword" }, Rows(TraderItemElementUIListView));
        // While the filter holds focus, close keeps the store open and clears the selection.
        string store = Run("close");
        Assert.Contains("store open", store);
        Assert.DoesNotContain("selected", store);
        Run("filter trader");
        // An empty filter shows all five rows again.
        Assert.Equal(5, Rows(TraderItemElementUIListView).Length);
        Assert.StartsWith("the player walks", Run("unfocus", "move"));
        Assert.Contains("store closed", Run("close"));
    }
}
