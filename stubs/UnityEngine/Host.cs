/*
 * Stand-in for the Unity player's loop and the player's mouse and keys, driven by the host (the
 * example or the tests). Inputs queued before Step take effect in that frame: clicks reach their
 * object's click handlers, the game's own per-frame work runs, then every live behaviour gets Update, then OnGUI once for each input
 * event and once more to repaint; the frame ends with pending destroys and one-frame keys.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public static class Host
    {
        public sealed class Control
        {
            public readonly string Kind, Caption, Value;
            public readonly bool Enabled;

            internal Control(string kind, string caption, string value, bool enabled)
            {
                Kind = kind; Caption = caption; Value = value; Enabled = enabled;
            }

            public override string ToString()
            {
                return Kind + " \"" + Caption + "\"" + (Value.Length > 0 ? " = " + Value : "") + (Enabled ? "" : " (disabled)");
            }
        }

        // One gesture on one IMGUI control: the index-th of that kind and caption.
        internal sealed class Gesture
        {
            public string Kind, Caption, Text;
            public int Index;
            public float Fraction;
        }

        private static readonly List<Event> events = new List<Event>();
        private static readonly List<GameObject> clicks = new List<GameObject>();

        // The controls drawn in the last OnGUI pass of the last frame.
        public static readonly List<Control> Controls = new List<Control>();

        public static void Press(string caption, int index = 1) { Tap("button", caption, index); }
        public static void Toggle(string caption, int index = 1) { Tap("toggle", caption, index); }

        private static void Tap(string kind, string caption, int index)
        {
            var gesture = new Gesture { Kind = kind, Caption = caption, Index = index };
            events.Add(new Event(EventType.MouseDown, gesture));
            events.Add(new Event(EventType.MouseUp, gesture));
        }

        public static void Type(string controlName, string text)
        {
            events.Add(new Event(EventType.KeyDown, new Gesture { Kind = "field", Caption = controlName, Index = 1, Text = text }));
        }

        public static void Slide(int index, float fraction)
        {
            events.Add(new Event(EventType.MouseDrag, new Gesture { Kind = "slider", Caption = "", Index = index, Fraction = fraction }));
        }

        public static void Key(KeyCode key) { Input.down.Add(key); }
        public static void Mouse(float x, float y) { Input.mousePosition = new Vector3(x, y, 0f); }
        public static void Click(GameObject target) { clicks.Add(target); }

        public static void Step(System.Action gameUpdate = null)
        {
            Time.frameCount++;
            Time.unscaledTime += 1f / 60f;
            foreach (GameObject target in clicks)
            {
                foreach (var handler in target.components.OfType<IPointerClickHandler>().ToList()) handler.OnPointerClick(new PointerEventData());
            }
            gameUpdate?.Invoke();
            Send("Update");
            events.Add(new Event(EventType.Repaint, null));
            foreach (Event e in events)
            {
                Event.current = e;
                Controls.Clear();
                GUI.BeginPass();
                Send("OnGUI");
            }
            events.Clear();
            clicks.Clear();
            Input.down.Clear();
            Object.Flush();
        }

        private static void Send(string message)
        {
            foreach (MonoBehaviour behaviour in MonoBehaviour.live.ToList())
            {
                if (!behaviour.destroyed && behaviour.enabled && behaviour.gameObject.activeInHierarchy) behaviour.Send(message);
            }
        }
    }
}
