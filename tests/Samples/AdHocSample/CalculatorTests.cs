using System;

namespace AdHocSample
{
	public class CalculatorTests
	{
		/// <summary>
		/// Run inside Visual Studio, an ad-hoc method is given Visual Studio's DTE.
		/// </summary>
		public static string SolutionOf(EnvDTE._DTE dte)
		{
			return dte == null ? "no DTE" : dte.Solution.FullName;
		}

		public void AddsUp()
		{
			if (Calculator.Add() != 3) throw new InvalidOperationException("wrong sum");
		}
	}
}
