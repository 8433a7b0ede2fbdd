/*
 * Per-store purchase flows for Google Play, Amazon, Samsung and the web build run through the
 * ShopTest base. Each test loads a store version and runs frames so the store can set up, then
 * taps gem rows or sends messages. It checks the loading state, printed lines, credited gems, and
 * the pending purchase lists in MobilePrefs. After further frames those lists are expected to be
 * empty.
 */
using Prime31;
using Xunit;

public class GooglePlayTests : ShopTest {
  const int GOOGLE = Versions.ANDROID_VERSION_GOOGLE;

  [Fact]
  public void ListsOnceReadyAndUnpaidPurchaseFails() {
    Load(GOOGLE);
    Frames(3);
    scene.Open("Gems");
    Assert.Equal("Buy $0.99", scene.Row(1).button.Text);
    Tap(1);
    // The loading window shows for one frame, then the unpaid purchase fails and the gems stay at
    // 100.
    Assert.True(Loading);
    Frames();
    Assert.False(Loading);
    Assert.Contains("Purchase Failed!", Printed);
    Assert.Equal(100, Game.Gems);
  }

  [Fact]
  public void PackWithoutPriceFailsAndListsAgain() {
    Load(GOOGLE);
    // With gems1 missing from the catalogue, row 1 shows a plain "Buy". Restoring it before the
    // tap does not save that purchase, but the next frame lists the price again.
    Store.catalogue.Remove("com.example.shop.gems1");
    Frames(3);
    scene.Open("Gems");
    Assert.Equal("Buy", scene.Row(1).button.Text);
    Store.catalogue["com.example.shop.gems1"] = "$0.99";
    Tap(1);
    Assert.Contains("Purchase Failed!", Printed);
    Frames();
    Assert.Equal("Buy $0.99", scene.Row(1).button.Text);
  }

  [Fact]
  public void PurchaseWaitsForTheListingUnderWay() {
    Load(GOOGLE);
    // After only two frames the listing is still under way. The tap keeps loading through one more
    // frame and fails only after the second.
    Frames(2);
    scene.Open("Gems");
    Tap(2);
    Assert.True(Loading);
    Frames();
    Assert.True(Loading);
    Assert.DoesNotContain("Purchase Failed!", Printed);
    Frames();
    Assert.False(Loading);
    Assert.Contains("Purchase Failed!", Printed);
  }

  [Fact]
  public void FailedListingIsTriedAgainFiveSecondsLater() {
    Load(GOOGLE);
    // An empty catalogue makes the listing fail. The retry comes after five seconds: 0.02 + 4.9 =
    // 4.92 s still shows loading, and 0.2 s more (5.12 s) resolves the purchase.
    Store.catalogue.Clear();
    Frames(3);
    scene.Open("Gems");
    Tap(1);
    Frames();
    Frames(1, 4.9f);
    Assert.True(Loading);
    Frames(1, 0.2f);
    Assert.False(Loading);
    Assert.Contains("Purchase Failed!", Printed);
  }

  [Fact]
  public void PaidPurchaseIsCreditedSentAndConsumed() {
    Load(GOOGLE);
    Frames(3);
    BuyPaid(2);
    Assert.Equal(238, Game.Gems);
    Assert.Equal(138, Game.GemsBought);
    Assert.Contains("Purchase Completed!", Printed);
    Assert.Contains("server got: {\"action\":22", Printed);
    // The purchase stays in the pending list until two more frames have run. After that, both the
    // list and the owned purchases are empty.
    Assert.Single(MobilePrefs.Instance.IAPDataGoogle);
    Frames(2);
    Assert.Empty(MobilePrefs.Instance.IAPDataGoogle);
    Assert.Empty(GoogleIAB.owned);
  }

  [Fact]
  public void EarlierUnconfirmedPurchaseIsSentAndConsumed() {
    Load(GOOGLE);
    // A purchase already owned at load is found during the first frames, sent with its order id,
    // and consumed.
    GoogleIAB.owned.Add(new GooglePurchase { orderId = "GPA.old", productId = "com.example.shop.gems1" });
    Frames(3);
    Assert.Single(MobilePrefs.Instance.IAPDataGoogle);
    Frames(2);
    Assert.Contains("\"stringParam1\":\"GPA.old\"", Printed);
    Assert.Empty(MobilePrefs.Instance.IAPDataGoogle);
    Assert.Empty(GoogleIAB.owned);
  }
}

