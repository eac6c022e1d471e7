// Stand-in for Unity's uGUI package (com.unity.ugui: Selectable, Button, legacy InputField):
// written from this project's callers, not Unity's code. A click is delivered by the host through
// Button.OnPointerClick. onClick is serialized, and its run-time listeners are not, so a cloned
// button keeps its state and starts with a click event of its own.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private Graphic m_TargetGraphic;

        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public Graphic targetGraphic { get => m_TargetGraphic; set => m_TargetGraphic = value; }

        public virtual bool IsInteractable() => m_Interactable;

        /// <summary>True while this field is the current EventSystem's selection and can take input.</summary>
        internal bool IsSelectedForInput()
        {
            EventSystem es = EventSystem.current;
            return es != null && isActiveAndEnabled && IsInteractable() && es.currentSelectedGameObject == gameObject;
        }
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        /// <summary>Invokes onClick when the button is active in the hierarchy, enabled and interactable.</summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (this == null || !isActiveAndEnabled || !IsInteractable()) return;
            m_OnClick.Invoke();
        }
    }

    public class InputField : Selectable
    {
        [SerializeField] private string m_Text = "";

        public string text { get => m_Text; set => m_Text = value ?? ""; }

        /// <summary>True while the field is the current EventSystem's selection (only the host selects UI here).</summary>
        public bool isFocused => IsSelectedForInput();
    }
}
