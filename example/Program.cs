// The start: plays the engine's part for the shop. It builds the scene a game would load, runs
// frames and passes on the player's taps and typed commands; everything else is the project's.
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Prime31;
using UnityEngine;

/// <summary>
/// Builds by hand the object tree that a Unity scene would load for the shop, and keeps handles on
/// the parts that run() prints.
/// </summary>
public class Scene {
  public GameManager game;
  public WindowManager windows;
  public BuyCurrencyScript shop;
  public GUITabBarScript tabBar;
  public GUIScroller scroller;
  public tk2dTextMesh header, currency;

  // The store's products are the gem packs, at their dollar prices.
  public Scene(int store, int coins, int gems, int level) {
    // Clears the host's live objects and pending callbacks first, so frames reach only the objects
    // made below.
    Host.Reset();
    BuildInfo.ANDROID_VERSION = store;
    GameObject root = new GameObject("Game");
    // AddComponent calls Awake at once, so EventManager.instance exists from here on; Main
    // registers its listener on it right after this constructor returns.
    root.AddComponent<EventManager>();
    game = root.AddComponent<GameManager>();
    // These are set before the first frame, so every component's Start already sees the player's
    // balances and level.
    game.Coins = coins;
    game.Gems = gems;
    game.Level = level;
    root.AddComponent<ConnectionManager>();
    root.AddComponent<ThreadsafeTimer>();
    windows = root.AddComponent<WindowManager>();

    GameObject window = new GameObject("BuyCurrencyWindow");
    shop = window.AddComponent<BuyCurrencyScript>();
    shop.headerText = header = part<tk2dTextMesh>(window, "header");
    shop.tabBar = tabBar = part<GUITabBarScript>(window, "tabs");
    // SelectButton sends TabBarCallback to this object, so tab changes reach the window's own
    // components.
    tabBar.callbackObject = window;
    shop.buyScroller = scroller = part<GUIScroller>(window, "scroller");
    shop.currencyText = part<CurrencyTextScript>(window, "currency");
    // CurrencyTextScript writes into a tk2dTextMesh on its own object, so one is added here; run()
    // prints it through currency.
    currency = shop.currencyText.gameObject.AddComponent<tk2dTextMesh>();

    // The template row that the shop gets as itemObj; it is a live, active object in the host like
    // the rest.
    GameObject prefab = shop.itemObj = new GameObject("BuyCurrencyItem");
    BuyCurrencyItemScript row = prefab.AddComponent<BuyCurrencyItemScript>();
    row.titleText = part<tk2dTextMesh>(prefab, "title");
    row.titleFreeText = part<tk2dTextMesh>(prefab, "titleFree");
    row.iconSprite = part<tk2dSprite>(prefab, "icon");
    row.button = part<GUIButton>(prefab, "button");
    // The button calls back to its own row; the stub's Instantiate repoints such references at the
    // copies, so each copied button reaches its own copied row.
    row.button.callbackObject = prefab;
    row.dealCont = new GameObject("deal", prefab);
    row.dealText2 = part<tk2dTextMesh>(row.dealCont, "dealText2");
    row.dealText3 = part<tk2dTextMesh>(row.dealCont, "dealText3");

    windows.windows.Add(window);
    windows.windows.Add(new GameObject("LoadingWindow"));
    // Both windows start closed, and only an Open WindowEvent makes one active; WindowManager
    // finds windows by name in this list.
    windows.windows.ForEach(w => w.SetActive(false));

    // The product id is the pack's name for the chosen store, and any other index, web included,
    // takes samsung_name; the value is the price text, for example fb_price_usd 4.99 gives
    // "$4.99".
    foreach (CCurrencyBuyGems info in Gifts.getCURRENCY_BUY_GEMSList()) {
      string id = store == Versions.ANDROID_VERSION_GOOGLE ? BuyCurrencyScript.getGoogleName(info)
        : store == Versions.ANDROID_VERSION_AMAZON ? BuyCurrencyScript.getAmazonName(info) : info.samsung_name;
      Store.catalogue[id] = Sprintf.s("$%1.2f", info.fb_price_usd);
    }
  }

  /// <summary>
  /// Makes a child object with the given name under parent and returns a new T on it, standing for
  /// one named part of a prefab.
  /// </summary>
  private static T part<T>(GameObject parent, string name) where T : Component, new() {
    return new GameObject(name, parent).AddComponent<T>();
  }

  /// <summary>
  /// Rows are counted from 1, so Row(1) reads Items[0]; 0 or a number past the list throws
  /// ArgumentOutOfRangeException, which Main's loop catches.
  /// </summary>
  public BuyCurrencyItemScript Row(int n) {
    return scroller.Items[n - 1].GetComponent<BuyCurrencyItemScript>();
  }