public class AmazonTests : ShopTest {
  [Fact]
  public void PaidPurchaseIsCreditedAndDroppedOnTheServersAnswer() {
    Load(Versions.ANDROID_VERSION_AMAZON);
    Frames(3);
    BuyPaid(2);
    // After the purchase the row still shows the store price.
    Assert.Equal("Buy $1.99", scene.Row(2).button.Text);
    Assert.Equal(238, Game.Gems);
    Assert.Equal("amazon-user-1", Assert.Single(MobilePrefs.Instance.IAPDataAmazon).user);
    Frames();
    Assert.Empty(MobilePrefs.Instance.IAPDataAmazon);
  }

  [Fact]
  public void WithoutUserIdPurchaseFailsAndAsksForIt() {
    Load(Versions.ANDROID_VERSION_AMAZON);
    // Two frames are not enough for the user id here, so the tap fails at once without loading.
    // One frame later the id is there and a tap starts loading.
    Frames(2);
    scene.Open("Gems");
    Tap(2);
    Assert.False(Loading);
    Assert.Contains("Purchase Failed!", Printed);
    Frames();
    Tap(2);
    Assert.True(Loading);
  }

  [Fact]
  public void EarlierUnconfirmedPurchaseIsSentAndDropped() {
    Load(Versions.ANDROID_VERSION_AMAZON);
    // The token is sent within two frames but stays listed until one more frame has run.
    MobilePrefs.Instance.IAPDataAmazon = new() { new MobilePrefs.IAPInfoAmazon { sku = "com.example.shop.gems1", token = "old" } };
    Frames(2);
    Assert.Contains("\"stringParam2\":\"old\"", Printed);
    Assert.Single(MobilePrefs.Instance.IAPDataAmazon);
    Frames();
    Assert.Empty(MobilePrefs.Instance.IAPDataAmazon);
  }
}

public class SamsungTests : ShopTest {
  [Fact]
  public void PaidPurchaseIsCreditedAndDroppedOnTheServersAnswer() {
    Load(Versions.ANDROID_VERSION_SAMSUNG);
    // Samsung needs two frames before buying, one fewer than Google Play and Amazon.
    Frames(2);
    BuyPaid(2);
    Assert.Equal("Buy $1.99", scene.Row(2).button.Text);
    Assert.Equal(238, Game.Gems);
    Assert.Single(MobilePrefs.Instance.IAPDataSamsung);
    Frames();
    Assert.Empty(MobilePrefs.Instance.IAPDataSamsung);
  }

  [Fact]
  public void EarlierUnconfirmedPurchaseIsSentAndDropped() {
    Load(Versions.ANDROID_VERSION_SAMSUNG);
    MobilePrefs.Instance.IAPDataSamsung = new() { new MobilePrefs.IAPInfoSamsung { purchaseId = "old" } };
    Frames(2);
    Assert.Contains("\"strList\":[\"old\"", Printed);
    Frames();
    Assert.Empty(MobilePrefs.Instance.IAPDataSamsung);
  }
}

public class WebBuildTests : ShopTest {
  [Fact]
  public void LocalCurrencyPricesTheRowsAndPaymentCredits() {
    Load(0);
    Frames();
    scene.Open("Gems");
    Assert.Equal("Buy", scene.Row(1).button.Text);
    // Each message is a code and a value joined by "|". The code is matched regardless of case,
    // and JPY shows as an amount followed by its code.
    foreach ((string message, string price) in new[] { ("USD|1", "$0.99"), ("eur|1", "€0.89"), ("GBP|1", "£0.79"), ("JPY|150", "148.50 JPY") }) {
      scene.shop.gameObject.SendMessage("LocalCurrencyFlash", message);
      // Re-selecting the tab rebuilds the rows, so the new price appears.
      scene.tabBar.SelectButton("Gems");
      Assert.Equal("Buy " + price, scene.Row(1).button.Text);
    }
    // GemBoughtFlash for pack 1 credits 138, so 100 gems become 238.
    scene.shop.gameObject.SendMessage("GemBoughtFlash", "1");
    Assert.Equal(238, Game.Gems);
    Assert.Contains("Purchase Completed!", Printed);
  }
}
