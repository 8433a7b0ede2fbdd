// Stand-in for the Unity engine, which can't run here: only the members the shop calls, plus Host,
// which plays the engine's loop (keeps the live objects, runs frames, calls Awake/Start/Update).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {
  public static class Host {
    public static List<GameObject> objects = new List<GameObject>();
    private static List<Action> pending = new List<Action>();

    public static void Reset() {
      objects.Clear();
      pending.Clear();
    }

    // Runs on the next frame: how outside services answer.
    public static void Later(Action action) {
      pending.Add(action);
    }

    public static void Frame(float deltaTime) {
      Time.deltaTime = deltaTime;
      List<Action> due = pending;
      pending = new List<Action>();
      foreach (Action action in due) {
        action();
      }
      // Start runs here on every component, those on inactive objects too, unlike Unity, which
      // waits until the object is active.
      foreach (GameObject obj in objects.ToArray()) {
        foreach (Component c in obj.components.ToArray()) {
          if (!c.started) {
            c.started = true;
            Call(c, "Start", null);
          }
        }
      }
      foreach (GameObject obj in objects.ToArray()) {
        if (obj.activeSelf && objects.Contains(obj)) {
          obj.SendMessage("Update");
        }
      }
    }

    // Calls a method by name, private ones too, as the engine does.
    internal static void Call(object target, string name, object arg) {
      MethodInfo m = target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
      if (m != null) {
        m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, m.GetParameters().Length == 0 ? null : new[] { arg }, null);
      }
    }
  }

  public class Object {
    public string name;

    /// <summary>
    /// The copies' Awake is not called here, unlike Unity, which runs Awake on an active copy
    /// during Instantiate; fields are copied shallowly, so a list is shared by the original and the
    /// copy.
    /// </summary>
    public static Object Instantiate(Object original) {
      Dictionary<object, object> copies = new Dictionary<object, object>();
      GameObject copy = ((GameObject)original).copy(null, copies);
      foreach (object made in copies.Values) {
        for (Type t = made.GetType(); made is Component && t != typeof(Component); t = t.BaseType) {
          foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
            object value = f.GetValue(made);
            if (value != null && copies.ContainsKey(value)) {
              f.SetValue(made, copies[value]);
            }
          }
        }
      }
      return copy;
    }

    internal Object clone() {
      return (Object)MemberwiseClone();
    }

    /// <summary>
    /// Removal is immediate and only takes GameObjects; a component gives null here and then
    /// throws, unlike Unity, which destroys components and defers destruction to the end of the
    /// frame.
    /// </summary>
    public static void Destroy(Object obj) {
      GameObject go = obj as GameObject;
      Host.objects.Remove(go);
      go.children.ForEach(child => Destroy(child));
    }
  }

  public class Component : Object {
    public GameObject gameObject;
    internal bool started;

    public T GetComponent<T>() where T : Component {
      return gameObject.GetComponent<T>();
    }
  }

  public class MonoBehaviour : Component {
  }

  public class GameObject : Object {
    internal List<Component> components = new List<Component>();
    internal List<GameObject> children = new List<GameObject>();
    public bool activeSelf = true;

    public GameObject(string name, GameObject parent = null) {
      this.name = name;
      parent?.children.Add(this);
      Host.objects.Add(this);
    }

    public T GetComponent<T>() where T : Component {
      return components.Find(c => c is T) as T;
    }

    public T AddComponent<T>() where T : Component, new() {
      T c = new T();
      c.gameObject = this;
      components.Add(c);
      Host.Call(c, "Awake", null);
      return c;
    }

    /// <summary>
    /// Components without the method are skipped silently, and inactive objects still receive
    /// messages, unlike Unity, which skips inactive objects and by default logs an error when no
    /// receiver is found.
    /// </summary>
    public void SendMessage(string methodName, object value = null) {
      foreach (Component c in components.ToArray()) {
        Host.Call(c, methodName, value);
      }
    }

    public void SetActive(bool value) {
      activeSelf = value;
    }

    internal GameObject copy(GameObject parent, Dictionary<object, object> copies) {
      GameObject go = new GameObject(name, parent);
      go.activeSelf = activeSelf;
      copies[this] = go;
      foreach (Component c in components) {
        Component made = (Component)c.clone();
        made.gameObject = go;
        made.started = false;
        go.components.Add(made);
        copies[c] = made;
      }
      children.ForEach(child => child.copy(go, copies));
      return go;
    }
  }

  public struct Vector3 {
    public float x, y, z;

    public Vector3(float x, float y, float z) {
      this.x = x;
      this.y = y;
      this.z = z;
    }
  }

  public static class Time {
    public static float deltaTime;
  }

  public static class Mathf {
    public static int RoundToInt(float f) {
      return (int)Math.Round(f);
    }
  }

  public static class Debug {
    public static void Log(object message) {
      Console.WriteLine(message);
    }
  }

  public static class PlayerPrefs {
    private static Dictionary<string, string> values = new Dictionary<string, string>();

    public static string GetString(string key, string defaultValue = "") {
      return values.TryGetValue(key, out string value) ? value : defaultValue;
    }

    public static void SetString(string key, string value) {
      values[key] = value;
    }

    public static void DeleteAll() {
      values.Clear();
    }
  }
}
