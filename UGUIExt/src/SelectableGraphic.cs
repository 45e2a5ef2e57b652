using Libs;
using UnityEngine;
using UnityEngine.UI;

namespace UGUIExt
{
	/// <summary>
	/// Shows a cell's ButtonModel on the Graphic of its own GameObject by tinting it: disabled when not
	/// enabled, else pressed, else selected, else rollover, else normal.
	/// </summary>
	public class SelectableGraphic : MonoBehaviour
	{
		public Color normalColor = Color.white;
		public Color rolloverColor = new Color(0.9f, 0.9f, 0.9f);
		public Color pressedColor = new Color(0.7f, 0.7f, 0.7f);
		public Color selectedColor = new Color(0.8f, 0.9f, 1f);
		public Color disabledColor = new Color(0.6f, 0.6f, 0.6f, 0.5f);

		public void PaintImmediately(ButtonModel state)
		{
			GetComponent<Graphic>().color = !state.enabled ? disabledColor
				: state.pressed ? pressedColor
				: state.selected ? selectedColor
				: state.rollover ? rolloverColor
				: normalColor;
		}
	}
}
