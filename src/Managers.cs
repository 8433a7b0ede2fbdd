/*
 * Reduces the game's services to what the shop needs. Analytics only logs, and the GUI sizes are
 * fixed. Actions for the server are queued and sent to GameServer as a batch on the next Update,
 * or sent at once with SendAction. Unconfirmed purchases are stored as JSON in PlayerPrefs, and a
 * timer counts frame time down to fire callbacks. Instance is set by a static initialiser on the
 * plain classes, but only in Awake on the components, so those exist only after their component
 * has been added.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

// No analytics service here: each event is logged with its values.
public class AnalyticsManager {
  public static AnalyticsManager Instance = new AnalyticsManager();

  public void EventBuyCurrencyViewed(string currency) {
    log("BuyCurrencyViewed", currency);
  }

  public void EventBuyCurrencyClicked(string currency, int type) {
    log("BuyCurrencyClicked", currency, type);
  }

  public void EventBuyCurrencyFinished(string currency, int id, int level) {
    log("BuyCurrencyFinished", currency, id, level);
  }

  public void EventGemsEarn(int amount, string source, int level) {
    log("GemsEarn", amount, source, level);
  }

  public void EventGemsSpend(int amount, string reason, int level) {
    log("GemsSpend", amount, reason, level);
  }

  public void EventCoinsEarn(int amount, string source, int level) {
    log("CoinsEarn", amount, source, level);
  }

  public void EventBuyForGems(string item, int gems, int coins, string id, int level) {
    log("BuyForGems", item, gems, coins, id, level);
  }

  private static void log(string name, params object[] values) {
    // For example, EventGemsSpend(50, "deal", 3) logs "analytics: GemsSpend 50, deal, 3".
    Debug.Log("analytics: " + name + " " + string.Join(", ", values));
  }
}

public class GUIManager {
  public static GUIManager Instance = new GUIManager();
  public float virtualWidth = 960;
  public float virtualHeight = 640;
}

public class ActionData {
  public int action;
  public int intParam1;
  public string stringParam1;
  public string stringParam2;
  public string stringParam3;
  public List<string> strList;
}

public class ActionResponse {
  public int intParam1;
  public int intParam2;
  public string stringParam1;
}

public class ConnectionManager : MonoBehaviour {
  public static ConnectionManager Instance;
  private List<(ActionData, Action<ActionResponse>)> queue = new List<(ActionData, Action<ActionResponse>)>();

  void Awake() {
    Instance = this;
  }

  public void QueueAction(ActionData data, Action<ActionResponse> callback = null) {
    queue.Add((data, callback));
  }

  /// <summary>
  /// Unlike QueueAction, this goes to the server at once instead of waiting for the next Update.
  /// </summary>
  public void SendAction(ActionData data, Action<ActionResponse> callback) {
    GameServer.Send(data, callback);
  }

  // The queued actions go out as one batch a frame.
  void Update() {
    // The queue is swapped for a new list before sending, so actions queued by a callback during
    // the loop go out next frame and the list being looped is left unchanged.
    List<(ActionData, Action<ActionResponse>)> batch = queue;
    queue = new List<(ActionData, Action<ActionResponse>)>();
    foreach ((ActionData data, Action<ActionResponse> callback) in batch) {
      GameServer.Send(data, callback);
    }
  }
}

// Purchases that the server has not confirmed yet, kept in PlayerPrefs.
public class MobilePrefs {
  public static MobilePrefs Instance = new MobilePrefs();

  public class IAPInfoGoogle {
    public string id, productId, data, signature;
  }

  public class IAPInfoAmazon {
    public string sku, token, user;
  }

  public class IAPInfoSamsung {
    public string purchaseId, verifyUrl, param1, param2, param3;
  }

  /// <summary>
  /// Each get deserialises a fresh list, so a change to the stored purchases takes reading the
  /// list, changing it and assigning it back; editing the returned list alone stores nothing.
  /// </summary>
  public List<IAPInfoGoogle> IAPDataGoogle {
    get { return read<IAPInfoGoogle>("IAPDataGoogle"); }
    set { write("IAPDataGoogle", value); }
  }

  public List<IAPInfoAmazon> IAPDataAmazon {
    get { return read<IAPInfoAmazon>("IAPDataAmazon"); }
    set { write("IAPDataAmazon", value); }
  }

  public List<IAPInfoSamsung> IAPDataSamsung {
    get { return read<IAPInfoSamsung>("IAPDataSamsung"); }
    set { write("IAPDataSamsung", value); }
  }

  private static List<T> read<T>(string key) {
    // A key that was never written reads as "[]", an empty list.
    return JsonConvert.DeserializeObject<List<T>>(PlayerPrefs.GetString(key, "[]"));
  }

  private static void write(string key, object value) {
    PlayerPrefs.SetString(key, JsonConvert.SerializeObject(value));
  }
}

public static class SocialManager {
  // The web page packs its values into one string, separated by '|'.
  public static List<string> UnpackData(string packed) {
    // "a|b||c" gives four entries, the third empty; an empty string gives one empty entry.
    return new List<string>(packed.Split('|'));
  }
}

// Calls back on the game's thread once that many seconds of frames have passed.
public class ThreadsafeTimer : MonoBehaviour {
  public static ThreadsafeTimer Instance;
  private List<Timer> timers = new List<Timer>();

  private class Timer {
    public float left;
    public Action<object> callback;
    public object param;
  }

  void Awake() {
    Instance = this;
  }

  public void Later(float seconds, Action<object> callback, object param) {
    // Timers can be added from any thread; Update takes the same lock while it counts them down.
    lock (timers) {
      timers.Add(new Timer { left = seconds, callback = callback, param = param });
    }
  }

  void Update() {
    List<Timer> due;
    lock (timers) {
      // A 1.5 s timer with 0.2 s frames is at 0.1 after seven frames and comes due on the eighth;
      // a delay of 0 or less comes due on the next Update.
      timers.ForEach(t => t.left -= Time.deltaTime);
      due = timers.FindAll(t => t.left <= 0);
      timers.RemoveAll(t => t.left <= 0);
    }
    // Callbacks run outside the lock, so other threads are not held while they run; a timer added
    // by a callback starts counting on the next Update.
    due.ForEach(t => t.callback(t.param));
  }
}
