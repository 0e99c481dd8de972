// Stand-in for TextMeshPro (Unity.TextMeshPro): a text component that holds its text.
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : Component
    {
        public string text = "";
    }
}
