// Stand-in for Unity UI (UnityEngine.UI): the raw image that shows a member's avatar.
namespace UnityEngine.UI
{
    public class RawImage : MonoBehaviour
    {
        public Texture2D texture;
        public Color color = new Color(1.0f, 1.0f, 1.0f, 1.0f);
    }
}
