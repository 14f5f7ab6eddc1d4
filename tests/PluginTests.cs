/*
 * Checks how the plug-in treats the game's English language sheets that are loaded through
 * Resources.Load, by calling its non-public Awake and Update through reflection. A file in
 * Custom_EN_Plaintext replaces the sheet of the same name, and the game gets it back AES-encrypted
 * and Base64-encoded with the plug-in's key. F1 dumps each loaded English sheet to Dumps_EN,
 * decrypted where it can be. F2 toggles the replacement, and F3 reapplies custom files through
 * GameManager.instance. Each test uses its own sheet names because all of them share one folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Dalmemex.SilksongMod;
using TeamCherry.Localization;
using UnityEngine;
using Xunit;

// Drives the plug-in as BepInEx and the game join it. Its state is static, so every test is in this one class
// (xunit runs them one at a time) and Awake runs once, in a temporary game folder.
public class PluginTests
{
    static readonly DalmemexSilksongModPlugin Plugin = new DalmemexSilksongModPlugin();
    static readonly string DataFolder;

    static PluginTests()
    {
        // A fresh GUID-named folder keeps files from earlier runs out of the sheets and dumps.
        string gameFolder = Path.Combine(Path.GetTempPath(), "EasyTranslationTests-" + Guid.NewGuid());
        Directory.CreateDirectory(Path.Combine(gameFolder, "Resources", "Languages"));
        // This must come before Awake, because the stubbed Paths.PluginPath and Resources.Load
        // both resolve against the current directory.
        Directory.SetCurrentDirectory(gameFolder);
        DataFolder = Path.Combine(gameFolder, "BepInEx", "plugins", "EasyTranslation", "Data");
        Call("Awake");
    }

    static void Call(string method) =>
        typeof(DalmemexSilksongModPlugin).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Plugin, null);

    static void Press(KeyCode key)
    {
        Input.KeyDownThisFrame = key;
        Call("Update");
        // Clearing the key stops later Update calls from seeing it as still pressed.
        Input.KeyDownThisFrame = null;
    }

    static void Sheet(string name, string text) => File.WriteAllText(Path.Combine("Resources", "Languages", name + ".txt"), text);

    static void Custom(string name, string text) => File.WriteAllText(Path.Combine(DataFolder, "Custom_EN_Plaintext", name + ".txt"), text);

    static TextAsset Load(string name) => (TextAsset)Resources.Load("Languages/" + name, typeof(TextAsset));

    static string DumpPath(string name) => Path.Combine(DataFolder, "Dumps_EN", name + ".txt");

    static Aes GameCipher()
    {
        var aes = Aes.Create();
        // Reads the plug-in's private static EncryptionKey, so the tests encrypt and decrypt
        // exactly as the plug-in does.
        aes.Key = (byte[])typeof(DalmemexSilksongModPlugin).GetField("EncryptionKey", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        return aes;
    }

    [Fact]
    public void TracksOnlyEnglishSheetsAndDumpsPlainOnesRaw()
    {
        Assert.True(Directory.Exists(Path.Combine(DataFolder, "Custom_EN_Plaintext")));
        Sheet("EN_Plain", "Hello\nWorld");
        Sheet("DE_Plain", "Hallo");
        // Only sheets that have been loaded get dumped, so each sheet is loaded before F1 is
        // pressed.
        Load("EN_Plain");
        Load("DE_Plain");

        Press(KeyCode.F1);

        Assert.Equal("--- CONTENT NOT MARKED AS ENCRYPTED (DUMPING RAW) ---\nHello\nWorld", File.ReadAllText(DumpPath("EN_Plain")));
        Assert.False(File.Exists(DumpPath("DE_Plain")));
    }

    [Fact]
    public void HotLoadingHandsTheGameTheCustomFileEncrypted()
    {
        Sheet("EN_Hot", "game text");
        Custom("EN_Hot", "Bonjour v1");

        TextAsset asset = Load("EN_Hot");

        Assert.Equal("EN_Hot", asset.name);
        // "Bonjour v1" is 10 UTF-8 bytes, which PKCS7 pads to one 16-byte AES block.
        Assert.Equal(16, Convert.FromBase64String(asset.text).Length);
    }

    [Fact]
    public void EncryptedSheetsAndHotLoadedFilesDumpDecrypted()
    {
        byte[] plain = Encoding.UTF8.GetBytes("Hornet: Farewell, little ghost.");
        Sheet("EN_Secret", Convert.ToBase64String(GameCipher().EncryptEcb(plain, PaddingMode.PKCS7)));
        Sheet("EN_Swapped", "game text");
        Custom("EN_Swapped", "Bonjour v1");
        Load("EN_Secret");
        TextAsset swapped = Load("EN_Swapped");

        Press(KeyCode.F1);

        Assert.Equal("Hornet: Farewell, little ghost.", File.ReadAllText(DumpPath("EN_Secret")));
        // A hot-loaded sheet dumps the custom plaintext, not the game's own text.
        Assert.Equal("Bonjour v1", File.ReadAllText(DumpPath("EN_Swapped")));
        Assert.Equal("Bonjour v1", Encoding.UTF8.GetString(GameCipher().DecryptEcb(Convert.FromBase64String(swapped.text), PaddingMode.PKCS7)));
    }

    [Fact]
    public void F2TurnsHotLoadingOffAndOn()
    {
        Sheet("EN_Toggle", "game text");
        Custom("EN_Toggle", "mine");

        Press(KeyCode.F2);
        Assert.Equal("game text", Load("EN_Toggle").text);
        Press(KeyCode.F2);
        // The result is ciphertext, so the test only checks that the game's text was replaced.
        Assert.NotEqual("game text", Load("EN_Toggle").text);
    }

    [Fact]
    public void F1WritesFailedDecryptionsRawAndSkipsEmptySheets()
    {
        // This is Base64 text that the key cannot decrypt, so the dump falls back to the raw text
        // under a failure header.
        Sheet("EN_NotCipher", "QUJDRA==");
        Sheet("EN_Empty", "");
        Load("EN_NotCipher");
        Load("EN_Empty");

        Press(KeyCode.F1);

        Assert.Equal("--- DECRYPTION FAILED (WRONG KEY / CORRUPT DATA). DUMPING RAW CONTENT BELOW ---\nQUJDRA==", File.ReadAllText(DumpPath("EN_NotCipher")));
        Assert.False(File.Exists(DumpPath("EN_Empty")));
    }

    [Fact]
    public void F3AppliesAnEditedCustomFileWithHotLoadingOff()
    {
        Sheet("EN_Reload", "game text");
        Custom("EN_Reload", "v1");
        Load("EN_Reload");
        Press(KeyCode.F2);
        Custom("EN_Reload", "v2");
        // A fresh GameManager is set because another test sets the instance to null, and F3 needs
        // it.
        GameManager.instance = new GameManager();

        Press(KeyCode.F3);
        Press(KeyCode.F1);
        // This turns hot loading back on, because later tests expect that shared state.
        Press(KeyCode.F2);

        Assert.Equal("v2", File.ReadAllText(DumpPath("EN_Reload")));
    }

    [Fact]
    public void F3WithoutGameManagerOnlyWarns()
    {
        GameManager.instance = null;
        TextWriter stdout = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);

        Press(KeyCode.F3);

        // Output is restored before asserting, so an assertion failure cannot leave the console
        // redirected.
        Console.SetOut(stdout);
        // "Warning" is exactly seven characters, so the stub's left-padding to seven adds no
        // spaces.
        Assert.Contains("[Warning:EasyTranslation by dalmemex] GameManager.instance not found.", log.ToString());
    }
}
