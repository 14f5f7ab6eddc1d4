// Does the host's part: loads the plug-in as BepInEx would, boots the game, then runs one frame
// per line of standard input ("F1", "F2", "F3", or anything else for a frame with no key).
using System;
using System.Reflection;
using Dalmemex.SilksongMod;
using TeamCherry.Localization;
using UnityEngine;

var plugin = new DalmemexSilksongModPlugin();
MethodInfo update = typeof(DalmemexSilksongModPlugin).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic);
// Awake and Update are non-public, so both go through reflection. Awake runs before the game
// boots.
typeof(DalmemexSilksongModPlugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);

GameManager.instance = new GameManager();
Language.SwitchLanguage(Language.CurrentLanguage());

string line;
while ((line = Console.ReadLine()) != null)
{
    // Any other line, empty included, leaves no key down for that frame.
    Input.KeyDownThisFrame = line.Trim() switch { "F1" => KeyCode.F1, "F2" => KeyCode.F2, "F3" => KeyCode.F3, _ => null };
    update.Invoke(plugin, null);
}
