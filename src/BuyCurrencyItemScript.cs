/*
 * Shows one shop entry for a gem pack or a coin pack and handles its purchase. Init stores the
 * kind, pack index and price label, then fills the title, icon and button texts and the deal
 * badge. Update refreshes the badge once a second, as the active gem deal can start or end while
 * the entry is visible. Gem purchases are passed to callbackObject, while coin purchases are paid
 * in gems here, credited locally, queued to the server and logged.
 */
using UnityEngine;

public class BuyCurrencyItemScript : MonoBehaviour {

	public tk2dTextMesh titleText;
	public tk2dTextMesh titleFreeText;
	public tk2dSprite iconSprite;
	public GUIButton button;
	
	public GameObject dealCont;
	public tk2dTextMesh dealText2;
	public tk2dTextMesh dealText3;
	
	public GameObject callbackObject;
	
	private bool _isGem;
	private int _type;
	private string _costLabel;
	
	/// <summary>
	/// Starts at zero, so the first Update also refreshes the badge; afterwards it counts down from
	/// DEALS_UPDATE_INTERVAL seconds.
	/// </summary>
	private float dealsUpdateTimeLeft;
	private float DEALS_UPDATE_INTERVAL = 1f;

	/// <summary>
	/// The pack amount is a percentage of the current level's base_coins, e.g. amount 50 with
	/// base_coins 1000 gives 500 before rounding.
	/// </summary>
	private int getCoinsByType(int type)
	{
		CCurrencyBuyCoins ccbcoin = Gifts.getCURRENCY_BUY_COINS()[type];
		CLevel curLvl = GameUtils.GetLevel(GameManager.Instance.Level);
		return Utils.PreciseRoundToSpaces(ccbcoin.amount / 100f * curLvl.base_coins, 2);
	}

	public void Init(bool isGem, int type, string costLabel)
	{
		_isGem = isGem;
		_type	= type;
		_costLabel = costLabel;
		
		dealText3.Text = T._("bonus!");
		
		updateTexts();
		
		updateDeals();
	}
	
	void Update ()
	{
		dealsUpdateTimeLeft -= Time.deltaTime;
		
		if (dealsUpdateTimeLeft < 0.0f)
		{
			updateDeals();
			
			dealsUpdateTimeLeft = DEALS_UPDATE_INTERVAL;
		}
	}
	
	/// <summary>
	/// free is a fraction of the pack amount, and an active deal replaces the pack's own ratio,
	/// e.g. amount 100 with free 0.2 gives 20 bonus gems.
	/// </summary>
	public static int GetAdditionalGemsByType(int type)
	{
		CCurrencyBuyGems ccbgem = Gifts.getCURRENCY_BUY_GEMS()[type];
	
		CDealGems activeDealGems = GameManager.Instance.GetActiveDealGems();
		
		if (activeDealGems == null)
			return Utils.PreciseRoundToInt(ccbgem.amount * ccbgem.free);
		else
			return Utils.PreciseRoundToInt(ccbgem.amount * activeDealGems.items[type].free);
	}
	
	/// <summary>
	/// Total delivered gems, e.g. 100 + 20 = 120.
	/// </summary>
	public static int GetGemsByType(int type)
	{
		CCurrencyBuyGems ccbgem = Gifts.getCURRENCY_BUY_GEMS()[type];
		
		return GetAdditionalGemsByType(type) + ccbgem.amount;
	}

