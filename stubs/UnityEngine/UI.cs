// Stand-in for the Unity engine: the few UnityEngine.UI and UnityEngine.EventSystems types that the project uses.
using System;

namespace UnityEngine.UI
{
	public abstract class Graphic : MonoBehaviour
	{
		public Color color = Color.white;
	}

	public class RawImage : Graphic
	{
		public Texture texture;
	}

	/// <summary>A grid of constraintCount columns; the preferred size counts the active children.</summary>
	public class GridLayoutGroup : MonoBehaviour
	{
		public Vector2 cellSize = new Vector2(100f, 100f);
		public Vector2 spacing;
		public int constraintCount = 2;

		public float preferredWidth { get; private set; }
		public float preferredHeight { get; private set; }

		private int activeChildren()
		{
			int count = 0;
			for (int i = 0; i < transform.childCount; i++)
			{
				if (transform.GetChild(i).gameObject.activeSelf) count++;
			}
			return count;
		}

		public void CalculateLayoutInputHorizontal()
		{
			// This stub always sizes as a fixed column count with no padding, while Unity's
			// GridLayoutGroup adds its padding and follows its constraint setting, which defaults
			// to flexible.
			preferredWidth = (cellSize.x + spacing.x) * constraintCount - spacing.x;
		}

		public void CalculateLayoutInputVertical()
		{
			int rows = (activeChildren() + constraintCount - 1) / constraintCount;
			preferredHeight = Math.Max(0f, (cellSize.y + spacing.y) * rows - spacing.y);
		}
	}
}

namespace UnityEngine.EventSystems
{
	public class PointerEventData
	{
		public enum InputButton { Left, Right, Middle }
		public InputButton button { get; set; }
	}

	public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
	public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
	public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
	public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
	public interface IPointerUpHandler { void OnPointerUp(PointerEventData eventData); }
}
