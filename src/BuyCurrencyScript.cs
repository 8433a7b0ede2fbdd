/*
 * Runs the gem and coin purchase window and the Android in-app billing flow for whichever store
 * the build targets (Google, Amazon or Samsung, chosen by BuildInfo.ANDROID_VERSION). Start
 * subscribes to that store's events. Listing results fill the static gemPrices map, keyed by store
 * product id, and the gems tab reads it to show prices. A successful purchase saves the receipt in
 * MobilePrefs, credits gems locally, shows a dialog and sends the receipt to the server, whose
 * reply removes the saved receipt (for Google, only after the product is consumed). On the first
 * listing result, receipts saved in earlier sessions are resent to the server, and the flags
 * isGettingList, isWaitingForListing and delayedBuyGemsEnabled let a tap made during a pending
 * listing be replayed when it finishes.
 */
using UnityEngine;
using System.Collections.Generic;
using Prime31;

public class BuyCurrencyScript : MonoBehaviour, IEventListener {
  public tk2dTextMesh headerText;
  public GUICenteredContent buyCont;
  public GUIScroller buyScroller;
  public GUITabBarScript tabBar;
  public CurrencyTextScript currencyText;
  public GameObject itemObj;
  
  /// <summary>
  /// Copied from the window event in OnWindowInit; when true, closing the window queues an
  /// acknowledged action for the new gem deals event.
  /// </summary>
  private bool acknowledge;
  /// <summary>
  /// Tab reselected when a listing arrives, so the rebuilt items pick up the new price texts.
  /// </summary>
  private string lastTabButton = "Gems";
  /// <summary>
  /// Maps a store product id (or facebook_name, as written by LocalCurrencyFlash) to display price
  /// text. It is static so GetGemPrice and LocalCurrencyFlash work without an instance, and Start
  /// replaces it with an empty map.
  /// </summary>
  private static Dictionary<string, string> gemPrices = new Dictionary<string, string>();
  private Dictionary<string, bool> purchasesComplete = new Dictionary<string, bool>();
  /// <summary>
  /// True from a listing request until its result or failure is handled; while true, GemBuyCallback
  /// defers a tap instead of purchasing.
  /// </summary>
  private bool isWaitingForListing;
  /// <summary>
  /// Holds one deferred tap; a second tap during the same pending listing overwrites the first.
  /// </summary>
  private int delayedGemsType;
  private bool delayedBuyGemsEnabled;
  
  /// <summary>
  /// Set by Google's billing-supported or Amazon's SDK-available event; the Samsung paths never
  /// read it.
  /// </summary>
  private bool isIapSupported;
  /// <summary>
  /// True until the first listing result or OnWindowInit; while true, a listing result resends
  /// saved receipts instead of refreshing the window.
  /// </summary>
  private bool isInitial = true;
  /// <summary>
  /// Stops a second store query from starting while one is outstanding; each listing result or
  /// failure handler clears it.
  /// </summary>
  private bool isGettingList;
  
  // google
  private bool isConsuming;
  /// <summary>
  /// Receipts the server has accepted, consumed one at a time under the isConsuming guard.
  /// </summary>
  private List<MobilePrefs.IAPInfoGoogle> outstandingGoogleConsumes = new List<MobilePrefs.IAPInfoGoogle>();
  
  // amazon
  private bool gameInitialized;
  /// <summary>
  /// Null until the store answers the user id request; Amazon purchases are refused while null, and
  /// the value is saved with each receipt.
  /// </summary>
  private string amazonUserId;
  
  /// <summary>
  /// Called for GameInitEvent (registered in Start). Each branch clears isWaitingForListing
  /// straight after requesting, so this background fetch's result takes the isInitial branch rather
  /// than reselecting tabs or replaying a tap. If billing support is not known yet,
  /// googleBillingSupported or amazonOnSdkAvailableEvent makes the request later using
  /// gameInitialized, so the listing starts whichever event comes second.
  /// </summary>
  void IEventListener.HandleEvent(IEvent e) {
    if (BuildInfo.ANDROID_VERSION == Versions.ANDROID_VERSION_GOOGLE) {
      if (isIapSupported) {
        getListingGoogle();
        isWaitingForListing = false;
      }
    } else if (BuildInfo.ANDROID_VERSION == Versions.ANDROID_VERSION_AMAZON) {
      if (isIapSupported) {
        Utils.DebugLog("Game init event: getting amazon listing");
        AmazonIAP.initiateGetUserIdRequest();
        getListingAmazon();
        isWaitingForListing = false;
      }
    } else if (BuildInfo.ANDROID_VERSION == Versions.ANDROID_VERSION_SAMSUNG) {
      getListingSamsung();
      isWaitingForListing = false;
    }
    gameInitialized = true;
  }
  
