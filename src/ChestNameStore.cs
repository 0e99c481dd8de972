/*
 * Stores each container's custom name as a string in the ZDO of the container's network view under
 * one hashed key, so the name persists with the world save. Get and Set both resolve the view
 * through NView, which prefers the root-object override, and check it with Valid before touching
 * the ZDO. Failures come back as "" or false rather than exceptions. Set applies the optional
 * private-area check, trims and truncates the text, claims ownership if needed and then writes.
 * GetDisplayName falls back to the inventory's own name when no custom name is stored.
 */
using System;
using UnityEngine;

namespace ValheimChestNaming
{
    /// <summary>
    /// 箱子名字的存取：
    /// 用 ZDO.Set / ZDO.GetString + 一个固定的 int key 存在 Container 对应的 ZNetView 上。
    /// 这样名字会随存档保存。
    /// </summary>
    internal static class ChestNameStore
    {
        /// <summary>
        /// GetStableHashCode gives the same int for this string on every run and machine, which the
        /// ZDO lookup depends on.
        /// </summary>
        private static readonly int NameKey = "chestnaming_name".GetStableHashCode();

        public static string Get(Container c)
        {
            if (c == null) return "";
            ZNetView nv = NView(c);
            if (!Valid(nv)) return "";
            try
            {
                // A missing key yields the default "", and ?? turns a null into "", so callers see
                // only "" for no name.
                return nv.GetZDO().GetString(NameKey, "") ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// 返回展示用名字：有自定义就用自定义，否则回落到容器自己的内部名字。
        /// 用于悬停提示与打开界面的标题。
        /// </summary>
        public static string GetDisplayName(Container c)
        {
            // An empty custom name, whether never set or cleared, falls through to the inventory
            // name.
            string custom = Get(c);
            if (!string.IsNullOrEmpty(custom)) return custom;
            try
            {
                // c is not null-checked on this path; a null container throws inside the try and
                // returns "".
                Inventory inv = c.GetInventory();
                return inv != null ? inv.GetName() : "";
            }
            catch
            {
                return "";
            }
        }

        public static bool Set(Container c, string text)
        {
            if (c == null) return false;
            ZNetView nv = NView(c);
            if (!Valid(nv)) return false;

            // 权限校验
            if (ChestNamingPlugin.RequireAccess.Value)
            {
                try
                {
                    if (!PrivateArea.CheckAccess(c.transform.position, 0f, true, false))
                    {
                        ChestNamingPlugin.Log.LogInfo("[ChestNaming] 拒绝改名：不在自己的私人区域内");
                        return false;
                    }
                }
                catch { /* 取不到就不拦，避免因此完全无法使用 */ }
            }

            // Null becomes "", which clears the name. For example, "  Ore  " is stored as "Ore",
            // and with a limit of 30 a 40-character name keeps only its first 30 characters.
            string name = (text ?? "").Trim();
            // A configured limit of zero or below is treated as 1.
            int limit = Mathf.Max(1, ChestNamingPlugin.CharacterLimit.Value);
            if (name.Length > limit) name = name.Substring(0, limit);

            try
            {
                // 不是所有者时先拿到所有权再写
                if (!nv.IsOwner())
                    nv.ClaimOwnership();

                // Clearing writes an empty string rather than removing the key; Get treats both
                // the same.
                nv.GetZDO().Set(NameKey, name);
                ChestNamingPlugin.Debug("[ChestNaming] 已写入名字：'" + name + "'");
                return true;
            }
            catch (Exception e)
            {
                ChestNamingPlugin.Log.LogError("[ChestNaming] 写入箱子名字失败：" + e);
                return false;
            }
        }

        /// <summary>优先通过 m_rootObjectOverride 拿网络根节点，否则取容器自身的 ZNetView。</summary>
        private static ZNetView NView(Container c)
        {
            try
            {
                // When the override is set but carries no ZNetView, the container's own ZNetView
                // is used instead.
                if (c.m_rootObjectOverride != null)
                {
                    var nv = c.m_rootObjectOverride.GetComponent<ZNetView>();
                    if (nv != null) return nv;
                }
                return c.GetComponent<ZNetView>();
            }
            catch
            {
                return null;
            }
        }

        private static bool Valid(ZNetView nv)
        {
            try
            {
                // All three checks must pass; a destroyed or detached view fails here, so callers
                // never reach GetZDO() on it.
                return nv != null && nv.IsValid() && nv.GetZDO() != null;
            }
            catch
            {
                return false;
            }
        }
    }
}
