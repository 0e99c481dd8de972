// Stand-in for Unity's Input System (Unity.InputSystem): named actions bound to one path, and
// the one call the example makes to press and release a key.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        internal static readonly List<InputAction> All = new List<InputAction>();

        public string name { get; }
        public string bindingPath { get; }
        public bool enabled { get; private set; }

        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public InputAction(string name, string bindingPath)
        {
            this.name = name;
            this.bindingPath = bindingPath;
            All.Add(this);
        }

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;

        internal void Fire(bool down) => (down ? performed : canceled)?.Invoke(new CallbackContext { action = this });

        public struct CallbackContext
        {
            public InputAction action { get; internal set; }
        }
    }

    public static class InputSystem
    {
        /// <summary>Stand-in only: presses and releases the key at this path, as a player's keyboard would.</summary>
        public static void PressAndRelease(string path)
        {
            List<InputAction> bound = InputAction.All.FindAll(
                a => a.enabled && string.Equals(a.bindingPath, path, StringComparison.OrdinalIgnoreCase));
            bound.ForEach(a => a.Fire(true));
            bound.ForEach(a => a.Fire(false));
        }
    }
}
