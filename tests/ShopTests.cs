/*
 * Tests drive a shop scene through the ShopTest base. Load resets the store, saved prefs and
 * console capture, builds a Scene, and sets the first gem deal to running or already ended. Frames
 * advances the host by fixed time steps, and tests then open a tab, tap rows and check row texts,
 * balances and lines the game printed. Console output and static state such as Store are shared by
 * the whole process, so the tests run one at a time.
 */
using System;
using System.IO;
using Prime31;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test loads the example's scene afresh; the console keeps what the game printed.
public abstract class ShopTest {
  protected Scene scene;
  /// <summary>
  /// xUnit makes a new class instance for each test, so each test starts with an empty writer.
  /// </summary>
  private StringWriter printed = new StringWriter();

  protected void Load(int store, int gems = 100, bool deal = false, int level = 1) {
    // The console is redirected before the Scene is built, so anything printed during construction
    // is captured too.
    Console.SetOut(printed);
    // The store and prefs are reset before the Scene is built, so it sees nothing left by an
    // earlier test.
    Store.Reset();
    PlayerPrefs.DeleteAll();
    scene = new Scene(store, 0, gems, level);
    CDealGems running = Gifts.getDEALS_GEMSList()[0];
    // The deal started two days ago; its end is one day ahead when deal is true, and one day past
    // otherwise, which leaves it ended.
    running.start = DateTime.UtcNow.AddDays(-2);
    running.end = DateTime.UtcNow.AddDays(deal ? 1 : -1);
  }

  /// <summary>
  /// Timing tests pass one large deltaTime to cross a timer in a single frame.
  /// </summary>
  protected void Frames(int count = 1, float deltaTime = 0.02f) {
    for (int i = 0; i < count; i++) {
      Host.Frame(deltaTime);
    }
  }

  protected string Printed => printed.ToString();
  protected GameManager Game => scene.game;
  /// <summary>
  /// Store tests expect this on after a tap and off once the purchase resolves.
  /// </summary>
  protected bool Loading => scene.windows.windows[1].activeSelf;

  protected void Tap(int row) {
    scene.Row(row).button.Tap();
  }

  // Opens the gem tab and buys that row from a store set to paid.
  protected void BuyPaid(int row) {
    scene.Open("Gems");
    // Without paid set, the tapped purchase ends in "Purchase Failed!", as in the Google Play
    // tests.
    Store.paid = true;
    Tap(row);
    Frames();
  }
}

public class ShopTests : ShopTest {
  [Fact]
  public void CoinRowsArePercentOfLevelBaseCoins() {
    // At level 2 the coin amounts differ from the level-1 buy test, where the same row gives 60.
    Load(0, level: 2);
    Frames();
    scene.Open("Coins");
    Assert.Equal(5, scene.scroller.Items.Count);
    BuyCurrencyItemScript row = scene.Row(1);
    Assert.Equal("¤ 90", row.titleText.Text);
    Assert.Equal("", row.titleFreeText.Text);
    // spriteId is only the index the name got in tk2dSprite.names, so the icon is checked by
    // looking the name up there.
    Assert.Equal("buy_coins1", tk2dSprite.names[row.iconSprite.spriteId]);
    Assert.Equal("Buy ♦ 10", row.button.Text);
    Assert.Equal("¤ 1,500", scene.Row(4).titleText.Text);
    Assert.Equal("Buy ¤", scene.header.Text);
  }

  [Fact]
  public void GemRowsShowBonusAndStorePrice() {
    Load(Versions.ANDROID_VERSION_GOOGLE);
    // Three frames let the store listing finish, so the rows show store prices.
    Frames(3);
    scene.Open("Gems");
    Assert.Equal(6, scene.scroller.Items.Count);
    Assert.Equal("♦ 50", scene.Row(1).titleText.Text);
    Assert.Equal("", scene.Row(1).titleFreeText.Text);
    BuyCurrencyItemScript row = scene.Row(2);
    // The paid-purchase tests credit this same 138 (100 gems become 238).
    Assert.Equal("♦ 138", row.titleText.Text);
    Assert.Equal("120 + ^118 free!", row.titleFreeText.Text);
    Assert.Equal("buy_gems2", tk2dSprite.names[row.iconSprite.spriteId]);
    Assert.Equal("Buy $1.99", row.button.Text);
    Assert.Equal("Buy ♦", scene.header.Text);
  }

