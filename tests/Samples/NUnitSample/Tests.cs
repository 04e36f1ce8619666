/*
 * NUnit fixture with one passing and one failing test.
 */
using NUnit.Framework;

namespace NUnitSample
{
	public class Tests
	{
		[Test]
		public void Passes() { Assert.That(1 + 2, Is.EqualTo(3)); }

		[Test]
		public void Fails() { Assert.Fail("nunit boom"); }
	}
}