  /// <summary>
  /// The tab ("Coins" or "Gems") travels as the event's message; WindowManager activates the
  /// window, then sends it OnWindowInit with this event and then OnWindowOpen.
  /// </summary>
  public void Open(string tab, bool acknowledge = false) {
    EventManager.instance.TriggerEvent(new WindowEvent("Open", "BuyCurrencyWindow") { message = tab, acknowledge = acknowledge });
  }

  public void Close() {
    EventManager.instance.TriggerEvent(new WindowEvent("Close", "BuyCurrencyWindow"));
  }
}

public class Program : IEventListener {
  const string HELP = "commands: open coins|gems [ack], tab coins|gems, buy N, wait SECONDS, close, local CURRENCY|QUOTE, quit";
  static Scene scene;

  public static int Main(string[] args) {
    // Maps the store name to its index: web 0, google 1, amazon 2, samsung 3. Any other name, or
    // any argument count but four, gives -1 and the usage text.
    int store = args.Length == 4 ? Array.IndexOf(new[] { "web", "google", "amazon", "samsung" }, args[0]) : -1;
    if (store < 0) {
      Console.WriteLine("usage: example google|amazon|samsung|web COINS GEMS LEVEL");
      return 1;
    }
    // Utils.parseInt turns text that is not a number into 0, so "abc" as COINS starts the player
    // with 0 coins.
    scene = new Scene(store, Utils.parseInt(args[1]), Utils.parseInt(args[2]), Utils.parseInt(args[3]));
    EventManager.instance.AddListener(new Program(), "StatChangedEvent");
    Console.WriteLine(HELP);
    // The first frames run every Start and then the first Update, which fires GameInitEvent, all
    // before any command is read.
    run(0.2f);
    string line;
    while ((line = Console.ReadLine()) != null) {
      string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
      try {
        // Any second word but "coins" means gems, so "open" alone opens the gem tab.
        string tab = words.Length > 1 && words[1] == "coins" ? "Coins" : "Gems";
        switch (words.FirstOrDefault()) {
          case "open": scene.Open(tab, words.Contains("ack")); break;
          case "tab": scene.tabBar.SelectButton(tab); break;
          // A missing or non-numeric N throws here and lands in the catch below, which prints the
          // help again.
          case "buy": scene.Row(int.Parse(words[1])).button.Tap(); break;
          case "wait": run(float.Parse(words[1])); break;
          case "close": scene.Close(); break;
          case "local": scene.shop.gameObject.SendMessage("LocalCurrencyFlash", words[1]); break;
          case "quit": return 0;
          // Unknown lines and empty ones (FirstOrDefault gives null) print the help and skip the
          // frames below.
          default: Console.WriteLine(HELP); continue;
        }
      } catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentOutOfRangeException || e is FormatException) {
        Console.WriteLine(HELP);
        continue;
      }
      // Each command is followed by a fifth of a second of frames, so answers that the stubs defer
      // to a later frame show up before the screen is printed.
      run(0.2f);
    }
    return 0;
  }

  // Runs frames as real time passes, then draws the screen.
  static void run(float seconds) {
    // Each Frame gets the real time since the previous one as deltaTime, about 20 ms, so "wait 1"
    // runs roughly 50 frames; a time of 0 or less runs none but still prints.
    Stopwatch clock = Stopwatch.StartNew();
    float last = 0;
    while (last < seconds) {
      Thread.Sleep(20);
      float now = (float)clock.Elapsed.TotalSeconds;
      Host.Frame(now - last);
      last = now;
    }
    Console.WriteLine("== open: " + string.Join(", ", scene.windows.windows.Where(w => w.activeSelf).Select(w => w.name)));
    if (scene.shop.gameObject.activeSelf) {
      Console.WriteLine("tabs: " + string.Join(" | ", scene.tabBar.texts) + " (on " + scene.tabBar.selected + ")   " + scene.header.Text);
      for (int n = 1; n <= scene.scroller.Items.Count; n++) {
        BuyCurrencyItemScript row = scene.Row(n);
        Console.WriteLine(n + ". " + row.titleText.Text + " | " + row.titleFreeText.Text + " | icon " + tk2dSprite.names[row.iconSprite.spriteId]
                          + " | [" + row.button.Text + "]" + (row.dealCont.activeSelf ? " | deal " + row.dealText2.Text + " " + row.dealText3.Text : ""));
      }
      Console.WriteLine("currency: " + scene.currency.Text);
    }
    Console.WriteLine(Sprintf.s("player: %d coins, %d gems (%d bought)", scene.game.Coins, scene.game.Gems, scene.game.GemsBought));
  }

  public void HandleEvent(IEvent e) {
    // This listener is registered only for StatChangedEvent, so the cast holds.
    Console.WriteLine("floating text: " + ((StatChangedEvent)e).text);
  }
}
