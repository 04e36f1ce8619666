/*
 * xUnit facts that pass, fail and are skipped, plus an unattributed static returning 42.
 */
using Xunit;

namespace XunitSample
{
	public class Facts
	{
		[Fact]
		public void Passes() { Assert.Equal(3, 1 + 2); }

		[Fact]
		public void Fails() { Assert.True(false, "xunit boom"); }

		[Fact(Skip = "not yet")]
		public void Skipped() { }

		public static int Answer() { return 42; }
	}
}
