// Stand-in for Hollow Knight: Silksong's own code (not rebuilt here): only the members EasyTranslation calls,
// plus what the host needs to boot it. Sheets are Resources/Languages/<CODE>_*.txt under the game folder.
using System.IO;
using UnityEngine;

public class GameManager
{
    public static GameManager instance;

    public void RefreshLocalization()
    {
        // The game redraws its localised UI here; there is no UI in this stand-in.
    }
}

namespace TeamCherry.Localization
{
    public enum LanguageCode
    {
        EN
    }

    public static class Language
    {
        private static LanguageCode currentLanguage = LanguageCode.EN;

        public static LanguageCode CurrentLanguage()
        {
            return currentLanguage;
        }

        // Loads each of the language's sheets through Resources.Load, as the game does.
        public static void SwitchLanguage(LanguageCode code)
        {
            currentLanguage = code;
            string folder = Path.Combine("Resources", "Languages");
            if (!Directory.Exists(folder)) return;
            foreach (string file in Directory.GetFiles(folder, code + "_*.txt"))
            {
                Resources.Load("Languages/" + Path.GetFileNameWithoutExtension(file), typeof(TextAsset));
            }
        }
    }
}
