/*
 * Minimal widgets that pass input on by SendMessage. A tapped button sends ButtonCallback, with
 * its object's name, to its callbackObject; the tab bar sends TabBarCallback, with the tab's name,
 * to its own. The content lists only hold GameObjects, and the currency text writes the player's
 * balances into the tk2dTextMesh on its object.
 */
using System.Collections.Generic;
using UnityEngine;

public class GUIButton : MonoBehaviour {
  public string Text = "";
  public GameObject callbackObject;

  // A tap sends ButtonCallback, with the button's name, to the object that handles it.
  public void Tap() {
    callbackObject.SendMessage("ButtonCallback", gameObject.name);
  }
}

public class GUICenteredContent : MonoBehaviour {
  public List<GameObject> Items = new List<GameObject>();

  public void AddItem(GameObject item) {
    Items.Add(item);
  }

  public void ResetItems() {
    // Each item is destroyed before the list is cleared, so old rows also leave the host's live
    // objects.
    Items.ForEach(item => Destroy(item));
    Items.Clear();
  }
}

public class GUIScroller : GUICenteredContent {
  public void AddItems(List<GameObject> items) {
    Items.AddRange(items);
  }
}

public class GUITabBarScript : MonoBehaviour {
  public GameObject callbackObject;
  public string[] texts;
  public string selected;

  public void SetTexts(string[] labels) {
    texts = labels;
  }

  // Selects the tab and tells the window that owns the bar.
  public void SelectButton(string name) {
    selected = name;
    callbackObject.SendMessage("TabBarCallback", name);
  }
}

public class CurrencyTextScript : MonoBehaviour {
  public void UpdateText() {
    // For example, 12345 coins and 80 gems give "¤ 12,345  ♦ 80".
    GetComponent<tk2dTextMesh>().Text = Sprintf.s("%s %s  %s %s", Constants.SIGN_COINS, Utils.FormatNumber(GameManager.Instance.Coins),
                                                  Constants.SIGN_GEMS, Utils.FormatNumber(GameManager.Instance.Gems));
  }
}
