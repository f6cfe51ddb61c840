/*
 * Keeps display objects in order and stacks each new one below the last one added, separated by
 * the given spacing.
 */
using System.Collections;

namespace WELDAZO.Tools.ScrollerAbout
{
	public class clsDisplayList : CollectionBase
	{
		public int Add(clsDisplayObject value, int LineSpacing)
		{
			if (this.List.Count > 0)
			{
				clsDisplayObject obj = (clsDisplayObject) this.List[this.List.Count - 1];
				// The first item keeps its own offset; otherwise, for example, offset 40 plus
				// height 20 plus spacing 5 gives 65.
				value.DisplayYOffset = obj.DisplayYOffset + obj.DisplayHeight + LineSpacing;
			}

			return this.List.Add(value);
		}

		public clsDisplayObject this[int index]
		{
			get
			{
				return (clsDisplayObject) this.List[index];
			}
			set
			{
				this.List[index] = value;
			}
		}
	}

}
