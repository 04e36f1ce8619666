namespace AlneRio.TestRunner {
    public static class TestNameUtilities {
        /// <summary>
        /// A test's name as a runner reports it, "Ns.Fixture.Test" or already "M:Ns.Fixture.Test",
        /// as a cref.
        /// </summary>
        public static string ToCref(string testName) {
            if (testName.Length > 1 && testName[1] == ':') {
                return testName;
            }
            return "M:" + testName;
        }
    }
}
