using System;

namespace AdHocSample
{
	public class CalculatorTests
	{
		public void AddsUp()
		{
			if (Calculator.Add() != 3) throw new InvalidOperationException("wrong sum");
		}
	}
}
