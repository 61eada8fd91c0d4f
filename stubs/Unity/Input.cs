// Stand-in for the game engine's input system: the host sets the mouse position and presses keys.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    [System.Serializable]
    public class InputAction
    {
        internal static readonly List<InputAction> enabledActions = new List<InputAction>();
        [SerializeField] internal List<string> bindingPaths = new List<string>();

        public struct CallbackContext { }

        public event System.Action<CallbackContext> performed;
        public IReadOnlyList<string> bindings => bindingPaths;
        public bool enabled => enabledActions.Contains(this);

        public void AddBinding(string path) => bindingPaths.Add(path);

        public void Enable()
        {
            if (!enabled) enabledActions.Add(this);
        }

        public void Disable() => enabledActions.Remove(this);

        internal void Perform() => performed?.Invoke(new CallbackContext());
    }

    public static class Keyboard
    {
        /// <summary>The host presses a key, e.g. "escape": every enabled action bound to it performs.</summary>
        public static void Press(string key)
        {
            foreach (InputAction action in InputAction.enabledActions.ToArray())
                if (action.bindingPaths.Contains("<Keyboard>/" + key)) action.Perform();
        }
    }

    public class Vector2Control
    {
        /// <summary>Set by the host.</summary>
        public Vector2 value;
        public Vector2 ReadValue() => value;
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public Vector2Control position { get; } = new Vector2Control();
    }
}
