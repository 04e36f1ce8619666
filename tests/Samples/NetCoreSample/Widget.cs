/*
 * Static sample methods: one returns 3, one always throws.
 */
using System;

namespace NetCoreSample
{
	public class Widget
	{
		public static int Add() { return 1 + 2; }

		public static void Throw() { throw new InvalidOperationException("boom"); }
	}
}
