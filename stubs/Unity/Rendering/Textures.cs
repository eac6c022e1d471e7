// Stand-in for Unity's core module (UnityEngine.Texture, Texture2D, Sprite, Resources): written
// from this project's callers, not Unity's code. A texture keeps its size, wrap mode and the pixels
// last set; nothing is uploaded anywhere. This build ships no Resources folder, so every
// Resources.Load finds nothing.
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }

    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        [SerializeField] private int m_Width;
        [SerializeField] private int m_Height;
        [SerializeField] private TextureWrapMode m_WrapMode = TextureWrapMode.Repeat;

        public int width => m_Width;
        public int height => m_Height;
        public TextureWrapMode wrapMode { get => m_WrapMode; set => m_WrapMode = value; }

        internal void SetSize(int w, int h)
        {
            m_Width = w;
            m_Height = h;
        }
    }

    public sealed class Texture2D : Texture
    {
        [SerializeField] private TextureFormat m_Format;
        [SerializeField] private bool m_MipChain;
        [SerializeField] private Color[] m_Pixels;
        [SerializeField] private bool m_IsReadable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture dimensions must not be negative.");
            SetSize(width, height);
            m_Format = textureFormat;
            m_MipChain = mipChain;
            m_Pixels = new Color[width * height];
        }

        // Used when Instantiate copies a texture.
        private Texture2D() { }

        public void SetPixels(Color[] colors)
        {
            if (!m_IsReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < width * height) throw new ArgumentException("Array size must be at least width*height.");
            Array.Copy(colors, m_Pixels, width * height);
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) m_IsReadable = false;
        }
    }

    public sealed class Sprite : Object
    {
        [SerializeField] private Texture2D m_Texture;

        private Sprite() { }

        public Texture2D texture => m_Texture;

        /// <summary>Host-facing: a sprite showing the given area of a texture.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite { m_Texture = texture };
        }
    }

    public static class Resources
    {
        /// <summary>Always null: this build ships no Resources folder.</summary>
        public static T Load<T>(string path) where T : Object => null;
    }
}
