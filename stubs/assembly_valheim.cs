// Stand-in for the game's own assembly (assembly_valheim): plain versions of the classes that src/
// and example/ call, with only those members. The game itself is not rebuilt; methods that src/
// patches are kept from inlining so that a patch reaches every caller.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the characters: the same value on every run, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char ch in text) hash = (hash ^ ch) * 16777619;
            return hash;
        }
    }
}

public class ZDO
{
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();

    public string GetString(int hash, string defaultValue) => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public void Set(int hash, string value) => m_strings[hash] = value;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private bool m_owner;

    private void Awake() => m_zdo = new ZDO();

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_owner;
    public void ClaimOwnership() => m_owner = true;
}

public class Inventory
{
    private readonly string m_name;

    public Inventory(string name) => m_name = name;

    public string GetName() => m_name;
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public GameObject m_rootObjectOverride;
    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory ??= new Inventory(m_name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[$KEY_Use] Open");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => m_name;
}

/// <summary>A ward: inside its radius only its owner has access.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public string m_owner;

    private void Awake() => m_allAreas.Add(this);
    private void OnDestroy() => m_allAreas.Remove(this);

    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck)
    {
        foreach (PrivateArea area in m_allAreas)
            if (Vector3.Distance(area.transform.position, point) <= area.m_radius + radius
                && area.m_owner != Player.m_localPlayer?.name)
                return false;
        return true;
    }
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

/// <summary>The game's text input box.</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public string m_topic;
    public string m_text;
    public int m_charLimit;
    private TextReceiver m_queuedSign;
    private bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
        m_charLimit = charLimit;
        m_text = sign.GetText();
        m_visible = true;
    }

    /// <summary>Stand-in only: the player types the text and confirms; the box keeps no more than its limit (0 or less: none).</summary>
    public void Confirm(string text)
    {
        m_visible = false;
        if (m_charLimit > 0 && text.Length > m_charLimit) text = text.Substring(0, m_charLimit);
        m_queuedSign.SetText(text);
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    /// <summary>Stand-in only: what the player looks at, set by the example.</summary>
    public GameObject m_hovering;

    private void Awake() => m_localPlayer = this;

    public GameObject GetHoverObject() => m_hovering;

    private bool TakeInput() => !TextInput.IsVisible() && !(InventoryGui.instance?.IsContainerOpen() ?? false);
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public TMP_Text m_containerName;
    private Container m_currentContainer;

    private void Awake()
    {
        instance = this;
        m_containerName = new GameObject("ContainerName", typeof(TMP_Text)).GetComponent<TMP_Text>();
    }

    public void Show(Container container) => m_currentContainer = container;
    public void Hide() => m_currentContainer = null;
    public bool IsContainerOpen() => m_currentContainer != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_currentContainer != null) UpdateContainer(Player.m_localPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateContainer(Player player) => m_containerName.text = m_currentContainer.GetInventory().GetName();
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft, Center }

    public static MessageHud instance;

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text) => Console.WriteLine("[" + type + "] " + text);
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    private string m_language = "English";

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;

    /// <summary>Puts the key bound to each "$KEY_Button" in its place.</summary>
    public string Localize(string text) => Regex.Replace(text, @"\$KEY_(\w+)", m => ZInput.KeyName(m.Groups[1].Value));
}

public class ZInput
{
    public static ZInput instance;
    /// <summary>The game's own buttons: name, binding path, label on the settings page.</summary>
    internal static readonly string[][] GameButtons =
    {
        new[] { "Use", "<Keyboard>/e", "Use" },
        new[] { "AutoPickup", "<Keyboard>/v", "Auto pickup" },
        new[] { "Inventory", "<Keyboard>/tab", "Inventory" },
    };
    private Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();

    public ZInput()
    {
        instance = this;
        Reset();
    }

    /// <summary>Rebuilds the buttons with the game's own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Reset()
    {
        foreach (ButtonDef old in m_buttons.Values) old.ButtonAction.Disable();
        m_buttons = new Dictionary<string, ButtonDef>();
        foreach (string[] b in GameButtons)
        {
            var def = new ButtonDef(b[0], b[1], null, InputSource.KeyboardMouse, false, true, -1f, -1f, null);
            m_buttons.Add(b[0], def);
            def.ButtonAction.Enable();
            def.ButtonAction.performed += OnActionPerformed;
            def.ButtonAction.canceled += OnActionCanceled;
        }
    }

    private void OnActionPerformed(InputAction.CallbackContext ctx)
    {
        if (m_buttons.TryGetValue(ctx.action.name, out ButtonDef b)) b.m_downFrame = Time.frameCount;
    }

    /// <summary>Nothing here asks whether a key is still held, so a release changes nothing.</summary>
    private void OnActionCanceled(InputAction.CallbackContext ctx)
    {
    }

    /// <summary>True in the frame after the key went down.</summary>
    public static bool GetButtonDown(string name) =>
        instance != null && instance.m_buttons.TryGetValue(name, out ButtonDef b) && b.m_downFrame == Time.frameCount - 1;

    /// <summary>The key now bound to the button, as the player sees it ("N").</summary>
    internal static string KeyName(string name)
    {
        if (instance == null || !instance.m_buttons.TryGetValue(name, out ButtonDef b)) return "";
        string path = b.ButtonAction.bindingPath;
        return path.Substring(path.LastIndexOf('/') + 1).ToUpperInvariant();
    }

    public enum InputSource { KeyboardMouse }

    public class ButtonDef
    {
        public readonly InputAction ButtonAction;
        internal int m_downFrame = -1;

        public ButtonDef(string name, string path, string altPath, InputSource source, bool showHints, bool rebindable,
            float repeatDelay, float repeatInterval, string holdTime)
        {
            ButtonAction = new InputAction(name, path);
        }
    }
}

namespace Valheim.SettingsGui
{
    public class KeySetting
    {
        public string m_keyName;
        public RectTransform m_keyTransform;
        public KeyCode[] m_blockedButtons;
    }

    /// <summary>The Keyboard &amp; Mouse settings page: one row a game button, a label and a button showing its key.</summary>
    public class KeyboardMouseSettings : MonoBehaviour
    {
        private List<KeySetting> m_keys = new List<KeySetting>();

        private void Awake()
        {
            Transform list = Child("Keys", transform, typeof(RectTransform)).transform;
            foreach (string[] b in ZInput.GameButtons)
            {
                var row = (RectTransform)Child("KeyBinding_" + b[0], list, typeof(RectTransform)).transform;
                row.sizeDelta = new Vector2(400f, 40f);
                row.anchoredPosition = new Vector2(0f, -40f * m_keys.Count);
                Child("Label", row, typeof(TMP_Text)).GetComponent<TMP_Text>().text = b[2];
                Child("Text", Child("Button", row, typeof(Button)).transform, typeof(TMP_Text));
                m_keys.Add(new KeySetting { m_keyName = b[0], m_keyTransform = row, m_blockedButtons = new KeyCode[0] });
            }
        }

        private static GameObject Child(string name, Transform parent, Type type)
        {
            var go = new GameObject(name, type);
            go.transform.SetParent(parent);
            return go;
        }

        /// <summary>Writes each row's bound key into the text under its button.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetupKeys()
        {
            foreach (KeySetting key in m_keys)
                foreach (Button button in key.m_keyTransform.gameObject.GetComponentsInChildren<Button>(true))
                    foreach (TMP_Text text in button.gameObject.GetComponentsInChildren<TMP_Text>(true))
                        text.text = ZInput.KeyName(key.m_keyName);
        }
    }
}
