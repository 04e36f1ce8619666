/*
 * Accepts every test id, so an assembly run keeps all tests.
 */
namespace AlneRio.MSTestRunner {
    class AssemblyFilter : IFilter {
        public bool Include(string humanReadableId) {
            return true;
        }
    }
}
