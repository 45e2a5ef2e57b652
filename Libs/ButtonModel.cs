namespace Libs
{
	/// <summary>
	/// The state of a cell: enabled when new, and not selected, rolled over or pressed.
	/// </summary>
	public class ButtonModel
	{
		public bool enabled = true;
		public bool selected;
		public bool rollover;
		public bool pressed;

		public void Reset()
		{
			enabled = true;
			selected = false;
			rollover = false;
			pressed = false;
		}
	}
}
