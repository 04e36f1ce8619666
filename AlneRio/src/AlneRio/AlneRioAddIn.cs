/*
 * Exposes the NET base class under a new name; construction only runs NET's trace-listener setup.
 */
using NUnitAddin;

namespace AlneRio
{
    public class AlneRioAddIn : AlneRio.NET
	{
		public AlneRioAddIn()
		{
		}
	}
}
