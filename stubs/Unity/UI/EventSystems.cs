// Stand-in for Unity's uGUI package (com.unity.ugui: UnityEngine.EventSystems): written from this
// project's callers, not Unity's code. Nothing selects UI on its own here: the selection changes
// only when the host (or the game) calls SetSelectedGameObject, and the pointer is never over UI.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    public class EventSystem : UIBehaviour
    {
        // Enabled systems in the order they were enabled; the last one is current.
        private static readonly List<EventSystem> s_enabled = new List<EventSystem>();

        private GameObject m_CurrentSelected;

        /// <summary>The most recently enabled EventSystem that is still enabled, or null.</summary>
        public static EventSystem current => s_enabled.Count > 0 ? s_enabled[s_enabled.Count - 1] : null;

        public GameObject currentSelectedGameObject => m_CurrentSelected;

        public void SetSelectedGameObject(GameObject selected) => m_CurrentSelected = selected;

        /// <summary>The stand-in has no pointer over any UI.</summary>
        public bool IsPointerOverGameObject() => false;

        private void OnEnable()
        {
            s_enabled.Remove(this);
            s_enabled.Add(this);
        }

        private void OnDisable() => s_enabled.Remove(this);
    }

    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }
    }
}
