/*
 * Keeps the player's level, coins, gems and gems bought, reachable through GameManager.Instance
 * once Awake has run. It fires GameInitEvent once, on its first Update, takes a price from either
 * currency only when the balance covers it, and finds the gem deal that is running now.
 */
using System;
using UnityEngine;

public class GameManager : MonoBehaviour {
  public static GameManager Instance;

  public int Level = 1;
  public int Coins;
  public int Gems;
  public int GemsBought;
  private bool initialized;

  void Awake() {
    Instance = this;
  }

  // The game is initialised on the first frame, once every Start of the scene has run.
  void Update() {
    if (!initialized) {
      initialized = true;
      EventManager.instance.TriggerEvent(new GameInitEvent());
    }
  }

  public bool Buy(int cost, int currency) {
    bool gems = currency == Constants.CURRENCY_GEMS;
    // Buy(50, CURRENCY_GEMS) with 40 gems returns false and spends nothing; any other currency
    // code takes coins.
    if ((gems ? Gems : Coins) < cost) {
      return false;
    }
    if (gems) {
      Gems -= cost;
    } else {
      Coins -= cost;
    }
    return true;
  }

  public CDealGems GetActiveDealGems() {
    DateTime now = DateTime.UtcNow;
    return Gifts.getDEALS_GEMSList().Find(deal => deal.start <= now && now < deal.end);
  }
}
