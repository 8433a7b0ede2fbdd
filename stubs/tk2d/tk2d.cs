// Stand-in for the 2D toolkit's text and sprite components: no art, nothing is drawn; a sprite
// name gets an id, and the id gives the name back.
using System.Collections.Generic;
using UnityEngine;

public class tk2dTextMesh : MonoBehaviour {
  public string Text = "";
}

public class tk2dSprite : MonoBehaviour {
  public static List<string> names = new List<string>();
  public int spriteId;
  public Vector3 scale;

  public int GetSpriteIdByName(string name) {
    if (!names.Contains(name)) {
      names.Add(name);
    }
    return names.IndexOf(name);
  }
}
