using System;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

public static class Utils {
  // Rounds to that many places first, so that float noise (59.99999) doesn't lose a unit, then
  // returns the whole part.
  public static int PreciseRoundToSpaces(float value, int places) {
    return (int)Math.Round((decimal)value, places, MidpointRounding.AwayFromZero);
  }

  public static int PreciseRoundToInt(float value) {
    return PreciseRoundToSpaces(value, 0);
  }

  public static string FormatNumber(int value) {
    return value.ToString("#,0", CultureInfo.InvariantCulture);
  }

  public static void ObjectActive(GameObject obj, bool active) {
    if (obj != null) {
      obj.SetActive(active);
    }
  }

  public static void DebugLog(string text) {
    if (BuildInfo.IS_DEBUG) {
      Debug.Log(text);
    }
  }

  public static void OKDialog(string title, string text, string button, Action callback) {
    Debug.Log("dialog: " + title + " " + text + " [" + button + "]");
  }

  public static int parseInt(string text) {
    int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value);
    return value;
  }

  public static float parseFloat(string text) {
    float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value);
    return value;
  }
}

// C's printf: %s, %d and %f, each with an optional width and precision, and %%.
public static class Sprintf {
  private static Regex SPEC = new Regex(@"%(\d*)(?:\.(\d+))?([sdf%])");

  public static string s(string format, params object[] args) {
    int next = 0;
    return SPEC.Replace(format, m => {
      string type = m.Groups[3].Value;
      if (type == "%") {
        return "%";
      }
      object arg = args[next++];
      string text;
      if (type == "d") {
        text = Convert.ToInt64(arg).ToString(CultureInfo.InvariantCulture);
      } else if (type == "f") {
        text = Convert.ToDouble(arg).ToString("F" + (m.Groups[2].Success ? m.Groups[2].Value : "6"), CultureInfo.InvariantCulture);
      } else {
        text = Convert.ToString(arg, CultureInfo.InvariantCulture);
      }
      return text.PadLeft(m.Groups[1].Value == "" ? 0 : int.Parse(m.Groups[1].Value));
    });
  }
}

// Translations: the game ships no language but its own, so a text is its own translation.
public static class T {
  public static string _(string text) {
    return text;
  }
}
