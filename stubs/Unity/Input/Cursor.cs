// Stand-in for Unity's core module (UnityEngine.Cursor, CursorLockMode): written from this
// project's callers, not Unity's code. Holds the state the game asks for; there is no OS cursor.
namespace UnityEngine
{
    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static bool visible { get; set; } = true;
    }
}
