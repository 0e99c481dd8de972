/*
 * Runs the chest-naming plug-in without the game. World builds a small scene the way the loader
 * and the game would, and Main then feeds it one player action per line from standard input until
 * input ends. Each call to Do changes the scene, runs one frame so every behaviour's Update can
 * react, and prints what the player would now see. The game classes reach one another through
 * static instances that their Awake methods set, so the constructor must finish before any action
 * runs.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Valheim.SettingsGui;

namespace ValheimChestNaming.Example
{
    /// <summary>
    /// 示例：代替 BepInEx 加载插件、代替游戏搭出场景，然后逐行执行玩家的操作，
    /// 每个操作后跑一帧，并打印玩家看到的内容。
    /// </summary>
    public class World : IDisposable
    {
        /// <summary>
        /// Every object made through Add is kept here, so that Find can look chests up by name and
        /// Dispose can destroy them all.
        /// </summary>
        private readonly List<GameObject> _objects = new List<GameObject>();
        public readonly GameObject PluginObject;
        public readonly KeyboardMouseSettings Settings;

        public World()
        {
            // 加载器：建一个对象挂上插件，Awake 随之运行；配置读自 BepInEx/config/<GUID>.cfg
            PluginObject = Add("BepInEx_Manager");
            // AddComponent runs Awake at once, so the plug-in starts before ZInput, the player or
            // any chest exists.
            PluginObject.AddComponent<ChestNamingPlugin>();

            // 游戏：输入（创建时 Reset）、本地玩家、输入框、物品界面、中央消息、设置页、两个箱子和一个别人的结界
            new ZInput();
            Add("Player").AddComponent<Player>();
            Add("TextInput").AddComponent<TextInput>();
            Add("InventoryGui").AddComponent<InventoryGui>();
            Add("MessageHud").AddComponent<MessageHud>();
            Settings = Add("KeyboardMouse").AddComponent<KeyboardMouseSettings>();
            Chest("chest1", "Wood chest", new Vector3(0f, 0f, 0f));
            // The ward stands 2 units from chest2 and 102 from chest1, and its default radius is
            // 10. Its owner differs from the local player's name "Player", so
            // PrivateArea.CheckAccess denies access at chest2 and grants it at chest1.
            Chest("chest2", "Reinforced chest", new Vector3(100f, 0f, 0f));
            PrivateArea ward = Add("ward").AddComponent<PrivateArea>();
            ward.transform.position = new Vector3(102f, 0f, 0f);
            ward.m_owner = "Other player";
            Localization.instance.SetLanguage("English");
        }

        private GameObject Add(string name)
        {
            var go = new GameObject(name);
            _objects.Add(go);
            return go;
        }

        private void Chest(string name, string gameName, Vector3 position)
        {
            GameObject go = Add(name);
            go.transform.position = position;
            go.AddComponent<ZNetView>();
            go.AddComponent<Container>().m_name = gameName;
        }

        /// <summary>
        /// Gives null for an unknown name, so "look nobody" clears the hover and "open nobody"
        /// opens nothing.
        /// </summary>
        public Container Find(string name) => _objects.Find(o => o.name == name)?.GetComponent<Container>();

        /// <summary>执行一个操作，跑一帧，打印玩家看到的内容。</summary>
        public void Do(string line)
        {
            // Splitting into at most two parts keeps the spaces in the argument: "type Big tool
            // chest" gives the action "type" and the argument "Big tool chest".
            string[] words = line.TrimEnd('\r', '\n').Split(' ', 2);
            string arg = words.Length > 1 ? words[1] : "";
            switch (words[0])
            {
                case "look": Player.m_localPlayer.m_hovering = Find(arg)?.gameObject; break;
                // "press e" fires the enabled actions bound to "<Keyboard>/e". If frameCount is 5,
                // the key's down frame becomes 5, RunFrame raises the count to 6, and
                // GetButtonDown is true in that frame's Update because 6 - 1 = 5.
                case "press": InputSystem.PressAndRelease("<Keyboard>/" + arg); break;
                case "type":
                    if (TextInput.IsVisible()) TextInput.instance.Confirm(arg);
                    break;
                case "open": InventoryGui.instance.Show(Find(arg)); break;
                case "close": InventoryGui.instance.Hide(); break;
                // SetupKeys is private, so it is called through reflection, as the settings page
                // would call it when shown.
                case "settings": AccessTools.Method(typeof(KeyboardMouseSettings), "SetupKeys").Invoke(Settings, null); break;
                case "lang": Localization.instance.SetLanguage(arg); break;
                case "unload": UnityEngine.Object.Destroy(PluginObject); break;
                default:
                    Console.WriteLine("actions: look|open NAME, close, press KEY, type TEXT, settings, lang Chinese|English, unload");
                    // An unknown action prints the list of actions and runs no frame.
                    return;
            }
            MonoBehaviour.RunFrame();

            // Only one view is printed, in this order: the settings rows, the open dialog, the
            // open container's title, and otherwise the hover text.
            if (words[0] == "settings")
            {
                Transform rows = Settings.transform.GetChild(0);
                for (int i = 0; i < rows.childCount; i++)
                {
                    // The search walks a row's own components before its children, so texts[0] is
                    // the row's label and texts[1] is the text under its button.
                    TMP_Text[] texts = rows.GetChild(i).gameObject.GetComponentsInChildren<TMP_Text>(true);
                    Console.WriteLine("key: " + texts[0].text + " = " + texts[1].text);
                }
            }
            else if (TextInput.IsVisible())
                Console.WriteLine("dialog: " + TextInput.instance.m_topic + " | text: " + TextInput.instance.m_text
                                  + " | limit: " + TextInput.instance.m_charLimit);
            else if (InventoryGui.instance.IsContainerOpen())
                Console.WriteLine("title: " + InventoryGui.instance.m_containerName.text);
            else
                Console.WriteLine("hover: " + Player.m_localPlayer.GetHoverObject()?.GetComponent<Container>()?.GetHoverText());
        }

        public void Dispose() => _objects.ForEach(UnityEngine.Object.Destroy);

        public static void Main()
        {
            using var world = new World();
            for (string line; (line = Console.ReadLine()) != null;)
                world.Do(line);
        }
    }
}
