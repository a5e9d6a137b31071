// The start: plays the host's part for the plug-in, and no more. It starts the stand-in world, loads
// local.warrior.rpg and after it the add-on, each on a GameObject as BepInEx does, then runs the frame loop
// and between frames takes one typed command a line, standing in for the player's keys and mouse, the config
// manager and the game (see README.md).
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using OathboundAddon;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

Player player = World.Start();
GameObject manager = new GameObject("BepInEx_Manager");
Warrior.Mod.Plugin rpg = manager.AddComponent<Warrior.Mod.Plugin>();
OathboundAddonPlugin addon = manager.AddComponent<OathboundAddonPlugin>();
Engine.Frame();

string line;
while ((line = System.Console.ReadLine()) != null)
{
    string[] a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (a.Length == 0 || a[0].StartsWith("#")) continue;
    System.Console.WriteLine("> " + string.Join(" ", a));
    string rest = string.Join(" ", a.Skip(1));
    // Looked up anew for each command, this is null while the stored id matches no live, active
    // ZNetView; kill or rename of the wolf then throws NullReferenceException, which the catch
    // below reports.
    GameObject wolf = ZNetScene.instance.FindInstance(rpg._hunterPet);
    try
    {
        switch (a[0])
        {
            case "press": Input.Press(Enum.Parse<KeyCode>(a[1])); break;
            case "release": Input.Release(Enum.Parse<KeyCode>(a[1])); break;
            // Engine.Run rounds to whole 1/30 s frames: wait 1 runs 30 frames and wait 0.01 runs
            // none, and one more frame still follows the command.
            case "wait": Engine.Run(F(a[1])); break;
            case "click":
                Button button = UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None).FirstOrDefault(b => b.gameObject.name == rest);
                if (button != null) button.onClick.Invoke();
                else System.Console.WriteLine("no button on screen: " + rest);
                break;
            case "set":
                ConfigEntryBase entry = addon.Config[a[1], a[2]];
                // The entry's type converter reads a[3] in invariant culture, so set S K 0.5
                // stores 0.5 in a float entry; SettingChanged fires only when the value differs.
                entry.BoxedValue = TypeDescriptor.GetConverter(entry.SettingType).ConvertFromInvariantString(a[3]);
                break;
            case "class": rpg.ChooseClass(a[1]); break;
            case "show":
            case "hide":
                bool show = a[0] == "show";
                // Only the flag changes; PlayerController and GameCamera read it through
                // Menu.AnyGuiVisible on the next frame, stopping W, A, S, D movement and freeing
                // the cursor. Any other name does nothing.
                if (a[1] == "inventory") InventoryGui.instance.m_visible = show;
                else if (a[1] == "chat") Chat.instance.m_visible = show;
                else if (a[1] == "console") global::Console.m_visible = show;
                else if (a[1] == "menu") Menu.m_visible = show;
                break;
            case "enemy": new GameObject(a[1], typeof(Character)).transform.position = new Vector3(F(a[2]), 0f, F(a[3])); break;
            case "player": player.transform.position = new Vector3(F(a[1]), 0f, F(a[2])); break;
            // Any word but player hits the wolf; 1000 damage kills from the default 100 health,
            // and the deactivated wolf is no longer found by FindInstance.
            case "kill": (a[1] == "player" ? player : wolf.GetComponent<Character>()).Damage(1000f); break;
            case "rename": wolf.GetComponent<Tameable>().SetName(rest); break;
            case "signin": Splatform.PlatformManager.SignIn(a[1]); break;
            case "print": Print(); break;
            case "quit":
                UnityEngine.Object.Destroy(addon);
                System.Console.WriteLine("patches left: " + Harmony.GetAllPatchedMethods().Sum(m => Harmony.GetPatchInfo(m).Owners.Count));
                Print();
                return;
            default: System.Console.WriteLine("unknown command: " + a[0]); break;
        }
    }
    catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is ArgumentException || e is NullReferenceException)
    {
        System.Console.WriteLine("cannot run '" + line.Trim() + "': " + e.Message);
    }
    Engine.Frame();
}

// float.Parse allows group separators here, so 1,5 reads as 15, not one and a half.
static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

void Print()
{
    foreach (TextMeshProUGUI t in UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None).Where(t => !string.IsNullOrEmpty(t.text)))
    {
        RectTransform box = (RectTransform)t.transform.parent;
        System.Console.WriteLine($"  {box.gameObject.name}/{t.gameObject.name} \"{t.text}\" anchor {box.anchorMin} at {box.anchoredPosition}");
    }
    System.Console.WriteLine($"  cursor: {ZCursor.LockState}, {(ZCursor.IsVisible ? "shown" : "hidden")}");
    ZDO pzdo = player.GetComponent<ZNetView>().GetZDO();
    // -1 marks a stance that was never stored, telling it apart from a stored 0.
    System.Console.WriteLine($"  player at {player.transform.position}, stance {pzdo.GetInt(OathboundAddonPlugin.ZdoStanceKey, -1)}, saved wolf name \"{pzdo.GetString(OathboundAddonPlugin.SavedWolfNameKey)}\"");
    GameObject wolf = ZNetScene.instance.FindInstance(rpg._hunterPet);
    if (wolf == null)
    {
        System.Console.WriteLine("  no wolf");
        return;
    }
    MonsterAI ai = wolf.GetComponent<MonsterAI>();
    ZDO wzdo = wolf.GetComponent<ZNetView>().GetZDO();
    string target = OathboundAddonPlugin.TargetCreatureRef(ai)?.gameObject.name ?? "none";
    System.Console.WriteLine($"  wolf at {wolf.transform.position}, stance {wzdo.GetInt(OathboundAddonPlugin.ZdoStanceKey, -1)}, target {target}, following {ai.GetFollowTarget()?.name ?? "none"}, name \"{wzdo.GetString(ZDOVars.s_tamedName)}\" by \"{wzdo.GetString(ZDOVars.s_tamedNameAuthor)}\"");
}
