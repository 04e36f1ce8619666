/*
 * Edge-case sample types: an entry point setting Ran when given no arguments, a class without a
 * parameterless constructor, a static taking a parameter, a struct-nested class, an attributed
 * method.
 */
using System;
using System.Threading.Tasks;

namespace AdHocSample
{
	public class Program
	{
		public static bool Ran;
		static void Main(string[] args) { Ran = args.Length == 0; }
	}

	public class NoDefaultConstructor
	{
		public NoDefaultConstructor(int value) { }
		public void Run() { }
	}

	public class Layout { }

	public class Shapes
	{
		public static int Area(Layout layout) { return 6; }
	}

	public struct Point
	{
		public class Origin { }
	}

	public class Known
	{
		[System.ComponentModel.Description("known")]
		public void Marked() { }
	}
}
