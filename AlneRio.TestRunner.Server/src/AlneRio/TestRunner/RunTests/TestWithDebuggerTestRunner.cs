/*
 * The debugging variant: debug is fixed to true, so non-.NET Core assemblies always use the client
 * runner.
 */
namespace AlneRio.TestRunner.RunTests {
    public class TestWithDebuggerTestRunner : RunTestsTestRunner {
        public TestWithDebuggerTestRunner()
            : base(/* debug */ true) {
        }
    }
}