  /// <summary>
  /// Only the Amazon branch requests a listing here; Google waits for billing support and game
  /// init, and Samsung waits for game init.
  /// </summary>
  void Start() {
    Utils.DebugLog("Initializing Prime31 IAP listeners");
    gemPrices = new Dictionary<string, string>();
    if (BuildInfo.ANDROID_VERSION == Versions.ANDROID_VERSION_GOOGLE) {
      GoogleIABManager.billingSupportedEvent       += googleBillingSupported;
      GoogleIABManager.queryInventorySucceededEvent += googleInventorySucceeded;
      GoogleIABManager.queryInventoryFailedEvent    += googleInventoryFailed;
      GoogleIABManager.purchaseSucceededEvent      += googlePurchaseSucceeded;
      GoogleIABManager.purchaseFailedEvent         += googlePurchaseFailed;
      GoogleIABManager.consumePurchaseSucceededEvent += googleConsumePurchaseSucceeded;
      GoogleIABManager.consumePurchaseFailedEvent   += googleConsumePurchaseFailed;
      
      // Enable this only in development mode
      if (BuildInfo.IS_DEBUG) {
        GoogleIAB.enableLogging(true);
      }
      GoogleIAB.setAutoVerifySignatures(true);
      
      GoogleIAB.init(Config.GOOGLE_PLAY_PUBLIC_KEY);
    } else if (BuildInfo.ANDROID_VERSION == Versions.ANDROID_VERSION_AMAZON) {
      AmazonIAPManager.itemDataRequestFailedEvent      += amazonItemDataRequestFailedEvent;
      AmazonIAPManager.itemDataRequestFinishedEvent    += amazonItemDataRequestFinishedEvent;
      AmazonIAPManager.purchaseFailedEvent             += amazonPurchaseFailedEvent;
      AmazonIAPManager.purchaseSuccessfulEvent         += amazonPurchaseSuccessfulEvent;
      AmazonIAPManager.onSdkAvailableEvent             += amazonOnSdkAvailableEvent;
      AmazonIAPManager.onGetUserIdResponseEvent        += amazonOnGetUserIdResponseEvent;
      getListingAmazon();
    } else if (BuildInfo.ANDROID_VERSION == Versions.ANDROID_VERSION_SAMSUNG) {
      IAPSamsungManager.retrieveItemInfoSuccessEvent      += samsungRetrieveItemInfoSuccessEvent;
      IAPSamsungManager.retrieveItemInfoFailureEvent      += samsungRetrieveItemInfoFailureEvent;
      IAPSamsungManager.purchasedItemSuccessEvent         += samsungPurchasedItemSuccessEvent;
      IAPSamsungManager.purchasedItemFailureEvent         += samsungPurchasedItemFailureEvent;
      IAPSamsung.initIAP(Config.SAMSUNG_GROUP_ID, 1, true);
    }
    
    // HandleEvent depends on this registration; it is where Google and Samsung first request a
    // listing.
    EventManager.instance.AddListener(this, "GameInitEvent");
  }
  
  /// <summary>
  /// The product id is the app package name, a dot, then the item's google_name. It has to match
  /// the ids the store returns, because gemPrices keys and the purchase success match both use it.
  /// </summary>
  public static string getGoogleName(CCurrencyBuyGems info) {
    return AndroidUtils.GetPackageName() + "." + info.google_name;
  }
  
  /// <summary>
  /// Same form as getGoogleName but with amazon_name; it must equal the sku returned by listings
  /// and receipts.
  /// </summary>
  public static string getAmazonName(CCurrencyBuyGems info) {
    return AndroidUtils.GetPackageName() + "." + info.amazon_name;
  }
  
  /// <summary>
  /// Builds the same key form the current store uses and returns null for an unknown item or a
  /// price not yet loaded. When the build matches none of the three stores the key is
  /// facebook_name, which matches what LocalCurrencyFlash writes.
  /// </summary>
  public static string GetGemPrice(int itemId) {
    if (!Gifts.getCURRENCY_BUY_GEMS().ContainsKey(itemId)) return null;
    
    CCurrencyBuyGems info = Gifts.getCURRENCY_BUY_GEMS()[itemId];
    
    string priceId = info.facebook_name;
    if (BuildInfo.ANDROID_VERSION == Versions.ANDROID_VERSION_GOOGLE) {
      priceId = getGoogleName(info);
    } else if (BuildInfo.ANDROID_VERSION == Versions.ANDROID_VERSION_AMAZON) {
      priceId = getAmazonName(info);
    } else if (BuildInfo.ANDROID_VERSION == Versions.ANDROID_VERSION_SAMSUNG) {
      priceId = info.samsung_name;
    }
    
    if (gemPrices.ContainsKey(priceId)) {
      return gemPrices[priceId];
    }
    return null;
    
  }
  
  /// <summary>
  /// evt.message names the tab to open. Clearing isInitial here sends later listing results down
  /// the window-refresh path. A listing is fetched only when no prices are cached, so reopening the
  /// window reuses earlier prices.
  /// </summary>
  public void OnWindowInit(WindowEvent evt) {
    tabBar.SetTexts(new string[] { T._("Coins"), T._("Gems") });
    lastTabButton = evt.message;
    acknowledge = evt.acknowledge;
    tabBar.SelectButton(lastTabButton);
    if (currencyText != null) {
      currencyText.UpdateText();
    }
    isWaitingForListing = false;
    delayedBuyGemsEnabled = false;
    isInitial = false;
    
    if (BuildInfo.ANDROID_VERSION == Versions.ANDROID_VERSION_GOOGLE) {
      if (gemPrices.Count == 0) {
        getListingGoogle();
      }
    } else if (BuildInfo.ANDROID_VERSION == Versions.ANDROID_VERSION_AMAZON) {
      if (gemPrices.Count == 0) {
        getListingAmazon();
      }
    } else if (BuildInfo.ANDROID_VERSION == Versions.ANDROID_VERSION_SAMSUNG) {
      if (gemPrices.Count == 0) {
        getListingSamsung();
      }
    }
  }
  
  void OnWindowOpen() {
  }
  
  /// <summary>
  /// Empties both item containers, then, if the window was opened with acknowledge set, queues the
  /// acknowledgement for the new gem deals event.
  /// </summary>
  void OnWindowClose() {
    if (buyCont != null) {
      buyCont.ResetItems();
    }
    if (buyScroller != null) {
      buyScroller.ResetItems();
    }
    if (acknowledge) {
      ActionData actionData = new ActionData();
      actionData.action 		= Constants.ACTION_EVENT_ACKNOWLEDGED;
      actionData.intParam1  = Constants.EVENT_NEW_DEALS_GEMS;
      ConnectionManager.Instance.QueueAction(actionData);
    }
  }
  
