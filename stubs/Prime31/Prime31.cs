// Stand-in for the Prime31 billing plugins (Google Play, Amazon and Samsung): no store is reached.
// A store answers on a later frame, from the catalogue (product id to price) that the example or
// a test fills; with an empty catalogue a listing fails. Unpaid: every purchase fails unless a
// test's own call sets Store.paid.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Prime31 {
  public static class Store {
    public static Dictionary<string, string> catalogue = new Dictionary<string, string>();
    public static bool paid;
    private static int lastId;

    public static void Reset() {
      catalogue.Clear();
      paid = false;
      GoogleIAB.owned.Clear();
      AmazonIAP.sdkAnnounced = false;
      foreach (Type manager in new[] { typeof(GoogleIABManager), typeof(AmazonIAPManager), typeof(IAPSamsungManager) }) {
        foreach (var f in manager.GetFields()) {
          f.SetValue(null, null);
        }
      }
    }

    internal static string NewId(string prefix) {
      return prefix + (++lastId);
    }

    // Unpaid unless a test's own call set paid.
    internal static bool pays(string id) {
      return paid && catalogue.ContainsKey(id);
    }

    internal static List<string> listed(string[] ids) {
      return ids.Where(catalogue.ContainsKey).ToList();
    }
  }

  public class GooglePurchase {
    public enum GooglePurchaseState { Purchased, Canceled, Refunded }
    public string orderId, productId, originalJson, signature;
    public long purchaseTime;
    public GooglePurchaseState purchaseState;
  }

  public class GoogleSkuInfo {
    public string productId, price;
  }

  public static class GoogleIABManager {
    public static Action billingSupportedEvent;
    public static Action<List<GooglePurchase>, List<GoogleSkuInfo>> queryInventorySucceededEvent;
    public static Action<string> queryInventoryFailedEvent, purchaseFailedEvent, consumePurchaseFailedEvent;
    public static Action<GooglePurchase> purchaseSucceededEvent, consumePurchaseSucceededEvent;
  }

  public static class GoogleIAB {
    // Paid and not yet consumed.
    public static List<GooglePurchase> owned = new List<GooglePurchase>();

    /// <summary>
    /// Does nothing here, unlike the Prime31 plugin, which turns on its native logging.
    /// </summary>
    public static void enableLogging(bool on) {
    }

    /// <summary>
    /// The setting is ignored here, and no signature is ever checked; the Prime31 plugin would
    /// verify purchases against the public key when this is on.
    /// </summary>
    public static void setAutoVerifySignatures(bool on) {
    }

    /// <summary>
    /// The key is ignored and billing is always reported supported, whereas the Prime31 plugin
    /// connects to Google Play billing and can also report that billing is not supported.
    /// </summary>
    public static void init(string publicKey) {
      Host.Later(() => GoogleIABManager.billingSupportedEvent?.Invoke());
    }

    public static void queryInventory(string[] skus) {
      Host.Later(() => {
        if (Store.catalogue.Count == 0) {
          GoogleIABManager.queryInventoryFailedEvent?.Invoke("no products");
        } else {
          GoogleIABManager.queryInventorySucceededEvent?.Invoke(new List<GooglePurchase>(owned),
            Store.listed(skus).Select(sku => new GoogleSkuInfo { productId = sku, price = Store.catalogue[sku] }).ToList());
        }
      });
    }

    public static void purchaseProduct(string sku) {
      Host.Later(() => {
        if (!Store.pays(sku)) {
          GoogleIABManager.purchaseFailedEvent?.Invoke("not paid");
          return;
        }
        GooglePurchase purchase = new GooglePurchase { orderId = Store.NewId("GPA."), productId = sku, signature = "",
          originalJson = "{\"productId\":\"" + sku + "\"}", purchaseTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
        owned.Add(purchase);
        GoogleIABManager.purchaseSucceededEvent?.Invoke(purchase);
      });
    }

    public static void consumeProduct(string sku) {
      Host.Later(() => {
        GooglePurchase purchase = owned.Find(p => p.productId == sku);
        if (purchase == null) {
          GoogleIABManager.consumePurchaseFailedEvent?.Invoke("not owned");
        } else {
          owned.Remove(purchase);
          GoogleIABManager.consumePurchaseSucceededEvent?.Invoke(purchase);
        }
      });
    }
  }

  public class AmazonItem {
    public string sku, price;
  }

  public class AmazonReceipt {
    public string sku, token;
  }

  public static class AmazonIAPManager {
    public static Action itemDataRequestFailedEvent;
    public static Action<List<string>, List<AmazonItem>> itemDataRequestFinishedEvent;
    public static Action<string> purchaseFailedEvent, onGetUserIdResponseEvent;
    public static Action<AmazonReceipt> purchaseSuccessfulEvent;
    public static Action<bool> onSdkAvailableEvent;
  }

  public static class AmazonIAP {
    internal static bool sdkAnnounced;

    public static void initiateGetUserIdRequest() {
      Host.Later(() => AmazonIAPManager.onGetUserIdResponseEvent?.Invoke("amazon-user-1"));
    }

    // The SDK starts on its first request and reports itself available (in test mode).
    public static void initiateItemDataRequest(string[] skus) {
      if (!sdkAnnounced) {
        sdkAnnounced = true;
        Host.Later(() => AmazonIAPManager.onSdkAvailableEvent?.Invoke(true));
      }
      Host.Later(() => {
        if (Store.catalogue.Count == 0) {
          AmazonIAPManager.itemDataRequestFailedEvent?.Invoke();
        } else {
          AmazonIAPManager.itemDataRequestFinishedEvent?.Invoke(skus.Except(Store.listed(skus)).ToList(),
            Store.listed(skus).Select(sku => new AmazonItem { sku = sku, price = Store.catalogue[sku] }).ToList());
        }
      });
    }

    public static void initiatePurchaseRequest(string sku) {
      Host.Later(() => {
        if (!Store.pays(sku)) {
          AmazonIAPManager.purchaseFailedEvent?.Invoke("not paid");
        } else {
          AmazonIAPManager.purchaseSuccessfulEvent?.Invoke(new AmazonReceipt { sku = sku, token = Store.NewId("token.") });
        }
      });
    }
  }

  public class IAPSamsungItem {
    public string ProductID, Price;
  }

  public class IAPSamsungTicket {
    public string purchaseId, verifyUrl, param1, param2, param3, itemId;
  }

  public static class IAPSamsungManager {
    public static Action<List<IAPSamsungItem>> retrieveItemInfoSuccessEvent;
    public static Action<string> retrieveItemInfoFailureEvent, purchasedItemFailureEvent;
    public static Action<IAPSamsungTicket> purchasedItemSuccessEvent;
  }

  public static class IAPSamsung {
    public static void initIAP(string groupId, int mode, bool flag) {
    }

    public static void requestProductData(int count) {
      Host.Later(() => {
        if (Store.catalogue.Count == 0) {
          IAPSamsungManager.retrieveItemInfoFailureEvent?.Invoke("no products");
        } else {
          IAPSamsungManager.retrieveItemInfoSuccessEvent?.Invoke(
            Store.catalogue.Select(p => new IAPSamsungItem { ProductID = p.Key, Price = p.Value }).ToList());
        }
      });
    }

    public static void purchaseProduct(string itemId) {
      Host.Later(() => {
        if (!Store.pays(itemId)) {
          IAPSamsungManager.purchasedItemFailureEvent?.Invoke("not paid");
        } else {
          IAPSamsungManager.purchasedItemSuccessEvent?.Invoke(new IAPSamsungTicket { purchaseId = Store.NewId("TPMTID"), verifyUrl = "", itemId = itemId });
        }
      });
    }
  }
}
