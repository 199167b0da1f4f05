// Stand-in for the BepInEx mod loader's KeyboardShortcut (not the real BepInEx): a key that is
// read through the engine's Input in the frame it goes down.
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }

        public KeyboardShortcut(KeyCode mainKey)
        {
            MainKey = mainKey;
        }

        public bool IsDown()
        {
            return Input.GetKeyDown(MainKey);
        }
    }
}