  [Fact]
  public void DealBadgeFollowsTheDealWithinASecond() {
    Load(0, deal: true);
    Frames();
    scene.Open("Gems");
    BuyCurrencyItemScript row = scene.Row(2);
    Assert.Equal("♦ 150", row.titleText.Text);
    Assert.True(row.dealCont.activeSelf);
    Assert.Equal("25%", row.dealText2.Text);
    Assert.Equal("bonus!", row.dealText3.Text);
    Assert.False(scene.Row(1).dealCont.activeSelf);

    // The deal end moves into the past, the badge still shows 0.5 s later, and it hides after a
    // further 0.6 s (1.1 s in all). Restoring the deal brings the badge back within the next 1.1 s
    // frame, so the badge is checked about once a second.
    Frames();
    Gifts.getDEALS_GEMSList()[0].end = DateTime.UtcNow.AddDays(-1);
    Frames(1, 0.5f);
    Assert.True(row.dealCont.activeSelf);
    Frames(1, 0.6f);
    Assert.False(row.dealCont.activeSelf);
    Gifts.getDEALS_GEMSList()[0].end = DateTime.UtcNow.AddDays(1);
    Frames(1, 1.1f);
    Assert.True(row.dealCont.activeSelf);
  }

  [Fact]
  public void CoinRowButtonBuysCoinsWithGems() {
    // Row 1 costs 10 gems, so 15 leaves 5 and gives 60 coins at level 1.
    Load(0, gems: 15);
    Frames();
    EventManager.instance.AddListener(new Program(), "StatChangedEvent");
    scene.Open("Coins");
    Tap(1);
    Assert.Equal(5, Game.Gems);
    Assert.Equal(60, Game.Coins);
    Assert.Contains("floating text: +¤60", Printed);
    Assert.Contains("analytics: BuyForGems Coins, 10, 0, 0, 1", Printed);
    // The server line only appears after a frame has run.
    Frames();
    Assert.Contains("server got: {\"action\":20,\"intParam1\":0}", Printed);

    // The second tap finds only 5 gems, fewer than the 10 the row costs, so both balances stay the
    // same.
    Tap(1);
    Assert.Equal(5, Game.Gems);
    Assert.Equal(60, Game.Coins);
  }

  [Fact]
  public void GemRowButtonHandsThePackToTheShop() {
    Load(Versions.ANDROID_VERSION_GOOGLE);
    // Only one frame has run here, fewer than the two after which a tap starts loading, and the
    // tap ends in the billing message instead.
    Frames();
    scene.Open("Gems");
    Tap(3);
    Assert.Contains("analytics: BuyCurrencyClicked gems, 2", Printed);
    Assert.Contains("To purchase Gems please enable In-App Billing.", Printed);
  }

  [Fact]
  public void WindowOpensSwitchesTabsAndAcknowledgesOnClose() {
    Load(0);
    Frames();
    scene.Open("Coins", true);
    Assert.True(scene.shop.gameObject.activeSelf);
    Assert.Equal(new[] { "Coins", "Gems" }, scene.tabBar.texts);
    Assert.Equal("¤ 0  ♦ 100", scene.currency.Text);
    GameObject coinRow = scene.scroller.Items[0];

    scene.tabBar.SelectButton("Gems");
    Assert.Equal(6, scene.scroller.Items.Count);
    // Switching tabs removes the old rows from the host's objects.
    Assert.DoesNotContain(coinRow, Host.objects);

    scene.Close();
    Assert.False(scene.shop.gameObject.activeSelf);
    Assert.Empty(scene.scroller.Items);
    Frames();
    Assert.Contains("server got: {\"action\":21,\"intParam1\":3}", Printed);
  }
}

public class RuleTests : ShopTest {
  [Fact]
  public void SprintfFormats() {
    Assert.Equal("Buy ♦ 10", Sprintf.s("Buy %s %d", "♦", 10));
    // %1.2f gives two decimals, %% gives a literal percent sign, %3d pads to width 3, and a bare
    // %f gives six decimals.
    Assert.Equal("$0.99 25% [  7] 1.500000", Sprintf.s("$%1.2f %d%% [%3d] %f", 0.99f, 25, 7, 1.5f));
  }

  [Fact]
  public void BonusRoundsHalfUpAndADealReplacesThePacksRatio() {
    Load(0);
    // 150 / 100 × 40 = 60.
    Assert.Equal(60, Utils.PreciseRoundToSpaces(150 / 100f * 40, 2));
    Assert.Equal(138, BuyCurrencyItemScript.GetAdditionalGemsByType(3));
    Assert.Equal(688, BuyCurrencyItemScript.GetGemsByType(3));
    // Reloading with the deal running raises the same pack's bonus from 138 to 193.
    Load(0, deal: true);
    Assert.Equal(193, BuyCurrencyItemScript.GetAdditionalGemsByType(3));
  }

  [Fact]
  public void BuySpendsOnlyWhatThePlayerHas() {
    Load(0, gems: 10);
    // An amount above the balance returns false and takes nothing, while spending the exact
    // balance leaves 0.
    Assert.False(Game.Buy(11, Constants.CURRENCY_GEMS));
    Assert.Equal(10, Game.Gems);
    Assert.True(Game.Buy(10, Constants.CURRENCY_GEMS));
    Assert.Equal(0, Game.Gems);
  }
}