  /// <summary>
  /// Rebuilds the item list for the "Coins" tab or, for any other param, the gems tab. Items go to
  /// buyCont one by one and to buyScroller in one batch after the loop.
  /// </summary>
  public void TabBarCallback(string param) {
    if (buyCont != null) {
      buyCont.ResetItems();
    }
    if (buyScroller != null) {
      buyScroller.ResetItems();
    }
    
    List<GameObject> itemObjs = new List<GameObject>();
    
    if (param.Equals("Coins")) {
      AnalyticsManager.Instance.EventBuyCurrencyViewed("coins");
      foreach (CCurrencyBuyCoins info in Gifts.getCURRENCY_BUY_COINSList()) {
        GameObject item = Instantiate(itemObj) as GameObject;
        BuyCurrencyItemScript itemScript = item.GetComponent<BuyCurrencyItemScript>();
        itemScript.Init(false, info.id, null);
        itemScript.callbackObject = this.gameObject;
        if (buyCont != null) {
          buyCont.AddItem(item);
        }
        if (buyScroller != null) {
          itemObjs.Add(item);
        }
      }
      if (headerText != null) {
        headerText.Text = Sprintf.s(T._("Buy %s"), Constants.SIGN_COINS);
      }
    } else {
      AnalyticsManager.Instance.EventBuyCurrencyViewed("gems");
      foreach (CCurrencyBuyGems info in Gifts.getCURRENCY_BUY_GEMSList()) {
        // Null until a listing has loaded; the listing handlers reselect lastTabButton so the
        // rebuilt items show prices.
        string priceText = GetGemPrice(info.id);
        GameObject item = Instantiate(itemObj) as GameObject;
        BuyCurrencyItemScript itemScript = item.GetComponent<BuyCurrencyItemScript>();
        itemScript.Init(true, info.id, priceText);
        itemScript.callbackObject = this.gameObject;
        if (buyCont != null) {
          buyCont.AddItem(item);
        }
        if (buyScroller != null) {
          itemObjs.Add(item);
        }
      }
      if (headerText != null) {
        headerText.Text = Sprintf.s(T._("Buy %s"), Constants.SIGN_GEMS);
      }
    }
    if (buyScroller != null) {
      buyScroller.AddItems(itemObjs);
    }
  }
  
  /// <summary>
  /// Raises both the spendable balance and the running total of gems bought.
  /// </summary>
  private static void addGemsBought(int amount) {
    GameManager.Instance.Gems += amount;
    GameManager.Instance.GemsBought += amount;
  }
  
  /// <summary>
  /// param is parsed as a gem type and looked up with the dictionary indexer, which throws
  /// KeyNotFoundException for an unknown type. For each store the checks run in this order: pending
  /// listing, so defer the tap; no known price, so fail and refetch; otherwise open the loading
  /// window and purchase. The loading window stays open until a purchase or listing handler closes
  /// it.
  /// </summary>
  public void GemBuyCallback(string param) {
    int type = Utils.parseInt(param);
    CCurrencyBuyGems info = Gifts.getCURRENCY_BUY_GEMS()[type];
    if (BuildInfo.ANDROID_VERSION == Versions.ANDROID_VERSION_GOOGLE) {
      if (isIapSupported) {
        if (isWaitingForListing) {
          Utils.DebugLog("Waiting for listing");
          delayedBuyGemsEnabled = true;
          delayedGemsType = type;
          EventManager.instance.TriggerEvent(new WindowEvent("Open", "LoadingWindow"));
        } else if (!gemPrices.ContainsKey(getGoogleName(info))) {
          purchaseFailedDialog();
          // getListingGoogle sets isWaitingForListing, so a tap made before this refetch finishes
          // is deferred and replayed.
          getListingGoogle(); // refetech listing just in case
        } else {
          Utils.DebugLog("Making purchase"+getGoogleName(info));
          EventManager.instance.TriggerEvent(new WindowEvent("Open", "LoadingWindow"));
          GoogleIAB.purchaseProduct(getGoogleName(info));
        }
      } else {
        Utils.OKDialog(T._("Purchase Failed!"),
                       T._("To purchase Gems please enable In-App Billing."),
                       T._("OK"), null);
      }
    } else if (BuildInfo.ANDROID_VERSION == Versions.ANDROID_VERSION_AMAZON) {
      if (isIapSupported) {
        if (isWaitingForListing) {
          Utils.DebugLog("Waiting for listing");
          delayedBuyGemsEnabled = true;
          delayedGemsType = type;
          EventManager.instance.TriggerEvent(new WindowEvent("Open", "LoadingWindow"));
        } else if (amazonUserId == null) {
          purchaseFailedDialog();
          AmazonIAP.initiateGetUserIdRequest();
        } else if (!gemPrices.ContainsKey(getAmazonName(info))) {
          purchaseFailedDialog();
          getListingAmazon(); // refetech listing just in case
        } else {
          Utils.DebugLog("Making purchase"+getAmazonName(info));
          EventManager.instance.TriggerEvent(new WindowEvent("Open", "LoadingWindow"));
          AmazonIAP.initiatePurchaseRequest(getAmazonName(info));
        }
      } else {
        Utils.OKDialog(T._("Purchase Failed!"),
                       T._("To purchase Gems please enable In-App Billing."),
                       T._("OK"), null);
      }
    } else if (BuildInfo.ANDROID_VERSION == Versions.ANDROID_VERSION_SAMSUNG) {
      // The Samsung branch does not check isIapSupported.
      if (isWaitingForListing) {
        Utils.DebugLog("Waiting for listing");
        delayedBuyGemsEnabled = true;
        delayedGemsType = type;
        EventManager.instance.TriggerEvent(new WindowEvent("Open", "LoadingWindow"));
      } else if (!gemPrices.ContainsKey(info.samsung_name)) {
        purchaseFailedDialog();
        getListingSamsung(); // refetech listing just in case
      } else {
        Utils.DebugLog("Making purchase"+info.samsung_name);
        EventManager.instance.TriggerEvent(new WindowEvent("Open", "LoadingWindow"));
        IAPSamsung.purchaseProduct(info.samsung_name);
      }
    }
    
  }
  
