/*
 * Passes events by the name of their class: listeners register under a name with AddListener, and
 * TriggerEvent calls each of them at once, in the order they registered. WindowManager is one such
 * listener. On a WindowEvent it looks the window up by name. For Open it activates the window and
 * sends it OnWindowInit and OnWindowOpen; for Close it sends OnWindowClose before deactivating the
 * window.
 */
using System.Collections.Generic;
using UnityEngine;

public interface IEvent {
}

public interface IEventListener {
  void HandleEvent(IEvent e);
}

// Hands each event to the listeners registered under its class name.
public class EventManager : MonoBehaviour {
  public static EventManager instance;
  private Dictionary<string, List<IEventListener>> listeners = new Dictionary<string, List<IEventListener>>();

  void Awake() {
    instance = this;
  }

  /// <summary>
  /// The same listener added twice is called twice for each event.
  /// </summary>
  public void AddListener(IEventListener listener, string eventName) {
    if (!listeners.ContainsKey(eventName)) {
      listeners[eventName] = new List<IEventListener>();
    }
    listeners[eventName].Add(listener);
  }

  public void TriggerEvent(IEvent evt) {
    if (listeners.ContainsKey(evt.GetType().Name)) {
      // Looping over a copy lets a listener register others during the call; those new listeners
      // hear only later events.
      foreach (IEventListener listener in listeners[evt.GetType().Name].ToArray()) {
        listener.HandleEvent(evt);
      }
    }
  }
}

public class GameInitEvent : IEvent {
}

public class WindowEvent : IEvent {
  public string action;
  public string window;
  public string message;
  public bool acknowledge;

  public WindowEvent(string action, string window) {
    this.action = action;
    this.window = window;
  }
}

public class StatChangedEvent : IEvent {
  public string text;
  public Vector3 position;

  public StatChangedEvent(string text, Vector3 position) {
    this.text = text;
    this.position = position;
  }
}

// Opens and closes the windows it knows by name, on their WindowEvents.
public class WindowManager : MonoBehaviour, IEventListener {
  public List<GameObject> windows = new List<GameObject>();

  void Start() {
    // The listener is registered in Start, so a window event triggered before the first frame
    // finds no listener and is dropped.
    EventManager.instance.AddListener(this, "WindowEvent");
  }

  public void HandleEvent(IEvent e) {
    WindowEvent evt = (WindowEvent)e;
    // A name that is not in windows gives null here, and the call below then throws.
    GameObject window = windows.Find(w => w.name == evt.window);
    if (evt.action == "Open") {
      window.SetActive(true);
      window.SendMessage("OnWindowInit", evt);
      window.SendMessage("OnWindowOpen");
    } else if (evt.action == "Close") {
      window.SendMessage("OnWindowClose");
      window.SetActive(false);
    }
  }
}
