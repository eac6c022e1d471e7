// Stand-in for Unity's animation module (UnityEngine.Animator, RuntimeAnimatorController,
// AnimatorCullingMode): written from this project's callers, not Unity's code. No state machine
// runs: the animator remembers the state last played and the parameters last set, which the host
// reads through CurrentState, CurrentNormalizedTime and Parameters.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate }

    public class RuntimeAnimatorController : Object
    {
    }

    public class Animator : Behaviour
    {
        [SerializeField] private RuntimeAnimatorController m_Controller;
        [SerializeField] private bool m_ApplyRootMotion;
        [SerializeField] private AnimatorCullingMode m_CullingMode = AnimatorCullingMode.AlwaysAnimate;

        private readonly Dictionary<string, object> _parameters = new Dictionary<string, object>();

        public RuntimeAnimatorController runtimeAnimatorController { get => m_Controller; set => m_Controller = value; }
        public bool applyRootMotion { get => m_ApplyRootMotion; set => m_ApplyRootMotion = value; }
        public AnimatorCullingMode cullingMode { get => m_CullingMode; set => m_CullingMode = value; }

        /// <summary>Host-facing: the state name given to the last Play, or null.</summary>
        public string CurrentState { get; private set; }

        /// <summary>Host-facing: the normalized time given to the last Play.</summary>
        public float CurrentNormalizedTime { get; private set; }

        /// <summary>Host-facing: floats, bools, and triggers (true while set) by name.</summary>
        public IReadOnlyDictionary<string, object> Parameters => _parameters;

        public void Play(string stateName, int layer, float normalizedTime)
        {
            CurrentState = stateName;
            CurrentNormalizedTime = normalizedTime;
        }

        public void SetFloat(string name, float value) => _parameters[name] = value;

        public void SetBool(string name, bool value) => _parameters[name] = value;

        public void SetTrigger(string name) => _parameters[name] = true;

        public void ResetTrigger(string name) => _parameters[name] = false;


    }
}
