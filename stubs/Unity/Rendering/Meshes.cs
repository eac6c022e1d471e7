// Stand-in for Unity's core module (UnityEngine.Mesh, Material, MeshFilter, Renderer,
// MeshRenderer): written from this project's callers, not Unity's code. References and the
// enabled flag only; nothing is drawn.
namespace UnityEngine
{
    public sealed class Mesh : Object
    {
    }

    public class Material : Object
    {
    }

    public sealed class MeshFilter : Component
    {
        [SerializeField] private Mesh m_Mesh;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    }

    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material[] m_Materials = new Material[0];

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }

        /// <summary>A copy of the material list, as in Unity; assign a whole array to change it.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value != null ? (Material[])value.Clone() : new Material[0];
        }
    }

    public class MeshRenderer : Renderer
    {
    }
}
