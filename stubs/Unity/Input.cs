/*
 * Stand-in for the engine's input (UnityEngine.InputSystem): one mouse and one keyboard, which
 * the host moves, presses and scrolls. A press and a scroll last for the frame that follows them.
 */
namespace UnityEngine.InputSystem
{
    public sealed class ButtonControl
    {
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }

        public void Press() => isPressed = wasPressedThisFrame = true;

        public void Release() => isPressed = false;

        internal void EndFrame() => wasPressedThisFrame = false;
    }

    public sealed class Vector2Control
    {
        private Vector2 value;

        public Vector2 ReadValue() => value;

        public void Set(Vector2 value) => this.value = value;
    }

    public sealed class Mouse
    {
        public static Mouse current { get; } = new();

        /// <summary>In screen pixels, y counted from the bottom.</summary>
        public Vector2Control position { get; } = new();
        public ButtonControl leftButton { get; } = new();
        public Vector2Control scroll { get; } = new();

        internal void EndFrame()
        {
            leftButton.EndFrame();
            scroll.Set(Vector2.zero);
        }
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; } = new();

        public ButtonControl escapeKey { get; } = new();

        internal void EndFrame() => escapeKey.EndFrame();
    }
}
