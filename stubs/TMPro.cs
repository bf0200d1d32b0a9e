// Stand-in for TextMeshPro (TMPro): the text that shows a member's name.
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text;
    }
}
