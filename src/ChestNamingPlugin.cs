/*
 * Plugin entry point that binds the config entries, applies the Harmony patches from Patches and
 * CustomKeyBind, and then logs which patch targets exist and how many prefixes and postfixes they
 * carry. Each frame, Update checks that the local player can take input, no text box is open and a
 * container is hovered, and then opens the rename dialog through Patches.OpenDialogForHover when
 * the rename button is pressed. Player.TakeInput is looked up once by reflection in Awake; if it
 * is not found, the hover path stays inactive. OnDestroy removes the patches made under this
 * plugin's Harmony id.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimChestNaming
{
    /// <summary>
    /// ValheimChestNaming 入口。
    ///
    /// 给箱子（容器，Container）加名字，
    /// 调用游戏 API（TextInput / ZDO / PrivateArea.CheckAccess），
    /// 所以名字会随存档保存。
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class ChestNamingPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "SelvaVia.ValheimChestNaming";
        public const string PluginName = "ValheimChestNaming";
        public const string PluginVersion = "1.2.2";

        /// <summary>
        /// Assigned in Awake and used by every other class through this static field, so nothing
        /// may log through it before Awake runs.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// These are static so that patches and helpers read the live config values directly; all
        /// are null until Awake binds them.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> CharacterLimit;
        internal static ConfigEntry<bool> ShowHoverHint;
        internal static ConfigEntry<bool> ShowInContainerTitle;
        internal static ConfigEntry<bool> RequireAccess;
        internal static ConfigEntry<bool> DebugLogging;

        private Harmony _harmony;

        // Player.TakeInput()：反射缓存，用来校验玩家当前是否可操作
        // （死亡、对话、菜单等）。反射失败则视为不可操作。
        private static MethodInfo _takeInputMethod;

        private void Awake()
        {
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true,
                "总开关。关闭后不再显示快捷键提示、也不能改名，行为完全恢复原版。");
            CharacterLimit = Config.Bind("General", "CharacterLimit", 30,
                "箱子名字的最大长度。原版输入框会按此值限制输入，超长部分在保存时也会被截断。\n" +
                "名字显示在悬停提示第一行，过长会显得拥挤，建议 30 以内。");
            ShowHoverHint = Config.Bind("General", "ShowHoverHint", true,
                "看着箱子时，在悬停提示里显示一行快捷操作提示（排在原版「按 E 打开」下方）。\n" +
                "关闭后悬停提示不再有本 mod 添加的那一行，但改名功能仍然可用。");
            ShowInContainerTitle = Config.Bind("General", "ShowInContainerTitle", true,
                "打开箱子后，把界面顶部的标题换成自定义名字。\n" +
                "关闭后标题始终显示原版名字，但悬停提示仍会显示自定义名字。");
            RequireAccess = Config.Bind("General", "RequireAccess", true,
                "只有站在自己私人区域内时才能改名，与原版告示牌的限制一致。\n" +
                "多人游戏里可以防止别人给你的箱子乱起名字。");
            DebugLogging = Config.Bind("Diagnostics", "DebugLogging", false,
                "输出改名细节日志，用于排查问题。正常游玩建议关闭。");

            // The Harmony id is the plugin GUID, so UnpatchSelf in OnDestroy removes only patches
            // made under this id.
            _harmony = new Harmony(PluginGuid);
            Patches.Apply(_harmony);

            // 快捷键：把按键挂进 ZInput.m_buttons，并在设置页打开时注入一行 KeyRow。
            CustomKeyBind.Apply(_harmony);

            // Runs after both Apply calls, so the reported counts include the patches just
            // attached.
            LogPatchStatus();

            _takeInputMethod = AccessTools.Method(typeof(Player), "TakeInput");
            if (_takeInputMethod == null)
            {
                Log.LogError("[ChestNaming][diag] 未找到 Player.TakeInput！悬停改名入口将不可用（打开箱子后按 N 仍可用）。");
            }

            Log.LogInfo("ValheimChestNaming loaded (v" + PluginVersion + ")");
            Log.LogInfo($"[ChestNaming] enabled={Enabled.Value}, " +
                        $"characterLimit={CharacterLimit.Value}, showHoverHint={ShowHoverHint.Value}, " +
                        $"showInContainerTitle={ShowInContainerTitle.Value}, requireAccess={RequireAccess.Value}");
        }

        /// <summary>诊断：关键补丁目标是否存在、是否已实际挂上，按键是否已初始化。</summary>
        private static void LogPatchStatus()
        {
            Report(typeof(Container), nameof(Container.GetHoverText));
            Report(typeof(Container), nameof(Container.GetHoverName));
            Report(typeof(InventoryGui), "UpdateContainer");
            Report(typeof(InventoryGui), "Update");
            Report(typeof(ZInput), "Reset");
            Report(typeof(Valheim.SettingsGui.KeyboardMouseSettings), "SetupKeys");
            // A null ZInput here means CustomKeyBind.Apply could not register the button yet, and
            // the Reset postfix will do it later.
            Log.LogInfo(ZInput.instance == null
                ? "[ChestNaming][diag] ZInput 尚未创建，按键会在其初始化时由 Reset 补丁注册"
                : "[ChestNaming][diag] ZInput 已存在，按键注册状态见上方 RegisterButton 日志");
        }

        private static void Report(Type type, string method)
        {
            MethodInfo m = AccessTools.Method(type, method);
            if (m == null)
            {
                Log.LogError("[ChestNaming][diag] 未找到 " + type.Name + "." + method + "！游戏版本可能不兼容。");
                return;
            }
            // GetPatchInfo returns null for a method that has no patches, and the ?. and ?? chain
            // then reports 0 instead of throwing. The counts cover patches from any Harmony id,
            // not only this plugin's.
            HarmonyLib.Patches pi = Harmony.GetPatchInfo(m);
            Log.LogInfo("[ChestNaming][diag] " + type.Name + "." + method
                        + ": prefix=" + (pi?.Prefixes?.Count ?? 0)
                        + ", postfix=" + (pi?.Postfixes?.Count ?? 0));
        }

        internal static void Debug(string msg)
        {
            // The null check lets Debug be called before Awake has bound the config without
            // throwing.
            if (DebugLogging != null && DebugLogging.Value)
                Log.LogInfo(msg);
        }

        // 悬停改名入口：看着箱子直接按键改名
        private void Update()
        {
            // Read outside the try, so this check depends on Awake having bound Enabled.
            if (!Enabled.Value) return;

            try
            {
                if (TextInput.IsVisible()) return;                 // 输入框开着时不重复弹
                if (!PlayerAcceptsInput()) return;                  // 死亡/对话/菜单等时不处理

                Player player = Player.m_localPlayer;
                if (player == null) return;

                Container container = GetHoveredContainer(player);
                if (container == null) return;

                // The key is read only after a hovered container is found, so pressing it while
                // looking elsewhere does nothing here.
                if (!ZInput.GetButtonDown(CustomKeyBind.ButtonName)) return;
                Patches.OpenDialogForHover(container);
            }
            catch (Exception e)
            {
                Log.LogError("[ChestNaming] 悬停改名处理出错：" + e);
            }
        }

        private bool PlayerAcceptsInput()
        {
            try
            {
                if (_takeInputMethod == null) return false;
                // When m_localPlayer is null, invoking the instance method throws a
                // TargetException, which is caught and treated as no input.
                return (bool)_takeInputMethod.Invoke(Player.m_localPlayer, null);
            }
            catch
            {
                return false;
            }
        }

        private static Container GetHoveredContainer(Player player)
        {
            GameObject go = player.GetHoverObject();
            if (go == null) return null;
            // GetComponentInParent also searches the ancestors, so hovering a child collider of a
            // chest still finds its Container.
            return go.GetComponentInParent<Container>();
        }

        private void OnDestroy()
        {
            try
            {
                // ?. covers the case where Awake failed before _harmony was assigned.
                _harmony?.UnpatchSelf();
            }
            catch (Exception e)
            {
                Log.LogWarning("[ChestNaming] 卸载补丁时出错：" + e.Message);
            }
        }
    }
}