  /// <summary>
  /// Credits gems for an item id passed as a string and reports the platform as "flash"; ids
  /// missing from the gem table are ignored.
  /// </summary>
  public static void GemBoughtFlash(string itemName) {
    int type = Utils.parseInt(itemName);
    if (Gifts.getCURRENCY_BUY_GEMS().ContainsKey(type)) {
      CCurrencyBuyGems info = Gifts.getCURRENCY_BUY_GEMS()[type];
      int amount = BuyCurrencyItemScript.GetGemsByType(info.id);
      addGemsBought(amount);
      gemsPurchasedDialog(info.id, amount, "flash");
    }
  }
  
  /// <summary>
  /// param unpacks to a currency code and a quote; with fewer than two strings nothing changes.
  /// USD, EUR and GBP use each item's fixed price for that currency. Any other code multiplies the
  /// USD price by the quote: fb_price_usd 4.99 with quote 2 and code "XYZ" gives "9.98 XYZ".
  /// </summary>
  public static void LocalCurrencyFlash(string param) {
    List<string> strings = SocialManager.UnpackData(param);
    if (strings.Count >= 2) {
      string toId = strings[0];
      float quote = Utils.parseFloat(strings[1]);
      foreach (CCurrencyBuyGems info in Gifts.getCURRENCY_BUY_GEMSList()) {
        if (toId.ToUpper().Equals("USD")) {
          gemPrices[info.facebook_name] = Sprintf.s("$%1.2f", info.fb_price_usd);
        } else if (toId.ToUpper().Equals("EUR")) {
          gemPrices[info.facebook_name] = Sprintf.s("%s%1.2f", Constants.SIGN_EUR, info.fb_price_eur);
        } else if (toId.ToUpper().Equals("GBP")) {
          gemPrices[info.facebook_name] = Sprintf.s("%s%1.2f", Constants.SIGN_GBP, info.fb_price_gbp);
        } else {
          gemPrices[info.facebook_name] = Sprintf.s("%1.2f %s", info.fb_price_usd * quote, toId);
        }
      }
    }
  }
  
  /// <summary>
  /// Shows the success dialog and logs both the finished purchase and the gems earned, with the
  /// player's level.
  /// </summary>
  private static void gemsPurchasedDialog(int id, int amount, string platform) {
    Utils.OKDialog(T._("Purchase Completed!"),
                   Sprintf.s(T._("You've successfully purchased %s %d! Congratulations!"),
                             Constants.SIGN_GEMS, amount),
                   T._("OK"), null);
    AnalyticsManager.Instance.EventBuyCurrencyFinished("gems", id, GameManager.Instance.Level);
    AnalyticsManager.Instance.EventGemsEarn(amount, platform, GameManager.Instance.Level);
  }
  
  private static void purchaseFailedDialog() {
    Utils.OKDialog(T._("Purchase Failed!"),
                   T._("The purchase has failed! Please try again."),
                   T._("OK"), null);
  }
  
  #region google
  
  /// <summary>
  /// isWaitingForListing is set even when a query is already running, so the caller is attached to
  /// that pending result instead of starting a second query.
  /// </summary>
  private void getListingGoogle() {
    if (!isGettingList) {
      List<string> names = new List<string>();
      foreach (CCurrencyBuyGems info in Gifts.getCURRENCY_BUY_GEMSList()) {
        names.Add(getGoogleName(info));
      }
      GoogleIAB.queryInventory(names.ToArray());
      isGettingList = true;
    }
    isWaitingForListing = true;
  }
  
  /// <summary>
  /// The listing starts here only when game init has already happened; otherwise HandleEvent starts
  /// it later. isInitial keeps this from running after the window has opened.
  /// </summary>
  private void googleBillingSupported() {
    Utils.DebugLog("googleBillingSupported");
    isIapSupported = true;
    if (isInitial && gameInitialized) {
      getListingGoogle();
      isWaitingForListing = false;
    }
  }
  
  /// <summary>
  /// On the first result, or when a listing is awaited, the saved Google receipts are replaced with
  /// the purchases the store reports as Purchased. Prices are then merged into gemPrices. A first
  /// result resends the saved receipts to the server; an awaited one refreshes the visible tab and
  /// replays any deferred tap.
  /// </summary>
  private void googleInventorySucceeded(List<GooglePurchase> purchases, List<GoogleSkuInfo> products) {
    isGettingList = false;
    Utils.DebugLog("googleInventorySucceeded with " + purchases.Count + " purchases and " + products.Count + "products");
    
    if (isInitial || isWaitingForListing) {
      List<MobilePrefs.IAPInfoGoogle> existing = new List<MobilePrefs.IAPInfoGoogle>();
      foreach (GooglePurchase transaction in purchases) {
        if (transaction.purchaseState == GooglePurchase.GooglePurchaseState.Purchased) {
          MobilePrefs.IAPInfoGoogle info = new MobilePrefs.IAPInfoGoogle();
          info.id = transaction.orderId;
          info.productId = transaction.productId;
          info.data = transaction.originalJson;
          info.signature = transaction.signature;
          
          existing.Add(info);
          Utils.DebugLog("adding purchase " + transaction.orderId + " - " + transaction.productId + " @ " + transaction.purchaseTime);
        }
      }
      MobilePrefs.Instance.IAPDataGoogle = existing;
    }
    
    foreach (GoogleSkuInfo info in products) {
      Utils.DebugLog(info.productId + " = " + info.price);
      gemPrices[info.productId] = info.price;
    }
    
    if (isInitial) {
      checkOutstandingGoogleIaps();
    } else if (isWaitingForListing) {
      if ((buyCont != null && buyCont.Items.Count > 0)
          || (buyScroller != null && buyScroller.Items.Count > 0)) {
        tabBar.SelectButton(lastTabButton);
      }
      isWaitingForListing = false;
      if (delayedBuyGemsEnabled) {
        delayedBuyGemsEnabled = false;
        EventManager.instance.TriggerEvent(new WindowEvent("Close", "LoadingWindow"));
        if (gemPrices.ContainsKey(getGoogleName(Gifts.getCURRENCY_BUY_GEMS()[delayedGemsType]))) {
          // isWaitingForListing is already false, so the replayed tap goes straight to the price
          // check and purchase.
          GemBuyCallback(delayedGemsType + "");
        } else {
          purchaseFailedDialog();
        }
      }
    }
    isInitial = false;
  }
  