	private void updateTexts()
	{
	    if (_isGem)
		{
			CCurrencyBuyGems ccbgem = Gifts.getCURRENCY_BUY_GEMS()[_type];
			CDealGems activeDealGems = GameManager.Instance.GetActiveDealGems();
			
			int gemsFree = GetAdditionalGemsByType(_type);
			
			// Without a bonus the secondary line is cleared; with one, the title shows the total
			// and the free part is drawn after a red color code.
			if (gemsFree <= 0)
			{
				titleText.Text = Sprintf.s("%s %s", Constants.SIGN_GEMS, Utils.FormatNumber(ccbgem.amount));
				titleFreeText.Text = string.Empty;
			}
			else
			{
				titleText.Text = Sprintf.s("%s %s", Constants.SIGN_GEMS, Utils.FormatNumber(ccbgem.amount + gemsFree));
				titleFreeText.Text = Sprintf.s(T._("%d + ^%d%d free!"), ccbgem.amount, Constants.TEXT_COLOR_RED, gemsFree);
			}

            iconSprite.spriteId = iconSprite.GetSpriteIdByName("buy_gems" + ccbgem.index);
            iconSprite.scale = new Vector3(ccbgem.scale, ccbgem.scale, ccbgem.scale);
			
			// A null label gives a plain "Buy" with no price.
			if (_costLabel == null)
				button.Text = T._("Buy");
			else
				button.Text = Sprintf.s(T._("Buy %s"), _costLabel);
		}
		else
		{
            CCurrencyBuyCoins ccbcoin = Gifts.getCURRENCY_BUY_COINS()[_type];

            titleText.Text = Sprintf.s("%s %s", Constants.SIGN_COINS, Utils.FormatNumber(getCoinsByType(_type)));
			titleFreeText.Text = string.Empty;

            iconSprite.spriteId = iconSprite.GetSpriteIdByName("buy_coins" + ccbcoin.index);
            iconSprite.scale = new Vector3(ccbcoin.scale, ccbcoin.scale, ccbcoin.scale);

            // Coin packs are priced in gems, so the button shows the gem sign and cost.
            button.Text = Sprintf.s(T._("Buy %s %d"), Constants.SIGN_GEMS, ccbcoin.cost);
		}
	}
	
	private void updateDeals()
	{
		CDealGems activeDealGems = GameManager.Instance.GetActiveDealGems();

		// The badge is shown only for gem packs that get a positive bonus during an active deal.
		if ((activeDealGems == null) || (!_isGem) || (GetAdditionalGemsByType(_type) <= 0))
		{
			Utils.ObjectActive(dealCont, false);
		}
		else
		{
			Utils.ObjectActive(dealCont, true);
			
			// The fraction becomes a whole percentage, e.g. 0.25 gives "25%"; "%%" prints a
			// literal percent sign.
			dealText2.Text = Sprintf.s("%d%%", Mathf.RoundToInt(activeDealGems.items[_type].free * 100f));
		}
	}
	
	private void ButtonCallback(string param)
	{
		if (_isGem)
		{
			AnalyticsManager.Instance.EventBuyCurrencyClicked("gems", _type);
			
			if (callbackObject != null)
			{
				// Gem purchases are completed elsewhere; this only notifies the listener with the
				// pack index as text.
				callbackObject.SendMessage("GemBuyCallback", _type.ToString());
			}
		}
		else
		{
			CCurrencyBuyCoins ccbcoin = Gifts.getCURRENCY_BUY_COINS()[_type];
			
			// If the gem payment fails, nothing is credited, queued or logged.
			if (GameManager.Instance.Buy(ccbcoin.cost, Constants.CURRENCY_GEMS))
			{
				AnalyticsManager.Instance.EventBuyCurrencyFinished("coins", ccbcoin.id, GameManager.Instance.Level);
				
				int coins = getCoinsByType(_type);
				GameManager.Instance.Coins += coins;
                // The gain popup is placed at the center of the virtual screen.
                EventManager.instance.TriggerEvent(new StatChangedEvent(Sprintf.s("+%s%s", Constants.SIGN_COINS, Utils.FormatNumber(coins)), new Vector3(GUIManager.Instance.virtualWidth / 2.0f, GUIManager.Instance.virtualHeight / 2.0f, -40000.0f)));

                ActionData actionData = new ActionData();
                actionData.action = Constants.ACTION_BUY_COINS;
                actionData.intParam1 = _type;
                // The server is told which pack was bought after the local balance has already
                // changed.
                ConnectionManager.Instance.QueueAction(actionData);
                	
				AnalyticsManager.Instance.EventGemsSpend(ccbcoin.cost, "coins_buy", GameManager.Instance.Level);
				AnalyticsManager.Instance.EventCoinsEarn(coins, "coins_buy", GameManager.Instance.Level);
				AnalyticsManager.Instance.EventBuyForGems("Coins", ccbcoin.cost, 0, _type.ToString(), GameManager.Instance.Level);
			}
		}
	}
}
