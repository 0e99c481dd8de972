// Stand-in for Unity's UI module (UnityEngine.UI): the members CustomKeyBind calls. Nothing is
// drawn here, so the layout rebuild has nothing to do.
using UnityEngine;

namespace UnityEngine.UI
{
    public class Button : Component
    {
    }

    public abstract class LayoutGroup : Component
    {
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }
}