  /// <summary>
  /// Saved receipts are resent even when the first listing fails. If someone is waiting, the
  /// failure reaches them only after a 5 second timer.
  /// </summary>
  private void googleInventoryFailed(string err) {
    if (isInitial) {
      checkOutstandingGoogleIaps();
    }
    isGettingList = false;
    isInitial = false;
    
    Utils.DebugLog("googleInventoryFailed: "+err);
    if (isWaitingForListing) {
      ThreadsafeTimer.Instance.Later(5.0f, googleInventoryFailedCallback, 0);
    }
  }
  
  /// <summary>
  /// Closes the loading window and shows a failure only when a tap was deferred; the refetch sets
  /// isWaitingForListing again, so the next tap is deferred too.
  /// </summary>
  private void googleInventoryFailedCallback(object oparam) {
    isWaitingForListing = false;
		if (delayedBuyGemsEnabled) {
			delayedBuyGemsEnabled = false;
			EventManager.instance.TriggerEvent(new WindowEvent("Close", "LoadingWindow"));
			purchaseFailedDialog();
			getListingGoogle(); // refetech listing just in case
		}
  }
  
  /// <summary>
  /// The receipt is saved before the server is contacted, so checkOutstandingGoogleIaps can resend
  /// it in a later session if it is never consumed. Gems are credited locally by a case-insensitive
  /// product id match, and the server reply does not credit again.
  /// </summary>
  private void googlePurchaseSucceeded(GooglePurchase transaction) {
    Utils.DebugLog("googlePurchaseSucceeded: "+transaction);
    EventManager.instance.TriggerEvent(new WindowEvent("Close", "LoadingWindow"));
    List<MobilePrefs.IAPInfoGoogle> existing = MobilePrefs.Instance.IAPDataGoogle;
    MobilePrefs.IAPInfoGoogle info = new MobilePrefs.IAPInfoGoogle();
    info.id = transaction.orderId;
    info.productId = transaction.productId;
    info.data = transaction.originalJson;
    info.signature = transaction.signature;
    existing.Add(info);
    MobilePrefs.Instance.IAPDataGoogle = existing;
    
    foreach (CCurrencyBuyGems gemInfo in Gifts.getCURRENCY_BUY_GEMSList()) {
      if (getGoogleName(gemInfo).ToLower().Equals(transaction.productId.ToLower())) {
        int amount = BuyCurrencyItemScript.GetGemsByType(gemInfo.id);
        addGemsBought(amount);
        gemsPurchasedDialog(gemInfo.id, amount, "google");
      }
    }
    ActionData actionData = new ActionData();
    actionData.action 		 = Constants.ACTION_BUY_GEMS_GOOGLE_PLAY;
    actionData.stringParam1 = info.id;
    actionData.stringParam2 = info.data;
    actionData.stringParam3 = info.signature;
    actionData.intParam1 = (Config.GOOGLE_PLAY_IS_AJA ? 1 : 0);
    ConnectionManager.Instance.SendAction(actionData, googleIapCallback);
  }
  
  /// <summary>
  /// The reply's intParam1 is the result and stringParam1 the order id used to find the receipt to
  /// consume.
  /// </summary>
  private void googleIapCallback(ActionResponse response) {
    // just to check that the server received it
    updateIapGoogle(response.intParam1, response.intParam2, response.stringParam1);
  }
  
  private void googlePurchaseFailed(string err) {
    Utils.DebugLog("purchaseFailed: "+err);
    EventManager.instance.TriggerEvent(new WindowEvent("Close", "LoadingWindow"));
    purchaseFailedDialog();
  }
  
  /// <summary>
  /// Queues every saved receipt for the server with outstandingGoogleIapCallback as its handler.
  /// </summary>
  private void checkOutstandingGoogleIaps() {
    foreach (MobilePrefs.IAPInfoGoogle info in MobilePrefs.Instance.IAPDataGoogle) {
      ActionData actionData = new ActionData();
      actionData.action 		 = Constants.ACTION_BUY_GEMS_GOOGLE_PLAY;
      actionData.stringParam1 = info.id;
      actionData.stringParam2 = info.data;
      actionData.stringParam3 = info.signature;
      actionData.intParam1 = (Config.GOOGLE_PLAY_IS_AJA ? 1 : 0);
      ConnectionManager.Instance.QueueAction(actionData, outstandingGoogleIapCallback);
    }
  }
  
  /// <summary>
  /// Credits the gem count the server reports, only when the result is OK and the count is
  /// positive, then handles the receipt like a fresh purchase reply.
  /// </summary>
  private void outstandingGoogleIapCallback(ActionResponse response) {
    if (response.intParam1 == Constants.RESULT_OK && response.intParam2 > 0) {
      addGemsBought(response.intParam2);
    }
    updateIapGoogle(response.intParam1, response.intParam2, response.stringParam1);
  }
  
