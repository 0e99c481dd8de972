using System;

namespace ValheimChestNaming
{
    /// <summary>
    /// 箱子专用的 TextReceiver。
    ///
    /// 关键点：
    /// 1. GetText() 返回箱子当前的自定义名字，输入框弹出时会预填它。
    /// 2. 实际写入交给 ChestNameStore.Set，其中处理权限与所有权。
    /// </summary>
    internal class ChestNameReceiver : TextReceiver
    {
        /// <summary>
        /// Stays null only if constructed with null; both GetText and SetText check it so a missing
        /// container never reaches the store.
        /// </summary>
        private readonly Container _container;

        public ChestNameReceiver(Container container)
        {
            _container = container;
        }

        public string GetText()
        {
            if (_container == null) return "";
            return ChestNameStore.Get(_container);
        }

        public void SetText(string text)
        {
            if (_container == null)
            {
                Patches.Message(Patches.L("箱子已不存在，改名取消", "Container is gone, rename cancelled"));
                return;
            }

            // Set returns false on missing view, denied access or a write error; the success
            // message is only shown after a real write.
            if (!ChestNameStore.Set(_container, text))
            {
                Patches.Message(Patches.L("改名失败：没有权限或箱子已失效", "Rename failed: no permission or container is gone"));
                return;
            }

            // Reads the name back as ChestNameStore.Set stored it (trimmed, cut to the limit), so an
            // all-whitespace entry reports as cleared and the message shows the saved name.
            string stored = ChestNameStore.Get(_container);
            if (string.IsNullOrEmpty(stored))
                Patches.Message(Patches.L("已清除箱子名字", "Container name cleared"));
            else
                Patches.Message(Patches.L("箱子已命名为「" + stored + "」", "Container named \"" + stored + "\""));
        }
    }
}
