// Stand-in for Unity's UI, UnityEvents and TextMeshPro: the members src/ names.
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> m_listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => m_listeners.Add(call);

        public void Invoke()
        {
            foreach (var call in m_listeners.ToArray()) call();
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic { }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEngine.Events.UnityEvent { }

        /// <summary>
        /// Nothing here ever raises onClick; a Unity Button invokes it when it is clicked or
        /// submitted while interactable.
        /// </summary>
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public bool enableAutoSizing;
        public float fontSize = 24f;
        public float fontSizeMax = 72f;
        public float fontSizeMin = 18f;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