  /// <summary>
  /// OK and duplicate both mean the server holds the receipt, so every saved receipt whose order id
  /// matches (ignoring case) is queued for consumption. Any other result leaves the receipt saved
  /// for the next resend. The receipt leaves MobilePrefs only when the consume succeeds.
  /// </summary>
  private void updateIapGoogle(int result, int gems, string transactionIdentifier) {
    if (result == Constants.RESULT_OK
        || result == Constants.RESULT_DUPLICATE_ACTION) {
      List<MobilePrefs.IAPInfoGoogle> existing = MobilePrefs.Instance.IAPDataGoogle;
      foreach (MobilePrefs.IAPInfoGoogle info in existing) {
        if (info.id.ToLower().Equals(transactionIdentifier.ToLower())) {
          outstandingGoogleConsumes.Add(info);
        }
      }
    }
    checkGoogleConsumes();
  }
  
  /// <summary>
  /// Keeps at most one consume in flight. Each consume result clears isConsuming and calls this
  /// again, so the queue drains in order.
  /// </summary>
  private void checkGoogleConsumes() {
    if (!isConsuming && outstandingGoogleConsumes.Count > 0) {
      MobilePrefs.IAPInfoGoogle info = outstandingGoogleConsumes[0];
      outstandingGoogleConsumes.RemoveAt(0);
      GoogleIAB.consumeProduct(info.productId);
      isConsuming = true;
    }
  }
  
  /// <summary>
  /// Removes every receipt with a matching order id, ignoring case. Stepping i back after RemoveAt
  /// rechecks the element that shifted into slot i, so adjacent duplicates are not skipped.
  /// </summary>
  private void removeIapGoogle(string transactionIdentifier) {
    List<MobilePrefs.IAPInfoGoogle> existing = MobilePrefs.Instance.IAPDataGoogle;
    for (int i = 0; i < existing.Count; ++i) {
      MobilePrefs.IAPInfoGoogle info = existing[i];
      if (info.id.ToLower().Equals(transactionIdentifier.ToLower())) {
        existing.RemoveAt(i);
        i--;
      }
    }
    MobilePrefs.Instance.IAPDataGoogle = existing;
  }
  
  private void googleConsumePurchaseSucceeded(GooglePurchase transaction) {
    Utils.DebugLog("googleConsumePurchaseSucceeded: "+transaction);
    removeIapGoogle(transaction.orderId);
    isConsuming = false;
    checkGoogleConsumes();
  }

  /// <summary>
  /// The failed receipt is not queued again, but it stays in MobilePrefs, so the next session's
  /// resend can retry it.
  /// </summary>
  private void googleConsumePurchaseFailed(string err) {
    Utils.DebugLog("googleConsumePurchaseFailed: "+err);
    isConsuming = false;
    checkGoogleConsumes();
  }
    
  #endregion
  
  #region amazon
  
  /// <summary>
  /// Same guard and waiting rules as getListingGoogle, with Amazon skus built by getAmazonName.
  /// </summary>
  private void getListingAmazon() {
    if (!isGettingList) {
      List<string> names = new List<string>();
      foreach (CCurrencyBuyGems info in Gifts.getCURRENCY_BUY_GEMSList()) {
        names.Add(getAmazonName(info));
      }
      AmazonIAP.initiateItemDataRequest(names.ToArray());
      isGettingList = true;
    }
    isWaitingForListing = true;
  }
  
  /// <summary>
  /// Unlike the Google failure path there is no timer: waiting is cleared at once, and a deferred
  /// tap fails and triggers a refetch right away.
  /// </summary>
  private void amazonItemDataRequestFailedEvent() {
    Utils.DebugLog("itemDataRequestFailedEvent");
    if (isInitial) {
      checkOutstandingAmazonIaps();
    }
    isGettingList = false;
    isInitial = false;
    isWaitingForListing = false;
    if (delayedBuyGemsEnabled) {
      delayedBuyGemsEnabled = false;
      EventManager.instance.TriggerEvent(new WindowEvent("Close", "LoadingWindow"));
      purchaseFailedDialog();
      getListingAmazon(); // refetech listing just in case
    }
  }
  
  /// <summary>
  /// Prices are merged by sku. The saved Amazon receipts are not resynced from the store; a first
  /// result only resends them to the server.
  /// </summary>
  private void amazonItemDataRequestFinishedEvent(List<string> unavailableSkus, List<AmazonItem> availableItems) {
    Utils.DebugLog("itemDataRequestFinishedEvent. unavailable skus: "+unavailableSkus.Count+", avaiable items: "+availableItems.Count);
    isGettingList = false;
    
    foreach (AmazonItem info in availableItems) {
      Utils.DebugLog(info.sku + " = " + info.price);
      gemPrices[info.sku] = info.price;
    }
    
    if (isInitial) {
      checkOutstandingAmazonIaps();
    } else if (isWaitingForListing) {
      if ((buyCont != null && buyCont.Items.Count > 0)
          || (buyScroller != null && buyScroller.Items.Count > 0)) {
        tabBar.SelectButton(lastTabButton);
      }
      isWaitingForListing = false;
      if (delayedBuyGemsEnabled) {
        delayedBuyGemsEnabled = false;
        EventManager.instance.TriggerEvent(new WindowEvent("Close", "LoadingWindow"));
        if (gemPrices.ContainsKey(getAmazonName(Gifts.getCURRENCY_BUY_GEMS()[delayedGemsType]))) {
          GemBuyCallback(delayedGemsType + "");
        } else {
          purchaseFailedDialog();
        }
      }
    }
    isInitial = false;
  }

