/*
 * Harmony postfixes that let a chest show a custom name. They put the stored name in the hover
 * text, the hover name and the title of an open chest, and add a hint line naming the rename key.
 * While a chest is open, pressing that key calls OpenDialogForHover, which shows the game's text
 * box with a receiver for that chest. Every postfix reads the Enabled setting on each call, so
 * switching it off takes effect without removing the patches. The small helpers for messages and
 * Chinese or English text are public for use elsewhere.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace ValheimChestNaming
{
    /// <summary>
    /// 常规补丁与共用小工具：
    /// 悬停提示（名字 + 快捷键提示行）、悬停名字、箱子界面标题、打开箱子后按键改名，
    /// 以及弹出改名输入框、屏幕中央消息、中英文文本。
    /// </summary>
    internal static class Patches
    {
        /// <summary>由插件 Awake 调用，须在 LogPatchStatus 之前。</summary>
        public static void Apply(Harmony harmony)
        {
            // Public targets are named with nameof; InventoryGui's private UpdateContainer and
            // Update can only be named as strings.
            TryPatch(harmony, typeof(Container), nameof(Container.GetHoverText), nameof(Container_GetHoverText_Postfix));
            TryPatch(harmony, typeof(Container), nameof(Container.GetHoverName), nameof(Container_GetHoverName_Postfix));
            TryPatch(harmony, typeof(InventoryGui), "UpdateContainer", nameof(InventoryGui_UpdateContainer_Postfix));
            TryPatch(harmony, typeof(InventoryGui), "Update", nameof(InventoryGui_Update_Postfix));
        }

        private static void TryPatch(Harmony harmony, Type type, string method, string handler)
        {
            MethodInfo original = AccessTools.Method(type, method);
            // A missing target is logged and skipped so the other patches can still be applied.
            if (original == null)
            {
                ChestNamingPlugin.Log.LogError("[ChestNaming] 找不到 " + type.Name + "." + method + "，该补丁跳过");
                return;
            }

            try
            {
                // The handler is looked up by name among these private methods. Harmony fills
                // __instance, __result and the ___-prefixed private fields from the patched call,
                // and a ref __result lets a postfix replace the return value.
                harmony.Patch(original, postfix: new HarmonyMethod(AccessTools.Method(typeof(Patches), handler)));
                ChestNamingPlugin.Log.LogInfo("[ChestNaming] 已挂载补丁 " + type.Name + "." + method + "（postfix）");
            }
            catch (Exception e)
            {
                // A failure is logged with the whole exception and not thrown, so the remaining
                // TryPatch calls still run.
                ChestNamingPlugin.Log.LogError($"[ChestNaming] 挂载 {type.Name}.{method} 失败：{e}");
            }
        }

        // 悬停提示：有自定义名字时替换第一行；再在原版「按 E 打开」下方加一行改名提示
        private static void Container_GetHoverText_Postfix(Container __instance, ref string __result)
        {
            // A null result is left alone, so IndexOf is never called on null.
            if (!ChestNamingPlugin.Enabled.Value || __result == null) return;

            // A set custom name is the display name, so the store is read once per hover.
            string custom = ChestNameStore.Get(__instance);
            if (!string.IsNullOrEmpty(custom))
            {
                // With the custom name "Tools", "Wood chest\n[E] Open" becomes "Tools\n[E] Open".
                // A result without a line break is replaced by the custom name alone.
                int lineEnd = __result.IndexOf('\n');
                __result = custom + (lineEnd < 0 ? "" : __result.Substring(lineEnd));
            }

            // The key is resolved through the "$KEY_" token on each hover, so a rebound key shows
            // at once, for example "[N] Rename container".
            if (ChestNamingPlugin.ShowHoverHint.Value)
                __result += "\n[" + Localization.instance.Localize("$KEY_" + CustomKeyBind.ButtonName) + "] "
                            + L("重命名箱子", "Rename container");
        }

        private static void Container_GetHoverName_Postfix(Container __instance, ref string __result)
        {
            // The whole hover name is replaced by whatever ChestNameStore.GetDisplayName returns
            // for this chest.
            if (ChestNamingPlugin.Enabled.Value)
                __result = ChestNameStore.GetDisplayName(__instance);
        }

        // 打开箱子后：界面顶部标题换成自定义名字
        private static void InventoryGui_UpdateContainer_Postfix(InventoryGui __instance, Container ___m_currentContainer)
        {
            if (!ChestNamingPlugin.Enabled.Value || !ChestNamingPlugin.ShowInContainerTitle.Value) return;
            if (___m_currentContainer == null || __instance.m_containerName == null) return;
            // The postfix runs after the original has written its title, so this text is the one
            // left on screen.
            __instance.m_containerName.text = ChestNameStore.GetDisplayName(___m_currentContainer);
        }

        // 打开箱子后按键改名：此时 Player.TakeInput 为 false，悬停入口不会触发，所以在这里处理
        private static void InventoryGui_Update_Postfix(InventoryGui __instance, Container ___m_currentContainer)
        {
            // Nothing happens while the text box is already visible, so the rename key pressed
            // during typing does not reopen the dialog.
            if (!ChestNamingPlugin.Enabled.Value || !__instance.IsContainerOpen() || TextInput.IsVisible()) return;
            if (ZInput.GetButtonDown(CustomKeyBind.ButtonName))
                OpenDialogForHover(___m_currentContainer);
        }

        /// <summary>弹出原版输入框改名；输入框按 CharacterLimit 限制长度。</summary>
        public static void OpenDialogForHover(Container container)
        {
            if (container == null || TextInput.instance == null) return;
            // The box's length limit comes from CharacterLimit, and the typed text goes back to
            // the chest through the receiver.
            TextInput.instance.RequestText(new ChestNameReceiver(container),
                L("重命名箱子", "Rename container"), ChestNamingPlugin.CharacterLimit.Value);
        }

        /// <summary>屏幕中央消息。</summary>
        public static void Message(string text)
        {
            // Without a MessageHud the message is dropped without an error.
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
        }

        /// <summary>游戏语言为中文时用中文，否则英文。</summary>
        public static string L(string zh, string en)
        {
            // Only the exact name "Chinese" selects Chinese. Any other language, or a missing
            // Localization, gives English.
            return Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Chinese" ? zh : en;
        }
    }
}
