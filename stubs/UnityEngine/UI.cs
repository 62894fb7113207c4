/*
 * Stand-in for the Unity engine's uGUI (UnityEngine.UI) and event system (UnityEngine.EventSystems):
 * graphics keep their values, and a click on an object reaches every click handler on it.
 */
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public sealed class PointerEventData { }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public sealed class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public sealed class GraphicRaycaster : Behaviour { }

    public sealed class Button : Behaviour, IPointerClickHandler
    {
        public sealed class ButtonClickedEvent
        {
            private readonly List<Action> listeners = new List<Action>();
            public void AddListener(Action call) { listeners.Add(call); }
            public void Invoke() { foreach (Action call in listeners.ToArray()) call(); }
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        public bool interactable { get; set; } = true;

        /// <summary>
        /// The event data is ignored, so any click counts, unlike uGUI, where a Button answers only
        /// the left mouse button.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (enabled && interactable && gameObject.activeInHierarchy) onClick.Invoke();
        }
    }
}
