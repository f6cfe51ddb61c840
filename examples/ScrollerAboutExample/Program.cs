using System;
using WELDAZO.Tools.ScrollerAbout;

// Stacks display objects of the given heights (default 12 20 8) with a line spacing of 4
// and prints where each one starts.
class Program
{
	static void Main(string[] args)
	{
		if (args.Length == 0) args = new[] { "12", "20", "8" };
		clsDisplayList list = new clsDisplayList();
		foreach (string height in args)
			list.Add(new clsDisplayObject { DisplayHeight = int.Parse(height) }, 4);
		for (int i = 0; i < list.Count; i++)
			Console.WriteLine("height {0,3}  offset {1,3}", list[i].DisplayHeight, list[i].DisplayYOffset);
	}
}
