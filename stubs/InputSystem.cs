// Stand-in for the engine's Input System package: an action that the host presses.
using System;

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        public struct CallbackContext
        {
        }

        public event Action<CallbackContext> started;

        private bool enabled;

        public void Enable()
        {
            enabled = true;
        }

        public void Disable()
        {
            enabled = false;
        }

        // Called by the host when the key goes down; a disabled action ignores it.
        public void Press()
        {
            if (enabled && started != null)
            {
                started(new CallbackContext());
            }
        }
    }
}
