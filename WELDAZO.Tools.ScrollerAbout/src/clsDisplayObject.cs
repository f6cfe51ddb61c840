namespace WELDAZO.Tools.ScrollerAbout
{
	public class clsDisplayObject
	{
		private int displayYOffset;
		private int displayHeight;

		// Top of the item in the scrolling list, in pixels.
		public int DisplayYOffset
		{
			get
			{
				return displayYOffset;
			}
			set
			{
				displayYOffset = value;
			}
		}

		// Height of the item, in pixels.
		public int DisplayHeight
		{
			get
			{
				return displayHeight;
			}
			set
			{
				displayHeight = value;
			}
		}
	}
}
