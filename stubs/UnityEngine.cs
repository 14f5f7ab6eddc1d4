// Stand-in for the Unity engine (not rebuilt here): only the members EasyTranslation calls,
// plus what the host needs to drive it. The game folder is the current directory.
using System;
using System.IO;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
    }

    // Unity calls Awake and Update by name.
    public class MonoBehaviour : Object
    {
    }

    public class TextAsset : Object
    {
        public TextAsset(string text)
        {
            this.text = text;
        }

        public string text { get; }
    }

    public enum KeyCode
    {
        F1,
        F2,
        F3
    }

    public static class Input
    {
        // Set by the frame loop (or a test) to the key that is down in the current frame.
        public static KeyCode? KeyDownThisFrame;

        public static bool GetKeyDown(KeyCode key)
        {
            return KeyDownThisFrame == key;
        }
    }

    public class Resources
    {
        // Stands in for the game's built-in resources: Resources/<path>.txt under the game folder.
        public static Object Load(string path, Type systemTypeInstance)
        {
            // The type is ignored here. Unity loads only an asset of that type.
            string file = Path.Combine("Resources", path + ".txt");
            if (!File.Exists(file)) return null;
            return new TextAsset(File.ReadAllText(file)) { name = Path.GetFileNameWithoutExtension(file) };
        }
    }
}
