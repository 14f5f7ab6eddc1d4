/*
 * Tracks the text assets a Unity game loads through Resources.Load when their name starts with a
 * language prefix, and can swap in translations from plaintext files. A Harmony postfix records
 * each such load in the shared LoadedTextAssetsInfo list. If a matching plaintext file exists in
 * the custom folder, the postfix re-encrypts it and hands the caller a new TextAsset instead.
 * Awake creates the data folders and installs the patch. Update maps F1 to dumping decrypted
 * copies of the tracked assets, F2 to toggling hot-loading, and F3 to marking every entry for
 * reload and asking the game to re-switch language so fresh loads pass through the postfix.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using TeamCherry.Localization;
using UnityEngine;


namespace Dalmemex.SilksongMod
{
    [BepInPlugin("com.Dalmemex.SilksongMod", "EasyTranslation by dalmemex", "1.0.0")]
    public class DalmemexSilksongModPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake so the static Harmony postfix, which has no plugin instance, can log
        /// through the plugin's logger.
        /// </summary>
        internal static ManualLogSource ModLogger;
        /// <summary>
        /// Holds one entry per distinct Resources.Load path, added by the postfix and read by dump
        /// and force reload; entries are never removed.
        /// </summary>
        internal static List<TextAssetInfo> LoadedTextAssetsInfo = new List<TextAssetInfo>();
        /// <summary>
        /// Read by the postfix on every matching load; while true, an existing custom file replaces
        /// the asset even when no reload is pending.
        /// </summary>
        internal static bool ShouldHotloadAssets = true; // Default to true for hot-loading
        internal const string DefaultLanguagePrefix = "EN_";
        /// <summary>
        /// Matched with StartsWith against asset names; its trailing underscores are trimmed for
        /// folder names, so "EN_" gives "Dumps_EN" and "Custom_EN_Plaintext".
        /// </summary>
        internal static string CurrentLanguagePrefix = DefaultLanguagePrefix;


        /// <summary>
        /// Used as the Rijndael key by both EncryptString and DecryptString; its UTF-8 length must
        /// be a valid Rijndael key size or assigning it throws CryptographicException.
        /// </summary>
        private static readonly byte[] EncryptionKey = Encoding.UTF8.GetBytes("REPLACE_WITH_32_BYTE_KEY_0000000");

        /// <summary>
        /// Creates the Data, Dumps and Custom folders before patching, so the dump step can write
        /// into an existing folder.
        /// </summary>
        void Awake()
        {
            ModLogger = Logger;
            Logger.LogInfo("EasyTranslation by dalmemex is loaded!");

            // --- Set up Data and Dumps directories ---
            string modDataFolder = Path.Combine(Paths.PluginPath, "EasyTranslation", "Data");
            if (!Directory.Exists(modDataFolder))
            {
                Directory.CreateDirectory(modDataFolder);
            }

            string dumpsDirectory = Path.Combine(modDataFolder, "Dumps_" + CurrentLanguagePrefix.TrimEnd('_'));
            if (!Directory.Exists(dumpsDirectory))
            {
                Directory.CreateDirectory(dumpsDirectory);
            }

            string customFilesDirectory = Path.Combine(modDataFolder, "Custom_" + CurrentLanguagePrefix.TrimEnd('_') + "_Plaintext");
            if (!Directory.Exists(customFilesDirectory))
            {
                Directory.CreateDirectory(customFilesDirectory);
            }

            // --- Apply Harmony Patch ---
            new Harmony("com.Dalmemex.SilksongMod").PatchAll();

            Logger.LogInfo($"Language Prefix for Dumps/Custom: '{CurrentLanguagePrefix}'");
            Logger.LogInfo($"Mod data directory: '{modDataFolder}'");
            Logger.LogInfo($"Press F1 to dump all tracked '{CurrentLanguagePrefix}' TextAssets (decrypted).");
            Logger.LogInfo($"Hot-loading assets is ENABLED by default. Press F2 to toggle.");
            Logger.LogInfo($"Press F3 to force reload and apply custom '{CurrentLanguagePrefix}' TextAssets.");
        }

        /// <summary>
        /// Each key is checked on its own each frame, so keys pressed in the same frame run in the
        /// order F1, F2, F3.
        /// </summary>
        void Update()
        {
            if (Input.GetKeyDown(KeyCode.F1))
            {
                Logger.LogInfo("F1 pressed! Dumping all tracked TextAssets...");
                DumpAllLoadedTextAssets();
            }
            if (Input.GetKeyDown(KeyCode.F2))
            {
                ShouldHotloadAssets = !ShouldHotloadAssets;
                Logger.LogInfo($"F2 pressed! Hot-loading assets is now {(ShouldHotloadAssets ? "ENABLED" : "DISABLED")}.");
            }
            if (Input.GetKeyDown(KeyCode.F3)) // Force reload feature
            {
                Logger.LogInfo("F3 pressed! Attempting to force reload all TextAssets...");
                ForceReloadAllTextAssets();
            }
        }

        void DumpAllLoadedTextAssets()
        {
            // Rebuilds the same path Awake created, from the current prefix.
            string dumpDirectory = Path.Combine(Path.Combine(Paths.PluginPath, "EasyTranslation", "Data"), "Dumps_" + CurrentLanguagePrefix.TrimEnd('_'));

            foreach (TextAssetInfo assetInfo in LoadedTextAssetsInfo)
            {
                // Unity's overloaded null check also treats destroyed assets as null, so entries
                // whose asset was unloaded are skipped.
                if (assetInfo.Asset == null) continue;

                string fileName = assetInfo.Asset.name + ".txt";
                string outputPath = Path.Combine(dumpDirectory, fileName);
                string decryptedContent = string.Empty;

                // Refills the cached text from the live asset when the entry holds none.
                if (string.IsNullOrEmpty(assetInfo.RawContent))
                {
                    assetInfo.RawContent = assetInfo.Asset.text;
                }

                if (string.IsNullOrEmpty(assetInfo.RawContent))
                {
                    Logger.LogWarning($"Skipping dump for '{assetInfo.Asset.name}' (Original Path: {assetInfo.OriginalPath}) because its content is empty.");
                    continue;
                }

                // IsEncrypted comes from the Base64 test at load time, or is forced true after a
                // custom replacement.
                if (assetInfo.IsEncrypted)
                {
                    try
                    {
                        // Decrypt failures still produce a dump file, with a header line stating
                        // the failure above the raw text.
                        decryptedContent = DecryptString(assetInfo.RawContent);
                        Logger.LogInfo($"Dumped decrypted '{assetInfo.Asset.name}' (Original Path: {assetInfo.OriginalPath}) to {outputPath}");
                    }
                    catch (FormatException)
                    {
                        Logger.LogWarning($"'{assetInfo.Asset.name}' (Original Path: {assetInfo.OriginalPath}) content is not valid Base64. Dumping raw content.");
                        decryptedContent = "--- DECRYPTION FAILED (NOT BASE64 OR CORRUPT). DUMPING RAW CONTENT BELOW ---\n" + assetInfo.RawContent;
                    }
                    catch (CryptographicException)
                    {
                        Logger.LogWarning($"Failed to decrypt '{assetInfo.Asset.name}' (Original Path: {assetInfo.OriginalPath}) with provided key. Dumping raw content.");
                        decryptedContent = "--- DECRYPTION FAILED (WRONG KEY / CORRUPT DATA). DUMPING RAW CONTENT BELOW ---\n" + assetInfo.RawContent;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError($"An unexpected error occurred during decryption of '{assetInfo.Asset.name}' (Original Path: {assetInfo.OriginalPath}): {ex.Message}. Dumping raw content.");
                        decryptedContent = "--- DECRYPTION FAILED (" + ex.GetType().Name + "). DUMPING RAW CONTENT BELOW ---\n" + assetInfo.RawContent;
                    }
                }
                else
                {
                    Logger.LogInfo($"'{assetInfo.Asset.name}' (Original Path: {assetInfo.OriginalPath}) content was not marked as encrypted. Dumping raw content.");
                    decryptedContent = "--- CONTENT NOT MARKED AS ENCRYPTED (DUMPING RAW) ---\n" + assetInfo.RawContent;
                }

                try
                {
                    // The file is named after the asset, so two paths loading assets with the same
                    // name overwrite each other's dump.
                    File.WriteAllText(outputPath, decryptedContent, Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Failed to write dump file for '{assetInfo.Asset.name}' to {outputPath}: {ex.Message}");
                }
            }
            Logger.LogInfo("Finished dumping all tracked TextAssets.");
        }

        /// <summary>
        /// Only sets flags and asks the game to reload; the actual replacement happens in the
        /// postfix when the game next loads each path.
        /// </summary>
        void ForceReloadAllTextAssets()
        {
            foreach (TextAssetInfo assetInfo in LoadedTextAssetsInfo)
            {
                assetInfo.PendingReload = true;
            }

            // Attempt to trigger game localization refresh
            if (GameManager.instance != null)
            {
                GameManager.instance.RefreshLocalization();
                // Also switch language to force refresh all localized strings.
                // Try to get existing language and re-switch.
                LanguageCode currentLanguage;
                // Use reflection to call public static CurrentLanguage() from Language class
                MethodInfo currentLanguageMethod = typeof(Language).GetMethod("CurrentLanguage", BindingFlags.Public | BindingFlags.Static);
                if (currentLanguageMethod != null)
                {
                    currentLanguage = (LanguageCode)currentLanguageMethod.Invoke(null, null);
                }
                else
                {
                    // Fallback if CurrentLanguage() cannot be found
                    currentLanguage = LanguageCode.EN;
                    Logger.LogWarning("Could not determine current game language. Falling back to English for SwitchLanguage call.");
                }
                // Re-selecting a language is what makes the game load its localized text assets
                // again, which lets the postfix consume PendingReload.
                Language.SwitchLanguage(currentLanguage);
            }
            else
            {
                Logger.LogWarning("GameManager.instance not found. Cannot trigger game localization refresh.");
            }
            Logger.LogInfo("Forced reload initiated. UI elements should refresh shortly if game logic triggers reloads.");
        }


        /// <summary>
        /// Reverses EncryptString: Base64 decode, then Rijndael decryption with the shared key, ECB
        /// mode, PKCS7 padding and the default block size. Malformed Base64 throws FormatException
        /// and bad padding throws CryptographicException; the dump step catches both.
        /// </summary>
        private static string DecryptString(string encryptedBase64)
        {
            if (string.IsNullOrEmpty(encryptedBase64))
                throw new ArgumentException("Encrypted string cannot be null or empty.", nameof(encryptedBase64));

            // Throws FormatException before any cipher work if the text is not Base64.
            byte[] cipherText = Convert.FromBase64String(encryptedBase64);

            using (var rijndael = new RijndaelManaged())
            {
                rijndael.Key = EncryptionKey;
                rijndael.Mode = CipherMode.ECB;
                rijndael.Padding = PaddingMode.PKCS7;

                using (var transform = rijndael.CreateDecryptor())
                {
                    byte[] plainBytes = transform.TransformFinalBlock(cipherText, 0, cipherText.Length);
                    return Encoding.UTF8.GetString(plainBytes);
                }
            }
        }

        /// <summary>
        /// Returns an empty string for empty input rather than ciphertext, so an empty custom file
        /// yields a replacement asset with empty text. For any other input, DecryptString of the
        /// result gives back the original text.
        /// </summary>
        public static string EncryptString(string plainText)
        {
            if (string.IsNullOrEmpty(plainText)) return "";
            byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);

            using (var rijndael = new RijndaelManaged())
            {
                rijndael.Key = EncryptionKey;
                rijndael.Mode = CipherMode.ECB;
                rijndael.Padding = PaddingMode.PKCS7;

                using (var transform = rijndael.CreateEncryptor())
                {
                    byte[] encryptedBytes = transform.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
                    return Convert.ToBase64String(encryptedBytes);
                }
            }
        }

        /// <summary>
        /// Tests whether an asset's text looks like Base64 ciphertext. Input with a length not
        /// divisible by 4 is rejected, so "abc" gives false, and spaces or line breaks reject it
        /// too. Only text that then decodes without a FormatException passes, as "abcd" does.
        /// </summary>
        internal static bool IsBase64String(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length % 4 != 0) return false;
            if (s.Contains(" ") || s.Contains("\n") || s.Contains("\r"))
            {
                return false;
            }
            try
            {
                Convert.FromBase64String(s);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        // Helper class to store TextAsset info for dumping more efficiently
        public class TextAssetInfo
        {
            public TextAsset Asset;
            public string OriginalPath;
            public string RawContent;
            public bool IsEncrypted;
            /// <summary>
            /// Set by F3 for every entry and cleared by the postfix once that path loads again and
            /// either has a custom file applied or is found to have none.
            /// </summary>
            public bool PendingReload; // Flag for forced reload
        }
    }

    /// <summary>
    /// Targets UnityEngine.Resources so the postfix below can hook Load.
    /// </summary>
    [HarmonyPatch(typeof(UnityEngine.Resources))]
    public static class ResourcesLoadPatch
    {
        /// <summary>
        /// Runs after Resources.Load(string, Type); Harmony passes the arguments by position as __0
        /// and __1, and __result by reference so it can be replaced.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("Load", new Type[] { typeof(string), typeof(Type) })]
        public static void Postfix(string __0, Type __1, ref UnityEngine.Object __result)
        {
            string path = __0;
            Type assetType = __1;

            // Only loads that ask for exactly TextAsset are handled; generic or single-argument
            // overloads are not this method.
            if (__result != null && assetType == typeof(TextAsset))
            {
                TextAsset textAsset = __result as TextAsset;
                if (textAsset != null && textAsset.name.StartsWith(DalmemexSilksongModPlugin.CurrentLanguagePrefix))
                {
                    // Marks the text as encrypted when it passes the Base64 test.
                    bool contentIsEncrypted = !string.IsNullOrEmpty(textAsset.text) && DalmemexSilksongModPlugin.IsBase64String(textAsset.text);

                    // Linear search by load path, so repeated loads of one path update a single
                    // entry.
                    var assetInfo = DalmemexSilksongModPlugin.LoadedTextAssetsInfo.Find(info => info.OriginalPath == path);
                    if (assetInfo == null)
                    {
                        assetInfo = new DalmemexSilksongModPlugin.TextAssetInfo
                        {
                            Asset = textAsset,
                            OriginalPath = path,
                            RawContent = textAsset.text,
                            IsEncrypted = contentIsEncrypted,
                            PendingReload = false
                        };
                        DalmemexSilksongModPlugin.LoadedTextAssetsInfo.Add(assetInfo);
                    }
                    else
                    {
                        // Asset keeps whichever object was stored earlier; only the replacement
                        // branch below reassigns it.
                        assetInfo.RawContent = textAsset.text;
                        assetInfo.IsEncrypted = contentIsEncrypted;
                    }

                    // --- Hot-Loading / Forced Reload Logic ---
                    if (DalmemexSilksongModPlugin.ShouldHotloadAssets || assetInfo.PendingReload)
                    {
                        string customFilesDirectory = Path.Combine(Path.Combine(Paths.PluginPath, "EasyTranslation", "Data"), "Custom_" + DalmemexSilksongModPlugin.CurrentLanguagePrefix.TrimEnd('_') + "_Plaintext");
                        string fileName = textAsset.name + ".txt";
                        string customFilePath = Path.Combine(customFilesDirectory, fileName);

                        if (File.Exists(customFilePath))
                        {
                            try
                            {
                                string customPlainTextContent = File.ReadAllText(customFilePath, Encoding.UTF8);
                                string encryptedCustomContent = DalmemexSilksongModPlugin.EncryptString(customPlainTextContent);

                                // Re-encrypts the plaintext so the replacement has the same Base64
                                // ciphertext form that the dump step decrypts. It keeps the
                                // original name so later name-prefix checks and dump file names
                                // still match.
                                TextAsset customAsset = new TextAsset(encryptedCustomContent);
                                customAsset.name = textAsset.name;

                                // Assigning the ref result changes the object the caller of
                                // Resources.Load receives.
                                __result = customAsset;

                                DalmemexSilksongModPlugin.ModLogger.LogInfo($"[{(assetInfo.PendingReload ? "RELOADED" : "HOTLOAD")}] Replaced '{textAsset.name}' (Original Path: {path}) with custom content from '{customFilePath}'");
                                assetInfo.Asset = customAsset;
                                assetInfo.RawContent = encryptedCustomContent;
                                assetInfo.IsEncrypted = true;
                                assetInfo.PendingReload = false; // Clear pending reload flag after applying
                            }
                            catch (Exception ex)
                            {
                                // On failure the original asset is returned and PendingReload
                                // stays set, so the next load of this path tries again.
                                DalmemexSilksongModPlugin.ModLogger.LogError($"[{(assetInfo.PendingReload ? "RELOAD_FAIL" : "HOTLOAD_FAIL")}] Failed to load or encrypt custom '{textAsset.name}' from '{customFilePath}' (Original Path: {path}): {ex.Message}");
                            }
                        }
                        else if (assetInfo.PendingReload)
                        {
                            DalmemexSilksongModPlugin.ModLogger.LogWarning($"[RELOAD_SKIP] Reload requested for '{textAsset.name}' (Original Path: {path}), but no custom file found at '{customFilePath}'.");
                            // Clears the flag when no custom file exists, so later loads do not
                            // log this warning again.
                            assetInfo.PendingReload = false; // Clear if no file exists
                        }
                    }
                }
            }
        }
    }
}
