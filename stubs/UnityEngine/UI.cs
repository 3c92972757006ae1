/*
 * Stand-in for Unity's textures, sprites, UI and event system (not Unity's code), with the members
 * the project's files call: what an image shows, a selectable's graphic and sprites, and the
 * selected object.
 */
namespace UnityEngine
{
	public class Texture : Object
	{
	}

	public class Texture2D : Texture
	{
		public Texture2D(int width, int height)
		{
		}
	}

	public class Sprite : Object
	{
	}
}

namespace UnityEngine.UI
{
	public class Graphic : MonoBehaviour
	{
	}

	public class Image : Graphic
	{
		public Sprite overrideSprite { get; set; }
	}

	public class RawImage : Graphic
	{
		public Texture texture { get; set; }
	}

	public struct SpriteState
	{
		public Sprite highlightedSprite { get; set; }
		public Sprite pressedSprite { get; set; }
	}

	public class Selectable : MonoBehaviour
	{
		public Graphic targetGraphic { get; set; }
		public SpriteState spriteState { get; set; }
	}
}

namespace UnityEngine.EventSystems
{
	public class EventSystem : MonoBehaviour
	{
		/// <summary>The object a click or move selected; nothing here selects one.</summary>
		public GameObject currentSelectedGameObject { get; private set; }
	}
}
