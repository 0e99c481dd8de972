/*
 * Adds a rebindable rename button by putting a ButtonDef named ChestNaming into ZInput's private
 * m_buttons dictionary through reflection and forwarding its input action to ZInput's own
 * performed and canceled handlers. A ZInput.Reset postfix puts the button back after each reset. A
 * SetupKeys prefix adds a matching KeySetting and a cloned UI row to the keyboard settings page.
 * Both paths first check whether the name is already present, so repeated calls do not add
 * duplicates. The reflected members are resolved once when the type is initialized, and a missing
 * one makes its step return early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Valheim.SettingsGui;

namespace ValheimChestNaming
{
    // ──────────────────────────────────────────────────────────────
    //   · 把 "ChestNaming" 挂进 ZInput.m_buttons（并在每次 Reset 后重挂）
    //   · 再补 SetupKeys 补丁，在设置页打开时把这一行注入 m_keys，
    //     使「设置 → 键盘与鼠标」里能看到、改键。
    // ──────────────────────────────────────────────────────────────
    internal static class CustomKeyBind
    {
        public const string ButtonName = "ChestNaming";
        /// <summary>
        /// An Input System control path used as the initial binding; the settings row can rebind it
        /// later.
        /// </summary>
        private const string DefaultPath = "<Keyboard>/n"; // 默认 N，可在设置页改键

        /// <summary>
        /// Resolved by name once; each of these can be null if the game lacks the member, and every
        /// use checks for that.
        /// </summary>
        private static readonly FieldInfo ButtonsField =
            AccessTools.Field(typeof(ZInput), "m_buttons");
        private static readonly MethodInfo PerformedMethod =
            AccessTools.Method(typeof(ZInput), "OnActionPerformed");
        private static readonly MethodInfo CanceledMethod =
            AccessTools.Method(typeof(ZInput), "OnActionCanceled");
        private static readonly FieldInfo KeysField =
            AccessTools.Field(typeof(KeyboardMouseSettings), "m_keys");

        /// <summary>
        /// Set to true by either registration path and never reset to false here.
        /// </summary>
        internal static bool Registered { get; private set; }

        /// <summary>由插件 Awake 调用，挂上常规补丁与按键补丁。</summary>
        public static void Apply(Harmony harmony)
        {
            // Both patches are attached before EnsureRegistered, so if ZInput does not exist yet,
            // its later Reset still registers the button.
            TryPatchPostfix(harmony, typeof(ZInput), "Reset", nameof(ZInput_Reset_Postfix));
            TryPatchPrefix(harmony, typeof(KeyboardMouseSettings), "SetupKeys", nameof(SetupKeys_Prefix));

            EnsureRegistered();
        }

        private static void TryPatchPostfix(Harmony harmony, Type type, string method, string handler)
            => TryPatch(harmony, type, method, handler, prefix: false);

        private static void TryPatchPrefix(Harmony harmony, Type type, string method, string handler)
            => TryPatch(harmony, type, method, handler, prefix: true);

        /// <summary>
        /// A missing target or a failing Patch call is logged and skipped, so the remaining patches
        /// are still attempted.
        /// </summary>
        private static void TryPatch(Harmony harmony, Type type, string method, string handler, bool prefix)
        {
            MethodInfo original = AccessTools.Method(type, method);
            if (original == null)
            {
                ChestNamingPlugin.Log.LogError("[ChestNaming] 找不到 " + type.Name + "." + method + "，该补丁跳过");
                return;
            }

            try
            {
                // Handlers are looked up by name on this class; callers pass nameof, so a renamed
                // handler cannot silently lose its patch.
                HarmonyMethod handlerM = new HarmonyMethod(AccessTools.Method(typeof(CustomKeyBind), handler));
                if (prefix)
                    harmony.Patch(original, prefix: handlerM);
                else
                    harmony.Patch(original, postfix: handlerM);
                ChestNamingPlugin.Log.LogInfo("[ChestNaming] 已挂载补丁 " + type.Name + "." + method + "（" + (prefix ? "prefix" : "postfix") + "）");
            }
            catch (Exception e)
            {
                ChestNamingPlugin.Log.LogError($"[ChestNaming] 挂载 {type.Name}.{method} 失败：{e}");
            }
        }

        /// <summary>主动补注册按键（Awake 时 ZInput 可能尚未创建）。</summary>
        internal static bool EnsureRegistered()
        {
            try
            {
                return RegisterButton(ZInput.instance);
            }
            catch (Exception e)
            {
                ChestNamingPlugin.Log.LogError("[ChestNaming] 注册按键失败：" + e);
                return false;
            }
        }

        // ZInput.Reset 后把本按键补回 m_buttons
        private static void ZInput_Reset_Postfix(ZInput __instance)
        {
            try
            {
                RegisterButton(__instance);
            }
            catch (Exception e)
            {
                ChestNamingPlugin.Log.LogError("[ChestNaming] 重建按键注册失败：" + e);
            }
        }

        private static bool RegisterButton(ZInput instance)
        {
            // A null instance, as at Awake before ZInput exists, returns false without logging.
            if (instance == null || ButtonsField == null) return false;

            // The field is read through the non-generic IDictionary, so only Contains and Add with
            // a string key are needed.
            IDictionary buttons = ButtonsField.GetValue(instance) as IDictionary;
            if (buttons == null) return false;

            // An entry already present, for example on a second settings-page open, returns true
            // without adding a second action.
            if (buttons.Contains(ButtonName))
            {
                Registered = true;
                return true;
            }

            // The constructor arguments are passed exactly as written, with DefaultPath as the
            // starting binding.
            ZInput.ButtonDef def = new ZInput.ButtonDef(ButtonName, DefaultPath, null,
                (ZInput.InputSource)170, false, true, -1f, -1f, "0.4");
            buttons.Add(ButtonName, def);

            // The action is enabled and its events are forwarded to ZInput's handlers with the
            // callback context. If either handler was not found, ?. makes that event do nothing.
            // The lambdas capture this ZInput instance.
            def.ButtonAction.Enable();
            def.ButtonAction.performed += ctx => PerformedMethod?.Invoke(instance, new object[] { ctx });
            def.ButtonAction.canceled  += ctx => CanceledMethod?.Invoke(instance, new object[] { ctx });

            Registered = true;
            ChestNamingPlugin.Log.LogInfo("[ChestNaming] 已注册按键 " + ButtonName + "（默认 " + DefaultPath + "，可在设置-键盘与鼠标中改键）");
            return true;
        }

        // 设置页打开时：把本按键注入 KeyboardMouseSettings.m_keys，并克隆一行 UI。
        private static void SetupKeys_Prefix(KeyboardMouseSettings __instance)
        {
            try
            {
                // EnsureRegistered reads ZInput.instance; when it is not there yet, this open of
                // the settings page gets no row, and the next open retries.
                if (!EnsureRegistered())
                {
                    ChestNamingPlugin.Log.LogWarning("[ChestNaming] 按键尚未注册，本次设置页跳过注入（下次打开设置页会重试）");
                    return;
                }
                InjectRow(__instance);
            }
            catch (Exception e)
            {
                ChestNamingPlugin.Log.LogError("[ChestNaming] 注入设置页按键行失败：" + e);
            }
        }

        private static void InjectRow(KeyboardMouseSettings settings)
        {
            if (KeysField == null) return;
            // An empty list offers no row to clone, so injection stops.
            List<KeySetting> keys = KeysField.GetValue(settings) as List<KeySetting>;
            if (keys == null || keys.Count == 0)
            {
                ChestNamingPlugin.Log.LogWarning("[ChestNaming] KeyboardMouseSettings.m_keys 为空，无法注入按键行");
                return;
            }

            // Stops a second row from being added when SetupKeys runs again on a list that already
            // holds the entry.
            foreach (KeySetting key in keys)
                if (key != null && key.m_keyName == ButtonName)
                    return; // 已注入过

            // 克隆一个现成行（优先 AutoPickup）
            KeySetting template = keys.Find(k => k != null && k.m_keyName == "AutoPickup") ?? keys[0];
            // Covers both a null keys[0] fallback and a template whose row transform is missing.
            if (template?.m_keyTransform == null)
            {
                ChestNamingPlugin.Log.LogWarning("[ChestNaming] 找不到可克隆的模板按键行，注入跳过");
                return;
            }

            Transform parent = template.m_keyTransform.parent;
            if (parent == null)
            {
                ChestNamingPlugin.Log.LogWarning("[ChestNaming] 模板行没有父节点，注入跳过");
                return;
            }

            // Instantiate with a parent copies the whole template row, children included, under
            // the same container.
            GameObject clone = UnityEngine.Object.Instantiate(template.m_keyTransform.gameObject, parent);
            clone.name = "KeyBinding_" + ButtonName;
            clone.SetActive(true);

            RectTransform cloneRect = (RectTransform)clone.transform;

            // 紧跟模板行之后
            int index = keys.IndexOf(template) + 1;
            // The list index and the sibling index are both one past the template. For example, a
            // template at list position 5 gets the new entry at 6, directly below it.
            cloneRect.SetSiblingIndex(template.m_keyTransform.GetSiblingIndex() + 1);

            // An empty array rather than null, so code that iterates the blocked buttons finds
            // nothing to skip.
            KeySetting newKey = new KeySetting
            {
                m_keyName = ButtonName,
                m_keyTransform = cloneRect,
                m_blockedButtons = new KeyCode[0]  // 不屏蔽任何键位
            };

            // 把非按钮下的标签文本改成本功能名称
            string label = Patches.L("重命名箱子", "Rename container");
            foreach (TMP_Text t in clone.GetComponentsInChildren<TMP_Text>(true))
            {
                // Texts under a Button belong to the binding display and are left as they are;
                // only the label texts are renamed.
                if (t.GetComponentInParent<Button>(true) != null) continue; // 只改标签文本
                t.text = label;
            }

            // Inserted in the prefix, that is before the original SetupKeys body runs on m_keys.
            keys.Insert(index, newKey);

            // 父节点有 LayoutGroup 时重建布局，否则手动把克隆行挪到模板行下方，避免两行重叠
            LayoutGroup layout = parent.GetComponent<LayoutGroup>();
            if (layout != null)
            {
                // Forces the layout group to reposition the rows now, so the clone takes its place
                // below the template.
                LayoutRebuilder.ForceRebuildLayoutImmediate(parent as RectTransform);
            }
            else
            {
                // The row height comes from rect.height, then sizeDelta.y, then 32. For example, a
                // rect height of 0 with a sizeDelta.y of 40 moves the clone 40 units down.
                float height = template.m_keyTransform.rect.height;
                if (height <= 1f) height = template.m_keyTransform.sizeDelta.y;
                if (height <= 1f) height = 32f; // 行高兜底
                cloneRect.anchoredPosition = template.m_keyTransform.anchoredPosition + new Vector2(0f, -height);
            }

            ChestNamingPlugin.Log.LogInfo($"[ChestNaming] 已注入设置页按键行：索引={index}/{keys.Count}，" +
                                          "父节点=" + parent.name + "，布局组=" + (layout != null ? layout.GetType().Name : "无") +
                                          "，模板=" + template.m_keyName);
        }
    }
}
