// Stand-in for Unity's UI module (UnityEngine.UI): a graphic holds its colour and the texture it
// would show; nothing is drawn.
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }

    public class RawImage : Graphic
    {
        public Texture texture;
    }
}
