/// <summary>
/// Holds the fixed values the shop shares with the screen and the server: currency signs, a text
/// colour, the gem currency code used by GameManager.Buy, the action codes sent in
/// ActionData.action, a deal event code, and the result codes that come back in
/// ActionResponse.intParam1.
/// </summary>
public static class Constants {
  public const string SIGN_GEMS = "♦";
  public const string SIGN_COINS = "¤";
  public const string SIGN_EUR = "€";
  public const string SIGN_GBP = "£";
  public const int TEXT_COLOR_RED = 1;

  public const int CURRENCY_GEMS = 2;

  public const int ACTION_BUY_COINS = 20;
  public const int ACTION_EVENT_ACKNOWLEDGED = 21;
  public const int ACTION_BUY_GEMS_GOOGLE_PLAY = 22;
  public const int ACTION_BUY_GEMS_AMAZON = 23;
  public const int ACTION_BUY_GEMS_SAMSUNG = 24;
  public const int EVENT_NEW_DEALS_GEMS = 3;

  public const int RESULT_OK = 0;
  public const int RESULT_DUPLICATE_ACTION = 5;
}

public static class Versions {
  /// <summary>
  /// Main picks the same numbers from the store name: google 1, amazon 2, samsung 3; the web build
  /// is 0, which matches none of these.
  /// </summary>
  public const int ANDROID_VERSION_GOOGLE = 1;
  public const int ANDROID_VERSION_AMAZON = 2;
  public const int ANDROID_VERSION_SAMSUNG = 3;
}

// Which store this build is for (none of the three: the web build).
public static class BuildInfo {
  /// <summary>
  /// Scene sets this from the command line before any component is added.
  /// </summary>
  public static int ANDROID_VERSION;
  public static bool IS_DEBUG;
}

public static class Config {
  public const string GOOGLE_PLAY_PUBLIC_KEY = ""; // placeholder: the store's key is not part of the project
  public const string SAMSUNG_GROUP_ID = "";
  public const bool GOOGLE_PLAY_IS_AJA = false;
  public const bool AMAZON_IS_AJA = false;
}

public static class AndroidUtils {
  public static string GetPackageName() {
    return "com.example.shop";
  }
}
