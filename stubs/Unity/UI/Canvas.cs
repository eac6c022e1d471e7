// Stand-in for Unity's UI module (UnityEngine.UIModule: Canvas, CanvasGroup, CanvasRenderer):
// written from this project's callers, not Unity's code. Settings only; nothing is rendered.
using System;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay }

    [Flags]
    public enum AdditionalCanvasShaderChannels
    {
        None = 0,
        TexCoord1 = 1,
        Normal = 2,
        Tangent = 4
    }

    public sealed class Canvas : Behaviour
    {
        [SerializeField] private RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        [SerializeField] private bool m_OverrideSorting;
        [SerializeField] private int m_SortingOrder;
        [SerializeField] private AdditionalCanvasShaderChannels m_AdditionalShaderChannelsFlag = AdditionalCanvasShaderChannels.None;

        public RenderMode renderMode { get => m_RenderMode; set => m_RenderMode = value; }
        public bool overrideSorting { get => m_OverrideSorting; set => m_OverrideSorting = value; }
        public int sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }
        public AdditionalCanvasShaderChannels additionalShaderChannels
        {
            get => m_AdditionalShaderChannelsFlag;
            set => m_AdditionalShaderChannelsFlag = value;
        }

        /// <summary>No layout or batching to bring up to date in the stand-in.</summary>
        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        [SerializeField] private float m_Alpha = 1f;

        public float alpha { get => m_Alpha; set => m_Alpha = value; }
    }

    public sealed class CanvasRenderer : Component
    {
    }
}