  /// <summary>
  /// Clears isInitial itself, then queues each saved receipt's sku, token and user for the server.
  /// </summary>
  private void checkOutstandingAmazonIaps() {
    isInitial = false;
    foreach (MobilePrefs.IAPInfoAmazon info in MobilePrefs.Instance.IAPDataAmazon) {
      ActionData actionData = new ActionData();
      actionData.action		= Constants.ACTION_BUY_GEMS_AMAZON;
      actionData.stringParam1  = info.sku;
      actionData.stringParam2  = info.token;
      actionData.stringParam3  = info.user;
      actionData.intParam1     = (Config.AMAZON_IS_AJA ? 1 : 0);
      ConnectionManager.Instance.QueueAction(actionData, outstandingAmazonIapCallback);
    }
  }
  
  private void outstandingAmazonIapCallback(ActionResponse response) {
    if (response.intParam1 == Constants.RESULT_OK && response.intParam2 > 0) {
      addGemsBought(response.intParam2);
    }
    updateIapAmazon(response.intParam1, response.intParam2, response.stringParam1);
  }
  
  /// <summary>
  /// On OK or duplicate, removes saved receipts whose token matches, ignoring case; Amazon has no
  /// consume step, so the server reply alone ends a receipt's life.
  /// </summary>
  private void updateIapAmazon(int result, int gems, string transactionIdentifier) {
    if (result == Constants.RESULT_OK || result == Constants.RESULT_DUPLICATE_ACTION) {
      List<MobilePrefs.IAPInfoAmazon> existing = MobilePrefs.Instance.IAPDataAmazon;
      for (int i = 0; i < existing.Count; ++i) {
        MobilePrefs.IAPInfoAmazon info = existing[i];
        if (info.token.ToLower().Equals(transactionIdentifier.ToLower())) {
          existing.RemoveAt(i);
          i--;
        }
      }
      MobilePrefs.Instance.IAPDataAmazon = existing;
    }
  }

  private void amazonPurchaseFailedEvent(string reason) {
    Utils.DebugLog("purchaseFailedEvent: "+reason);
    EventManager.instance.TriggerEvent(new WindowEvent("Close", "LoadingWindow"));
    purchaseFailedDialog();
  }
  
  /// <summary>
  /// The receipt is saved with the user id known at purchase time, then gems are credited by a
  /// case-insensitive sku match and the receipt goes to the server.
  /// </summary>
  private void amazonPurchaseSuccessfulEvent(AmazonReceipt receipt) {
    Utils.DebugLog("purchaseSuccessfulEvent: "+receipt);
    EventManager.instance.TriggerEvent(new WindowEvent("Close", "LoadingWindow"));
    
    List<MobilePrefs.IAPInfoAmazon> existing = MobilePrefs.Instance.IAPDataAmazon;
    MobilePrefs.IAPInfoAmazon info = new MobilePrefs.IAPInfoAmazon();
    info.sku = receipt.sku;
    info.token = receipt.token;
    info.user = amazonUserId;
    existing.Add(info);
    MobilePrefs.Instance.IAPDataAmazon = existing;
    
    foreach (CCurrencyBuyGems gemInfo in Gifts.getCURRENCY_BUY_GEMSList()) {
      if (getAmazonName(gemInfo).ToLower().Equals(receipt.sku.ToLower())) {
        int amount = BuyCurrencyItemScript.GetGemsByType(gemInfo.id);
        addGemsBought(amount);
        gemsPurchasedDialog(gemInfo.id, amount, "amazon");
      }
    }
    ActionData actionData = new ActionData();
    actionData.action 		 = Constants.ACTION_BUY_GEMS_AMAZON;
    actionData.stringParam1 = info.sku;
    actionData.stringParam2 = info.token;
    actionData.stringParam3 = info.user;
    actionData.intParam1 = (Config.AMAZON_IS_AJA ? 1 : 0);
    ConnectionManager.Instance.SendAction(actionData, amazonIapCallback);
  }
  
  private void amazonIapCallback(ActionResponse response) {
    // just to check that the server received it
    updateIapAmazon(response.intParam1, response.intParam2, response.stringParam1);
  }
  
  /// <summary>
  /// Mirrors googleBillingSupported: the user id and the listing are requested here only if game
  /// init came first.
  /// </summary>
  private void amazonOnSdkAvailableEvent(bool isTestMode) {
    Utils.DebugLog("onSdkAvailableEvent. isTestMode: "+isTestMode);
    isIapSupported = true;
    if (isInitial && gameInitialized) {
      Utils.DebugLog("Initializing amazon listing");
      AmazonIAP.initiateGetUserIdRequest();
      getListingAmazon();
      isWaitingForListing = false;
    }
  }
  
  private void amazonOnGetUserIdResponseEvent(string userId) {
    Utils.DebugLog("onGetUserIdResponseEvent: "+userId);
    amazonUserId = userId;
  }
  
  #endregion
  
  #region samsung
  
  /// <summary>
  /// Samsung returns its whole item list rather than being sent names, so prices are keyed by the
  /// ProductID it reports.
  /// </summary>
  private void getListingSamsung() {
    if (!isGettingList) {
      IAPSamsung.requestProductData(100);
      isGettingList = true;
    }
    isWaitingForListing = true;
  }
  
  /// <summary>
  /// Same immediate failure handling as the Amazon path.
  /// </summary>
  private void samsungRetrieveItemInfoFailureEvent(string message) {
    Utils.DebugLog("samsungRetrieveItemInfoFailureEvent");
    if (isInitial) {
      checkOutstandingSamsungIaps();
    }
    isGettingList = false;
    isInitial = false;
    isWaitingForListing = false;
    if (delayedBuyGemsEnabled) {
      delayedBuyGemsEnabled = false;
      EventManager.instance.TriggerEvent(new WindowEvent("Close", "LoadingWindow"));
      purchaseFailedDialog();
      getListingSamsung(); // refetech listing just in case
    }
  }
  
