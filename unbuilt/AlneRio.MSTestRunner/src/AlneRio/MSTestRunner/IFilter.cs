/*
 * Decides from a test's readable identifier whether discovery keeps it.
 */
namespace AlneRio.MSTestRunner {
	internal interface IFilter {
		bool Include(string humanReadableId);
	}
}
