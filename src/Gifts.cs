/*
 * Loads the shop's tables once, when Gifts is first used: Json.NET reads gifts.json into Data, and
 * the coin and gem packs are also indexed by id. The getters return the same lists and
 * dictionaries on every call, so a change a caller makes is seen by all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

public class CCurrencyBuyCoins {
  public int id;
  public int amount; // percent of the level's base_coins
  public int index;
  public float scale;
  public int cost; // in gems
}

public class CCurrencyBuyGems {
  public int id;
  public int amount;
  public float free;
  public int index;
  public float scale;
  public string google_name;
  public string amazon_name;
  public string samsung_name;
  public string facebook_name;
  public float fb_price_usd;
  public float fb_price_eur;
  public float fb_price_gbp;
}

public class CDealGemsItem {
  public float free;
}

public class CDealGems {
  public List<CDealGemsItem> items; // by gem pack id
  public DateTime start;
  public DateTime end;
}

public class CLevel {
  public int base_coins;
}

// The shop's packs, deals and levels, from gifts.json beside the program.
public static class Gifts {
  internal class Data {
    public List<CCurrencyBuyCoins> currency_buy_coins;
    public List<CCurrencyBuyGems> currency_buy_gems;
    public List<CDealGems> deals_gems;
    public List<CLevel> levels;
  }

  /// <summary>
  /// A missing or unreadable file fails the type initialiser, so every later use of Gifts throws
  /// TypeInitializationException.
  /// </summary>
  internal static Data data = JsonConvert.DeserializeObject<Data>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "gifts.json")));
  /// <summary>
  /// Static fields are set up in textual order, so these must stay below data; ToDictionary throws
  /// if two packs share an id.
  /// </summary>
  private static Dictionary<int, CCurrencyBuyCoins> coins = data.currency_buy_coins.ToDictionary(info => info.id);
  private static Dictionary<int, CCurrencyBuyGems> gems = data.currency_buy_gems.ToDictionary(info => info.id);

  public static Dictionary<int, CCurrencyBuyCoins> getCURRENCY_BUY_COINS() {
    return coins;
  }

  public static List<CCurrencyBuyCoins> getCURRENCY_BUY_COINSList() {
    return data.currency_buy_coins;
  }

  public static Dictionary<int, CCurrencyBuyGems> getCURRENCY_BUY_GEMS() {
    return gems;
  }

  public static List<CCurrencyBuyGems> getCURRENCY_BUY_GEMSList() {
    return data.currency_buy_gems;
  }

  public static List<CDealGems> getDEALS_GEMSList() {
    return data.deals_gems;
  }
}

public static class GameUtils {
  // Levels start at 1.
  public static CLevel GetLevel(int level) {
    // GetLevel(1) reads levels[0]; 0, or a level past the end of the table, throws
    // ArgumentOutOfRangeException.
    return Gifts.data.levels[level - 1];
  }
}
