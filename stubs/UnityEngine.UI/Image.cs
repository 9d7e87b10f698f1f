/*
 * Stand-in for Unity's UI Image, in an assembly named UnityEngine.UI as the engine's is, since
 * src/Overlay reaches it by that name. It only holds what the overlay sets and the host reads.
 */
namespace UnityEngine.UI;

public class Image : MonoBehaviour {
    public Color color { get; set; }
    public bool raycastTarget { get; set; }
    public Sprite sprite { get; set; }
}