  /// <summary>
  /// Matches samsung_name directly, without the package prefix that the Google and Amazon names
  /// use.
  /// </summary>
  private void samsungRetrieveItemInfoSuccessEvent(List<IAPSamsungItem> availableItems) {
    Utils.DebugLog("samsungRetrieveItemInfoSuccessEvent. items: "+availableItems.Count);
    isGettingList = false;
    
    foreach (IAPSamsungItem info in availableItems) {
      Utils.DebugLog(info.ProductID + " = " + info.Price);
      gemPrices[info.ProductID] = info.Price;
    }
    
    if (isInitial) {
      checkOutstandingSamsungIaps();
    } else if (isWaitingForListing) {
      if ((buyCont != null && buyCont.Items.Count > 0)
          || (buyScroller != null && buyScroller.Items.Count > 0)) {
        tabBar.SelectButton(lastTabButton);
      }
      isWaitingForListing = false;
      if (delayedBuyGemsEnabled) {
        delayedBuyGemsEnabled = false;
        EventManager.instance.TriggerEvent(new WindowEvent("Close", "LoadingWindow"));
        if (gemPrices.ContainsKey(Gifts.getCURRENCY_BUY_GEMS()[delayedGemsType].samsung_name)) {
          GemBuyCallback(delayedGemsType + "");
        } else {
          purchaseFailedDialog();
        }
      }
    }
    isInitial = false;
  }
  
  /// <summary>
  /// Sends each saved ticket's five fields as strList, in the same order
  /// samsungPurchasedItemSuccessEvent uses.
  /// </summary>
  private void checkOutstandingSamsungIaps() {
    isInitial = false;
    foreach (MobilePrefs.IAPInfoSamsung info in MobilePrefs.Instance.IAPDataSamsung) {
      ActionData actionData = new ActionData();
      actionData.action		  = Constants.ACTION_BUY_GEMS_SAMSUNG;
      actionData.strList   = new List<string> { info.purchaseId, info.verifyUrl, info.param1, info.param2, info.param3 };
      ConnectionManager.Instance.QueueAction(actionData, outstandingSamsungIapCallback);
    }
  }
  
  private void outstandingSamsungIapCallback(ActionResponse response) {
    if (response.intParam1 == Constants.RESULT_OK && response.intParam2 > 0) {
      addGemsBought(response.intParam2);
    }
    updateIapSamsung(response.intParam1, response.intParam2, response.stringParam1);
  }
  
  /// <summary>
  /// On OK or duplicate, removes saved tickets whose purchaseId matches, ignoring case; other
  /// results keep them for the next resend.
  /// </summary>
  private void updateIapSamsung(int result, int gems, string transactionIdentifier) {
    if (result == Constants.RESULT_OK || result == Constants.RESULT_DUPLICATE_ACTION) {
      List<MobilePrefs.IAPInfoSamsung> existing = MobilePrefs.Instance.IAPDataSamsung;
      for (int i = 0; i < existing.Count; ++i) {
        MobilePrefs.IAPInfoSamsung info = existing[i];
        if (info.purchaseId.ToLower().Equals(transactionIdentifier.ToLower())) {
          existing.RemoveAt(i);
          i--;
        }
      }
      MobilePrefs.Instance.IAPDataSamsung = existing;
    }
  }

  private void samsungPurchasedItemFailureEvent(string reason) {
    Utils.DebugLog("samsungPurchasedItemFailureEvent: "+reason);
    EventManager.instance.TriggerEvent(new WindowEvent("Close", "LoadingWindow"));
    purchaseFailedDialog();
  }
  
  /// <summary>
  /// Saves the ticket, credits gems by a case-insensitive match of itemId against samsung_name,
  /// then sends the ticket to the server.
  /// </summary>
  private void samsungPurchasedItemSuccessEvent(IAPSamsungTicket ticket) {
    Utils.DebugLog("samsungPurchasedItemSuccessEvent: "+ticket.purchaseId);
    EventManager.instance.TriggerEvent(new WindowEvent("Close", "LoadingWindow"));
    
    List<MobilePrefs.IAPInfoSamsung> existing = MobilePrefs.Instance.IAPDataSamsung;
    MobilePrefs.IAPInfoSamsung info = new MobilePrefs.IAPInfoSamsung();
    info.purchaseId = ticket.purchaseId;
    info.verifyUrl = ticket.verifyUrl;
    info.param1 = ticket.param1;
    info.param2 = ticket.param2;
    info.param3 = ticket.param3;
    existing.Add(info);
    MobilePrefs.Instance.IAPDataSamsung = existing;
    
    foreach (CCurrencyBuyGems gemInfo in Gifts.getCURRENCY_BUY_GEMSList()) {
      if (gemInfo.samsung_name.ToLower().Equals(ticket.itemId.ToLower())) {
        int amount = BuyCurrencyItemScript.GetGemsByType(gemInfo.id);
        addGemsBought(amount);
        gemsPurchasedDialog(gemInfo.id, amount, "samsung");
      }
    }
    ActionData actionData = new ActionData();
    actionData.action 		 = Constants.ACTION_BUY_GEMS_SAMSUNG;
    actionData.strList    = new List<string> { info.purchaseId, info.verifyUrl, info.param1, info.param2, info.param3 };
    ConnectionManager.Instance.SendAction(actionData, samsungIapCallback);
  }
  
  private void samsungIapCallback(ActionResponse response) {
    // just to check that the server received it
    updateIapSamsung(response.intParam1, response.intParam2, response.stringParam1);
  }
  
  #endregion
  
}
